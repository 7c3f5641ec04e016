/*
 * Records supplier bills and debit notes and reads them back, all in paise, with rates and
 * discounts in basis points (10000 = 100%). Totals gives a forgiving live preview while a bill is
 * typed and never rejects input. Create checks the same fields strictly, then inside one database
 * transaction restocks every line through app.Inventory, saves the bill with its items and, when a
 * payment mode is chosen, a supplier payment. Returnable lists batches that can go back, and
 * Return takes packs off those batches under a numbered debit note. The static LineTaxable, Tax
 * and DifferentState rules are shared by both paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaNex.Core
{
    /// <summary>The bill the wholesaler sends — restock in bulk against it.</summary>
    /// <remarks>Recording a purchase restocks each line through InventoryService. The bill adds
    /// the supplier invoice, the tax the supplier charged, the free packs and any payment made
    /// on delivery.</remarks>
    public sealed class PurchaseService
    {
        /// <summary>
        /// Gives access to the database, the signed-in user, the clock and the inventory service;
        /// every public instance method calls RequireUser before touching data.
        /// </summary>
        private readonly AppServices app;
        internal PurchaseService(AppServices app) { this.app = app; }

        /// <summary>The most lines one bill or debit note may carry.</summary>
        public const int MaxLines = 200;

        /// <summary>
        /// Base query for a bill with its supplier's name and GSTIN and a count of its items;
        /// callers append their own WHERE. The inner JOIN leaves out bills whose supplier row no
        /// longer exists.
        /// </summary>
        private const string PurchaseSql = @"
SELECT p.*, s.name AS supplier_name, s.gst_number AS supplier_gstin,
       (SELECT COUNT(*) FROM purchase_items i WHERE i.purchase_id = p.id) AS line_count
  FROM purchases p JOIN suppliers s ON s.id = p.supplier_id";

        /// <summary>
        /// The same shape for debit notes, counting purchase_return_items instead.
        /// </summary>
        private const string ReturnSql = @"
SELECT r.*, s.name AS supplier_name, s.gst_number AS supplier_gstin,
       (SELECT COUNT(*) FROM purchase_return_items i WHERE i.return_id = r.id) AS line_count
  FROM purchase_returns r JOIN suppliers s ON s.id = r.supplier_id";

        // ---------- the tax rules (pure, no session needed) ----------

        /// <summary>What one line comes to before tax, in paise.</summary>
        /// <remarks>The discount applies to the billed quantity only; free packs are not in it.</remarks>
        public static long LineTaxable(int qty, long ratePaise, int discountBp)
        {
            // Multiplies in long before dividing so the discount fraction is not lost to integer
            // division. Example: qty 10, rate 5000, discount 1000 bp gives 10 × 5000 × 9000 /
            // 10000 = 45000 paise.
            return Pricing.DivRound((long)qty * ratePaise * (10000 - discountBp), 10000);
        }

        /// <summary>GST on a taxable amount at the given rate, in basis points.</summary>
        public static long Tax(long taxablePaise, int gstRateBp)
        {
            // Example: 45000 paise taxable at 1200 bp gives 45000 × 1200 / 10000 = 5400 paise.
            return Pricing.DivRound(taxablePaise * gstRateBp, 10000);
        }

        /// <summary>Whether the supplier is in another state than the store, going by the first
        /// two characters of the two GSTINs (the state code). If either is missing, the supplier
        /// counts as in the same state.</summary>
        public static bool DifferentState(string storeGstin, string supplierGstin)
        {
            string a = (storeGstin ?? "").Trim();
            string b = (supplierGstin ?? "").Trim();
            // Ordinal, case-sensitive comparison of the first two characters; "27…" against "29…"
            // is interstate, and a GSTIN shorter than two characters makes the result false.
            return a.Length >= 2 && b.Length >= 2 && string.CompareOrdinal(a, 0, b, 0, 2) != 0;
        }

        /// <summary>Whether a recorded supplier bills from another state.</summary>
        public bool IsInterstate(long supplierId)
        {
            // A supplier with no GST number reads as null, which DifferentState treats as empty
            // and so as same-state.
            app.RequireUser();
            return DifferentState(StoreGstin(),
                app.Db.ScalarString("SELECT gst_number FROM suppliers WHERE id = ?", supplierId));
        }

        private string StoreGstin()
        {
            // Takes the first store row; with no row or a null number the store GSTIN is empty, so
            // every supplier counts as same-state.
            return app.Db.ScalarString("SELECT gst_number FROM store LIMIT 1") ?? "";
        }

        // ---------- totals while the bill is typed ----------

        public PurchaseTotals Totals(PurchaseInput input)
        {
            // Nothing here throws on bad input: unreadable numbers become 0 through Number, so the
            // preview can be refreshed on every keystroke.
            app.RequireUser();
            var t = new PurchaseTotals();
            if (input == null || input.Lines == null) return t;
            foreach (PurchaseLineInput line in input.Lines)
            {
                // A 0 is added for blank or null lines so LineTotals keeps one entry per input
                // line, in the same order.
                if (line == null || IsBlank(line)) { t.LineTotals.Add(0); continue; }
                int qty = Whole(line.Qty), free = Whole(line.FreeQty);
                long rate = Paise(line.Rate);
                // Percent text becomes basis points clamped to 0–10000; "12.5" gives 1250 and
                // "150" is held at 10000.
                int discount = (int)Math.Max(0, Math.Min(10000, Math.Round(Number(line.DiscountPct) * 100)));
                // No tax figure typed → the medicine's own rate
                int gst = string.IsNullOrWhiteSpace(line.GstRate)
                    ? (line.MedicineId.HasValue
                          ? (int)app.Db.ScalarLong("SELECT COALESCE(MAX(gst_rate_bp), 0) FROM medicines WHERE id = ?",
                                                   line.MedicineId.Value) : 0)
                    : (int)Math.Max(0, Math.Round(Number(line.GstRate) * 100));
                // Unlike Create, a typed GST figure here is not checked against the allowed rates,
                // and an unknown medicine id gives a rate of 0 through COALESCE(MAX(...)).
                long taxable = LineTaxable(qty, rate, discount);
                long gstAmt = Tax(taxable, gst);
                t.Lines += 1;
                // Packs counts free packs too, though they carry no taxable amount.
                t.Packs += qty + free;
                t.TaxablePaise += taxable;
                t.GstPaise += gstAmt;
                t.LineTotals.Add(taxable + gstAmt);
            }
            return t;
        }

        private static bool IsBlank(PurchaseLineInput line)
        {
            // FreeQty, DiscountPct, GstRate and Expiry are not looked at, so a line holding only
            // those counts as blank and is skipped by both Totals and Create.
            return line.MedicineId == null
                && string.IsNullOrWhiteSpace(line.BatchNo)
                && string.IsNullOrWhiteSpace(line.Qty)
                && string.IsNullOrWhiteSpace(line.Rate)
                && string.IsNullOrWhiteSpace(line.Mrp);
        }

        /// <summary>A numeric text field, generously: "1,200", "12.5", "5%" all read.</summary>
        private static double Number(string text)
        {
            double n;
            // Strips percent signs, thousands commas and the rupee sign, then parses with the
            // invariant culture, so a decimal comma is not read as one.
            string clean = (text ?? "").Replace("%", "").Replace(",", "").Replace("₹", "").Trim();
            // The negated comparisons also catch NaN; zero, negative and anything from 1e9 up all
            // come back as 0.
            if (!double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out n) || !(n > 0) || !(n < 1e9))
                return 0;
            return n;
        }
        /// <summary>
        /// Floors and caps at one million; "12.7" reads as 12 and unreadable text as 0.
        /// </summary>
        private static int Whole(string text) { return (int)Math.Min(1e6, Math.Floor(Number(text))); }
        /// <summary>
        /// Rupees to paise with rounding; "12.50" gives 1250.
        /// </summary>
        private static long Paise(string text) { return (long)Math.Round(Number(text) * 100); }

        // ---------- record ----------

        /// <summary>Record a purchase bill — stock in, the bill saved and any payment on delivery
        /// recorded, in one transaction.</summary>
        public long Create(PurchaseInput input)
        {
            UserInfo user = app.RequireUser();
            input = input ?? new PurchaseInput();
            // The empty prefix names errors by the bare field; line errors below use a "lines.n."
            // prefix instead.
            var check = new Check("");

            if (input.SupplierId == null || input.SupplierId.Value < 1)
                throw check.Fail("supplier_id", "Choose the supplier.");
            long supplierId = input.SupplierId.Value;
            string invoiceNo = check.Text("invoice_no", "Invoice number", input.InvoiceNo, true, 60);
            string today = app.Today;
            DateTime parsed;
            if (!Dates.TryParseTyped(check.Text("invoice_date", "Invoice date", input.InvoiceDate, true, 20), out parsed))
                throw check.Fail("invoice_date", "Invoice date must be a date like 30/09/2026.");
            // The typed date is rewritten by Dates.Day before it is compared as text with today
            // and stored.
            string invoiceDate = Dates.Day(parsed);
            if (string.CompareOrdinal(invoiceDate, today) > 0)
                throw check.Fail("invoice_date", "The invoice date cannot be after today.");
            // The printed total is optional; when left out it reads as 0, which switches off the
            // round-off check further down.
            long printed = check.Money("invoice_total", "Invoice total", input.InvoiceTotal, false, true);
            string note = check.Text("note", "Note", input.Note, false, 300);
            // A blank mode means nothing was paid on delivery; otherwise it is trimmed,
            // lower-cased and must be one of SupplierPaymentModes.All.
            string paidBy = string.IsNullOrWhiteSpace(input.PaidBy) ? ""
                : check.Choice("paid_by", "Paid by", input.PaidBy.Trim().ToLowerInvariant(),
                               SupplierPaymentModes.All, null);

            var given = input.Lines ?? new List<PurchaseLineInput>();
            // Blank rows are allowed as long as at least one real line exists.
            if (!given.Exists(delegate(PurchaseLineInput line) { return line != null && !IsBlank(line); }))
                throw check.Fail("lines", "Add at least one product from the invoice.");
            // The limit counts every row sent, blank ones included.
            if (given.Count > MaxLines)
                throw check.Fail("lines", "An invoice can have up to " + MaxLines + " lines. Enter the rest as a second invoice.");

            Db db = app.Db;
            return db.InTransaction<long>(delegate
            {
                Row supplier = db.QueryOne("SELECT id, name, gst_number FROM suppliers WHERE id = ?",
                                           supplierId);
                if (supplier == null) throw AppException.NotFound("Supplier not found.");
                // One bill per supplier number: the same invoice entered twice would double the
                // stock and the payable. The clash is raised on the invoice number field.
                if (db.QueryOne("SELECT id FROM purchases WHERE supplier_id = ? AND invoice_no = ?",
                                supplierId, invoiceNo) != null)
                    throw check.Fail("invoice_no", "Invoice " + invoiceNo + " of " + supplier.Text("name") +
                                      " has already been entered.", ErrorKind.Conflict);

                // An explicit Interstate value from the form wins over the GSTIN comparison.
                bool interstate = input.Interstate ?? DifferentState(StoreGstin(), supplier.Text("gst_number"));
                long taxable = 0, gstTotal = 0;
                var saved = new List<PurchaseItem>();
                for (int n = 0; n < given.Count; n++)
                {
                    PurchaseLineInput line = given[n];
                    // Blank rows are skipped but n still counts them, so error field names point
                    // at the row on the form.
                    if (line == null || IsBlank(line)) continue;
                    string at = "lines." + n.ToString(CultureInfo.InvariantCulture) + ".";
                    var lc = new Check(at);

                    if (line.MedicineId == null) throw lc.Fail("medicine_id", "Choose the product.");
                    Row med = db.QueryOne("SELECT id, name, pack, hsn_code, gst_rate_bp FROM medicines WHERE id = ?",
                                          line.MedicineId.Value);
                    if (med == null) throw lc.Fail("medicine_id", "Product not found.", ErrorKind.NotFound);
                    // Billed quantity must be 1 to 100000, which also keeps the divisor of
                    // intakeCost above zero; free quantity may be 0.
                    int qty = lc.Integer("qty", "Quantity", line.Qty, true, 0, 1, 100000);
                    int free = lc.Integer("free_qty", "Free quantity", line.FreeQty, false, 0, 0, 100000);
                    long rate = lc.Money("rate", "Rate", line.Rate, true);
                    int discount = lc.PercentBp("discount_pct", "Discount", line.DiscountPct, 0);
                    // A blank GST uses the medicine's stored rate as it stands, while a typed one
                    // must be one of the allowed rates.
                    int gst = string.IsNullOrWhiteSpace(line.GstRate)
                        ? med.Int("gst_rate_bp") : GstRate(lc, line.GstRate);

                    long lineTaxable = LineTaxable(qty, rate, discount);
                    long lineGst = Tax(lineTaxable, gst);
                    // One cost for the whole entry line: taxable over all the packs that came,
                    // so free packs lower the cost of every pack on the line.
                    long intakeCost = Pricing.DivRound(lineTaxable, qty + free);

                    RestockResult rs;
                    try
                    {
                        // Stock goes in as billed plus free packs, at the spread cost, tagged with
                        // the supplier and invoice number.
                        rs = app.Inventory.Restock(new RestockInput
                        {
                            MedicineId = line.MedicineId, BatchNo = line.BatchNo, Expiry = line.Expiry,
                            Qty = (qty + free).ToString(CultureInfo.InvariantCulture), Mrp = line.Mrp,
                            Cost = Money.Input(intakeCost),
                            SupplierId = supplierId, InvoiceNo = invoiceNo, Note = "Purchase bill",
                        });
                    }
                    catch (AppException e) when (!string.IsNullOrEmpty(e.Field) && e.Field.IndexOf('.') < 0)
                    {
                        // InventoryService names its fields as a single form would; here they belong
                        // to this line, and its cost comes from the line's rate.
                        throw new AppException(e.Message, at + (e.Field == "cost" ? "rate" : e.Field), e.Kind);
                    }

                    // The item copies the batch number, expiry and MRP stored on the batch Restock
                    // returned, not the text typed on the line.
                    Row batch = db.QueryOne("SELECT batch_no, expiry_date, mrp_paise FROM batches WHERE id = ?",
                                            rs.BatchId);
                    saved.Add(new PurchaseItem
                    {
                        MedicineId = rs.MedicineId, BatchId = rs.BatchId,
                        MedicineName = med.Text("name"), Pack = med.Text("pack"), HsnCode = med.Text("hsn_code"),
                        BatchNo = batch.Text("batch_no"), ExpiryDate = batch.Text("expiry_date"),
                        Qty = qty, FreeQty = free, RatePaise = rate, MrpPaise = batch.Long("mrp_paise"),
                        DiscountBp = discount, GstRateBp = gst, TaxablePaise = lineTaxable, GstPaise = lineGst,
                    });
                    taxable += lineTaxable;
                    gstTotal += lineGst;
                }

                // Computed, then checked against the printed total: a gap of more than 200 paise
                // means a number was read wrong; a smaller one is kept as the round-off.
                long total = taxable + gstTotal;
                long roundOff = 0;
                // With no printed total the round-off stays 0 and the bill is saved at the
                // computed total.
                if (printed > 0)
                {
                    roundOff = printed - total;
                    if (Math.Abs(roundOff) > 200)
                        throw check.Fail("invoice_total", "The lines add up to " + Money.Format(total) +
                                          " but the invoice total is " + Money.Format(printed) +
                                          ". Check the quantities, rates, discounts and GST, or clear the invoice total to save as entered.");
                }

                // total_paise holds the computed total plus the round-off, the figure that matches
                // the printed bill.
                long id = db.Insert(
                    @"INSERT INTO purchases (supplier_id, invoice_no, invoice_date, interstate, taxable_paise, gst_paise,
                                             round_off_paise, total_paise, note, user_id, created_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    supplierId, invoiceNo, invoiceDate,
                    interstate, taxable, gstTotal,
                    roundOff, total + roundOff, note,
                    user.Id, app.Now);
                foreach (PurchaseItem item in saved)
                {
                    db.Insert(
                        @"INSERT INTO purchase_items (purchase_id, medicine_id, batch_id, medicine_name, pack, hsn_code, batch_no,
                                                      expiry_date, qty, free_qty, rate_paise, mrp_paise, discount_bp, gst_rate_bp,
                                                      taxable_paise, gst_paise)
                          VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        id, item.MedicineId, item.BatchId,
                        item.MedicineName, item.Pack, item.HsnCode,
                        item.BatchNo, item.ExpiryDate, item.Qty,
                        item.FreeQty, item.RatePaise, item.MrpPaise,
                        item.DiscountBp, item.GstRateBp,
                        item.TaxablePaise, item.GstPaise);
                }
                // The payment covers the whole bill including round-off, with the invoice number
                // as its reference; a zero total records no payment even when a mode was chosen.
                if (paidBy.Length > 0 && total + roundOff > 0)
                {
                    db.Insert(
                        @"INSERT INTO supplier_payments (supplier_id, amount_paise, mode, reference, note, purchase_id, user_id, created_at)
                          VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                        supplierId, total + roundOff, paidBy,
                        invoiceNo, "Paid on delivery",
                        id, user.Id, app.Now);
                }
                return id;
            });
        }

        private static int GstRate(Check check, string value)
        {
            double n;
            // Unlike Number, commas and the rupee sign are not stripped here, so "1,2" fails to
            // parse and is refused.
            if (double.TryParse((value ?? "").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
            {
                // "12%" becomes 1200 bp; the value must appear in InventoryService.GstRatesBp or
                // the line is refused.
                int bp = (int)Math.Round(n * 100);
                if (Array.IndexOf(InventoryService.GstRatesBp, bp) >= 0) return bp;
            }
            throw check.Fail("gst_rate", "GST rate must be 0, 5, 12, 18, 28 or 40%.");
        }

        // ---------- read ----------

        public List<Purchase> List(string from = null, string to = null)
        {
            app.RequireUser();
            var list = new List<Purchase>();
            // Filters on invoice date, newest first, at most 1000 bills.
            foreach (Row row in app.Db.Query(
                PurchaseSql + " WHERE p.invoice_date >= ? AND p.invoice_date <= ? ORDER BY p.invoice_date DESC, p.id DESC LIMIT 1000",
                from ?? "0000-00-00", to ?? "9999-12-31"))
                list.Add(Purchase.FromRow(row));
            return list;
        }

        public Purchase Get(long id)
        {
            app.RequireUser();
            Row row = app.Db.QueryOne(PurchaseSql + " WHERE p.id = ?", id);
            if (row == null) throw AppException.NotFound("Purchase bill not found.");
            Purchase purchase = Purchase.FromRow(row);
            // Items come back in insertion order, which is the order the lines were entered.
            foreach (Row item in app.Db.Query("SELECT * FROM purchase_items WHERE purchase_id = ? ORDER BY id", id))
                purchase.Items.Add(PurchaseItem.FromRow(item));
            return purchase;
        }

        // ---------- return to supplier ----------

        /// <summary>Why stock goes back to a supplier.</summary>
        public static readonly string[] ReturnReasons = { "Expired", "Near expiry", "Damaged", "Not ordered", "Other" };

        /// <summary>The batches in stock that a debit note can name. <paramref name="which"/> is
        /// "expired", "near" (expiring within the store's near-expiry days) or "all".</summary>
        public List<ReturnableBatch> Returnable(string which = "near", string search = null)
        {
            app.RequireUser();
            string today = app.Today;
            // Uses the store's near-expiry window, or 90 days when there is no store row or the
            // setting is null.
            int margin = (int)app.Db.ScalarLong("SELECT COALESCE(MAX(near_expiry_days), 90) FROM store");
            // "expired" stops at yesterday, so batches expiring today are left out; "all" takes
            // every date; any other value, "near" included, goes up to today plus the window.
            string until = which == "expired" ? Dates.AddDays(today, -1)
                         : which == "all" ? "9999-12-31" : Dates.AddDays(today, margin);
            string needle = (search ?? "").Trim();
            var list = new List<ReturnableBatch>();
            // Only batches with stock, soonest expiry first, at most 500; the supplier is taken
            // from the latest restock movement of the batch that recorded one.
            foreach (Row r in app.Db.Query(
                @"SELECT b.id, b.medicine_id, m.name, m.pack, b.batch_no, b.expiry_date, b.qty, b.cost_paise, b.mrp_paise, m.gst_rate_bp,
                         (SELECT sm.supplier_id FROM stock_movements sm
                           WHERE sm.batch_id = b.id AND sm.kind = 'restock' AND sm.supplier_id IS NOT NULL
                           ORDER BY sm.id DESC LIMIT 1) AS supplier_id
                    FROM batches b JOIN medicines m ON m.id = b.medicine_id
                   WHERE b.qty > 0 AND b.expiry_date <= ?1 AND (?2 = '' OR m.name LIKE ?3 ESCAPE '\')
                   ORDER BY b.expiry_date, m.name, b.id LIMIT 500",
                until, needle, TextUtil.Contains(needle)))
            {
                string batchNo = r.Text("batch_no");
                list.Add(new ReturnableBatch
                {
                    BatchId = r.Long("id"), MedicineId = r.Long("medicine_id"),
                    MedicineName = r.Text("name"), Pack = r.Text("pack"),
                    BatchNo = Batch.IsUnnumbered(batchNo) ? "" : batchNo,
                    ExpiryDate = r.Text("expiry_date"), Qty = r.Int("qty"),
                    CostPaise = r.Long("cost_paise"), MrpPaise = r.Long("mrp_paise"), GstRateBp = r.Int("gst_rate_bp"),
                    Expired = string.CompareOrdinal(r.Text("expiry_date"), today) < 0,
                    // Zero when no restock of the batch recorded a supplier.
                    LastSupplierId = r.IsNull("supplier_id") ? 0 : r.Long("supplier_id"),
                });
            }
            // Supplier names are loaded once and matched in memory rather than joined per batch; a
            // supplier no longer on record leaves the name unset.
            var names = new Dictionary<long, string>();
            foreach (Row s in app.Db.Query("SELECT id, name FROM suppliers"))
                names[s.Long("id")] = s.Text("name");
            foreach (ReturnableBatch b in list)
            {
                string who;
                if (b.LastSupplierId > 0 && names.TryGetValue(b.LastSupplierId, out who)) b.LastSupplierName = who;
            }
            return list;
        }

        /// <summary>Send stock back to a supplier as a debit note. Each line takes packs off one
        /// batch and is credited at the batch's cost unless another rate is given.</summary>
        public long Return(PurchaseReturnInput input)
        {
            UserInfo user = app.RequireUser();
            input = input ?? new PurchaseReturnInput();
            var check = new Check("");

            if (input.SupplierId == null || input.SupplierId.Value < 1)
                throw check.Fail("supplier_id", "Choose the supplier the goods go back to.");
            long supplierId = input.SupplierId.Value;
            // A missing reason falls back to the first entry of ReturnReasons.
            string reason = check.Choice("reason", "Reason", input.Reason, ReturnReasons, ReturnReasons[0]);
            string note = check.Text("note", "Note", input.Note, false, 300);

            var given = input.Lines ?? new List<PurchaseReturnLineInput>();
            // Unlike Create, there is no blank-line skipping here: every entry must name a batch.
            if (given.Count == 0) throw check.Fail("lines", "Choose at least one batch to send back.");
            if (given.Count > MaxLines)
                throw check.Fail("lines", "A debit note can have up to " + MaxLines + " lines.");

            Db db = app.Db;
            return db.InTransaction<long>(delegate
            {
                Row supplier = db.QueryOne("SELECT id, gst_number FROM suppliers WHERE id = ?", supplierId);
                if (supplier == null) throw AppException.NotFound("Supplier not found.");
                bool interstate = input.Interstate ?? DifferentState(StoreGstin(), supplier.Text("gst_number"));

                var seen = new HashSet<long>();
                var lines = new List<PurchaseItem>();
                long taxable = 0, gst = 0;
                for (int n = 0; n < given.Count; n++)
                {
                    PurchaseReturnLineInput line = given[n];
                    var lc = new Check("lines." + n.ToString(CultureInfo.InvariantCulture) + ".");
                    // A null line or a batch that appears twice is refused, reported against the
                    // quantity of the later row.
                    if (line == null || !seen.Add(line.BatchId))
                        throw lc.Fail("qty", "Each batch can be on the debit note once.");
                    Row batch = db.QueryOne(
                        @"SELECT b.id, b.medicine_id, b.batch_no, b.expiry_date, b.qty, b.cost_paise, m.name, m.pack, m.hsn_code, m.gst_rate_bp
                            FROM batches b JOIN medicines m ON m.id = b.medicine_id WHERE b.id = ?", line.BatchId);
                    if (batch == null) throw lc.Fail("qty", "Batch not found.", ErrorKind.NotFound);
                    int held = batch.Int("qty");
                    if (held < 1)
                        throw lc.Fail("qty", batch.Text("name") + " has no full pack of this batch left.", ErrorKind.Conflict);
                    // Quantity is capped at the packs the batch holds, read inside this
                    // transaction.
                    int qty = lc.Integer("qty", "Quantity", line.Qty, true, 0, 1, held);
                    // A blank rate credits at the batch's own cost.
                    long rate = string.IsNullOrWhiteSpace(line.Rate) ? batch.Long("cost_paise") : lc.Money("rate", "Rate", line.Rate, true);
                    if (rate <= 0) throw lc.Fail("rate", "Enter what the supplier credits for one pack of " + batch.Text("name") + ".");
                    // No discount applies on a debit note. Example: 3 packs at 4000 paise with
                    // 1200 bp GST give 12000 taxable and 1440 GST.
                    long lineTaxable = (long)qty * rate;
                    // GST uses the medicine's current rate, not the rate on the bill the batch
                    // came in on.
                    long lineGst = Tax(lineTaxable, batch.Int("gst_rate_bp"));
                    taxable += lineTaxable;
                    gst += lineGst;
                    string no = batch.Text("batch_no");
                    lines.Add(new PurchaseItem
                    {
                        MedicineId = batch.Long("medicine_id"), BatchId = batch.Long("id"),
                        MedicineName = batch.Text("name"), Pack = batch.Text("pack"), HsnCode = batch.Text("hsn_code"),
                        BatchNo = Batch.IsUnnumbered(no) ? "" : no, ExpiryDate = batch.Text("expiry_date"),
                        Qty = qty, RatePaise = rate, GstRateBp = batch.Int("gst_rate_bp"),
                        TaxablePaise = lineTaxable, GstPaise = lineGst,
                    });
                }

                string now = app.Now;
                // The number is drawn inside the same transaction as the insert, under the "DN/"
                // prefix and the current financial-year label.
                string debitNo = BillingService.NextNumber(db, "DN/", "purchase_returns", "return_no",
                                                           Dates.FinancialYearLabel(app.Clock.Now));
                long id = db.Insert(
                    @"INSERT INTO purchase_returns (return_no, supplier_id, reason, interstate, taxable_paise, gst_paise, total_paise,
                                                    note, user_id, created_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    debitNo, supplierId, reason, interstate,
                    taxable, gst, taxable + gst, note,
                    user.Id, now);
                foreach (PurchaseItem item in lines)
                {
                    db.Insert(
                        @"INSERT INTO purchase_return_items (return_id, medicine_id, batch_id, medicine_name, pack, hsn_code, batch_no,
                                                             expiry_date, qty, rate_paise, gst_rate_bp, taxable_paise, gst_paise)
                          VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        id, item.MedicineId, item.BatchId, item.MedicineName,
                        item.Pack, item.HsnCode, item.BatchNo, item.ExpiryDate,
                        item.Qty, item.RatePaise, item.GstRateBp,
                        item.TaxablePaise, item.GstPaise);
                    // The stock drop cannot go below zero, because each quantity was capped at the
                    // batch's holding earlier in the same transaction.
                    db.Execute("UPDATE batches SET qty = qty - ? WHERE id = ?", item.Qty, item.BatchId);
                    // Recorded as a write-off with a negative quantity and the debit number as
                    // reference; the restock-only supplier lookup in Returnable ignores these
                    // rows.
                    db.Insert(
                        @"INSERT INTO stock_movements (batch_id, kind, qty_change, supplier_id, reference, note, user_id, created_at)
                          VALUES (?, 'writeoff', ?, ?, ?, ?, ?, ?)",
                        item.BatchId, -item.Qty, supplierId, debitNo,
                        "Sent back to the supplier: " + reason.ToLowerInvariant(),
                        user.Id, now);
                }
                return id;
            });
        }

        // ---------- read back ----------

        public List<PurchaseReturn> ListReturns(string from = null, string to = null)
        {
            app.RequireUser();
            var list = new List<PurchaseReturn>();
            // Filters on when the note was created, not an invoice date, so the day bounds are
            // widened to cover the whole first and last day.
            foreach (Row row in app.Db.Query(
                ReturnSql + " WHERE r.created_at >= ? AND r.created_at <= ? ORDER BY r.id DESC LIMIT 1000",
                (from ?? "0000-00-00") + " 00:00:00", (to ?? "9999-12-31") + " 23:59:59"))
                list.Add(PurchaseReturn.FromRow(row));
            return list;
        }

        public PurchaseReturn GetReturn(long id)
        {
            app.RequireUser();
            Row row = app.Db.QueryOne(ReturnSql + " WHERE r.id = ?", id);
            if (row == null) throw AppException.NotFound("Debit note not found.");
            PurchaseReturn note = PurchaseReturn.FromRow(row);
            // Return lines are read into the same PurchaseItem shape as bill lines.
            foreach (Row item in app.Db.Query("SELECT * FROM purchase_return_items WHERE return_id = ? ORDER BY id", id))
                note.Items.Add(PurchaseItem.FromRow(item));
            return note;
        }
    }
}
