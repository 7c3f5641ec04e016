/*
 * Staff record customer payments on credit accounts, and two report screens list who still owes
 * and whose medicine is running out. CustomerAccount.Pay opens a payment dialog. The dialog calls
 * RecordPayment through the form, and only on success does it close, show a toast and call the
 * caller's callback. Both the account card and the dues list open that dialog with Nav.Reload, so
 * the page redraws with the new balance. RefillsScreen keeps its latest rows in a field shared by
 * Render, the export button and the WhatsApp buttons, and rebuilds the list whenever the dropdown
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using QuavaNex.Core;
using QuavaNex.Platform;

namespace QuavaNex.UI
{
    // A customer's running account: what they owe and every bill and payment on it in order.
    internal static class CustomerAccount
    {
        /// <summary>
        /// The first entry is the dialog's default choice, and the chosen mode is lower-cased
        /// before it is sent, so "UPI" is stored as "upi".
        /// </summary>
        private static readonly string[] Modes = { "Cash", "UPI", "Card" };

        /// <summary>
        /// App.Services is read on every call, so lambdas that run later use whatever it holds at
        /// that moment.
        /// </summary>
        private static AppServices Services() => App.Services;

        // Record part of, or all of, what a customer owes.
        public static void Pay(Customer customer, Action done)
        {
            var form = new Form();
            // This starts as null and is set by Dialog.Show at the end of the method. The record
            // and Cancel lambdas capture the variable itself and only run after the dialog is
            // shown, so they close the right dialog.
            VisualElement scrim = null;
            Action record = () =>
            {
                var input = new CustomerPaymentInput
                {
                    Amount = form.Get("amount"),
                    Mode = form.Get("mode").ToLowerInvariant(),
                    Note = form.Get("note"),
                };
                // When form.Run returns false, the method returns early: the dialog stays open, no
                // toast is shown and done is not called.
                if (!form.Run(() => Services().Customers.RecordPayment(customer.Id, input))) return;
                Dialog.Close(scrim);
                Toast.Show("Payment recorded.", "ok");
                // The callback is optional, and both callers in this document pass Nav.Reload so
                // the owed amount on screen is refreshed.
                done?.Invoke();
            };
            // The same record action runs from the Enter key, through WireEnter below, and from
            // the Record payment button.
            form.OnSubmit = record;

            // The amount field starts filled with the full amount owed, so paying in full needs no
            // typing.
            var body = Ui.El(null,
                Ui.Text($"{customer.Name} owes {Money.Format(customer.DuePaise)}.", "t-wrap mb"),
                Ui.El("form-grid",
                    form.Text("amount", "Amount received *", Money.Input(customer.DuePaise), null,
                        "The whole amount, or part of it."),
                    form.Select("mode", "Paid by", Modes, Modes[0]),
                    form.Text("note", "Note", "", "e.g. paid by her son", null, false, false, 0, "full")),
                Dialog.Actions(
                    Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Record payment", record, "primary")));
            form.WireEnter(body);
            scrim = Dialog.Show("Receive payment", body);
        }

        // The same account, for the card on customer detail. Null when there is nothing on
        // the account.
        public static VisualElement Card(Customer customer, string storeName)
        {
            var ledger = Services().Customers.Ledger(customer.Id);
            // A customer with no ledger entries gets no card at all, and the caller must handle
            // the null.
            if (ledger.Count == 0) return null;

            var remind = Ui.Button("Remind on WhatsApp", () =>
                Share.OnWhatsApp(customer.Mobile,
                    WhatsApp.Due(storeName, customer.Name, customer.DuePaise, Services().Today)),
                "secondary", "\uE72A").Cls("btn--sm");
            // Both buttons are disabled when DuePaise is zero or negative, meaning nothing is owed
            // or the customer has paid ahead.
            remind.SetEnabled(customer.DuePaise > 0);
            var pay = Ui.Button("Receive payment", () => Pay(customer, Nav.Reload), "primary", "\uE8C7").Cls("btn--sm");
            pay.SetEnabled(customer.DuePaise > 0);

            var card = Ui.Card("Account", Ui.El("row gap", remind, pay), "card--flush");

            // A negative balance means paid ahead and is shown without its sign. For example, a
            // DuePaise of -2500 shows "PAID AHEAD" with Money.Format(2500), and the owed style is
            // added only when DuePaise is above zero.
            card.Add(Ui.El("account-due",
                Ui.Text(customer.DuePaise > 0 ? "OWES" : customer.DuePaise < 0 ? "PAID AHEAD" : "NOTHING OWED", "t-label"),
                Ui.Text(Money.Format(Math.Abs(customer.DuePaise)),
                    "account-due__amount" + (customer.DuePaise > 0 ? " account-due__amount--owed" : ""))));

            // This reverses the list in place, so rows appear in the opposite order from what
            // Ledger returned. Each row's OWED AFTER comes from the entry's own BalancePaise, so
            // it stays correct after the reversal.
            ledger.Reverse();
            // Only entries with a positive BillId open a bill when clicked. Any Kind other than
            // "bill" or "return" is shown as a payment, with Reference as the way it was paid.
            card.Add(new Table<LedgerEntry>
            {
                RowClick = entry => { if (entry.BillId > 0) Nav.Go($"/bills/{entry.BillId}"); },
            }
                .Text("DATE", e => Dates.PrettyStamp(e.At), 1, 170, false, "t-muted")
                .Two("WHAT",
                     e => e.Kind == "bill" ? $"Bill {e.Reference} on credit"
                        : e.Kind == "return" ? $"Return {e.Reference}"
                        : $"Payment by {e.Reference}",
                     e => e.Note, 2.4f)
                .Text("ADDED", e => e.OwedPaise > 0 ? Money.Format(e.OwedPaise) : "", 1, 120, true, null)
                .Text("PAID", e => e.PaidPaise > 0 ? Money.Format(e.PaidPaise) : "", 1, 120, true, null)
                .Text("OWED AFTER", e => Money.Format(e.BalancePaise), 1, 130, true, "t-strong")
                .Build(ledger, "\uE8C7", "Nothing on the account"));
            return card;
        }
    }

    // Everyone with a running account who has not paid in full: the collection list.
    [Route("/reports/dues")]
    public sealed class DuesScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The table below shows "Paid ahead" for negative dues, so WithDues can include
            // customers who owe nothing.
            var owing = Services.Customers.WithDues();
            var storeName = Services.Store.Get().StoreName;

            // Only positive dues count toward the stats. For example, dues of 1000 and -300 give
            // count 1 and a total of 1000, not 700. The total is summed in a long of paise.
            var outstanding = 0L;
            var count = 0;
            foreach (var c in owing)
                if (c.DuePaise > 0) { outstanding += c.DuePaise; count++; }

            view.Add(Ui.BackLink("Customers", "/customers"));
            view.Add(Ui.PageHeader("Customers' dues",
                "Bills left on credit that are not yet paid. Choose Credit as the payment on a bill to put it on the customer's account."));
            view.Add(Ui.El("stats",
                Ui.Stat("CUSTOMERS WHO OWE", count.ToString("N0"), null, count > 0 ? "warn" : "ok", "\uE716"),
                Ui.Stat("TOTAL OWED", Money.Format(outstanding), null, outstanding > 0 ? "warn" : "ok", "\uE8C7")));

            var card = Ui.Card(null, null, "card--flush");
            // The Remind and Receive payment buttons are added only for customers who owe
            // something. Other rows pass null in place of a button.
            card.Add(new Table<Customer>
                {
                    RowClick = c => Nav.Go($"/customers/{c.Id}"),
                }
                    .Two("CUSTOMER", c => c.Name, c => c.Mobile, 2f)
                    .Text("OWES", c => c.DuePaise > 0 ? Money.Format(c.DuePaise) : $"Paid ahead {Money.Format(-c.DuePaise)}", 1, 170, true, "t-strong")
                    .Text("LAST VISIT", c => c.LastVisit != null ? Dates.Pretty(c.LastVisit) : "—", 1, 130, false, "t-muted")
                    .Text("LAST PAID", c => c.LastPayment != null ? Dates.Pretty(c.LastPayment) : "Never", 1, 130, false, "t-muted")
                    .Col("", c => Ui.El("row gap",
                        c.DuePaise > 0 ? Ui.Button("Remind", () =>
                            Share.OnWhatsApp(c.Mobile, WhatsApp.Due(storeName, c.Name, c.DuePaise, Services.Today)),
                            "ghost", "\uE72A").Cls("btn--sm") : null,
                        c.DuePaise > 0 ? Ui.Button("Receive payment", () => CustomerAccount.Pay(c, Nav.Reload),
                            "secondary").Cls("btn--sm") : null), 1, 260, true)
                    .Build(owing, "\uE73E", "Nobody owes anything",
                        "Bills saved with Credit as the payment are listed here until they are paid."));
            view.Add(card);
        }
    }

    // When a patient's medicine is going to run out, going by what they bought last and how
    // they take it. A prompt to call them, not a prescription.
    [Route("/reports/refills")]
    public sealed class RefillsScreen : Screen
    {
        /// <summary>
        /// The field starts empty, and Render replaces it each time. Export reads it when clicked,
        /// so it saves the list currently on screen.
        /// </summary>
        private List<RefillRow> rows = new List<RefillRow>();
        private VisualElement host;

        /// <summary>
        /// This array is indexed in parallel with AheadLabels. Dropdown index 2 ("Within 7 days")
        /// is the default, which matches the Render(7) call in Build.
        /// </summary>
        private static readonly int[] Ahead = { 0, 3, 7, 14, 30 };
        private static readonly string[] AheadLabels =
            { "By today", "Within 3 days", "Within 7 days", "Within 14 days", "Within 30 days" };

        public override void Build(VisualElement view, RouteArgs args)
        {
            view.Add(Ui.BackLink("Customers", "/customers"));
            view.Add(Ui.PageHeader("Refill reminders",
                "Regular patients whose medicine is about to finish, going by what they bought and how they take it. A prompt to call them, not a prescription.",
                Ui.Button("Export CSV", () => Export.Csv("Save the refill list",
                    $"Refills {Services.Today}.csv", ReportService.RefillsCsv(rows)), "secondary", "\uE896")));

            var choice = new DropdownField(new List<string>(AheadLabels), 2) { name = "refill-ahead" };
            choice.AddToClassList("toolbar__choice--wide");
            // choice.index can be -1 when nothing is selected, and Math.Max then turns it into
            // index 0, which means zero days ahead.
            choice.RegisterValueChangedCallback(_ => App.Guard(() => Render(Ahead[Math.Max(0, choice.index)])));
            view.Add(Ui.El("toolbar", Ui.Text("Medicines finishing", "t-muted"), choice));

            host = Ui.El();
            view.Add(host);
            Render(7);
        }

        private void Render(int daysAhead)
        {
            // Clearing the host removes the previous table and the note below it before the new
            // ones are added.
            host.Clear();
            // rows is assigned before the table is built, so the WhatsApp and export lambdas see
            // this result set.
            rows = Services.Reports.Refills(daysAhead);
            var storeName = Services.Store.Get().StoreName;

            var card = Ui.Card(null, null, "card--flush");
            // The badge uses danger when the medicine has already run out or runs out today
            // (DaysLeft of zero or less), and warn when it runs out later. The WhatsApp message
            // gathers every row for the same customer, so a patient with several medicines gets
            // one message listing all of them.
            card.Add(new Table<RefillRow>
                {
                    RowClick = r => Nav.Go($"/customers/{r.CustomerId}"),
                }
                    .Two("PATIENT", r => r.CustomerName, r => r.Mobile, 1.6f)
                    .Two("MEDICINE", r => r.MedicineName, r => r.Basis, 2.2f)
                    .Two("LAST BOUGHT", r => Dates.Pretty(r.LastBought), r => r.LastQty, 1.2f)
                    .Col("FINISHES", r => Ui.El(null,
                        Ui.Text(Dates.Pretty(r.RunsOutOn)),
                        Ui.Badge(r.DaysLeft < 0 ? Fmt.Count(-r.DaysLeft, "day") + " ago"
                               : r.DaysLeft == 0 ? "Today"
                               : "In " + Fmt.Count(r.DaysLeft, "day"),
                            r.DaysLeft <= 0 ? "danger" : "warn")), 1.2f, 0, false)
                    .Col("", r => Ui.El("row gap",
                        Ui.Button("WhatsApp", () => Share.OnWhatsApp(r.Mobile,
                            WhatsApp.Refill(storeName, r.CustomerName, rows.FindAll(o => o.CustomerId == r.CustomerId))),
                            "ghost", "\uE72A").Cls("btn--sm"),
                        Ui.Button("Bill", () => Nav.Go(RouteArgs.Build("/billing", "mobile", r.Mobile, "name", r.CustomerName)),
                            "secondary").Cls("btn--sm")), 1, 210, true)
                    .Build(rows, "\uE73E", "Nobody's medicine is finishing in this time",
                        "A patient is listed once they have bought the same medicine on two or more days. Fill in the counselling on the bill (how many times a day) and the date is worked out from the tablets they took home."));
            host.Add(card);

            // The 180 days in this note is fixed text and does not change with the daysAhead
            // chosen in the dropdown.
            host.Add(Ui.Text("How it is worked out: with counselling on the last bill, the tablets bought divided by how many are taken a day; without it, how often the patient has been coming back for the medicine. Look at the last " + 180 + " days of bills.",
                "t-small t-muted t-wrap mt"));
        }
    }
}
