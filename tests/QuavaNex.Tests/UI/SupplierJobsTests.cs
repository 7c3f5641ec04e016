/*
 * The supplier jobs as a user does them on the player, on the demo store: adding a supplier and
 * editing one, and paying what is owed from the dues screen, which then shows on the supplier's
 * account. Then the rule the payment rests on: more than is owed is refused.
 */
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class SupplierJobsTests
    {
        [Fact]
        public void ASupplierIsAddedAndAnotherEdited()
        {
            // Enter in the dialog saves, as its button does. Edit on the list opens the first
            // supplier, in name order Assam Pharma Distributors.
            string home = JobsDemo.Home();
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /inventory/suppliers", "wait 1", "click Add supplier", "wait 0.5", "fill Supplier name = Kamrup Drug House",
                "fill Mobile number = 9876501234", "fill GST number = 18AABCK1234L1Z5", "fill Days given to pay a bill = 15", "key Return", "wait 1",
                "click Edit", "wait 0.5", "fill Days given to pay a bill = 30", "key Return", "wait 1"));
            using var store = JobsDemo.Open(home);
            var suppliers = store.Suppliers.List();
            var added = suppliers.Single(s => s.Name == "Kamrup Drug House");
            Assert.True(added.Mobile == "9876501234" && added.GstNumber == "18AABCK1234L1Z5" && added.CreditDays == 15, run.Output);
            Assert.Equal(30, suppliers.Single(s => s.Name == "Assam Pharma Distributors").CreditDays);
        }

        [Fact]
        public void WhatIsOwedIsPaidFromTheDuesAndShowsOnTheAccount()
        {
            long supplier = 0, owed = 0;
            string home = JobsDemo.Home(app =>
            {
                supplier = app.Suppliers.List().Single(s => s.Name == "Assam Pharma Distributors").Id;
                owed = Bought(app, supplier, "APD-9001");
            });
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /suppliers/dues", "wait 1", "click Record payment", "wait 0.5", "fill Amount paid = 100", "fill Paid by = UPI",
                "fill Cheque number or reference = UTR123", "key Return", "wait 1", "go /suppliers/" + supplier, "wait 1", "show"));
            Assert.Contains("Paid by UPI UTR123 · ₹100.00 · " + Money.Format(owed - 10000), run.Output);
            using var store = JobsDemo.Open(home);
            Assert.Equal(owed - 10000, store.Suppliers.Due(supplier).OwedPaise);
        }

        [Fact]
        public void APaymentOfMoreThanIsOwedIsRefused()
        {
            string home = JobsDemo.Home();
            using var store = JobsDemo.Open(home);
            long supplier = store.Suppliers.List().Single(s => s.Name == "Guwahati Surgicals").Id;
            long owed = Bought(store, supplier, "GS-1");
            var refused = Assert.Throws<AppException>(() =>
                store.Suppliers.RecordPayment(supplier, new SupplierPaymentInput { Amount = Money.Input(owed + 1), Mode = "cash" }));
            Assert.Equal("amount", refused.Field);
            Assert.Equal(owed, store.Suppliers.Due(supplier).OwedPaise);
        }

        /// <summary>A purchase bill of ten Dolo 650 from the supplier, to be paid later; its total.</summary>
        internal static long Bought(AppServices app, long supplier, string invoiceNo)
        {
            long dolo = app.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Id;
            long id = app.Purchases.Create(new PurchaseInput
            {
                SupplierId = supplier, InvoiceNo = invoiceNo, InvoiceDate = app.Today, PaidBy = "",
                Lines = { new PurchaseLineInput { MedicineId = dolo, BatchNo = "DX77", Expiry = "2030-08", Qty = "10", Rate = "24.00", Mrp = "33.60" } },
            });
            return app.Purchases.Get(id).TotalPaise;
        }
    }
}
