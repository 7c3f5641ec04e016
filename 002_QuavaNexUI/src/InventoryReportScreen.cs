/*
 * Four routed report screens each fill the view they are given from a report fetched through
 * Services.Reports, with money carried as paise and formatted only for display. Each screen's
 * header and toolbar are built once. The inventory, procurement and expiry screens then refill a
 * separate host element whenever their search text, dropdowns or segmented choice change, so only
 * the figures and tables below are rebuilt. The procurement screen keeps the last report it
 * fetched in a field, so the WhatsApp and CSV actions work on the same lines that are on screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// What is on the shelf, what it would fetch at MRP, and what is on it that should not be.
    /// </summary>
    [Route("/reports/inventory")]
    public sealed class InventoryReportScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The report is fetched once per Build, and the search below only filters this
            // in-memory list. Typing never queries again, so stock changes show only when the
            // screen is built anew.
            QuavaNex.Core.InventoryReport inventory = Services.Reports.Inventory();
            QuavaNex.Core.InventoryTotals totals = inventory.Totals;
            // Every expiry badge compares against this one value, so all rows agree on what today
            // is.
            string today = Services.Today;

            // The CSV is made from the inventory object already fetched, so the export matches the
            // figures shown rather than a fresh read.
            view.Add(Ui.PageHeader("Inventory report", "What is on the shelf today and what it is worth.",
                Ui.Button("Export CSV", () => Export.Csv("Save inventory report", "Inventory " + today + ".csv", Services.Reports.InventoryCsv(inventory)), "secondary", "\uE896")));

            // The expired-stock tile is the only one given a route, and it is the expiry screen's
            // route. It turns "danger" and shows the expired cost only when expired units are
            // above zero; at zero it reads "None" with the "ok" tone.
            view.Add(Ui.El("stats",
                Ui.Stat("MEDICINES", totals.Medicines.ToString("N0"), Fmt.Count(totals.LowStock, "needs", "need") + " reordering", null, "\uE8FD", null),
                Ui.Stat("UNITS IN STOCK", totals.Units.ToString("N0"), "Unexpired stock", null, "\uE7B8", null),
                Ui.Stat("VALUE AT COST", QuavaNex.Core.Money.Format(totals.StockCostPaise), "What you paid", null, "\uE8EC", null),
                Ui.Stat("VALUE AT MRP", QuavaNex.Core.Money.Format(totals.StockMrpPaise), "If sold at full price", "ok", "\uE8C7", null),
                Ui.Stat("EXPIRED ON SHELF", totals.ExpiredUnits.ToString("N0"), totals.ExpiredUnits > 0 ? "Cost " + QuavaNex.Core.Money.Format(totals.ExpiredCostPaise) : "None", totals.ExpiredUnits > 0 ? "danger" : "ok", "\uE787", "/reports/expiry")));

            VisualElement host = Ui.Card(null, null, "card--flush");
            Action<string> render = delegate(string text)
            {
                // A null or blank query becomes an empty needle, and an empty needle keeps every
                // row. That is why render("") below shows the whole list.
                string needle = (text ?? "").Trim().ToLowerInvariant();
                List<QuavaNex.Core.Medicine> rows = inventory.Medicines.FindAll(delegate(QuavaNex.Core.Medicine m)
                {
                    // Name and generic name are joined by a space before matching, so a search for
                    // the generic finds every brand of it. A query that contains that space can
                    // match the end of one name and the start of the other.
                    return needle.Length == 0 || (m.Name + " " + m.GenericName).ToLowerInvariant().Contains(needle);
                });
                // Clearing first makes each keystroke replace the table instead of adding another
                // under it.
                host.Clear();
                // Clicking a row opens the medicine's page by Id. The empty-state text checks the
                // unfiltered list: if there are no medicines at all, it says to restock; if the
                // search matched nothing, it says to try another search.
                host.Add(new Table<QuavaNex.Core.Medicine> { RowClick = delegate(QuavaNex.Core.Medicine m) { Nav.Go("/inventory/medicines/" + m.Id); }, MaxRows = 500 }
                    .Two("MEDICINE", delegate(QuavaNex.Core.Medicine m) { return m.Name; }, delegate(QuavaNex.Core.Medicine m) { return m.GenericName; }, 2.4f, 0)
                    .Text("PACK", delegate(QuavaNex.Core.Medicine m) { return m.Pack.Length > 0 ? m.Pack : "—"; }, 1.3f, 0, false, "t-muted")
                    .Text("STOCK", delegate(QuavaNex.Core.Medicine m) { return m.Stock.ToString("N0"); }, 1f, 80, true, "t-strong")
                    .Col("STATUS", delegate(QuavaNex.Core.Medicine m) { return Fmt.StockBadge(m); }, 1f, 116, false)
                    .Col("NEXT EXPIRY", delegate(QuavaNex.Core.Medicine m) { return m.NextExpiry == null ? Ui.Text("—", "t-muted") : Fmt.ExpiryBadge(m.NextExpiry, today, 90); }, 1.3f, 0, false)
                    .Text("VALUE AT COST", delegate(QuavaNex.Core.Medicine m) { return QuavaNex.Core.Money.Format(m.StockCostPaise); }, 1f, 130, true, null)
                    .Text("VALUE AT MRP", delegate(QuavaNex.Core.Medicine m) { return QuavaNex.Core.Money.Format(m.StockMrpPaise); }, 1f, 130, true, "t-strong")
                    .Build(rows, "\uE7B8", inventory.Medicines.Count == 0 ? "No medicines yet" : "No medicines match",
                        inventory.Medicines.Count == 0 ? "Restock to start tracking inventory." : "Try a different search.", null));
            };

            VisualElement toolbar;
            // The search box is handed render as its callback and returns its toolbar through the
            // out argument.
            Ui.Search("Search medicines", render, out toolbar, 180);
            // The toolbar is added before the host so the search stays above the table that render
            // keeps replacing.
            view.Add(Ui.El("toolbar", toolbar));
            view.Add(host);
            // This first call fills the table before anything has been typed; later calls come
            // only from the search box.
            render("");
        }
    }

    /// <summary>
    /// Medicines at or below their reorder level — the reorder worklist.
    /// </summary>
    [Route("/reports/low-stock")]
    public sealed class LowStockScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The rows are shown in the order the service returns them. Nothing here sorts them,
            // so the "emptiest first" in the header depends on that order.
            List<QuavaNex.Core.Medicine> low = Services.Reports.LowStock();
            string today = Services.Today;
            // Counts only the OutOfStock entries, which decides the notice's tone and its closing
            // clause.
            int outOfStock = low.FindAll(delegate(QuavaNex.Core.Medicine m) { return m.Status == QuavaNex.Core.StockStatus.OutOfStock; }).Count;

            view.Add(Ui.PageHeader("Low stock", "Medicines at or below their reorder level, emptiest first.", Ui.Button("What to order", delegate() { Nav.Go("/reports/procurement"); }, "secondary", "\uE7BF"), Ui.Button("Restock", delegate() { Nav.Go("/inventory/restock"); }, "primary", "\uE710")));

            // The notice appears only when something is low. For example, 5 low medicines with 2
            // out of stock give a "danger" notice ending " — 2 already out of stock."; with none
            // out it is "warn" and ends with a full stop.
            if (low.Count > 0)
                view.Add(Ui.Notice(outOfStock > 0 ? "danger" : "warn", Fmt.Count(low.Count, "medicine needs", "medicines need") + " reordering" + (outOfStock > 0 ? " — " + outOfStock + " already out of stock." : "."), null, "View"));

            VisualElement card = Ui.Card(null, null, "card--flush");
            // Clicking a row opens the medicine's page, while the per-row Restock button passes
            // the medicine Id to the restock route as a query value. An empty list shows the
            // healthy-stock message.
            card.Add(new Table<QuavaNex.Core.Medicine> { RowClick = delegate(QuavaNex.Core.Medicine m) { Nav.Go("/inventory/medicines/" + m.Id); } }
                .Two("MEDICINE", delegate(QuavaNex.Core.Medicine m) { return m.Name; }, delegate(QuavaNex.Core.Medicine m) { return m.Pack; }, 2.4f, 0)
                .Text("IN STOCK", delegate(QuavaNex.Core.Medicine m) { return m.Stock.ToString("N0"); }, 1f, 96, true, "t-strong")
                .Text("REORDER AT", delegate(QuavaNex.Core.Medicine m) { return m.ReorderLevel.ToString("N0"); }, 1f, 110, true, "t-muted")
                .Col("STATUS", delegate(QuavaNex.Core.Medicine m) { return Fmt.StockBadge(m); }, 1f, 124, false)
                .Col("NEXT EXPIRY", delegate(QuavaNex.Core.Medicine m) { return m.NextExpiry == null ? Ui.Text("—", "t-muted") : Fmt.ExpiryBadge(m.NextExpiry, today, 90); }, 1.3f, 0, false)
                .Col("", delegate(QuavaNex.Core.Medicine m) { return Ui.Button("Restock", delegate() { Nav.Go("/inventory/restock?medicine=" + m.Id); }, "secondary", null).Cls("btn--sm"); }, 1f, 100, true)
                .Build(low, "\uE73E", "Stock levels are healthy", "No medicine is at or below its reorder level.", null));

            view.Add(card);
        }
    }

    /// <summary>
    /// How much to order, per product, going by what was sold lately and what is on the shelf.
    /// </summary>
    [Route("/reports/procurement")]
    public sealed class ProcurementScreen : Screen
    {
        /// <summary>
        /// Only these values are accepted, both from the route and from the dropdowns, and the
        /// labels are built in the same order. Changing either array changes the defaults too,
        /// since they are picked by index: SalesDays[2] is 30 and CoverDays[1] is 15.
        /// </summary>
        static readonly int[] SalesDays = { 7, 15, 30, 60, 90 };
        static readonly int[] CoverDays = { 7, 15, 30, 45, 60 };

        /// <summary>
        /// The area Render clears and refills, created after the toolbar.
        /// </summary>
        VisualElement host;
        /// <summary>
        /// Null until the first Render, then replaced on every Render. SendOrder and the export
        /// button read it, so they always act on what is displayed.
        /// </summary>
        QuavaNex.Core.ProcurementReport report;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // The "sales" and "cover" route values arrive as long and are cast to int, with 30 and
            // 15 as defaults.
            int lookback = (int)args.GetLong("sales", SalesDays[2]);
            int cover = (int)args.GetLong("cover", CoverDays[1]);
            // A value not in the list falls back to the default, so sales=45 becomes 30. Without
            // this, IndexOf would hand the dropdown an index of -1.
            if (Array.IndexOf(SalesDays, lookback) < 0) lookback = SalesDays[2];
            if (Array.IndexOf(CoverDays, cover) < 0) cover = CoverDays[1];

            // The export does nothing while report is still null, and writes the stored report
            // through the static ProcurementCsv.
            view.Add(Ui.PageHeader("What to order",
                "Suggested from what you sold and what is left on the shelf. Check it against what you know before you order.",
                Ui.Button("Send on WhatsApp", delegate() { SendOrder(); }, "secondary", "\uE72A"),
                Ui.Button("Export CSV", delegate() { if (report != null) Export.Csv("Save the order list", "Order list " + Services.Today + ".csv", QuavaNex.Core.ReportService.ProcurementCsv(report)); }, "secondary", "\uE896")));

            // Labels follow the array order, so a dropdown's index maps straight back to its day
            // count.
            List<string> salesLabels = new List<string>();
            foreach (int d in SalesDays) salesLabels.Add(d + " days");
            List<string> coverLabels = new List<string>();
            foreach (int d in CoverDays) coverLabels.Add(d + " days");
            DropdownField salesChoice = new DropdownField(salesLabels, Array.IndexOf(SalesDays, lookback)) { name = "order-sales-days" };
            DropdownField coverChoice = new DropdownField(coverLabels, Array.IndexOf(CoverDays, cover)) { name = "order-cover-days" };
            salesChoice.AddToClassList("toolbar__choice");
            coverChoice.AddToClassList("toolbar__choice");
            Action changed = delegate()
            {
                // An index of -1 (no selection) is raised to 0, which falls back to the first
                // entry, 7 days, instead of going out of range.
                Render(SalesDays[Math.Max(0, salesChoice.index)], CoverDays[Math.Max(0, coverChoice.index)]);
            };
            // A change in either dropdown re-renders with both current choices.
            salesChoice.RegisterValueChangedCallback(delegate(ChangeEvent<string> evt) { changed(); });
            coverChoice.RegisterValueChangedCallback(delegate(ChangeEvent<string> evt) { changed(); });

            view.Add(Ui.El("toolbar",
                Ui.Text("Going by the sales of the last", "t-muted"), salesChoice,
                Ui.Text("order enough to last", "t-muted"), coverChoice));

            host = Ui.El(null);
            view.Add(host);
            // The first Render sets report; before it returns, both header buttons see null.
            Render(lookback, cover);
        }

        void SendOrder()
        {
            // Nothing is sent when no report exists yet or the list has no lines; a toast explains
            // why.
            if (report == null || report.Lines.Count == 0)
            {
                Toast.Show("There is nothing on the order list to send.", "danger");
                return;
            }
            // The supplier list is read fresh on each click.
            List<QuavaNex.Core.Supplier> suppliers = Services.Suppliers.List();

            List<string> options = new List<string>();
            options.Add("Every product on the list");
            // A supplier is offered only if some order line names it. The match is by exact name
            // text, not by id, so a line whose supplier name differs in spelling never leads to
            // that supplier's entry.
            foreach (QuavaNex.Core.Supplier supplier in suppliers)
                if (report.Lines.Exists(delegate(QuavaNex.Core.ProcurementLine l) { return l.Supplier == supplier.Name; })) options.Add(supplier.Name);

            // The store name is put into the WhatsApp message along with the chosen lines.
            string chemist = Services.Store.Get().StoreName;
            Form form = new Form();
            // Declared before the closures that close the dialog and assigned when the dialog is
            // shown. The buttons can only be pressed after that, so they always read the real
            // value.
            VisualElement scrim = null;
            Action send = delegate()
            {
                // "Every product on the list" finds no supplier, so the whole list goes out with
                // an empty mobile number. Find returns the first supplier with the chosen name.
                string chosen = form.Get("supplier");
                QuavaNex.Core.Supplier supplier = suppliers.Find(delegate(QuavaNex.Core.Supplier s) { return s.Name == chosen; });
                List<QuavaNex.Core.ProcurementLine> lines = supplier == null
                    ? report.Lines
                    : report.Lines.FindAll(delegate(QuavaNex.Core.ProcurementLine l) { return l.Supplier == supplier.Name; });
                // The dialog is closed before WhatsApp is opened.
                Dialog.Close(scrim);
                Share.OnWhatsApp(supplier != null ? supplier.Mobile : "", QuavaNex.Core.WhatsApp.Order(chemist, lines));
            };

            VisualElement body = Ui.El(null,
                Ui.Text("WhatsApp opens with the order typed out; you press Send there. Choosing a distributor sends only what they delivered last time, to the mobile number on their record.", "t-wrap mb"),
                Ui.El("form-grid", form.Select("supplier", "Send", options, options[0], null, "full")),
                Dialog.Actions(Ui.Button("Cancel", delegate() { Dialog.Close(scrim); }, "secondary", null),
                    Ui.Button("Open WhatsApp", send, "primary", "\uE72A")));
            scrim = Dialog.Show("Send the order on WhatsApp", body, false);
        }

        void Render(int sales, int cover)
        {
            host.Clear();
            // The new report replaces the stored one, so a later send or export follows the
            // dropdowns' current choice.
            report = Services.Reports.Procurement(sales, cover);
            int totalPacks = 0;
            // Adds up the suggested packs across lines; lines of 10, 4 and 6 give 20.
            foreach (QuavaNex.Core.ProcurementLine l in report.Lines) totalPacks += l.Suggested;

            // The cost tile's subtext switches to a count of products without a purchase price
            // whenever WithoutPrice is above zero.
            host.Add(Ui.El("stats",
                Ui.Stat("PRODUCTS TO ORDER", report.Lines.Count.ToString("N0"), "Most urgent first", report.Lines.Count == 0 ? "ok" : "warn", "\uE7BF", null),
                Ui.Stat("PACKS IN ALL", totalPacks.ToString("N0"), "To last " + cover + " days", null, "\uE7B8", null),
                Ui.Stat("ESTIMATED COST", QuavaNex.Core.Money.Format(report.EstimatedPaise), report.WithoutPrice > 0 ? Fmt.Count(report.WithoutPrice, "product has", "products have") + " no purchase price yet" : "At the last purchase prices", null, "\uE8EC", null)));

            VisualElement card = Ui.Card(null, null, "card--flush");
            card.Add(new Table<QuavaNex.Core.ProcurementLine> { RowClick = delegate(QuavaNex.Core.ProcurementLine l) { Nav.Go("/inventory/medicines/" + l.MedicineId); } }
                .Two("PRODUCT", delegate(QuavaNex.Core.ProcurementLine l) { return l.Name; }, delegate(QuavaNex.Core.ProcurementLine l) { return l.Reason; }, 2.6f, 0)
                .Text("IN STOCK", delegate(QuavaNex.Core.ProcurementLine l) { return l.Stock.ToString("N0"); }, 1f, 88, true, null)
                .Text("SOLD", delegate(QuavaNex.Core.ProcurementLine l) { return l.Sold.ToString("0.#"); }, 1f, 70, true, "t-muted")
                .Text("LASTS", delegate(QuavaNex.Core.ProcurementLine l)
                {
                    // The checks run in order. A negative DaysLeft shows a dash even if stock is
                    // zero. Zero stock shows "Out". Otherwise the days are floored, with at least
                    // 1 shown, so 0.4 shows "1 d" and 12.9 shows "12 d".
                    if (l.DaysLeft < 0) return "—";
                    return l.Stock == 0 ? "Out" : Math.Max(1, (int)Math.Floor(l.DaysLeft)) + " d";
                }, 1f, 70, true, "t-muted")
                .Text("ORDER", delegate(QuavaNex.Core.ProcurementLine l) { return l.Suggested.ToString("N0"); }, 1f, 84, true, "t-strong")
                .Text("LAST SUPPLIER", delegate(QuavaNex.Core.ProcurementLine l) { return l.Supplier.Length == 0 ? "—" : l.Supplier; }, 1.3f, 0, false, "t-muted")
                .Text("EST. COST", delegate(QuavaNex.Core.ProcurementLine l) { return l.CostPaise > 0 ? QuavaNex.Core.Money.Format(l.EstimatedPaise) : "—"; }, 1f, 110, true, null)
                .Col("", delegate(QuavaNex.Core.ProcurementLine l) { return Ui.Button("Restock", delegate() { Nav.Go("/inventory/restock?medicine=" + l.MedicineId); }, "secondary", null).Cls("btn--sm"); }, 1f, 100, true)
                .Build(report.Lines, "\uE73E", "Nothing needs ordering",
                    "Going by the last " + sales + " days of sales, the stock in hand lasts " + cover + " days or more.", null));
            host.Add(card);

            // This text describes the calculation made by Services.Reports.Procurement, not by
            // code on this screen, so it must be kept in step with that service.
            host.Add(Ui.Text("How it is worked out: packs sold in the period (returns taken off), divided by the days, gives the sale per day. Enough is suggested to last the days you chose, less what is in stock. A product at or below its reorder level is listed even if it did not sell, and is brought up to twice that level. It cannot know about seasons, a new doctor nearby or a scheme from the distributor: change the numbers as you see fit.", "t-small t-muted t-wrap mt"));
        }
    }

    /// <summary>
    /// Stock that is already past its expiry (write it off) and stock coming due within a chosen window.
    /// </summary>
    [Route("/reports/expiry")]
    public sealed class ExpiryScreen : Screen
    {
        /// <summary>
        /// Keys are strings because the segmented control takes string keys. Their order must match
        /// the labels given alongside them, and every key must parse as a number for Render.
        /// </summary>
        static readonly string[] Windows = { "30", "60", "90", "180", "365" };

        VisualElement host;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // With no "days" value, an expiry report is run just to read its default window;
            // Render then runs another.
            int window = (int)args.GetLong("days", Services.Reports.Expiry(null).Days);
            // A window outside the list, such as 45, still drives the report but leaves no segment
            // selected.
            string active = Array.IndexOf(Windows, window.ToString()) >= 0 ? window.ToString() : null;

            view.Add(Ui.PageHeader("Stock expiry", "Expired stock to pull off the shelf, and batches to sell or return soon."));

            view.Add(Ui.El("toolbar",
                Ui.Text("Show batches expiring within", "t-muted"),
                Ui.Segmented(Windows, new string[] { "30 days", "60 days", "90 days", "6 months", "1 year" }, active, delegate(string key) { Render(int.Parse(key)); })));

            host = Ui.El(null);
            view.Add(host);
            Render(window);
        }

        void Render(int days)
        {
            // Both tables come from a fresh report for the chosen window each time a segment is
            // picked.
            QuavaNex.Core.ExpiryReport expiry = Services.Reports.Expiry(days);
            host.Clear();

            // The badge turns "danger" when anything has expired. DaysLeft is negative for these
            // batches, so it is negated for display: -12 shows "12 days ago".
            VisualElement expired = Ui.Card("Expired — remove from sale", Ui.Badge(expiry.Expired.Count.ToString(), expiry.Expired.Count > 0 ? "danger" : "ok"), "card--flush");
            // This table has no row click; its action is the Write off button. The button passes
            // the batch's id, number, quantity, medicine name and loose quantity to the write-off
            // dialog.
            expired.Add(new Table<QuavaNex.Core.ExpiringBatch>()
                .Two("MEDICINE", delegate(QuavaNex.Core.ExpiringBatch b) { return b.MedicineName; }, delegate(QuavaNex.Core.ExpiringBatch b) { return b.Pack; }, 2.2f, 0)
                .Text("BATCH", delegate(QuavaNex.Core.ExpiringBatch b) { return b.BatchNo; }, 1.1f, 0, false, null)
                .Col("EXPIRED", delegate(QuavaNex.Core.ExpiringBatch b) { return Ui.Badge(QuavaNex.Core.Dates.ExpiryLabel(b.ExpiryDate) + " · " + (-b.DaysLeft) + " days ago", "danger"); }, 1.5f, 0, false)
                .Text("QTY", delegate(QuavaNex.Core.ExpiringBatch b) { return Fmt.Stock(b.Qty, b.LooseQty); }, 1f, 88, true, "t-strong")
                .Text("COST VALUE", delegate(QuavaNex.Core.ExpiringBatch b) { return QuavaNex.Core.Money.Format(b.ValueCostPaise); }, 1f, 120, true, null)
                .Col("", delegate(QuavaNex.Core.ExpiringBatch b) { return Ui.Button("Write off", delegate() { WriteOffDialog.Show(b.BatchId, b.BatchNo, b.Qty, b.MedicineName, b.LooseQty); }, "danger", null).Cls("btn--sm"); }, 1f, 108, true)
                .Build(expiry.Expired, "\uE73E", "No expired stock on the shelf", null, null));
            host.Add(expired);

            // Expired stock is valued at cost, while stock coming due is valued at MRP, since it
            // may still be sold.
            VisualElement soon = Ui.Card("Expiring within " + days + " days", Ui.Badge(expiry.Expiring.Count.ToString(), expiry.Expiring.Count > 0 ? "warn" : "ok"), "card--flush");
            // Rows open the medicine's page. A DaysLeft of 0 reads "today"; anything else reads,
            // for example, "in 14 days".
            soon.Add(new Table<QuavaNex.Core.ExpiringBatch> { RowClick = delegate(QuavaNex.Core.ExpiringBatch b) { Nav.Go("/inventory/medicines/" + b.MedicineId); } }
                .Two("MEDICINE", delegate(QuavaNex.Core.ExpiringBatch b) { return b.MedicineName; }, delegate(QuavaNex.Core.ExpiringBatch b) { return b.Pack; }, 2.2f, 0)
                .Text("BATCH", delegate(QuavaNex.Core.ExpiringBatch b) { return b.BatchNo; }, 1.1f, 0, false, null)
                .Col("EXPIRES", delegate(QuavaNex.Core.ExpiringBatch b) { return Ui.Badge(QuavaNex.Core.Dates.ExpiryLabel(b.ExpiryDate) + " · " + (b.DaysLeft == 0 ? "today" : "in " + b.DaysLeft + " days"), "warn"); }, 1.5f, 0, false)
                .Text("QTY", delegate(QuavaNex.Core.ExpiringBatch b) { return Fmt.Stock(b.Qty, b.LooseQty); }, 1f, 88, true, "t-strong")
                .Text("MRP VALUE", delegate(QuavaNex.Core.ExpiringBatch b) { return QuavaNex.Core.Money.Format(b.ValueMrpPaise); }, 1f, 120, true, null)
                .Build(expiry.Expiring, "\uE73E", "Nothing expiring in this window", null, null));
            host.Add(soon);
        }
    }
}
