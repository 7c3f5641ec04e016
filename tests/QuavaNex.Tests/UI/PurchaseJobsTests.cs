/*
 * The purchase jobs as a user does them on the player, on the demo store: a supplier's bill typed
 * in, refused while its printed total does not match and saved when it does, then found in the
 * register, opened and saved in the purchase register's CSV; and expired stock sent back under a debit note. Then the rule that keeps a
 * bill from being entered twice.
 */
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class PurchaseJobsTests
    {
        [Fact]
        public void ABillWhoseTotalDoesNotMatchIsRefusedThenSavedAndFoundInTheRegister()
        {
            // The line's cells have no labels: they are found by their placeholders (batch, expiry,
            // quantity, rate); the MRP comes from the batch on the shelf. The register's CSV is the
            // GST working's purchase register, saved through the file dialog.
            string home = JobsDemo.Home();
            string csv = Path.Combine(home, "purchase register.csv");
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /purchases/new", "wait 1", "fill Supplier = Assam Pharma Distributors", "fill Invoice number = APD-9001",
                "fill Invoice total = 999.00", "fill Type a product's name = Dolo 650", "wait 0.5", "key Return", "wait 0.5",
                "fill As printed = dx77", "fill MM/YY = 08/30", "fill 0 = 10", "fill 0.00 = 24.00",
                "click Save and add to stock", "wait 1", "show", "fill Invoice total = 252.00", "click Save and add to stock", "wait 1",
                "show", "go /purchases", "wait 1", "show", "go /reports/gst?period=0", "wait 1", "click Purchase register", csv, "wait 1"));
            Assert.Contains("The lines add up to ₹252.00 but the invoice total is ₹999.00", run.Output);
            Assert.Contains("Dolo 650 · Strip of 15 · HSN 30049099 · DX77 · exp 08/30 · 10 · ₹24.00", run.Output);
            Assert.Contains("APD-9001 · 1 line · Assam Pharma Distributors", run.Output);
            using var store = JobsDemo.Open(home);
            var bill = store.Purchases.List().Single(p => p.InvoiceNo == "APD-9001");
            Assert.Equal((24000L, 1200L, 25200L), (bill.TaxablePaise, bill.GstPaise, bill.TotalPaise));
            Assert.Contains("Purchase," + bill.InvoiceDate + ",APD-9001,Assam Pharma Distributors,18AAACA1234A1Z5,240.00,0.00,6.00,6.00,0.00,252.00",
                File.ReadAllText(csv));
        }

        [Fact]
        public void ExpiredStockSentBackLeavesTheShelfUnderADebitNote()
        {
            long supplier = 0;
            long value = 0;
            string home = JobsDemo.Home(app =>
            {
                supplier = app.Suppliers.List().Single(s => s.Name == "Brahmaputra Healthcare").Id;
                foreach (var batch in app.Purchases.Returnable("expired"))
                    value += batch.Qty * batch.CostPaise + PurchaseService.Tax(batch.Qty * batch.CostPaise, batch.GstRateBp);
            });
            Assert.True(value > 0);
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /purchases/return?supplier=" + supplier, "wait 1", "click Fill in all the expired stock shown", "wait 0.3",
                "click Make the debit note", "wait 1"));
            using var store = JobsDemo.Open(home);
            var note = store.Purchases.ListReturns().Single();
            Assert.True(note.SupplierId == supplier && note.TotalPaise == value, run.Output);
            Assert.Empty(store.Purchases.Returnable("expired"));
            Assert.Equal(-value, store.Suppliers.Due(supplier).OwedPaise);
        }

        [Fact]
        public void TheSameInvoiceOfASupplierCannotBeEnteredTwice()
        {
            using var store = JobsDemo.Open(JobsDemo.Home());
            long supplier = store.Suppliers.List().Single(s => s.Name == "Assam Pharma Distributors").Id;
            SupplierJobsTests.Bought(store, supplier, "APD-1");
            int stock = store.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Stock;
            var refused = Assert.Throws<AppException>(() => SupplierJobsTests.Bought(store, supplier, "APD-1"));
            Assert.Equal("invoice_no", refused.Field);
            Assert.Equal(stock, store.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Stock);
        }
    }
}
