/*
 * Builds a sales report for a date range and rebuilds it whenever the range changes. The route's
 * "range" argument picks a preset period, Preset turns it into from/to dates, and Load fetches the
 * report and redraws everything below the toolbar. The preset buttons, the Show button and form
 * submission all go through the same apply action, which reads the dates from the Form. Load keeps
 * the fetched report in a field, so Export CSV always writes the period last shown.
 */
using System;
using QuavaNex.Core;
using UnityEngine.UIElements;
using Math = System.Math;

namespace QuavaNex.UI
{
    /// <summary>Sales by period, with the bills behind the numbers.</summary>
    [Route("/reports/sales")]
    public sealed class SalesReportScreen : Screen
    {
        /// <summary>
        /// Container that Load clears and refills on every run; it must exist and be in the view
        /// before the first Load.
        /// </summary>
        VisualElement host;
        /// <summary>
        /// The last loaded report; it stays null until Load first runs, and export does nothing
        /// while it is null.
        /// </summary>
        SalesReport report;
        readonly Form form = new Form();

        public override void Build(VisualElement view, RouteArgs args)
        {
            string today = Services.Today;
            string range = args.Get("range", "today");
            string from, to;
            // Unknown range keys fall through to the default case, giving a single day: today.
            Preset(range, today, out from, out to);

            view.Add(Ui.PageHeader("Sales report", "Bills, GST collected and what sold, for any period.",
                Ui.Button("Export CSV", () =>
                {
                    if (report != null)
                        Export.Csv("Save sales report", "Sales " + report.From + " to " + report.To + ".csv",
                            Services.Reports.SalesCsv(report));
                }, "secondary", "\uE896")));

            var fromField = form.Text("from", "From", from, "yyyy-mm-dd").Cls("field--inline");
            var toField = form.Text("to", "To", to, "yyyy-mm-dd").Cls("field--inline");
            fromField.style.width = 150;
            toField.style.width = 150;
            // Reads the field values when it runs, so typed dates and preset dates take the same
            // path.
            Action apply = () => form.Run(() => Load(form.Get("from"), form.Get("to")));
            form.OnSubmit = apply;
            var showBtn = Ui.Button("Show", apply, "secondary");
            showBtn.style.alignSelf = Align.FlexEnd;

            var bar = Ui.El("toolbar",
                Ui.Segmented(new[] { "today", "yesterday", "week", "month", "last-month" },
                    new[] { "Today", "Yesterday", "Last 7 days", "This month", "Last month" }, range,
                    key =>
                    {
                        // A preset first writes its dates into the fields, because apply reads the
                        // fields and not these locals.
                        string fr, tt;
                        Preset(key, today, out fr, out tt);
                        form.Set("from", fr);
                        form.Set("to", tt);
                        apply();
                    }),
                Ui.Spacer(), fromField, toField, showBtn);
            bar.style.alignItems = Align.FlexEnd;
            form.WireEnter(bar);
            view.Add(bar);

            host = Ui.El();
            view.Add(host);
            // The first load uses the preset dates directly; host was added just above, so Load
            // can fill it.
            Load(from, to);
        }

        static void Preset(string key, string today, out string from, out string to)
        {
            // Every case keeps to as today except "yesterday" and "last-month", which move it.
            to = today;
            switch (key)
            {
                case "yesterday":
                    // The chained assignment makes from and to the same day, so the period is the
                    // single day before today.
                    from = to = Dates.AddDays(today, -1);
                    break;
                case "week":
                    // Going back six days gives seven days counting today, matching the "Last 7
                    // days" label.
                    from = Dates.AddDays(today, -6);
                    break;
                case "month":
                    from = Dates.FirstOfMonth(today);
                    break;
                case "last-month":
                    // The day before the first of this month is the last day of the previous
                    // month; from then becomes the first of that month.
                    to = Dates.AddDays(Dates.FirstOfMonth(today), -1);
                    from = Dates.FirstOfMonth(to);
                    break;
                default:
                    from = today;
                    break;
            }
        }

        void Load(string from, string to)
        {
            report = Services.Reports.Sales(from, to);
            var s = report.Summary;
            host.Clear();

            host.Add(Ui.El("stats",
                Ui.Stat("NET SALES", Money.Format(s.TotalPaise), Fmt.Count(s.Bills, "bill"), "ok", "\uE8C7"),
                Ui.Stat("GROSS (MRP)", Money.Format(s.GrossPaise), "Before discounts", null, "\uE8EC"),
                Ui.Stat("DISCOUNTS GIVEN", Money.Format(s.DiscountPaise), null, s.DiscountPaise > 0 ? "warn" : null, "\uE8EC"),
                Ui.Stat("GST COLLECTED", Money.Format(s.GstPaise), "Taxable " + Money.Format(s.TaxablePaise), "info", "\uE8A5"),
                Ui.Stat("AVERAGE BILL", s.Bills > 0 ? Money.Format(s.TotalPaise / s.Bills) : "—", null, null, "\uE9D2"),
                Ui.Stat("REFUNDS", Money.Format(s.RefundPaise), Fmt.Count(s.Returns, "return"),
                    s.RefundPaise > 0 ? "warn" : null, "\uE72C")));

            // With no bills, only the stats and an empty state are shown, and the return skips
            // every breakdown.
            if (s.Bills == 0)
            {
                host.Add(Ui.Card().With(Ui.Empty("\uE9D2", "No sales in this period", "Choose another period, or make a bill.",
                    Ui.Button("New bill", () => Nav.Go("/billing"), "secondary"))));
                return;
            }

            var byMode = Ui.Card("By payment mode");
            // Each bar's fill is that mode's share of net sales; a zero total gives empty bars
            // instead of dividing by zero.
            foreach (var m in report.ByPayment)
                byMode.Add(Ui.Bar(PaymentModes.Label(m.PaymentMode) + " (" + m.Bills + ")",
                    Money.Format(m.TotalPaise), s.TotalPaise > 0 ? (double)m.TotalPaise / s.TotalPaise : 0));

            var byDay = Ui.Card("By day");
            // Starting at 1 avoids dividing by zero when every day totals zero; the maximum covers
            // all days, including those not drawn.
            long ymax = 1;
            foreach (var d in report.ByDay)
                ymax = Math.Max(ymax, d.TotalPaise);
            // Only the last 14 entries are drawn: with 31 days, dstart is 17 and rows 17 to 30
            // appear.
            int dstart = Math.Max(0, report.ByDay.Count - 14);
            for (int i = dstart; i < report.ByDay.Count; i++)
            {
                var d = report.ByDay[i];
                // Removes a space plus the first four characters of the day key from the pretty
                // date; for a yyyy-mm-dd key, those characters are the year.
                byDay.Add(Ui.Bar(Dates.Pretty(d.Day).Replace(" " + d.Day.Substring(0, 4), ""),
                    Money.Format(d.TotalPaise), (double)d.TotalPaise / (double)ymax));
            }
            if (dstart > 0)
                byDay.Add(Ui.Text("Showing the latest 14 of " + report.ByDay.Count + " days. Export for the full list.", "t-small t-muted"));

            var top = Ui.Card("Top medicines", null, "card--flush");
            top.Add(new Table<TopMedicine>
                {
                    RowClick = m => Nav.Go("/inventory/medicines/" + m.MedicineId)
                }.Two("MEDICINE", m => m.MedicineName, m => m.Pack, 2, 0)
                .Text("QTY", m => m.Qty.ToString("N0"), 1, 70, true)
                .Text("AMOUNT", m => Money.Format(m.AmountPaise), 1, 120, true, "t-strong")
                .Build(report.TopMedicines, "\uE7B8", "No items"));

            host.Add(Ui.El("cols",
                Ui.El(null, byMode, byDay),
                top));

            // The badge counts bills from the summary, not the rows in report.Bills.
            var bills = Ui.Card("Bills", Ui.Badge(s.Bills.ToString()), "card--flush");
            bills.Add(new Table<Bill>
                {
                    RowClick = b => Nav.Go("/bills/" + b.Id)
                }.Text("BILL NO", b => b.BillNo, 1.4f, 0, false, "t-strong")
                .Text("DATE", b => Dates.PrettyStamp(b.CreatedAt), 1.6f, 0, false, "t-muted")
                .Two("CUSTOMER", b => b.CustomerName, b => b.CustomerMobile, 1.8f, 0)
                .Col("PAID BY", b => Ui.Badge(b.PaymentLabel), 1, 90, false)
                .Text("GST", b => Money.Format(b.GstPaise), 1, 110, true, "t-muted")
                .Text("TOTAL", b => Money.Format(b.TotalPaise), 1, 120, true, "t-strong")
                .Build(report.Bills, "\uE7BF", "No bills"));
            host.Add(bills);
        }
    }
}
