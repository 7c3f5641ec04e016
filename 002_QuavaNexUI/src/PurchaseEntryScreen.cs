/*
 * Builds a purchase-invoice form in which every field writes straight into one static draft, so
 * what was typed outlives leaving the route until a save succeeds or "Start again" replaces it.
 * Build reads the suppliers, lays out the invoice fields, the product search and the lines table,
 * then draws lines and the tax note. RenderLines rebuilds the rows together with three lists kept
 * in line order, and Recompute turns the draft into a PurchaseInput through Input and asks
 * Services.Purchases.Totals for the figures. Search text feeds RunSearch, and Enter adds a barcode
 * match or the first result through AddLine. Save passes the same Input to
 * Services.Purchases.Create and routes a failure to its line or field.
 */
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    // ====================================================================
    // Purchase entry: purchases/new route.
    // ====================================================================
    [Route("/purchases/new")]
    public sealed class PurchaseEntryScreen : Screen
    {
        /// <summary>
        /// Sits at index 0 of supplierNames ahead of every real supplier, and Chosen depends on
        /// that one-place offset.
        /// </summary>
        const string ChooseSupplier = "Choose the supplier";
        static readonly string[] TaxChoices = { "As the GST numbers say", "CGST + SGST (same state)", "IGST (another state)" };
        static readonly List<string> GstChoices = new List<string>() { "0%", "5%", "12%", "18%", "28%", "40%" };
        /// <summary>
        /// These strings must equal the TaxChoices entries exactly, because the draft keeps the
        /// chosen text and ShowTax and Input compare it by string equality.
        /// </summary>
        const string TaxAuto = "As the GST numbers say";
        const string TaxLocal = "CGST + SGST (same state)";
        const string TaxIgst = "IGST (another state)";
        const string PayLater = "To be paid later";
        static readonly string[] PaymentChoices =
            { PayLater, "Paid on delivery: cash", "Paid on delivery: UPI", "Paid on delivery: bank transfer", "Paid on delivery: cheque" };
        /// <summary>
        /// Paired with PaymentChoices by position: Input finds the chosen payment's index and takes
        /// the entry at the same index here, so PayLater pairs with the first entry and "Paid on
        /// delivery: UPI" with "upi".
        /// </summary>
        static readonly string[] PaidByModes = { "", "cash", "upi", "bank", "cheque" };

        // One invoice in progress until it is saved; survives leaving and coming back.
        static Draft draft = new Draft();

        Form form;
        List<Supplier> suppliers;
        List<string> supplierNames;
        TextField search;
        /// <summary>
        /// The next three lists are filled by RenderLines in draft.Lines order, so index i is line
        /// i; Recompute and Save read them by that index.
        /// </summary>
        readonly List<Label> amounts = new List<Label>();
        readonly List<Label> errors = new List<Label>();
        readonly List<TextField> batchBoxes = new List<TextField>();
        VisualElement resultsHost;
        VisualElement linesHost;
        Label taxNote, sumLines, sumTaxable, sumGst, sumTotal;
        /// <summary>
        /// At most eight results of the last search; Enter falls back to the first of them.
        /// </summary>
        List<SearchResult> results = new List<SearchResult>();

        /// <summary>
        /// Holds each cell as typed text; parsing and checking are left to the purchase service
        /// through Input.
        /// </summary>
        sealed class DraftLine
        {
            public long MedicineId;
            public string Name = "", Detail = "";
            public string Batch = "", Expiry = "", Qty = "", Free = "", Rate = "", Disc = "", Mrp = "", Gst = "5%";
        }
        sealed class Draft
        {
            public string Supplier = ChooseSupplier, InvoiceNo = "", InvoiceDate = "", InvoiceTotal = "", Note = "";
            public string Tax = TaxAuto, Payment = PayLater;
            public readonly List<DraftLine> Lines = new List<DraftLine>();
        }

        public override void Build(VisualElement view, RouteArgs args)
        {
            suppliers = Services.Suppliers.List();
            supplierNames = new List<string> { ChooseSupplier };
            foreach (Supplier supplier in suppliers)
                supplierNames.Add(supplier.Name);
            // A supplier kept in the draft but no longer on record falls back to the placeholder,
            // so Chosen never points at a missing entry.
            if (!supplierNames.Contains(draft.Supplier))
                draft.Supplier = ChooseSupplier;
            // An empty date becomes today's date written day/month/year with an invariant culture,
            // e.g. day 5 of month 3 gives "05/03/" and the four-digit year.
            if (draft.InvoiceDate.Length == 0)
                draft.InvoiceDate = Dates.ParseDay(Services.Today).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

            view.Add(Ui.BackLink("Purchase bills", "/purchases"));
            view.Add(Ui.PageHeader("Enter a purchase bill",
                "Type the supplier's invoice as it is printed. Every line goes into stock, and the invoice is kept for the purchase register and GST.",
                Ui.Button("Start again", () => { draft = new Draft(); Nav.Reload(); }, "ghost", "\uE74D")));
            if (suppliers.Count == 0)
                view.Add(Ui.Notice("warn",
                    "No supplier is on record yet. Add the supplier first, then come back: what you type here is kept.", "/inventory/suppliers", "Suppliers"));

            // A new Form on each Build, because the fields are recreated from the draft each time.
            form = new Form();
            VisualElement head = Ui.Card("Invoice");
            VisualElement supplierRow = form.Select("supplier_id", "Supplier *", supplierNames, draft.Supplier, null, "third");
            VisualElement taxRow = form.Select("tax", "Tax charged on it", TaxChoices, draft.Tax, null, "third");
            taxNote = Ui.Text("", "t-small t-muted t-wrap");
            head.Add(Ui.El("form-grid", supplierRow, form.Text("invoice_no", "Invoice number *", draft.InvoiceNo, null, null, false, false, 0, "third"),
                form.Text("invoice_date", "Invoice date *", draft.InvoiceDate, "dd/mm/yyyy", null, false, false, 0, "third"), taxRow,
                form.Text("invoice_total", "Invoice total (optional)", draft.InvoiceTotal, "As printed on the invoice",
                    "With the total, your entry is checked against it before it is saved.", false, false, 0, "third"),
                form.Text("note", "Note", draft.Note, null, null, false, false, 0, "third"),
                form.Select("paid_by", "Payment", PaymentChoices, draft.Payment, "To be paid later goes on what you owe the supplier.", "third")));
            head.Add(taxNote);
            // Each change callback copies the new value into the draft, which is what keeps the
            // entry across visits; supplier and tax also redraw the tax note.
            form.Box("paid_by").Q<DropdownField>().RegisterValueChangedCallback(evt => draft.Payment = evt.newValue);
            supplierRow.Q<DropdownField>().RegisterValueChangedCallback(evt => App.Guard(() => { draft.Supplier = evt.newValue; ShowTax(); }));
            taxRow.Q<DropdownField>().RegisterValueChangedCallback(evt => App.Guard(() => { draft.Tax = evt.newValue; ShowTax(); }));
            form.Input("invoice_no").RegisterValueChangedCallback(evt => draft.InvoiceNo = evt.newValue);
            form.Input("invoice_date").RegisterValueChangedCallback(evt => draft.InvoiceDate = evt.newValue);
            form.Input("invoice_total").RegisterValueChangedCallback(evt => draft.InvoiceTotal = evt.newValue);
            form.Input("note").RegisterValueChangedCallback(evt => draft.Note = evt.newValue);
            view.Add(head);

            TextField searchField = Ui.Search("Type a product's name, or scan its barcode, then press Enter to add it", RunSearch, out VisualElement searchRow, 120);
            search = searchField;
            search.name = "purchase-search";
            // Registered on the trickle-down phase so Enter and Escape reach this handler before
            // the field's own handling.
            search.RegisterCallback<KeyDownEvent>(OnSearchKey, TrickleDown.TrickleDown);
            resultsHost = Ui.El(null);
            linesHost = Ui.El("mt");

            VisualElement table = Ui.Card("Products on the invoice",
                Ui.Button("New product", () => Nav.Go("/inventory/medicines/new"), "ghost", "\uE710").Cls("btn--sm"), null);
            table.Add(searchRow);
            table.Add(resultsHost);
            table.Add(form.Custom("lines", null, linesHost));
            sumLines = Ui.Text("", "t-muted");
            sumTaxable = Ui.Text("", "t-strong");
            sumGst = Ui.Text("", "t-strong");
            sumTotal = Ui.Text("", "purchase-total");
            table.Add(Ui.El("purchase-sums",
                sumLines,
                Ui.El("grow"),
                Ui.El("purchase-sum", Ui.Text("TAXABLE VALUE", "t-label"), sumTaxable),
                Ui.El("purchase-sum", Ui.Text("GST", "t-label"), sumGst),
                Ui.El("purchase-sum", Ui.Text("INVOICE COMES TO", "t-label"), sumTotal)));
            // Declared first as null so the click lambda can hand the same button to Ui.Busy while
            // Save runs.
            Button save = null;
            save = Ui.Button("Save and add to stock", () => Ui.Busy(save, "Saving…", App.Safe(Save)), "primary", "\uE73E").Cls("btn--lg");
            table.Add(Ui.El("row gap mt", save,
                Ui.Text("Batch number and expiry follow the rules set in Settings > Restock / intake form. Free packs count as stock and bring the cost of a pack down.",
                    "t-small t-muted t-wrap grow")));
            view.Add(table);

            // RenderLines also calls Recompute, so the totals show on the first build even with no
            // lines.
            RenderLines();
            ShowTax();
        }

        Supplier Chosen()
        {
            // Subtracts one for the placeholder: the placeholder gives -1 and so null, and the
            // name at index 2 gives suppliers[1].
            int index = supplierNames.IndexOf(draft.Supplier) - 1;
            return index < 0 || index >= suppliers.Count ? null : suppliers[index];
        }

        void ShowTax()
        {
            Supplier chosen = Chosen();
            if (chosen == null)
            {
                taxNote.text = "";
                return;
            }
            // IGST applies when chosen outright, or on the automatic choice when the service
            // reports the supplier as interstate; the same-state choice always gives CGST and
            // SGST.
            bool igst = draft.Tax == TaxIgst || (draft.Tax == TaxAuto && Services.Purchases.IsInterstate(chosen.Id));
            taxNote.text = (string.IsNullOrEmpty(chosen.GstNumber) ? "No GST number is on record for this supplier. " : "GSTIN " + chosen.GstNumber + ". ")
                + (igst ? "This invoice is entered with IGST." : "This invoice is entered with CGST and SGST.");
        }

        void RunSearch(string text)
        {
            // Blank text skips the service call and clears the list; longer result lists are cut
            // to the first eight.
            results = string.IsNullOrWhiteSpace(text) ? new List<SearchResult>() : Services.Inventory.Search(text);
            if (results.Count > 8)
                results = results.GetRange(0, 8);
            resultsHost.Clear();
            if (string.IsNullOrWhiteSpace(text))
                return;
            if (results.Count == 0)
            {
                resultsHost.Add(Ui.Text(
                    "No product matches “" + text.Trim() + "”. Add it with New product, then come back: this invoice is kept.",
                    "t-muted mt-s t-wrap"));
                return;
            }
            VisualElement list = Ui.El("results");
            for (int i = 0; i < results.Count; i++)
            {
                SearchResult result = results[i];
                Medicine medicine = result.Medicine;
                VisualElement row = Ui.El("result", Ui.El("grow",
                    Ui.Text(medicine.DisplayName, "result__name"),
                    Ui.Text((medicine.GenericName.Length > 0 ? medicine.GenericName + " · " : "") + Fmt.StockUnits(medicine) + " in stock · GST " + Cells.Rate(medicine.GstRateBp),
                        "result__meta")));
                // Marks the first row because Enter adds results[0] when the typed text is not a
                // barcode.
                row.EnableInClassList("result--on", i == 0);
                // Each iteration declares its own result, so every row adds its own product.
                row.OnClick(() => AddLine(result.Medicine));
                list.Add(row);
            }
            resultsHost.Add(list);
        }

        void OnSearchKey(KeyDownEvent evt)
        {
            if (evt.keyCode == UnityEngine.KeyCode.Escape)
            {
                search.value = "";
                evt.StopPropagation();
                return;
            }
            if (evt.keyCode != UnityEngine.KeyCode.Return && evt.keyCode != UnityEngine.KeyCode.KeypadEnter)
                return;
            evt.StopPropagation();
            string typed = search.value.Trim();
            if (typed.Length == 0)
                return;
            // An exact barcode match wins over the name results, so a scanned code adds its
            // product even when other names also match; with neither, only a toast appears.
            App.Guard(() =>
            {
                SearchResult hit = Services.Inventory.ByBarcode(typed);
                if (hit != null)
                    AddLine(hit.Medicine);
                else if (results.Count > 0)
                    AddLine(results[0].Medicine);
                else
                    Toast.Show("No product matches “" + typed + "”.", "danger");
            });
        }

        void AddLine(Medicine medicine)
        {
            var line = new DraftLine { MedicineId = medicine.Id, Name = medicine.DisplayName, Detail = "HSN " + medicine.HsnCode, Gst = Cells.Rate(medicine.GstRateBp) };
            // Default the pack on the shelf: same printed price and the cost you paid before.
            Batch BestBatch = null;
            // Takes the batch with the highest Id; its MRP is always copied, and its cost only
            // when above zero, so the rate otherwise stays blank.
            foreach (Batch batchItem in Services.Inventory.GetMedicine(medicine.Id).Batches)
                if (BestBatch == null || batchItem.Id > BestBatch.Id)
                    BestBatch = batchItem;
            if (BestBatch != null)
            {
                line.Mrp = Money.Input(BestBatch.MrpPaise);
                if (BestBatch.CostPaise > 0)
                    line.Rate = Money.Input(BestBatch.CostPaise);
            }
            draft.Lines.Add(line);
            // Clears the box without notifying, so RunSearch is not run for the emptied text.
            search.SetValueWithoutNotify("");
            results = new List<SearchResult>();
            resultsHost.Clear();
            form.SetError("lines", null);
            RenderLines();
            // RenderLines appends rows in draft order, so the last batch box belongs to the line
            // just added; focus waits 40 ms for the rebuilt row.
            TextField fresh = batchBoxes[batchBoxes.Count - 1];
            fresh.schedule.Execute(() => fresh.Focus()).StartingIn(40);
        }

        void RenderLines()
        {
            // All four are cleared together so the parallel lists line up again with draft.Lines.
            linesHost.Clear();
            amounts.Clear();
            errors.Clear();
            batchBoxes.Clear();
            if (draft.Lines.Count == 0)
            {
                linesHost.Add(Ui.Empty("\uE7B8", "No products on this invoice yet",
                    "Find each product above in the order it is printed on the invoice. A barcode scanner works in the same box.", null));
                Recompute();
                return;
            }
            VisualElement table = Ui.El("table");
            table.Add(Ui.El("table__head",
                Cells.Head("PRODUCT", 0f, false), Cells.Head("BATCH", 112f, false), Cells.Head("EXPIRY", 86f, false), Cells.Head("QTY", 68f, false),
                Cells.Head("FREE", 62f, false), Cells.Head("RATE", 88f, false), Cells.Head("DISC %", 68f, false),
                Cells.Head("MRP", 88f, false), Cells.Head("GST", 86f, false), Cells.Head("AMOUNT", 108f, true), Cells.Head("", 40f, false)));
            foreach (DraftLine item in draft.Lines)
            {
                // A per-iteration copy that the cell callbacks and the remove button close over.
                DraftLine current = item;
                var amount = Ui.Text("", "t-strong");
                var error = Ui.Text("", "cart-error");
                amounts.Add(amount);
                errors.Add(error);
                // Batch, expiry and MRP edits only store the text; quantity, free, rate, discount
                // and GST also call Recompute because they change the amounts.
                TextField batchBox = Cells.Box(item.Batch, "As printed", value => current.Batch = value, false);
                batchBoxes.Add(batchBox);
                // A rate missing from GstChoices shows the first choice, since IndexOf gives -1
                // and Math.Max raises it to 0.
                var gst = new DropdownField(GstChoices, System.Math.Max(0, GstChoices.IndexOf(item.Gst)));
                gst.AddToClassList("line-drop");
                gst.RegisterValueChangedCallback(evt => App.Guard(() => { current.Gst = evt.newValue; Recompute(); }));
                // The remove button drops the line and redraws everything, which keeps the row
                // indexes in step with the draft.
                table.Add(Ui.El("table__row",
                    Cells.Cell(Ui.El(null, Ui.Text(item.Name, "t-strong t-wrap"), Ui.Text(item.Detail, "table__sub"), error), 0f, false),
                    Cells.Cell(batchBox, 112f, false), Cells.Cell(Cells.Box(item.Expiry, "MM/YY", value => current.Expiry = value, false), 86f, false),
                    Cells.Cell(Cells.Box(item.Qty, "0", value => { current.Qty = value; Recompute(); }, true), 68f, false),
                    Cells.Cell(Cells.Box(item.Free, "0", value => { current.Free = value; Recompute(); }, true), 62f, false),
                    Cells.Cell(Cells.Box(item.Rate, "0.00", value => { current.Rate = value; Recompute(); }, true), 88f, false),
                    Cells.Cell(Cells.Box(item.Disc, "0", value => { current.Disc = value; Recompute(); }, true), 68f, false),
                    Cells.Cell(Cells.Box(item.Mrp, "0.00", value => current.Mrp = value, true), 88f, false),
                    Cells.Cell(gst, 86f, false),
                    Cells.Cell(amount, 108f, true),
                    Cells.Cell(Ui.Button(null, () => { draft.Lines.Remove(current); RenderLines(); }, "danger-ghost", "\uE711"), 40f, false)));
            }
            linesHost.Add(table);
            Recompute();
        }

        // The note as it stands, for the calculation and for saving.
        PurchaseInput Input()
        {
            Supplier chosen = Chosen();
            // Interstate is true for IGST, false for same state and null for the automatic choice;
            // PaidBy falls back to index 0 when the payment text is not found.
            var input = new PurchaseInput
            {
                SupplierId = chosen?.Id,
                InvoiceNo = draft.InvoiceNo,
                InvoiceDate = draft.InvoiceDate,
                InvoiceTotal = draft.InvoiceTotal,
                Note = draft.Note,
                Interstate = draft.Tax == TaxIgst ? true : draft.Tax == TaxLocal ? false : (bool?)null,
                PaidBy = PaidByModes[System.Math.Max(0, System.Array.IndexOf(PaymentChoices, draft.Payment))],
            };
            // Cells are passed on as text, with the expiry converted by Cells.ExpiryMonth and the
            // percent sign trimmed from GST, so "12%" goes as "12".
            foreach (DraftLine item in draft.Lines)
                input.Lines.Add(new PurchaseLineInput
                {
                    MedicineId = item.MedicineId,
                    BatchNo = item.Batch, Expiry = Cells.ExpiryMonth(item.Expiry),
                    Qty = item.Qty, FreeQty = item.Free, Rate = item.Rate, DiscountPct = item.Disc, Mrp = item.Mrp,
                    GstRate = item.Gst.TrimEnd('%'),
                });
            return input;
        }

        void Recompute()
        {
            // The service works out every figure afresh from the whole draft; the loop stops at
            // the shorter of the two lists.
            PurchaseTotals totals = Services.Purchases.Totals(Input());
            for (int index = 0; index < amounts.Count && index < totals.LineTotals.Count; index++)
                amounts[index].text = totals.LineTotals[index] > 0 ? Money.Format(totals.LineTotals[index]) : "—";
            sumLines.text = draft.Lines.Count == 0 ? "" : Fmt.Count(draft.Lines.Count, "line") + " · " + Fmt.Count(totals.Packs, "pack") + " into stock";
            sumTaxable.text = Money.Format(totals.TaxablePaise);
            sumGst.text = Money.Format(totals.GstPaise);
            sumTotal.text = Money.Format(totals.TotalPaise);
        }

        void Save()
        {
            // Errors from an earlier attempt are wiped first so only this attempt's message shows.
            form.ClearErrors();
            foreach (Label error in errors)
                error.text = "";
            long InvoiceId;
            try
            {
                InvoiceId = Services.Purchases.Create(Input());
            }
            catch (AppException failure)
            {
                int row = Cells.LineOf(failure.Field);
                if (row >= 0 && row < errors.Count)
                {
                    errors[row].text = failure.Message;
                    Toast.Show("Line " + (row + 1) + ": " + failure.Message, "danger");
                }
                else if (!form.ShowFieldError(failure))
                    App.ShowError(failure);
                // Returning here keeps the draft, so nothing typed is lost on a failed save.
                return;
            }
            // The draft is reset only after Create has returned an id, and that id opens the saved
            // bill.
            draft = new Draft();
            Toast.Show("Purchase bill saved. The stock is on the shelf.", "ok");
            Nav.Go("/purchases/bill/" + InvoiceId);
        }
    }
}
