/*
 * Shows a spending report for one chosen period. Build lists the periods, adds a header with an
 * export button and a period dropdown, then calls Render for the starting period. Render fetches a
 * fresh report into the shared report field and rebuilds everything inside host, so each period
 * change replaces the page body instead of adding to it. The export button reads that same field,
 * so it always saves the period currently shown. Section draws one breakdown table per list and
 * skips lists that are empty.
 */
namespace QuavaNex.UI
{
    using QuavaNex.Core;
    using System;
    using System.Collections.Generic;
    using UnityEngine.UIElements;
    using Button = UnityEngine.UIElements.Button;

    /// <summary>
    /// What the shop spent on medicines, broken down by month, supplier, company, form,
    /// ABC and VED class, GST rate and product.
    /// </summary>
    [Route("/reports/expenditure")]
    public sealed class ExpenditureScreen : Screen
    {
        /// <summary>
        /// Holds everything below the toolbar. Render empties it before each redraw, so it must
        /// exist before the first Render call.
        /// </summary>
        private VisualElement host;
        private ExpenditureReport report;

        public override void Build(VisualElement view, RouteArgs args)
        {
            var periods = Period.Choices(Services.Today);
            var labels = new List<string>();
            foreach (var period in periods)
                labels.Add(period.Label);
            // FindIndex gives -1 when no label starts with "Financial year". Math.Max turns that
            // into 0, so the dropdown then opens on the first period.
            var initial = Math.Max(0, labels.FindIndex(l => l.StartsWith("Financial year", StringComparison.Ordinal)));

            view.Add(Ui.PageHeader("Drug expenditure", "What the shop spent on medicines: by month, supplier, company, form, ABC and VED class, GST rate, and the products that took the most.",
                Ui.Button("Inventory control", () => Nav.Go("/reports/analysis"), "secondary", "\uE9D2"),
                Ui.Button("Export CSV", () =>
                {
                    // Nothing is saved while no report has been fetched.
                    if (report != null)
                        Export.Csv("Save the drug expenditure", "Drug expenditure " + report.From + " to " + report.To + ".csv", ReportService.ExpenditureCsv(report));
                }, "secondary", "\uE896")));

            var choice = new DropdownField(labels, initial) { name = "expenditure-period" };
            choice.AddToClassList("toolbar__choice--wide");
            choice.RegisterValueChangedCallback(evt => App.Guard(() =>
            {
                // index is -1 when nothing is selected, and Math.Max then falls back to the first
                // period rather than failing the list lookup.
                Render(periods[Math.Max(0, choice.index)]);
            }));
            view.Add(Ui.El("toolbar", Ui.Text("Period", "t-muted"), choice));

            host = Ui.El();
            view.Add(host);
            Render(periods[initial]);
        }

        private void Render(Period period)
        {
            host.Clear();
            report = Services.Reports.Expenditure(period.From, period.To);

            if (!report.FromPurchases)
                host.Add(Ui.Notice("info", "No purchase bill was entered for this period, so the spending is worked out from what was sold, at the purchase prices recorded. Enter suppliers' invoices under Inventory > Purchase bills for the true figures."));

            host.Add(Ui.El("stats",
                Ui.Stat("SPENT", Money.Format(report.SpendPaise), period.Label, null, "\uE8C7"),
                Ui.Stat("GST IN IT", Money.Format(report.GstPaise), report.FromPurchases ? "Input credit" : "Estimated", null, "\uE8EC"),
                Ui.Stat("INVOICES", report.Invoices.ToString("N0"), report.FromPurchases ? "Purchase bills" : "None entered", null, "\uE8A5"),
                Ui.Stat("SENT BACK", Money.Format(report.SentBackPaise), "Debit notes", null, "\uE72C")));

            if (report.ByMonth.Count > 0)
            {
                var card = Ui.Card("Month by month");
                // Bars are scaled against the largest month: months of 40,000 and 10,000 paise
                // fill 1.0 and 0.25 of the width. If every month is zero, most stays 0 and every
                // bar gets 0 instead of a division by zero.
                long most = 0;
                foreach (var row in report.ByMonth)
                    most = Math.Max(most, row.SpendPaise);
                foreach (var row in report.ByMonth)
                    card.Add(Ui.Bar(row.Label, Money.Format(row.SpendPaise), most > 0 ? (double)row.SpendPaise / most : 0));
                host.Add(card);
            }

            Section("By ABC class", report.ByAbc);
            Section("By VED class", report.ByVed);
            if (report.BySupplier.Count > 0)
                Section("By supplier", report.BySupplier, 25);
            // Companies show at most 15 rows, while the other lists use the default limit of 25.
            Section("By company", report.ByCompany, 15);
            Section("By form", report.ByForm);
            Section("By GST rate", report.ByGstRate);
            Section("The products that took the most", report.TopProducts);
        }

        private void Section(string title, List<SpendRow> rows, int limit = 25)
        {
            if (rows.Count == 0)
                return;

            // Only the first limit rows are shown, in the order the report supplies them. Shorter
            // lists are used as they are, without copying.
            var shown = rows.Count > limit ? rows.GetRange(0, limit) : rows;
            var card = Ui.Card(title, null, "card--flush");
            var table = new Table<SpendRow>();
            // Share is a percentage: a share of 37.5 reads "37.5%", and its bar is filled to 37.5
            // / 100 = 0.375. The invariant culture keeps the decimal point a dot whatever the
            // machine's locale.
            table.Text("", r => r.Label, 2.2f, 0, false, "t-strong")
                .Col("SHARE", r => Ui.Bar("", r.Share.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%", r.Share / 100), 1.6f, 0, false)
                .Text("SPENT", r => Money.Format(r.SpendPaise), 1f, 140, true)
                .Text("GST", r => Money.Format(r.GstPaise), 1f, 120, true, "t-muted")
                .Text("PRODUCTS", r => r.Items.ToString("N0"), 1f, 100, true, "t-muted");
            card.Add(table.Build(shown, "\uE8C7", "Nothing spent"));
            host.Add(card);
        }
    }
}
