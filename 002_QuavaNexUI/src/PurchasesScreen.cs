/*
 * Lists supplier bills and debit notes for a chosen period, shows one bill or one note in full,
 * and builds a debit note from stock batches typed into a grid. The list screen builds its period
 * choices once from Period.Choices and redraws its host element whenever the dropdown changes. The
 * bill and note screens each load one record by the route id and share PurchaseTables for their
 * lines and totals. The return screen keeps the typed quantity and rate per batch id across
 * redraws, recomputes the credit on every edit, and sends the same lines to the purchase service
 * on save, mapping any error back to the row or field that raised it. Amounts stay in paise as
 * long throughout and are only formatted for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>The invoices suppliers sent in, and the stock sent back: one GST each way, dated.</summary>
    [Route("/purchases")]
    public sealed class PurchasesScreen : Screen
    {
        /// <summary>
        /// Holds the stats and tables so that a period change can clear and refill just this part,
        /// leaving the header and dropdown in place.
        /// </summary>
        private VisualElement host;

        public override void Build(VisualElement view, RouteArgs args)
        {
            view.Add(Ui.PageHeader("Purchase bills",
                "The invoices of your suppliers, as entered, and the goods you sent back. This is the purchase side of your GST.",
                Ui.Button("GST working", () => Nav.Go("/reports/gst"), "secondary", "\uE8A5"),
                Ui.Button("Send goods back", () => Nav.Go("/purchases/return"), "secondary", "\uE72C"),
                Ui.Button("Enter a purchase bill", () => Nav.Go("/purchases/new"), "primary", "\uE710")));

            // The periods list is built once per Build, and the dropdown labels are taken from it
            // in the same order, so a dropdown index is also an index into periods.
            var periods = Period.Choices(Screen.Services.Today);
            var choices = new List<string>();
            foreach (var period in periods) choices.Add(period.Label);

            var choice = new DropdownField(choices, 0) { name = "purchases-period" };
            choice.AddToClassList("toolbar__choice--wide");
            // Math.Max keeps the lookup in range when the dropdown reports index -1 for no
            // selection, falling back to the first period.
            choice.RegisterValueChangedCallback(evt => App.Guard(() => Render(periods[Math.Max(0, choice.index)])));

            view.Add(Ui.El("toolbar", Ui.Text("Invoices dated in", "t-muted"), choice));
            host = Ui.El(null);
            view.Add(host);
            // The first choice is the current month, so the screen opens on this month's bills.
            Render(periods[0]);
        }

        private void Render(Period period)
        {
            // Clearing first means each period change replaces the previous stats and tables
            // instead of stacking below them.
            host.Clear();
            var bills = Screen.Services.Purchases.List(period.From, period.To);
            var returns = Screen.Services.Purchases.ListReturns(period.From, period.To);

            // Totals are summed in paise as long, so no rounding happens until Money.Format turns
            // them into text.
            long value = 0;
            long tax = 0;
            long sentBack = 0;
            foreach (var bill in bills)
            {
                value += bill.TotalPaise;
                tax += bill.GstPaise;
            }
            foreach (var note in returns)
            {
                sentBack += note.TotalPaise;
            }

            // The SENT BACK stat gets the "warn" style only when at least one debit note falls in
            // the period.
            host.Add(Ui.El("stats",
                Ui.Stat("PURCHASE BILLS", bills.Count.ToString("N0"), period.Label, null, "\uE8A5"),
                Ui.Stat("BOUGHT", Money.Format(value), "GST in it " + Money.Format(tax), null, "\uE7B8"),
                Ui.Stat("SENT BACK", Money.Format(sentBack), Fmt.Count(returns.Count, "debit note"), returns.Count > 0 ? "warn" : null, "\uE72C")));

            var card = Ui.Card("Purchase bills", null, "card--flush");
            // Each row opens the full bill by its Id. The empty state keeps a button to enter a
            // bill, so an empty period still offers the next step.
            card.Add(new Table<Purchase>
            {
                RowClick = p => Nav.Go("/purchases/bill/" + p.Id),
            }.Text("DATE", p => Dates.Pretty(p.InvoiceDate), 1f, 120f, false, "t-muted")
                .Two("INVOICE", p => p.InvoiceNo, p => Fmt.Count(p.LineCount, "line"), grow: 1.2f)
                .Two("SUPPLIER", p => p.SupplierName, p => p.SupplierGstin.Length > 0 ? "GSTIN " + p.SupplierGstin : "No GST number on record", grow: 2)
                .Text("TAX", p => p.Interstate ? "IGST" : "CGST + SGST", 1f, 110f, false, "t-muted")
                .Text("TAXABLE", p => Money.Format(p.TaxablePaise), 1f, 120f, true, null)
                .Text("GST", p => Money.Format(p.GstPaise), 1f, 110f, true, null)
                .Text("TOTAL", p => Money.Format(p.TotalPaise), 1f, 130f, true, "t-strong")
                .Build(bills, "\uE8A5", "No purchase bill in this period",
                    "Enter each supplier's invoice as it arrives: the stock, the purchase register and the GST input credit all come from it.",
                    Ui.Button("Enter a purchase bill", () => Nav.Go("/purchases/new"), "primary", null)));
            host.Add(card);

            // The debit note card is drawn only when the period has returns; otherwise nothing is
            // shown for them.
            if (returns.Count > 0)
            {
                var notes = Ui.Card("Goods sent back (debit notes)", null, "card--flush");
                notes.Add(new Table<PurchaseReturn> { RowClick = r => Nav.Go("/purchases/note/" + r.Id) }
                    .Text("DATE", r => Dates.Pretty(r.CreatedAt), 1f, 120f, false, "t-muted")
                    .Two("DEBIT NOTE", r => r.ReturnNo, r => Fmt.Count(r.LineCount, "line"), grow: 1.2f)
                    .Two("SUPPLIER", r => r.SupplierName, r => r.Reason, grow: 2)
                    .Text("TAXABLE", r => Money.Format(r.TaxablePaise), 1f, 120f, true, null)
                    .Text("GST", r => Money.Format(r.GstPaise), 1f, 110f, true, null)
                    .Text("TOTAL", r => Money.Format(r.TotalPaise), 1f, 130f, true, "t-strong")
                    .Build(returns, "\uE72C", "Nothing sent back"));
                host.Add(notes);
            }
        }
    }

    /// <summary>A month, a calendar quarter or an Indian financial year, all in the period one purchase-side number can cover.</summary>
    internal sealed class Period
    {
        public string Label;
        public string From;
        public string To;

        /// <summary>
        /// Builds twelve months, then four calendar quarters, then two financial years, each group
        /// newest first, all counted back from the given day.
        /// </summary>
        public static List<Period> Choices(string today)
        {
            var inv = CultureInfo.InvariantCulture;
            var day = Dates.ParseDay(today);

            var periods = new List<Period>();

            // Starts from the first day of the current month. Each step goes back one month, and
            // the last day is the next month's first day minus one, so February ends on the 28th
            // or 29th as the year requires.
            var month = new DateTime(day.Year, day.Month, 1);
            for (var m = 0; m < 12; m++)
            {
                var start = month.AddMonths(-m);
                periods.Add(new Period
                {
                    Label = start.ToString("MMMM yyyy", inv),
                    From = Dates.Day(start),
                    To = Dates.Day(start.AddMonths(1).AddDays(-1)),
                });
            }

            // Rounds the month down to the first month of its quarter: for month 8, (8 - 1) / 3 *
            // 3 + 1 = 7, so the quarter is July to September.
            var quarter = new DateTime(day.Year, ((day.Month - 1) / 3 * 3) + 1, 1);
            for (var q = 0; q < 4; q++)
            {
                // Each earlier quarter starts three months before the last one, and it ends the
                // day before the following quarter starts.
                var start = quarter.AddMonths(-3 * q);
                var end = start.AddMonths(3).AddDays(-1);
                periods.Add(new Period
                {
                    Label = "Quarter " + start.ToString("MMM", inv) + " – " + end.ToString("MMM yyyy", inv),
                    From = Dates.Day(start),
                    To = Dates.Day(end),
                });
            }

            // The Indian financial year runs 1 April to 31 March.
            var firstYear = day.Month >= 4 ? day.Year : day.Year - 1;
            // Two years are listed: the one containing today and the one before. In January to
            // March, firstYear is the previous calendar year, so the current financial year still
            // begins last April.
            for (var y = 0; y < 2; y++)
            {
                var year = firstYear - y;
                // The label joins the start year with the last two digits of the next year,
                // zero-padded, so a year ending in 99 is followed by 00.
                periods.Add(new Period
                {
                    Label = "Financial year " + year + "-" + ((year + 1) % 100).ToString("00", inv),
                    From = year + "-04-01",
                    To = (year + 1) + "-03-31",
                });
            }

            return periods;
        }
    }

    /// <summary>One purchase bill: every line with its GST, and the invoice is the GST input credit.</summary>
    [Route("/purchases/bill/:id")]
    public sealed class PurchaseScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The bill is loaded by the numeric id taken from the route.
            var purchase = Screen.Services.Purchases.Get(args.GetLong("id"));

            view.Add(Ui.BackLink("Purchase bills", "/purchases"));
            // Passing the supplier id to the return screen preselects that supplier in its
            // dropdown.
            view.Add(Ui.PageHeader("Invoice " + purchase.InvoiceNo,
                purchase.SupplierName + "  ·  dated " + Dates.Pretty(purchase.InvoiceDate),
                Ui.Button("Send goods back", () => Nav.Go("/purchases/return?supplier=" + purchase.SupplierId), "secondary", "\uE72C"),
                Ui.Button("Enter another", () => Nav.Go("/purchases/new"), "primary", "\uE710")));

            var head = Ui.Card();
            head.Add(Ui.El("kv kv--4",
                Ui.KeyValue("SUPPLIER", purchase.SupplierName),
                Ui.KeyValue("SUPPLIER'S GSTIN", purchase.SupplierGstin.Length > 0 ? purchase.SupplierGstin : "Not on record"),
                Ui.KeyValue("TAX CHARGED", purchase.Interstate ? "IGST" : "CGST + SGST"),
                Ui.KeyValue("ENTERED", Dates.PrettyStamp(purchase.CreatedAt))));
            // The note line is added only when the bill carries a note.
            if (purchase.Note.Length > 0) head.Add(Ui.Text(purchase.Note, "t-muted t-wrap mb"));
            view.Add(head);

            // purchase: true adds the discount and MRP columns, which only bills show.
            view.Add(PurchaseTables.Items(purchase.Items, purchase: true));
            view.Add(PurchaseTables.Totals(purchase.TaxablePaise, purchase.GstPaise, purchase.RoundOffPaise, purchase.TotalPaise, purchase.Interstate));
        }
    }

    /// <summary>The lines of a purchase or a debit note: what, how many, at what rate, and the GST each one carries.</summary>
    internal static class PurchaseTables
    {
        /// <summary>
        /// Builds the shared line table. Every row opens the medicine it refers to, and the
        /// purchase flag decides whether the DISC and MRP columns come between RATE and GST.
        /// </summary>
        public static VisualElement Items(List<PurchaseItem> items, bool purchase)
        {
            var table = Ui.Card(null, null, "card--flush");
            var grid = new Table<PurchaseItem> { RowClick = i => Nav.Go("/inventory/medicines/" + i.MedicineId) }
                .Two("PRODUCT", i => i.MedicineName, i => i.Pack + (i.HsnCode.Length > 0 ? " · HSN " + i.HsnCode : ""), grow: 2.4f)
                .Two("BATCH", i => i.BatchNo.Length > 0 ? i.BatchNo : "—", i => "exp " + Dates.ExpiryLabel(i.ExpiryDate), grow: 1.1f)
                .Text("QTY", i => i.Qty.ToString("N0") + (i.FreeQty > 0 ? " + " + i.FreeQty + " free" : ""), 1f, 110f, true, null)
                .Text("RATE", i => Money.Format(i.RatePaise), 1f, 100f, true, null);
            // Debit note lines skip these two columns. A zero discount is shown as a dash.
            if (purchase)
                grid = grid.Text("DISC", i => i.DiscountBp > 0 ? Cells.Rate(i.DiscountBp) : "—", 1f, 70f, true, "t-muted")
                           .Text("MRP", i => Money.Format(i.MrpPaise), 1f, 100f, true, "t-muted");
            grid = grid.Text("GST", i => Cells.Rate(i.GstRateBp), 1f, 70f, true, "t-muted")
                       .Text("TAXABLE", i => Money.Format(i.TaxablePaise), 1f, 120f, true, null)
                       .Text("TAX", i => Money.Format(i.GstPaise), 1f, 100f, true, null);
            table.Add(grid.Build(items, "\uE7B8", "No lines"));
            return table;
        }

        /// <summary>
        /// Shows the tax as IGST when interstate. Otherwise it splits the GST into two halves, with
        /// any odd paisa going to the second half: 1001 paise shows as 500 + 501.
        /// </summary>
        public static VisualElement Totals(long taxable, long gst, long roundOff, long total, bool interstate)
        {
            var card = Ui.Card();
            var bar = Ui.El("kv kv--4",
                Ui.KeyValue("TAXABLE VALUE", Money.Format(taxable)),
                interstate ? Ui.KeyValue("IGST", Money.Format(gst)) : Ui.KeyValue("CGST + SGST", Money.Format(gst / 2) + " + " + Money.Format(gst - gst / 2)),
                Ui.KeyValue("ROUND OFF", roundOff == 0 ? "—" : Money.Format(roundOff)),
                Ui.KeyValue("TOTAL", Money.Format(total)));
            card.Add(bar);
            return card;
        }
    }

    /// <summary>Send stock back to a supplier: expired, damaged or unwanted, out at the rate it came in, with the GST to match.</summary>
    [Route("/purchases/return")]
    public sealed class SupplierReturnScreen : Screen
    {
        /// <summary>
        /// The first dropdown entry, which stands for no supplier chosen. Save maps its index to a
        /// null SupplierId.
        /// </summary>
        private const string ChooseSupplier = "Choose the supplier";

        /// <summary>
        /// WhichKeys and WhichLabels are parallel: the key at each index is what Returnable
        /// receives, and the label at the same index is what the segmented control shows.
        /// </summary>
        private static readonly string[] WhichKeys = { "expired", "near", "all" };
        private static readonly string[] WhichLabels = { "Expired", "Expired and expiring soon", "All stock" };

        /// <summary>
        /// Starts on expired and near-expiry stock. Render and the empty-state text both branch on
        /// this key.
        /// </summary>
        private string which = "near";
        private string filter = "";
        private List<ReturnableBatch> shown = new List<ReturnableBatch>();
        /// <summary>
        /// Every batch seen in any render, keyed by batch id. It is never cleared, so a quantity
        /// typed for a batch that a later filter hides still counts in the totals and the saved
        /// lines.
        /// </summary>
        private readonly Dictionary<long, ReturnableBatch> known = new Dictionary<long, ReturnableBatch>();
        /// <summary>
        /// Raw text typed in the SEND BACK and RATE boxes, keyed by batch id. It is kept across
        /// redraws so that searching or switching filters does not lose entries.
        /// </summary>
        private readonly Dictionary<long, string> qty = new Dictionary<long, string>();
        private readonly Dictionary<long, string> rate = new Dictionary<long, string>();
        /// <summary>
        /// Labels of the rows currently drawn only, which is why Render rebuilds both maps each
        /// time.
        /// </summary>
        private readonly Dictionary<long, Label> rowErrors = new Dictionary<long, Label>();
        private readonly Dictionary<long, Label> rowAmounts = new Dictionary<long, Label>();

        private Form form;
        private List<Supplier> suppliers;
        private List<string> supplierNames;
        private VisualElement host;
        private Label sum;

        public override void Build(VisualElement view, RouteArgs args)
        {
            suppliers = Screen.Services.Suppliers.List();
            // The placeholder sits at index 0, so supplier i is at index i + 1 in supplierNames,
            // which Save relies on.
            supplierNames = new List<string> { ChooseSupplier };
            var given = ChooseSupplier;
            foreach (var supplier in suppliers)
            {
                supplierNames.Add(supplier.Name);
                // Preselects the supplier whose id came in the route's "supplier" argument;
                // otherwise the placeholder stays.
                if (supplier.Id == args.GetLong("supplier")) given = supplier.Name;
            }

            view.Add(Ui.BackLink("Purchase bills", "/purchases"));
            view.Add(Ui.PageHeader("Send goods back to a supplier",
                "Expired, damaged or unwanted stock leaves the shelf under a debit note, with the value and GST the supplier is to credit."));

            form = new Form();
            var head = Ui.Card();
            head.Add(Ui.El("form-grid",
                form.Select("supplier_id", "Supplier *", supplierNames, given, null, "third"),
                form.Select("reason", "Reason", PurchaseService.ReturnReasons, PurchaseService.ReturnReasons[0], null, "third"),
                form.Text("note", "Note", "", null, null, false, false, 0, "third")));
            view.Add(head);

            // Each search keystroke stores the text and redraws the grid from the service with the
            // current filter.
            Ui.Search("Find a product", text => { filter = text; Render(); }, out var search, 180);
            var body = Ui.Card("Stock to send back", Ui.Button("Fill in all the expired stock shown", FillExpired, "ghost", "\uE73E").Cls("btn--sm"));
            body.Add(Ui.El("toolbar", Ui.Segmented(WhichKeys, WhichLabels, which, key => { which = key; Render(); }), search));
            host = Ui.El(null);
            body.Add(form.Custom("lines", null, host));

            sum = Ui.Text("", "t-strong");
            // The button is declared first so that the click lambda can refer to it; C# rejects
            // capturing a local in its own initializer. Ui.Busy gets the button that
            // App.Safe(Save) runs under.
            Button save = null;
            save = Ui.Button("Make the debit note", () => Ui.Busy(save, "Saving…", App.Safe(Save)), "primary", "\uE73E").Cls("btn--lg");
            body.Add(Ui.El("row gap mt", save, sum));
            view.Add(body);
            Render();
        }

        private void FillExpired()
        {
            // Works only on the batches in the current view that are marked Expired, setting each
            // one's quantity to its whole stock. Rates are left as they are. The invariant culture
            // keeps the number free of group separators, so int.TryParse in Recompute reads it
            // back.
            foreach (var batch in shown)
            {
                if (batch.Expired) qty[batch.BatchId] = batch.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            Render();
        }

        private void Render()
        {
            // Rows are rebuilt from scratch, so the label maps are cleared with them, and the new
            // labels are registered below.
            host.Clear();
            rowErrors.Clear();
            rowAmounts.Clear();

            shown = Screen.Services.Purchases.Returnable(which, filter);
            // Adds or refreshes the batches in known, so Lines and Recompute can find any batch
            // shown so far.
            foreach (var batch in shown) known[batch.BatchId] = batch;

            if (shown.Count == 0)
            {
                host.Add(Ui.Empty("\uE73E", which == "all" ? "No stock matches" : "Nothing here to send back",
                    which == "expired" ? "No expired stock is on the shelf." : which == "near" ? "Nothing has expired or is close to it." : null));
                // Recompute still runs with no rows, so the summary reflects quantities typed
                // earlier for batches now hidden.
                Recompute();
                return;
            }

            var grid = Ui.El("table");
            grid.Add(Ui.El("table__head",
                Cells.Head("PRODUCT"), Cells.Head("EXPIRY", 176), Cells.Head("IN STOCK", 90, true),
                Cells.Head("SEND BACK", 100), Cells.Head("RATE", 100), Cells.Head("GST", 70, true), Cells.Head("CREDIT", 120, true)));
            foreach (var batch in shown)
            {
                var current = batch;
                // Missing entries give a null quantity, which leaves the box empty. A missing rate
                // falls back to the batch cost as input text, or stays blank when the cost is
                // zero.
                qty.TryGetValue(batch.BatchId, out var sendQty);
                if (!rate.TryGetValue(batch.BatchId, out var sendRate))
                    sendRate = batch.CostPaise > 0 ? Money.Input(batch.CostPaise) : "";

                var error = Ui.Text("", "cart-error");
                var amount = Ui.Text("", "t-strong");
                rowErrors[batch.BatchId] = error;
                rowAmounts[batch.BatchId] = amount;

                // Every edit stores the raw text and recomputes at once. current is the batch for
                // this row, used by the callback.
                var qtyBox = Cells.Box(sendQty, "0", v => { qty[current.BatchId] = v; Recompute(); }, true);
                qtyBox.name = "return-qty-" + batch.BatchId;

                grid.Add(Ui.El("table__row",
                    Cells.Cell(Ui.El(null,
                        Ui.Text(batch.MedicineName + (batch.Pack.Length > 0 ? " · " + batch.Pack : ""), "t-strong t-wrap"),
                        Ui.Text((batch.BatchNo.Length > 0 ? "Batch " + batch.BatchNo : "No batch number") + (batch.LastSupplierName.Length > 0 ? " · from " + batch.LastSupplierName : ""), "table__sub"),
                        error)),
                    Cells.Cell(Fmt.ExpiryBadge(batch.ExpiryDate, Screen.Services.Today, 90), 176, false),
                    Cells.Cell(Ui.Text(batch.Qty.ToString("N0")), 90, right: true),
                    Cells.Cell(qtyBox, 100, right: false),
                    Cells.Cell(Cells.Box(sendRate, "0.00", v => { rate[current.BatchId] = v; Recompute(); }, true), 100, right: false),
                    Cells.Cell(Ui.Text(Cells.Rate(batch.GstRateBp), "t-muted"), 70, right: true),
                    Cells.Cell(amount, 120, right: true)));
            }
            host.Add(grid);
            Recompute();
        }

        /// <summary>
        /// Turns every non-blank typed quantity for a known batch into an input line, carrying the
        /// typed rate, which may be null. When order is given, it receives the batch ids in the
        /// same sequence as the lines, so a line index can be traced back to its row.
        /// </summary>
        private List<PurchaseReturnLineInput> Lines(List<long> order)
        {
            var lines = new List<PurchaseReturnLineInput>();
            foreach (var entry in qty)
            {
                if (string.IsNullOrWhiteSpace(entry.Value) || !known.ContainsKey(entry.Key)) continue;
                rate.TryGetValue(entry.Key, out var given);
                lines.Add(new PurchaseReturnLineInput { BatchId = entry.Key, Qty = entry.Value, Rate = given });
                order?.Add(entry.Key);
            }
            return lines;
        }

        /// <summary>
        /// Resets every drawn row's credit to a dash, then fills in only the rows whose quantity
        /// parses as a whole number of at least 1. Rows with no drawn label still add to the
        /// totals.
        /// </summary>
        private void Recompute()
        {
            long taxable = 0;
            long tax = 0;
            int pieces = 0;
            foreach (var amount in rowAmounts) amount.Value.text = "—";

            foreach (var line in Lines(null))
            {
                var batch = known[line.BatchId];
                if (!int.TryParse(line.Qty.Trim(), out var q) || q < 1) continue;

                // A blank rate falls back to the batch cost. Three packs at 12050 paise give net =
                // 36150, and the row shows net plus the GST that PurchaseService.Tax works out at
                // the batch's GstRateBp.
                long perPack = string.IsNullOrWhiteSpace(line.Rate) ? batch.CostPaise : Cells.Paise(line.Rate);
                long net = q * perPack;
                long gst = PurchaseService.Tax(net, batch.GstRateBp);
                pieces += q;
                taxable += net;
                tax += gst;
                if (rowAmounts.TryGetValue(line.BatchId, out var amount)) amount.text = Money.Format(net + gst);
            }
            // pieces counts packs, not lines, so the prompt stays until at least one valid
            // quantity is typed.
            sum.text = pieces == 0 ? "Type how many packs go back against each batch."
                : Fmt.Count(pieces, "pack") + " · " + Money.Format(taxable) + " + GST " + Money.Format(tax) + " = " + Money.Format(taxable + tax) + " to be credited";
        }

        private void Save()
        {
            // Clears earlier messages from both the form and the rows first, so only this
            // attempt's errors remain.
            form.ClearErrors();
            foreach (var error in rowErrors.Values) error.text = "";

            // Subtracting 1 undoes the placeholder's offset. The placeholder gives -1 and an
            // unknown name gives -2, and both become a null SupplierId. IndexOf finds the first
            // matching name, so of two suppliers with the same name the first is used.
            int pick = supplierNames.IndexOf(form.Get("supplier_id")) - 1;
            var order = new List<long>();
            var input = new PurchaseReturnInput
            {
                SupplierId = pick >= 0 && pick < suppliers.Count ? suppliers[pick].Id : (long?)null,
                Reason = form.Get("reason"),
                Note = form.Get("note"),
                Lines = Lines(order),
            };

            long id;
            // The service returns the new note's id, or throws AppException, whose Field is used
            // to pick where the message is shown.
            try { id = Screen.Services.Purchases.Return(input); }
            catch (AppException error)
            {
                // When the error names a line index that matches an entry of order, the message
                // goes under that batch's row and in a toast. Otherwise it goes to a form field,
                // or to the general error display when no field matches.
                var line = Cells.LineOf(error.Field);
                if (line >= 0 && line < order.Count && rowErrors.TryGetValue(order[line], out var label))
                {
                    label.text = error.Message;
                    Toast.Show(error.Message, "danger");
                }
                else if (!form.ShowFieldError(error)) App.ShowError(error);
                return;
            }

            Toast.Show("Debit note made. The stock has left the shelf.", "ok");
            // Opens the new debit note so it can be read or handed over straight away.
            Nav.Go("/purchases/note/" + id);
        }
    }

    /// <summary>One debit note: the stock sent back to a supplier, with the GST to be credited.</summary>
    [Route("/purchases/note/:id")]
    public sealed class DebitNoteScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The note is loaded by the numeric id taken from the route.
            var note = Screen.Services.Purchases.GetReturn(args.GetLong("id"));

            view.Add(Ui.BackLink("Purchase bills", "/purchases"));
            view.Add(Ui.PageHeader("Debit note " + note.ReturnNo, note.SupplierName + "  ·  " + Dates.PrettyStamp(note.CreatedAt),
                Ui.Button("Send more back", () => Nav.Go("/purchases/return?supplier=" + note.SupplierId), "secondary", "\uE72C")));

            var head = Ui.Card();
            head.Add(Ui.El("kv kv--4",
                Ui.KeyValue("SUPPLIER", note.SupplierName),
                Ui.KeyValue("SUPPLIER'S GSTIN", note.SupplierGstin.Length > 0 ? note.SupplierGstin : "Not on record"),
                Ui.KeyValue("REASON", note.Reason),
                Ui.KeyValue("TAX", note.Interstate ? "IGST" : "CGST + SGST")));
            if (note.Note.Length > 0) head.Add(Ui.Text(note.Note, "t-muted t-wrap mb"));
            head.Add(Ui.Text("Give the supplier this number with the goods. Their credit note should show the same value and tax; your accountant takes the tax off your input credit for the period.", "t-small t-muted t-wrap"));
            view.Add(head);

            // purchase: false drops the discount and MRP columns. Round-off is passed as 0, so
            // that cell shows a dash.
            view.Add(PurchaseTables.Items(note.Items, purchase: false));
            view.Add(PurchaseTables.Totals(note.TaxablePaise, note.GstPaise, 0, note.TotalPaise, note.Interstate));
        }
    }

    /// <summary>A spreadsheet out to the user's disk.</summary>
    internal static class Export
    {
        public static void Csv(string title, string fileName, string csv)
        {
            // A null path is taken as nothing saved, so no toast appears.
            string path = Platform.FileDialogs.SaveText(title, fileName, "CSV file (opens in Excel)", "csv", csv);
            if (path != null) Toast.Show("Saved to " + path, "ok");
        }
    }
}
