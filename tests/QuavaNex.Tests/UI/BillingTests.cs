/*
 * The counter billing page (BillingScreen) as a user works it on the player: the owner of the demo
 * store logs in, opens billing, types medicines into the search box with Enter, fills the customer
 * and saves; the test then reads what the program showed, or opens the store the run left, to see
 * what the bill holds.
 */
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class BillingTests
    {
        /// <summary>Logs the demo store's owner in, opens billing and types the commands there.</summary>
        static PlayerRun AtCounter(string home, params string[] commands)
        {
            return PlayerRun.Run(home, "-demo", PlayerRun.DemoLogin("go /billing", "wait 1").Concat(commands).ToArray());
        }

        /// <summary>Types a medicine's name in the search box and presses Enter, which adds the
        /// highlighted match.</summary>
        static string[] Add(string medicine) => new[] { "fill Type a medicine = " + medicine, "wait 1", "key Return", "wait 1" };

        [Fact]
        public void ABillOfTwoMedicinesIsSavedWithItsTotals()
        {
            var run = AtCounter(null, Add("Dolo 650").Concat(Add("Azee 500")).Concat(new[]
            {
                "fill Mobile number * = 98640 12345", "fill Customer / patient name * = Test Buyer", "click Save without printing", "wait 2",
            }).ToArray());
            using var store = run.OpenStore();
            var saved = store.Billing.GetBill(store.Billing.ListBills(new BillQuery())[0].Id);
            Assert.True(saved.Bill.CustomerName == "Test Buyer" && saved.Items.Count == 2, run.Output);
            // Prices are MRPs with the GST in them; the bill comes to their sum, rounded to the rupee.
            Assert.Equal(saved.Items.Sum(i => i.MrpPaise * i.Qty), saved.Bill.GrossPaise);
            Assert.Equal((saved.Bill.GrossPaise + 50) / 100 * 100, saved.Bill.TotalPaise);
        }

        [Fact]
        public void AScheduleH1BillWithoutThePatientsAddressIsRefused()
        {
            var run = AtCounter(null, Add("Alprax 0.25").Concat(new[]
            {
                "fill Mobile number * = 9864012345", "fill Doctor's name = Dr. P. Baruah", "click Save without printing", "wait 1", "show",
            }).ToArray());
            Assert.Contains("Patient's address is required for Schedule H1 medicines.", run.Output);
            Assert.DoesNotContain(" saved · ", run.Output);
        }

        [Fact]
        public void LooseTabletsFromAStripOpenTheStrip()
        {
            // A first run makes the demo store, so its stock can be read before the sale.
            var seeded = PlayerRun.Run(null, "-demo", "wait 1");
            Medicine before;
            using (var store = seeded.OpenStore()) before = store.Inventory.Search("Dolo 650")[0].Medicine;
            Assert.True(before.LooseStock < 2);

            // Enter again on the same medicine makes it two tablets.
            var run = AtCounter(seeded.Home, Add("Dolo 650").Concat(new[] { "click Tablets", "wait 1" }).Concat(Add("Dolo 650")).Concat(new[]
            {
                "fill Mobile number * = 9706011220", "fill Customer / patient name * = Nilima Das", "click Save without printing", "wait 2",
            }).ToArray());
            using var after = run.OpenStore();
            var item = after.Billing.GetBill(after.Billing.ListBills(new BillQuery())[0].Id).Items[0];
            Assert.True(item.SoldLoose && item.Qty == 2, run.Output);
            var dolo = after.Inventory.Search("Dolo 650")[0].Medicine;
            Assert.Equal(before.Stock - 1, dolo.Stock);
            Assert.Equal(before.LooseStock + before.UnitsPerPack - 2, dolo.LooseStock);
        }
    }
}
