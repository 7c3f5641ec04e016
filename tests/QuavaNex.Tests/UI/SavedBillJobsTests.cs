/*
 * A saved bill's jobs as a user does them on the player, on the demo store (/bills/<id>): part of
 * it returned with its refund and stock, its details corrected, the invoice printed (the HTML
 * written under the invoices folder and handed to Desktop.Open) and shared on WhatsApp (the wa.me
 * link handed to Desktop.Open). Then the rule the refunds rest on: returns never give back more
 * than the bill, and the last unit brings back what is left of it.
 */
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class SavedBillJobsTests
    {
        /// <summary>The newest bill paid in full to a customer with a mobile, of two units or more,
        /// whose first line is sold by the pack.</summary>
        static long ABill(AppServices app) => app.Db.ScalarLong(
            @"SELECT b.id FROM bills b WHERE b.credit_paise = 0 AND length(b.customer_mobile) = 10
                 AND (SELECT SUM(qty) FROM bill_items WHERE bill_id = b.id) >= 2
                 AND (SELECT sold_loose FROM bill_items WHERE bill_id = b.id ORDER BY id LIMIT 1) = 0
               ORDER BY b.id DESC LIMIT 1");

        [Fact]
        public void ABillIsReturnedInPartCorrectedPrintedAndShared()
        {
            JobsDemo.CatchDesktopOpen();
            long id = 0;
            BillItem first = null;
            int shelf = 0;
            string home = JobsDemo.Home(app =>
            {
                id = ABill(app);
                first = app.Billing.GetBill(id).Items.First();
                shelf = (int)app.Db.ScalarLong("SELECT qty FROM batches WHERE id = ?", first.BatchId);
            });
            // The first quantity box of the return dialog is the first line's.
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /bills/" + id, "wait 1", "click Return items", "wait 0.5", "fill 0 = 1", "fill Reason * = Doctor changed the medicine",
                "click Record return and refund", "wait 1", "click Correct details", "wait 0.5", "fill Doctor's name = Dr. R. Bora",
                "fill Why is it being corrected? * = Doctor was left out", "key Return", "wait 1", "click Print", "wait 0.5", "click WhatsApp", "wait 0.5"));
            using var store = JobsDemo.Open(home);
            var bill = store.Billing.GetBill(id);
            Assert.True(bill.Items.First().ReturnedQty == 1 && bill.Bill.RefundedPaise > 0, run.Output);
            Assert.Equal(shelf + 1, store.Db.ScalarLong("SELECT qty FROM batches WHERE id = ?", first.BatchId));
            Assert.Equal(("Dr. R. Bora", "Doctor was left out"), (bill.Bill.DoctorName, bill.Bill.CorrectionNote));
            string[] opened = File.ReadAllLines(Path.Combine(home, "opened.txt"));
            Assert.Equal(Path.Combine(run.DataDirectory, "invoices"), Path.GetDirectoryName(opened[0]));
            Assert.Contains("Dr. R. Bora", File.ReadAllText(opened[0]));
            Assert.StartsWith("https://wa.me/91" + bill.Bill.CustomerMobile + "?text=", opened[1]);
        }

        [Fact]
        public void ReturnsNeverGiveBackMoreThanTheBillAndTheLastUnitBringsBackWhatIsLeft()
        {
            using var store = JobsDemo.Open(JobsDemo.Home());
            var bill = store.Billing.GetBill(ABill(store));
            var first = bill.Items.First();
            var part = store.Billing.Return(bill.Bill.Id, new ReturnInput
            {
                Reason = "Wrong strength", RefundMode = "cash", Items = { new ReturnItemInput { BillItemId = first.Id, Qty = "1" } },
            });
            var rest = new ReturnInput { Reason = "Not needed", RefundMode = "cash" };
            foreach (var item in bill.Items)
                rest.Items.Add(new ReturnItemInput { BillItemId = item.Id, Qty = (item.Qty - (item.Id == first.Id ? 1 : 0)).ToString() });
            rest.Items.RemoveAll(i => i.Qty == "0");
            var refused = Assert.Throws<AppException>(() => store.Billing.Return(bill.Bill.Id, new ReturnInput
            {
                Reason = "Too many", RefundMode = "cash", Items = { new ReturnItemInput { BillItemId = first.Id, Qty = first.Qty.ToString() } },
            }));
            Assert.StartsWith("items", refused.Field);
            var last = store.Billing.Return(bill.Bill.Id, rest);
            Assert.Equal(bill.Bill.TotalPaise, part.RefundPaise + last.RefundPaise);
            Assert.Equal(bill.Bill.TotalPaise, store.Billing.GetBill(bill.Bill.Id).Bill.RefundedPaise);
        }
    }
}
