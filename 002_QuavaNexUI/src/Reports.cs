/*
 * Three back-office screens, each built in full by Build from service results and redrawn by
 * navigating or reloading rather than patching elements. The supplier screen reads one dues result
 * for its header, stats and unpaid bills, then lists the account ledger. The cash screen picks a
 * day from the last fourteen and shows that day's totals by payment mode. Its close-the-day form
 * sends the counted figures to CloseDay and then reloads. The profit screen keeps its report and a
 * host element in fields, so a period change redraws only the host and the CSV export uses the
 * last report drawn. Amounts are whole paise throughout and are formatted only for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using QuavaNex.Core;

namespace QuavaNex.UI
{
    /// <summary>
    /// The full story on one supplier's account: what has been bought from
    /// them over the years, what has been paid, and what is outstanding.
    /// </summary>
    [Route("/suppliers/:id")]
    public sealed class SupplierScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            var service = Services.Suppliers;
            // The id falls back to 0 when the route has none. The header, stats, pay button and
            // bills table all read this one dues result, so their figures agree.
            var due = service.Due(args.GetLong("id", 0L));
            var supplier = due.Supplier;
            // Today is read once and passed to every due badge, so all the rows are judged against
            // the same day.
            var today = Services.Today;

            // Passing Nav.Reload as the callback rebuilds the whole screen after a payment, so the
            // balance, the bills and the ledger all show it.
            var pay = Ui.Button(
                "Record payment",
                () => SupplierAccount.Pay(due, Nav.Reload),
                "primary", "\uE8C7");
            // OwedPaise of zero or below, meaning settled or paid ahead, leaves nothing to pay, so
            // the button is disabled.
            pay.SetEnabled(due.OwedPaise > 0);

            view.Add(Ui.BackLink("Suppliers", "/inventory/suppliers"));
            // The GSTIN part appears only when a number is stored. CreditDays of 0 gives "Bills
            // paid on delivery", while 30 gives "Bills due 30 days after their date".
            view.Add(Ui.PageHeader(supplier.Name,
                (supplier.GstNumber.Length > 0 ? "GSTIN " + supplier.GstNumber + "  ·  " : "")
                + (supplier.CreditDays > 0
                    ? "Bills due " + supplier.CreditDays + " days after their date"
                    : "Bills paid on delivery"),
                Ui.Button("Edit", () => SuppliersScreen.Edit(supplier), "secondary", "\uE70F"),
                Ui.Button("Send goods back", () => Nav.Go("/purchases/return?supplier=" + supplier.Id),
                    "secondary", "\uE72C"),
                pay));

            // A negative balance means the supplier has been paid ahead. The label flips and
            // Math.Abs shows a positive amount: −50000 paise reads "PAID AHEAD" with 50000
            // formatted. Zero still reads "YOU OWE" but takes the ok tone, and only a positive
            // balance warns.
            view.Add(Ui.El("stats",
                Ui.Stat(due.OwedPaise >= 0 ? "YOU OWE" : "PAID AHEAD",
                    Money.Format(Math.Abs(due.OwedPaise)),
                    tone: due.OwedPaise > 0 ? "warn" : "ok", icon: "\uE8C7"),
                Ui.Stat("OVERDUE", Money.Format(due.OverduePaise),
                    tone: due.OverduePaise > 0 ? "danger" : "ok", icon: "\uE7BA"),
                Ui.Stat("DELIVERIES", supplier.Deliveries.ToString("N0"),
                    supplier.LastDelivery != null ? "Last " + Dates.Pretty(supplier.LastDelivery) : null,
                    icon: "\uE7B8"),
                Ui.Stat("CONTACT", supplier.Mobile.Length > 0 ? supplier.Mobile : "—", supplier.ContactPerson,
                    icon: "\uE717")));

            // The card is added only when there are unpaid bills, so the table's "All paid" empty
            // state is not reached from here.
            if (due.Unpaid.Count > 0)
            {
                var bills = Ui.Card("Bills not yet paid", null, "card--flush");
                bills.Add(new Table<SupplierBill>
                {
                    RowClick = b => Nav.Go("/purchases/bill/" + b.PurchaseId)
                }
                    .Two("INVOICE", b => b.InvoiceNo, b => "Dated " + Dates.Pretty(b.InvoiceDate), 1.6f)
                    .Text("BILL", b => Money.Format(b.TotalPaise), 1f, 130f, true, "t-muted")
                    .Text("UNPAID", b => Money.Format(b.UnpaidPaise), 1f, 130f, true, "t-strong")
                    .Text("DUE ON", b => Dates.Pretty(b.DueDate), 1f, 130f, false, null)
                    .Col("", b => SupplierAccount.DueBadge(b, today), 1f, 160f, true)
                    .Build(due.Unpaid, "\uE73E", "All paid"));
                view.Add(bills);
            }

            // Reverse works in place on the returned list and flips the row order. Each entry
            // carries its own BalancePaise, so the OWED AFTER column is not recomputed and still
            // reads correctly.
            var ledger = service.Ledger(supplier.Id);
            ledger.Reverse();
            var card = Ui.Card("Account", null, "card--flush");
            card.Add(new Table<LedgerEntry>
            {
                RowClick = e =>
                {
                    // Only bills and returns open a document, and both use BillId. Any other kind,
                    // such as a payment, ignores the click. The WHAT column shows every kind that
                    // is neither a bill nor a return as "Paid by".
                    if (e.Kind == "bill")
                    {
                        Nav.Go("/purchases/bill/" + e.BillId);
                    }
                    else if (e.Kind == "return")
                    {
                        Nav.Go("/purchases/note/" + e.BillId);
                    }
                }
            }
                .Text("DATE", e => Dates.Pretty(e.At), 1f, 130f, false, "t-muted")
                .Two("WHAT", e => e.Kind == "bill" ? "Purchase bill " + e.Reference
                               : e.Kind == "return" ? "Goods sent back " + e.Reference
                               : "Paid by " + e.Reference,
                    e => e.Note, 2.4f)
                .Text("BILLED", e => e.OwedPaise > 0 ? Money.Format(e.OwedPaise) : "", 1f, 130f, true)
                .Text("PAID / CREDITED", e => e.PaidPaise > 0 ? Money.Format(e.PaidPaise) : "",
                    1f, 150f, true)
                .Text("OWED AFTER", e => Money.Format(e.BalancePaise), 1f, 130f, true, "t-strong")
                .Build(ledger, "\uE8A5", "Nothing yet",
                    "Purchase bills from this supplier and payments to them appear here."));
            view.Add(card);
        }
    }

    /// <summary>
    /// The cash drawer over one day: what came in as cash, UPI and card, what was
    /// refunded and paid to suppliers, and what the drawer should hold. The day is
    /// closed by counting the drawer.
    /// </summary>
    [Route("/reports/cash")]
    public sealed class CashScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // Index 0 is today and index 13 is thirteen days back. Days and labels are filled in
            // step, so a dropdown index picks the matching day.
            var today = Services.Today;
            var days = new List<string>();
            var labels = new List<string>();
            for (var i = 0; i < 14; i++)
            {
                var day = Dates.AddDays(today, -i);
                days.Add(day);
                labels.Add(i == 0 ? "Today, " + Dates.Pretty(day)
                    : i == 1 ? "Yesterday, " + Dates.Pretty(day)
                    : Dates.Pretty(day));
            }

            // A day not among the fourteen makes IndexOf return −1, which is clamped to 0.
            // Reassigning chosen then makes such a request, for example one a month old, show
            // today. The rest of the screen only ever sees a day from the list.
            var chosen = args.Get("day", today);
            var at = Math.Max(0, days.IndexOf(chosen));
            chosen = days[at];

            var report = Services.Reports.CashDay(chosen);
            var closing = report.Closing;

            // Changing the choice navigates to the new day's URL, which rebuilds the screen.
            // Math.Max guards the case where no item is selected and the index is −1.
            var choice = new DropdownField(labels, at) { name = "cash-day" };
            choice.AddToClassList("toolbar__choice--wide");
            choice.RegisterValueChangedCallback(evt =>
                Nav.Go("/reports/cash?day=" + days[Math.Max(0, choice.index)]));

            view.Add(Ui.PageHeader("Day's cash",
                "What came in and went out today, by cash, UPI and card, and what the cash drawer should "
                + "hold. Count the drawer and close the day."));
            view.Add(Ui.El("toolbar", Ui.Text("Day", "t-muted"), choice));

            var cash = report.ByMode.Find(l => l.Mode == "cash") ?? new CashLine { Mode = "cash" };
            view.Add(Ui.El("stats",
                Ui.Stat("BILLED", Money.Format(report.SalesTotalPaise), Fmt.Count(report.Bills, "bill"),
                    icon: "\uE8A5"),
                Ui.Stat("LEFT ON CREDIT", Money.Format(report.CreditGivenPaise),
                    "Not collected today", report.CreditGivenPaise > 0 ? "warn" : null, "\uE8C7"),
                Ui.Stat("CASH IN − OUT", Money.Format(cash.NetPaise), icon: "\uE8EC"),
                Ui.Stat("DRAWER SHOULD HOLD", Money.Format(report.ExpectedPaise),
                    "Opening " + Money.Format(report.OpeningPaise)
                    + (report.OpeningFromYesterday ? " (left at the last closing)" : ""),
                    "ok", "\uE73E")));

            // Refunds and supplier payments are shown with a minus sign, and a zero shows a dash,
            // so only real outgoings stand out.
            var byMode = Ui.Card("By way of paying", null, "card--flush");
            byMode.Add(new Table<CashLine>()
                .Text("PAID BY", l => SupplierPaymentModes.Label(l.Mode), 1.2f, 0f, false, "t-strong")
                .Text("SALES", l => Money.Format(l.SalesPaise), 1f, 130f, true)
                .Text("DUES COLLECTED", l => Money.Format(l.DuesPaise), 1f, 150f, true)
                .Text("REFUNDS", l => l.RefundsPaise > 0 ? "− " + Money.Format(l.RefundsPaise) : "—",
                    1f, 120f, true)
                .Text("PAID TO SUPPLIERS", l => l.SupplierPaise > 0 ? "− " + Money.Format(l.SupplierPaise) : "—",
                    1f, 160f, true)
                .Text("NET", l => Money.Format(l.NetPaise), 1f, 130f, true, "t-strong")
                .Build(report.ByMode, "\uE8A5", "Nothing today"));
            view.Add(byMode);

            // Counting the drawer and closing the day.
            var form = new Form();
            // A closing that already exists switches the card to its closed state and prefills the
            // form. Submitting again replaces the count.
            var card = Ui.Card(closing != null ? "Day closed" : "Close the day");
            if (closing != null)
            {
                // A difference within 1000 paise, which is ₹10 either way, takes the ok tone. A
                // positive difference is worded "more" and a negative one "less". For example,
                // 2000 reads "₹20 more" in the warn tone.
                card.Add(Ui.Notice(Math.Abs(closing.DifferencePaise) <= 1000 ? "ok" : "warn", "Closed by "
                    + closing.ClosedBy + " at " + Dates.PrettyStamp(closing.UpdatedAt) + ". Counted "
                    + Money.Format(closing.CountedPaise) + " against " + Money.Format(closing.ExpectedPaise)
                    + " expected (" + (closing.DifferencePaise == 0 ? "exact"
                        : Money.Format(Math.Abs(closing.DifferencePaise))
                        + (closing.DifferencePaise > 0 ? " more" : " less")) + "); "
                    + Money.Format(closing.TakenOutPaise) + " taken out, "
                    + Money.Format(closing.LeftInDrawerPaise) + " left in the drawer."
                    + (closing.Note.Length > 0 ? " Note: " + closing.Note : ""), null, "View"));
            }

            // Opening is always prefilled from the report. Counted and taken out stay blank until
            // the day has a closing.
            card.Add(Ui.El("form-grid",
                form.Text("opening", "Cash at the start of the day", Money.Input(report.OpeningPaise), null,
                    "Taken from the last closing; change it if the float was different.", false, false, 0, "third"),
                form.Text("counted", "Cash counted in the drawer *",
                    closing != null ? Money.Input(closing.CountedPaise) : "",
                    "Count the notes and coins", null, false, false, 0, "third"),
                form.Text("taken_out", "Taken out to the bank or owner",
                    closing != null ? Money.Input(closing.TakenOutPaise) : "", "0", null, false, false, 0, "third"),
                form.Text("note", "Note",
                    closing != null ? closing.Note : "",
                    "Needed when the count is more than ₹10 out", null, false, false, 0, "full")));

            // The form values go over as raw strings. done is assigned only inside the Run lambda,
            // and it is read only when Run reports success. A failure therefore leaves the form as
            // typed and neither toasts nor reloads.
            void submit()
            {
                var input = new CashClosingInput
                {
                    Opening = form.Get("opening"),
                    Counted = form.Get("counted"),
                    TakenOut = form.Get("taken_out"),
                    Note = form.Get("note")
                };
                CashClosing done = null;
                if (form.Run(() => done = Services.Reports.CloseDay(chosen, input)))
                {
                    var diff = done.DifferencePaise;
                    Toast.Show(diff == 0 ? "Day closed. The drawer tallies."
                        : "Day closed. The drawer is " + Money.Format(Math.Abs(diff))
                        + (diff > 0 ? " over." : " short."), "ok");
                    // The reload redraws the page in its closed state, together with the closings
                    // history.
                    Nav.Reload();
                }
            }

            // The Enter key and the button both call the same submit, so they behave the same way.
            form.OnSubmit = submit;
            form.WireEnter(card);
            card.Add(Ui.Row(Ui.Button(closing != null ? "Count again" : "Close the day", submit,
                "primary", "\uE73E")));
            view.Add(card);

            // Up to 31 closings are fetched, and the card appears only when there is at least one.
            var closings = Services.Reports.Closings(31);
            if (closings.Count > 0)
            {
                var history = Ui.Card("Last closings", null, "card--flush");
                // A row click reopens that day through the same day parameter the dropdown uses.
                // The badge shows Exact at zero, warns within 1000 paise and is danger beyond
                // that. This is one step stricter than the notice above, which treats a small
                // difference as ok.
                history.Add(new Table<CashClosing>
                {
                    RowClick = c => Nav.Go("/reports/cash?day=" + c.Day)
                }
                    .Text("DAY", c => Dates.Pretty(c.Day), 1.2f, 0f, false, "t-strong")
                    .Text("EXPECTED", c => Money.Format(c.ExpectedPaise), 1f, 130f, true)
                    .Text("COUNTED", c => Money.Format(c.CountedPaise), 1f, 130f, true)
                    .Col("DIFFERENCE", c => c.DifferencePaise == 0
                            ? Ui.Badge("Exact", "ok")
                            : Ui.Badge((c.DifferencePaise > 0 ? "+" : "−")
                                + Money.Format(Math.Abs(c.DifferencePaise)),
                                Math.Abs(c.DifferencePaise) <= 1000 ? "warn" : "danger"),
                        1f, 130f, true)
                    .Text("TAKEN OUT", c => Money.Format(c.TakenOutPaise), 1f, 130f, true, "t-muted")
                    .Text("CLOSED BY", c => c.ClosedBy, 1f, 0f, false, "t-muted")
                    .Build(closings, "\uE823", "None"));
                view.Add(history);
            }
        }
    }

    /// <summary>
    /// Profit: what was charged for each product, before GST, less what it cost.
    /// Products whose purchase price was never entered are left out of the profit
    /// and shown on their own, so the figure is never inflated.
    /// </summary>
    [Route("/reports/profit")]
    public sealed class ProfitScreen : Screen
    {
        /// <summary>
        /// The part of the screen that a period change clears and redraws. The header and the
        /// toolbar stay put.
        /// </summary>
        private VisualElement host;
        /// <summary>
        /// The report last drawn. It is null until the first Render, which is why the export checks
        /// for it.
        /// </summary>
        private ProfitReport report;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // The labels follow the order of the periods, so the dropdown index picks the matching
            // period.
            var periods = Period.Choices(Services.Today);
            var labels = new List<string>();
            foreach (var period in periods)
            {
                labels.Add(period.Label);
            }

            view.Add(Ui.PageHeader("Profit",
                "What each product sold for before GST, less what it cost before GST, returns taken off. "
                + "Products whose purchase price was never entered are shown apart.",
                Ui.Button("Export CSV", () =>
                {
                    // The export takes whatever report is on screen, and its From and To go into
                    // the suggested file name.
                    if (report != null)
                    {
                        Export.Csv("Save the profit report",
                            "Profit " + report.From + " to " + report.To + ".csv",
                            ReportService.ProfitCsv(report));
                    }
                }, "secondary", "\uE896")));

            var choice = new DropdownField(labels, 0) { name = "profit-period" };
            choice.AddToClassList("toolbar__choice--wide");
            // A period change redraws in place instead of navigating, so the chosen period is not
            // kept in the URL.
            choice.RegisterValueChangedCallback(
                _ => App.Guard(() => Render(periods[Math.Max(0, choice.index)])));
            view.Add(Ui.El("toolbar", Ui.Text("Period", "t-muted"), choice));

            host = Ui.El();
            view.Add(host);
            // The first period is drawn at once, matching the dropdown's starting index of 0.
            Render(periods[0]);
        }

        /// <summary>
        /// Recomputes and redraws the whole report, notice and figures included.
        /// </summary>
        private void Render(Period period)
        {
            // Clearing first stops figures from an earlier period from lingering. The field is
            // replaced before any stat reads it.
            host.Clear();
            report = Services.Reports.Profit(period.From, period.To);
            // The margin is formatted with the invariant culture, so it always uses a dot as the
            // decimal point, for example "12.5% margin".
            host.Add(Ui.El("stats",
                Ui.Stat("SALES BEFORE GST", Money.Format(report.SalesPaise), period.Label, icon: "\uE9D2"),
                Ui.Stat("COST", Money.Format(report.CostPaise),
                    "Of the sales with a purchase price", icon: "\uE7B8"),
                Ui.Stat("PROFIT", Money.Format(report.ProfitPaise),
                    report.Margin.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    + "% margin", report.ProfitPaise >= 0 ? "ok" : "danger", "\uE8EC"),
                Ui.Stat("NO PURCHASE PRICE", Money.Format(report.UncostedSalesPaise),
                    "Sales left out of the profit",
                    report.UncostedSalesPaise > 0 ? "warn" : null, "\uE7BA")));

            // The notice appears only when some sales have no purchase price, which is the same
            // amount the fourth stat shows.
            if (report.UncostedSalesPaise > 0)
            {
                host.Add(Ui.Notice("info", "Some stock has no purchase price, so its profit cannot be worked out. "
                                           + "Enter the rate on purchase bills, or the purchase price when restocking, "
                                           + "and it is counted from then on.", null, "View"));
            }

            var card = Ui.Card(null, null, "card--flush");
            // PACKS uses "0.#", so 2.5 packs shows as 2.5 and 2 shows as 2. COST reads "Not
            // entered" only when all of a product's sales are uncosted: with sales of 10000 and
            // 10000 uncosted it shows "Not entered", but with 4000 uncosted it shows the cost of
            // the rest. MARGIN shows a dash when no costed sales remain.
            card.Add(new Table<ProfitLine>
            {
                RowClick = l => Nav.Go("/inventory/medicines/" + l.MedicineId)
            }
                .Two("PRODUCT", l => l.Name, l => l.Pack, 2.4f)
                .Text("PACKS", l => l.Packs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    1f, 80f, true, "t-muted")
                .Text("SALES", l => Money.Format(l.SalesPaise), 1f, 130f, true)
                .Text("COST", l => l.UncostedSalesPaise >= l.SalesPaise && l.SalesPaise > 0
                        ? "Not entered" : Money.Format(l.CostPaise), 1f, 130f, true, "t-muted")
                .Text("PROFIT", l => Money.Format(l.ProfitPaise), 1f, 130f, true, "t-strong")
                .Text("MARGIN", l => l.SalesPaise - l.UncostedSalesPaise <= 0 ? "—"
                        : l.Margin.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%",
                    1f, 90f, true)
                .Build(report.Lines, "\uE9D2", "No sales in this period"));
            host.Add(card);
        }
    }
}
