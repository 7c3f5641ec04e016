/*
 * Customers and their credit as the owner of the demo store works them on the player: a bill left
 * on credit at the counter, then the customer's page, the dues list and the refill reminders, with
 * payments taken, details saved and reminders handed to WhatsApp (the wa.me link the program gives
 * the system's browser). The store the run left is opened to see what was written.
 */
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class CustomerJobsTests
    {
        const string Mobile = "9706011220", Name = "Nilima Das";

        /// <summary>A strip of Dolo 650 billed to Nilima Das wholly on credit.</summary>
        static readonly string[] CreditBill =
        {
            "go /billing", "wait 1", "fill Type a medicine = Dolo 650", "wait 1", "key Return", "wait 1",
            "fill Mobile number * = " + Mobile, "fill Customer / patient name * = " + Name, "click Credit", "wait 1",
            "click Save without printing", "wait 2",
        };

        [Fact]
        public void APaymentTakenOnTheCustomersPageLowersTheirAccountAndTheirDetailsAreSaved()
        {
            var run = Counter.Run(null, CreditBill.Concat(new[]
            {
                "go /customers", "wait 1", "click " + Name, "wait 1", "click Receive payment", "wait 1",
                "fill Amount received * = 10", "fill Paid by = UPI", "fill Note = by her son", "click Record payment", "wait 1",
                "fill Address = 5 Zoo Road, Guwahati", "click Save details", "wait 1", "show",
            }).ToArray());
            using var store = Counter.Store(run);
            var customer = store.Customers.Lookup(Mobile);
            var ledger = store.Customers.Ledger(customer.Id);
            Assert.True(ledger.Count == 2 && ledger[0].Kind == "bill" && ledger[1].Reference == "UPI", run.Output);
            Assert.Equal(ledger[0].OwedPaise - 1000, customer.DuePaise);
            Assert.Contains("Payment by UPI · by her son", run.Output);
            Assert.Equal("5 Zoo Road, Guwahati", customer.Address);
        }

        [Fact]
        public void TheDuesListRemindsOnWhatsAppAndTakesNoMoreThanIsOwed()
        {
            var run = Counter.Run(null, CreditBill.Concat(new[]
            {
                "go /reports/dues", "wait 1", "click Remind", "wait 1",
                "click Receive payment", "wait 1", "fill Amount received * = 5000", "click Record payment", "wait 1", "show",
                "click Cancel", "click Receive payment", "wait 1", "click Record payment", "wait 1", "show",
            }).ToArray());
            using var store = Counter.Store(run);
            long billed = store.Customers.Ledger(store.Customers.Lookup(Mobile).Id)[0].OwedPaise;
            Assert.StartsWith("https://wa.me/91" + Mobile + "?text=Namaste%20Nilima%20Das", Counter.Opened(run));
            Assert.Contains(System.Uri.EscapeDataString(Money.Format(billed) + " is pending"), Counter.Opened(run));
            Assert.Contains("This customer owes " + Money.Format(billed) + ". Enter that or less.", run.Output);
            // The second try took the whole amount the dialog offered.
            Assert.Equal(0, store.Customers.Due(store.Customers.Lookup(Mobile).Id));
            Assert.Contains("Nobody owes anything", run.Output);
        }

        [Fact]
        public void RefillRemindersGoToWhatsAppAndToAFile()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "refills.csv");
            var run = Counter.Run(home, "go /reports/refills", "wait 1", "click WhatsApp", "wait 1", "click Export CSV", csv, "wait 1");
            using var store = Counter.Store(run);
            var rows = store.Reports.Refills(7);
            Assert.NotEmpty(rows);
            Assert.Equal(ReportService.RefillsCsv(rows), File.ReadAllText(csv));
            // The first patient gets one message naming each of their medicines that is finishing.
            string link = Counter.Opened(run);
            Assert.StartsWith("https://wa.me/91" + rows[0].Mobile + "?text=Namaste%20", link);
            Assert.All(rows.FindAll(r => r.CustomerId == rows[0].CustomerId), r => Assert.Contains(System.Uri.EscapeDataString(r.MedicineName), link));
        }

        [Fact]
        public void WithCounsellingOnTheBillARefillIsDueWhenTheTabletsTakenHomeRunOut()
        {
            // Nabanita Deka bought Paracip 500 last month; today two strips of ten, two a day.
            string[] add = { "fill Type a medicine = Paracip 500", "wait 1", "key Return", "wait 1" };
            var run = Counter.Run(null, new[] { "go /billing", "wait 1" }.Concat(add).Concat(add).Concat(new[]
            {
                "click Add patient counselling", "wait 1", "fill How many times * = Twice a day",
                "fill Mobile number * = 9859011224", "fill Customer / patient name * = Nabanita Deka", "click Save without printing", "wait 2",
            }).ToArray());
            using var store = Counter.Store(run);
            bool paracip(RefillRow r) => r.Mobile == "9859011224" && r.MedicineName == "Paracip 500";
            var row = store.Reports.Refills(14).Find(paracip);
            Assert.True(row != null && row.DaysLeft == 10 && row.Basis == "twice a day, 20 bought", run.Output);
            Assert.DoesNotContain(store.Reports.Refills(7), paracip);
        }
    }
}
