/*
 * Records payments to suppliers and lists what is owed. The dues screen loads every supplier with
 * dues once and adds up the owed, overdue and due-within-seven-days totals from them. Each
 * supplier still owed gets a button opening the payment dialog with Nav.Reload as its callback, so
 * the totals are read again after a payment. The dialog suggests the overdue amount, or the whole
 * owed amount when nothing is overdue, maps the chosen label to a mode key and sends the payment
 * to the suppliers service. DueBadge turns a bill's due date into a badge against today.
 */
using System;
using UnityEngine.UIElements;
using static QuavaNex.Core.Dates;
using static QuavaNex.Core.Money;

namespace QuavaNex.UI
{
    /// <summary>The supplier account dialogs used from anywhere: pay one, and show a bill's due state.</summary>
    internal static class SupplierAccount
    {
        /// <summary>
        /// Modes and Keys are parallel: the label at one index maps to the key at the same index,
        /// so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] Modes = { "Cash", "UPI", "Bank transfer", "Cheque", "Card" };
        private static readonly string[] Keys = { "cash", "upi", "bank", "cheque", "card" };

        /// <summary>Record a payment against one supplier's open bills.</summary>
        public static void Pay(Core.SupplierDue due, Action done)
        {
            var form = new Form();
            VisualElement scrim = null;
            void Submit()
            {
                // IndexOf gives -1 for a label not in Modes, and Max turns that into 0, so the key
                // falls back to "cash". "Cheque" is at index 3 and maps to "cheque".
                var input = new Core.SupplierPaymentInput
                {
                    Amount = form.Get("amount"), Mode = Keys[System.Math.Max(0, System.Array.IndexOf(Modes, form.Get("mode")))],
                    Reference = form.Get("reference"), Note = form.Get("note"),
                };
                // When form.Run reports failure the dialog stays open and done is not called.
                if (!form.Run(() => App.Services.Suppliers.RecordPayment(due.Supplier.Id, input))) return;
                Dialog.Close(scrim);
                Toast.Show("Payment to " + due.Supplier.Name + " recorded.", "ok");
                done?.Invoke();
            }
            form.OnSubmit = Submit;

            // Prefills the amount: if 50,000 paise is owed and 12,000 of it is overdue, the field
            // starts at the 12,000.
            long overdue = due.OverduePaise;
            var body = Ui.El(null,
                Ui.Text("You owe " + due.Supplier.Name + " " + Format(due.OwedPaise)
                    + (overdue > 0 ? ", of which " + Format(overdue) + " is past its due date." : "."), "t-wrap mb"),
                Ui.El("form-grid",
                    form.Text("amount", "Amount paid *", Input(overdue > 0 ? overdue : due.OwedPaise),
                        hint: "Goes to the oldest bills first."),
                    form.Select("mode", "Paid by", Modes, Modes[0]),
                    form.Text("reference", "Cheque number or reference", placeholder: "e.g. UTR of a bank transfer"),
                    form.Text("note", "Note")),
                Dialog.Actions(
                    Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Record payment", Submit, "primary")));
            form.WireEnter(body);
            scrim = Dialog.Show("Pay " + due.Supplier.Name, body);
        }

        /// <summary>A bill's due state as a badge: overdue, due soon, scheduled.</summary>
        public static Label DueBadge(Core.SupplierBill bill, string today)
        {
            // Counted from today to the due date. For an overdue bill the count is negated, so the
            // badge reads as a positive number of days.
            int days = DaysBetween(today, bill.DueDate);
            if (bill.Overdue) return Ui.Badge(Fmt.Count(-days, "day") + " overdue", "danger");
            // Overdue is tested first, so only a bill due today that is not flagged overdue gets
            // "Due today". Seven days or fewer gets warn; later bills get no style.
            if (days == 0) return Ui.Badge("Due today", "warn");
            return Ui.Badge("Due in " + Fmt.Count(days, "day"), days <= 7 ? "warn" : null);
        }
    }

    /// <summary>Who the pharmacy owes, and what it has paid, aged by how late each bill is.</summary>
    [Route("/suppliers/dues")]
    public sealed class SupplierDuesScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            var dues = Services.Suppliers.WithDues();
            // Totals for the three figures at the top, all in paise.
            long owed = 0, overdue = 0, dueSoon = 0;
            string today = Services.Today;
            foreach (var d in dues)
            {
                // A supplier paid ahead has negative OwedPaise, clamped to zero so an advance to
                // one supplier does not lower the total owed to the rest. Overdue amounts are
                // added as they are.
                owed += System.Math.Max(0, d.OwedPaise);
                overdue += d.OverduePaise;
                // Dates are compared as text with CompareOrdinal, which relies on them sorting in
                // date order as strings. Bills not overdue and due on or before today plus seven
                // days count as due soon, including those due today.
                foreach (var b in d.Unpaid)
                    if (!b.Overdue && string.CompareOrdinal(b.DueDate, AddDays(today, 7)) <= 0) dueSoon += b.UnpaidPaise;
            }

            view.Add(Ui.BackLink("Suppliers", "/inventory/suppliers"));
            view.Add(Ui.PageHeader("What you owe suppliers",
                "Purchase bills not yet paid, less goods sent back. A bill is due the number of days the supplier gives after its date.",
                Ui.Button("Enter a purchase bill", () => Nav.Go("/purchases/new"), "secondary", "\uE710")));

            view.Add(Ui.El("stats",
                Ui.Stat("YOU OWE", Format(owed), Fmt.Count(dues.Count, "supplier"), owed > 0 ? null : "ok", "\uE8C7"),
                Ui.Stat("OVERDUE", Format(overdue), "Past the due date", overdue > 0 ? "danger" : "ok", "\uE7BA"),
                Ui.Stat("DUE IN 7 DAYS", Format(dueSoon), null, dueSoon > 0 ? "warn" : null, "\uE787")));

            var card = Ui.Card(null, null, "card--flush");
            // A negative balance shows as "Paid ahead", and the payment button appears only while
            // something is owed.
            card.Add(new Table<Core.SupplierDue>
                {
                    RowClick = d => Nav.Go("/suppliers/" + d.Supplier.Id),
                }
                .Two("SUPPLIER", d => d.Supplier.Name, d => d.Supplier.Mobile, 2f)
                .Text("OWED", d => d.OwedPaise >= 0 ? Format(d.OwedPaise) : "Paid ahead " + Format(-d.OwedPaise), 1f, 150, true, "t-strong")
                .Text("OVERDUE", d => d.OverduePaise > 0 ? Format(d.OverduePaise) : "—", 1f, 130, true)
                .Text("NEXT DUE", d => d.NextDue != null ? Pretty(d.NextDue) : "—", 1f, 130, false, "t-muted")
                .Text("LAST PAID", d => d.LastPayment != null ? Pretty(d.LastPayment) : "Never", 1f, 120, false, "t-muted")
                .Col("", d => d.OwedPaise <= 0
                    ? null
                    : Ui.Button("Record payment", () => SupplierAccount.Pay(d, Nav.Reload), "secondary").Cls("btn--sm"), 1f, 150, true)
                .Build(dues, "\uE73E", "You owe no supplier anything", "Purchase bills entered as \"to be paid later\" are listed here until they are paid."));
            view.Add(card);
        }
    }
}
