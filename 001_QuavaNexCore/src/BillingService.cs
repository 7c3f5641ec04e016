/*
 * Turns a counter cart into a priced bill that draws down stock, and looks after that bill
 * afterwards: returns, corrections, history and print data. Preview and Create share the same
 * rules: quantity and price parsing, batch order, the per-unit MRP ceiling and Pricing.Sale.
 * Preview only reads the cart it is given and reports errors line by line. Create re-reads
 * medicines and batches inside one database transaction and checks every line and the patient
 * rules before its first write. Only then does it insert the bill, its lines, the guarded stock
 * updates and the movements. Return and Correct also each run in a transaction, and bill and
 * return numbers are read from the last stored number inside the same transaction that inserts the
 * new one. GetBill assembles a BillDetail in a fixed order: lines, tax slabs, store profile,
 * counselling text, then returns and the refunded total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaNex.Core
{
    // The bill: built in paise, taxed at each medicine's GST rate, numbered
    // within the financial year.
    public sealed class BillingService
    {
        // A genuine counter bill is a handful of medicines for one person. A
        // sale this big is almost certainly a keyboard accident, and the tax
        // filings build on whatever bills say.
        public const int MaxItems = 100;
        /// <summary>
        /// The upper bound for one line's quantity, used by both ParseQty and the sale's item
        /// check. ParseQty compares against it before casting to int, so a huge typed number is
        /// refused rather than wrapped.
        /// </summary>
        public const int MaxQty = 100000;
        /// <summary>
        /// Three limits share this value: the longest reason, address or correction note, and the
        /// number of rows ListBills returns.
        /// </summary>
        public const int ListLimit = 300;

        /// <summary>
        /// The logo and licence photo are only tested for presence here, as has_logo and
        /// has_licence_photo, so reading the profile for a printed bill never pulls either image
        /// into the row.
        /// </summary>
        private const string ProfileColumns = "store_name, gst_number, address, pci_reg_number, licence_number,\n       latitude, longitude, location_accuracy_m, location_recorded_at, near_expiry_days, created_at,\n       logo IS NOT NULL AS has_logo, licence_photo IS NOT NULL AS has_licence_photo";

        /// <summary>
        /// Supplies the current user, clock, database, catalogue, billing gate and prescription
        /// requests. Only instance methods use it, so the static helpers take everything they need
        /// as arguments.
        /// </summary>
        private readonly AppServices app;

        // Schedules H1 and X are dispensed only on a doctor's prescription.
        public static readonly string[] PrescriptionRequired = { "H1", "X" };
        // The ID proofs we print by name; anything else is given as it stands.
        public static readonly string[]  IdProofs = { "Aadhaar", "Voter ID", "Driving licence", "PAN card",
                                                      "Passport", "Ration card", "Other" };
        /// <summary>
        /// CheckPatient accepts only these values as a patient's gender, through Check.Choice.
        /// </summary>
        public static readonly string[]  Genders  = { "Male", "Female", "Other" };
        // How to take it, for the counselling sheet. Fixed lists, not text: a
        // misspelling has frequency "Twice a dya" forever after, and whoever
        // wrote it is somewhere else by then.
        public static readonly string[] CounselWhenChoices =
            { "After food", "Before food", "With food", "On an empty stomach", "At bedtime",
              "In the morning", "When needed", "At the same time every day", "As directed" };
        public static readonly string[] CounselTimesChoices =
            { "Once a day", "Twice a day", "3 times a day", "4 times a day",
              "Every 6 hours", "Every 8 hours", "Once a week", "Only when needed" };

        // What the counter shows live. The same arithmetic as the sale, minus
        // anything it cannot decide without being asked -- which lot supplies a
        // line, what ids the finished bill will carry. Never written to.
        public static BillPreview Preview(IList<CartLine> cart, string billDiscountPct)
        {
            // The result is filled in three separate parts: accepted batch rows, error messages
            // keyed by medicine id, and ids whose stock lacks batch details. Totals is set only at
            // the end.
            var preview = new BillPreview();
            // A bill discount that fails to parse counts as zero here instead of stopping the
            // preview, because DiscountOrZero swallows the error.
            int billBp = DiscountOrZero(billDiscountPct);
            // Holds the amounts of accepted lines only. A refused line never reaches this list, so
            // the totals always match what preview.Lines shows.
            var totals = new List<LineAmounts>();
            // Medicine ids already seen in this cart. A second line for the same medicine is
            // refused while the first one stands.
            var seen = new HashSet<long>();

            if (cart != null)
            {
                foreach (CartLine line in cart)
                {
                    // Cart entries with no item or no medicine are skipped silently and produce
                    // neither a row nor an error.
                    Medicine medicine = line == null || line.Item == null ? null : line.Item.Medicine;
                    if (medicine == null) continue;
                    long id = medicine.Id;

                    if (!seen.Add(id))
                    {
                        // Errors are keyed by medicine id, so this message replaces any error the
                        // first line for that medicine recorded.
                        preview.LineErrors[id] = "The same medicine is on the bill twice.";
                        continue;
                    }
                    // ParseQty leaves qty at 0 whenever it returns a message, so the line must be
                    // abandoned before qty is used.
                    string refusal = ParseQty(line.Qty, out int qty);
                    if (refusal != null) { preview.LineErrors[id] = refusal; continue; }

                    // Loose applies only when the clerk asked for it and the medicine sells loose.
                    // The sale refuses that mismatch, but the preview falls back to whole packs.
                    bool loose = line.Loose && medicine.SellsLoose;
                    // In loose mode quantities count units and a pack holds UnitsPerPack of them.
                    // In pack mode every quantity counts packs, so the factor is 1.
                    int unitsPerPack = loose ? medicine.UnitsPerPack : 1;
                    // Null and empty batches are dropped here, so every batch the loops below see
                    // holds some stock.
                    var fefo = FefoOrder(line.Item.SellableBatches);

                    // Enough to fill it, loose units included -- a full pack downstairs
                    // is stock the counter can still sell.
                    long available = 0;
                    // Example, loose with 10 units a pack: batches of 3 packs + 4 loose and 1 pack
                    // + 0 loose give 34 + 10 = 44 units. In pack mode the same batches give 4,
                    // with loose units ignored. The long cast keeps packs times units from
                    // overflowing int.
                    foreach (Batch batch in fefo)
                        available += loose ? (long)batch.Qty * unitsPerPack + batch.LooseQty : batch.Qty;
                    if (available < qty)
                    {
                        // The unit name is added and pluralised only in loose mode. Pack counts
                        // read bare, as in "Only 4 in stock."
                        string unit = loose ? " " + TextUtil.Plural((int)available, medicine.UnitName) : "";
                        preview.LineErrors[id] = available == 0
                            ? "Out of stock."
                            : string.Format("Only {0}{1} in stock.", available, unit);
                        continue;
                    }

                    // Same parse as the sale, so the preview cannot accept a price
                    // the sale then refuses.
                    long pricePaise = 0;
                    // A blank price leaves pricePaise at 0, the same value the sale uses to mean
                    // no price of its own.
                    if (!string.IsNullOrWhiteSpace(line.Price))
                    {
                        // Any AppException from the parse becomes one per-line message, and the
                        // rest of the cart is still previewed.
                        try { pricePaise = new Check("").Money("price", "Selling price", line.Price, true, false); }
                        catch (AppException) { preview.LineErrors[id] = "Enter a selling price like 2.50."; continue; }
                    }
                    // The sale refuses an own price and an item discount together. Here the price
                    // wins and the discount is ignored.
                    int discountBp = pricePaise > 0 ? 0 : DiscountOrZero(line.DiscountPct);

                    // Allocations are gathered for this line alone and copied into the preview
                    // only if the whole line passes, so a refusal part-way through leaves no
                    // partial rows.
                    var allocations = new List<PreviewLine>();
                    // These two flags are set by the loop when it stops early and are checked
                    // after it, missing batch details first.
                    string priceTooHigh = null;
                    bool needsBatch = false;
                    // Counts down in the same unit as qty: loose units, or whole packs.
                    int remaining = qty;
                    foreach (Batch batch in fefo)
                    {
                        // The availability check above means remaining normally reaches 0 inside
                        // this loop. The break keeps later batches from being visited at all.
                        if (remaining == 0) break;
                        // In loose mode, LooseTake decides how much this batch gives, counting its
                        // loose units and its packs. In pack mode a batch gives at most its whole
                        // packs.
                        int take = loose
                            ? LooseTake.From(batch.Qty, batch.LooseQty, unitsPerPack, remaining).Taken
                            : Math.Min(remaining, batch.Qty);
                        // A batch that yields nothing, such as one holding only loose units in
                        // pack mode, is passed over rather than shown as an empty row.
                        if (take == 0) continue;

                        // Stock that came in without its batch number or expiry date gets
                        // neither -- and neither printed. Sell those and the bill has a
                        // date-expired medicine on it and a hole in the book, so the bill
                        // gives way rather than sells; the batch details are typed once,
                        // in the goods-in lines that are asking for them.
                        if (batch.Blocked) { needsBatch = true; break; }

                        // The price ceiling is per unit sold and comes from each batch's own MRP.
                        // Batches of one medicine can carry different MRPs, and each is checked as
                        // it is reached.
                        long mrpUnit = Pricing.UnitMrp(batch.MrpPaise, unitsPerPack);
                        // Any batch whose unit MRP is below the typed price refuses the whole
                        // line, even if earlier batches allowed it. A pricePaise of 0 never trips
                        // this.
                        if (pricePaise > mrpUnit)
                        { priceTooHigh = "Selling price cannot be more than the MRP (" + Money.Format(mrpUnit) + ")."; break; }

                        // Each batch drawn becomes its own row with its own amounts, since the MRP
                        // that the amounts start from belongs to the batch.
                        allocations.Add(new PreviewLine
                        {
                            MedicineId = id,
                            Batch = batch,
                            Qty = take,
                            Loose = loose,
                            Amounts = Pricing.Sale(batch.MrpPaise, take, unitsPerPack, pricePaise, discountBp, billBp, medicine.GstRateBp)
                        });
                        remaining -= take;
                    }
                    // Both flags end the loop, so at most one of them is ever set. Missing batch
                    // details are reported ahead of a price problem.
                    if (needsBatch)
                    {
                        preview.LineErrors[id] = "Enter the batch number and expiry first.";
                        // NeedsBatch records the id apart from the message, so callers can tell
                        // this refusal from the others.
                        preview.NeedsBatch.Add(id);
                        continue;
                    }
                    if (priceTooHigh != null) { preview.LineErrors[id] = priceTooHigh; continue; }
                    // Only now, with the whole line accepted, do its rows and amounts join the
                    // preview.
                    foreach (PreviewLine allocation in allocations)
                    {
                        preview.Lines.Add(allocation);
                        totals.Add(allocation.Amounts);
                    }
                }
            }

            // Totals are worked out from the accepted lines only. An empty or fully refused cart
            // passes an empty list.
            preview.Totals = Pricing.Totals(totals);
            return preview;
        }

        // The clerk's typed quantity, by the same rule the sale applies: a whole
        // number between 1 and MaxQty.
        private static string ParseQty(string text, out int qty)
        {
            // qty stays 0 on every refusal path, and only a full pass overwrites it.
            qty = 0;
            if (string.IsNullOrWhiteSpace(text)) return "Enter a quantity.";
            decimal value;
            // Uses invariant culture with NumberStyles.Number. "2" and "2.0" both pass as 2,
            // "1,000" reads as 1000, and "2.5" fails the truncation test and is refused as not
            // whole.
            if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                || value != decimal.Truncate(value))
                return "Enter a whole number.";
            // "0" and negative numbers land here.
            if (value < 1m) return "Enter at least 1.";
            // Checked on the decimal before the cast, so a value too large for int is refused, not
            // wrapped.
            if (value > MaxQty) return string.Format("At most {0} at a time.", MaxQty);
            // The range checks above guarantee the value fits in int.
            qty = (int)value;
            return null;
        }

        private static int DiscountOrZero(string percent)
        {
            // Whatever Check.PercentBp refuses becomes 0 basis points, so the preview never stops
            // over a discount; the sale reports such a discount as an error instead.
            try { return new Check("").PercentBp("discount", "Discount", percent); }
            catch (AppException) { return 0; }
        }

        // The batches a counter would empty first -- the same order the sale
        // allocates in: soonest to expire first, oldest lot first.
        private static List<Batch> FefoOrder(List<Batch> batches)
        {
            var list = new List<Batch>();
            // A null list gives an empty order, which callers treat as nothing in stock.
            if (batches == null) return list;
            // Only batches with packs or loose units count, so an emptied batch never becomes a
            // zero-quantity row.
            foreach (Batch b in batches)
                if (b != null && (b.Qty > 0 || b.LooseQty > 0)) list.Add(b);
            list.Sort((a, b) =>
            {
                // Expiry dates are compared as text, ordinally and without culture. Equal expiries
                // fall back to the lower batch id, so the order is fully determined.
                int c = string.CompareOrdinal(a.ExpiryDate, b.ExpiryDate);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            return list;
        }

        // ------------------------------------------------------------------ returns

        public ReturnResult Return(long billId, ReturnInput input)
        {
            // Refuses unless a user is signed in. That user is recorded on the return and on each
            // restock movement.
            UserInfo user = app.RequireUser();
            // A null input is treated as empty, so it fails the checks below with field messages
            // rather than a null reference.
            input = input ?? new ReturnInput();
            var check = new Check("");
            // A reason is required, up to ListLimit characters.
            string reason = check.Text("reason", "Reason", input.Reason, true, ListLimit);
            // The refund mode must be one of PaymentModes.Refund, with "cash" passed as the
            // fallback.
            string refundMode = check.Choice("refund_mode", "Refund by", input.RefundMode, PaymentModes.Refund, "cash");
            // At least one item is required, and this is checked before the transaction opens.
            if (input.Items == null || input.Items.Count == 0)
                throw check.Fail("items", "Choose what is being returned.");

            // The timestamp is taken once, so the return row and every restock movement share the
            // same created time.
            string created = app.Now;
            var db = app.Db;
            // Everything below, reads included, runs in one transaction. If any line fails, no
            // return, return line or stock change is kept.
            return db.InTransaction<ReturnResult>(() =>
            {
                // credit_paise is written at sale time as the bill total minus what was paid then.
                Row bill = db.QueryOne("SELECT id, bill_no, total_paise, credit_paise FROM bills WHERE id = ?", billId);
                if (bill == null) throw AppException.NotFound("Bill not found.");
                // A refund to credit is only possible while the bill still has
                // credit outstanding.
                if (refundMode == "credit" && bill.Long("credit_paise") <= 0)
                    throw check.Fail("refund_mode", "This bill was paid in full. Give the money back by cash, UPI or card.");

                // Per-item failures are reported under field names prefixed "items.".
                var items = new Check("items.");
                var seen = new HashSet<long>();
                var lines = new List<ReturnLine>();
                // The sum of the per-line refunds in paise, before the bill-level rounding below.
                long total = 0;
                // Units returned in this request. Added to the units returned earlier, it tells
                // whether the bill is now fully returned.
                int units = 0;

                foreach (ReturnItemInput given in input.Items)
                {
                    // Each bill item may appear only once per return.
                    if (given == null || !seen.Add(given.BillItemId))
                        throw check.Fail("items", "The same item is listed twice.");

                    // Limiting against returns_of_THIS_line is what makes the
                    // dialog's per-row cap a rule rather than a suggestion.
                    Row row = db.QueryOne(
                        @"SELECT i.*,
                                 (SELECT COALESCE(SUM(r.qty), 0) FROM bill_return_items r WHERE r.bill_item_id = i.id) AS returned,
                                 (SELECT COALESCE(SUM(r.refund_paise), 0) FROM bill_return_items r WHERE r.bill_item_id = i.id) AS refunded
                            FROM bill_items i WHERE i.id = ? AND i.bill_id = ?", given.BillItemId, billId);
                    // The bill_id condition keeps an item id from another bill from being returned
                    // against this one.
                    if (row == null) throw AppException.NotFound("That item is not on this bill.");

                    int billed = row.Int("qty");
                    // left is what can still come back from this line. Once it reaches 0, the line
                    // is refused as a conflict.
                    int left = billed - row.Int("returned");
                    if (left <= 0) throw check.Fail("items", row.Text("medicine_name") + " has already been returned.", ErrorKind.Conflict);

                    // The quantity is capped at left, so returns spread over several visits can
                    // never add up to more than was billed.
                    int qty = items.Integer("qty", "Quantity returned", given.Qty, true, 0, min: 1, max: left);

                    // Taking everything that is left leaves out the last rupee by
                    // rounding alone -- fifty at 17.0175 each is 850.875 sold and
                    // 850.87 refunded, and the bill can never show that gap closing.
                    // Taking all of it is always "everything", so it takes what that
                    // line netted after the units already handed back, not another
                    // rounded share.
                    long net = row.Long("net_paise");
                    // Example: a line of 3 units netting 9000 paise. Returning 1 refunds 9000 x 1
                    // / 3 = 3000. Returning the other 2 then takes 9000 - 3000 = 6000 rather than
                    // another share, so a line's refunds always total exactly its net.
                    long refund = qty == left
                        ? net - row.Long("refunded")
                        : Pricing.DivRound(net * qty, billed);
                    total += refund;
                    units += qty;

                    // The bill item is kept so the restock step below knows its batch and whether
                    // it was sold loose.
                    lines.Add(new ReturnLine { Item = BillItem.FromRow(row), Qty = qty, Refund = refund });
                }

                // Once every unit on the bill has come back, the refund is whatever
                // is left of the bill total; until then it is the lines' share,
                // rounded to the rupee.
                long billTotal = bill.Long("total_paise");
                // These three sums are read after the line checks but before this return is
                // inserted, so they describe the bill as it stood before this request.
                long refundedSoFar = db.ScalarLong("SELECT COALESCE(SUM(refund_paise), 0) FROM bill_returns WHERE bill_id = ?", billId);
                // All units ever billed on this bill, with loose units and packs added alike as
                // plain quantities.
                long billUnits = db.ScalarLong("SELECT COALESCE(SUM(qty), 0) FROM bill_items WHERE bill_id = ?", billId);
                // Units already handed back by earlier returns of this bill.
                long returnedSoFar = db.ScalarLong(
                    "SELECT COALESCE(SUM(r.qty), 0) FROM bill_return_items r\n                        JOIN bill_items i ON i.id = r.bill_item_id WHERE i.bill_id = ?", billId);
                // On a full return the refund is whatever of the bill total is still unrefunded,
                // so the bill's round-off comes back with the last unit. On a partial return the
                // line refunds are summed and rounded by DivRound to whole rupees, a multiple of
                // 100 paise.
                long refundPaise = returnedSoFar + units >= billUnits
                    ? billTotal - refundedSoFar
                    : Pricing.DivRound(total, 100) * 100;
                // Pricing can never hand back more than what is left on the bill,
                // whatever the rounding says.
                refundPaise = Math.Max(0, Math.Min(refundPaise, billTotal - refundedSoFar));
                // Return numbers use their own SR/ series, counted apart from bill numbers, within
                // the financial year of the current clock time.
                string returnNo = NextNumber(db, "SR/", "bill_returns", "return_no", Dates.FinancialYearLabel(app.Clock.Now));

                // refund_paise here is the rounded bill-level amount. The per-line refunds stored
                // below are the unrounded shares and need not add up to it.
                long returnId = db.Insert(
                    @"INSERT INTO bill_returns (return_no, bill_id, reason, refund_mode, refund_paise, restocked, user_id, created_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                    returnNo, billId, reason, refundMode, refundPaise, input.Restock, user.Id, created);

                foreach (ReturnLine line in lines)
                {
                    // One row per bill item returned, carrying that line's quantity and its own
                    // refund share.
                    db.Insert("INSERT INTO bill_return_items (return_id, bill_item_id, qty, refund_paise) VALUES (?, ?, ?, ?)",
                              returnId, line.Item.Id, line.Qty, line.Refund);

                    // Goods that can be sold again go back on the shelf they came from.
                    if (input.Restock)
                    {
                        // A loose line's quantity counts units, so it goes back to loose_qty. A
                        // pack line's quantity counts packs, so it goes back to qty.
                        if (line.Item.SoldLoose)
                            db.Execute("UPDATE batches SET loose_qty = loose_qty + ? WHERE id = ?", line.Qty, line.Item.BatchId);
                        else
                            db.Execute("UPDATE batches SET qty = qty + ? WHERE id = ?", line.Qty, line.Item.BatchId);
                        // The movement mirrors the update: exactly one of qty_change and
                        // loose_change is non-zero, and the reference is the return number.
                        db.Insert(
                            @"INSERT INTO stock_movements (batch_id, kind, qty_change, loose_change, reference, note, user_id, created_at)
                          VALUES (?, 'restock', ?, ?, ?, 'Returned by customer', ?, ?)",
                            line.Item.BatchId, line.Item.SoldLoose ? 0 : line.Qty,
                            line.Item.SoldLoose ? line.Qty : 0, returnNo, user.Id, created);
                    }
                }

                return new ReturnResult { Id = returnId, ReturnNo = returnNo, RefundPaise = refundPaise };
            });
        }

        // A running number within the financial year, e.g. SR/2627/00042.
        // `series` is the number's own prefix.
        internal static string NextNumber(Db db, string series, string table, string column, string financialYear)
        {
            // The series and year join into one prefix, and the search below matches any number
            // that begins with it.
            string prefix = series + financialYear + "/";
            // The newest row with this prefix, by id, supplies the last number used.
            string last = db.ScalarString("SELECT " + column + " FROM " + table + " WHERE " + column
                + " LIKE ? ORDER BY id DESC LIMIT 1", prefix + "%");
            int next = 1;
            // Example: a last number ending in "/00041" parses to 41 and becomes 42 below. If the
            // tail does not parse, TryParse sets next to 0, which the increment turns into 1.
            if (last != null && last.Length > prefix.Length)
                int.TryParse(last.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out next);
            // next is raised only when an earlier number exists. With none, the series starts at
            // 1.
            if (last != null) next++;
            // Padded to at least five digits; past 99999 the number grows longer.
            return prefix + next.ToString("00000", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ correction

        // Who the bill names. Only the names, numbers and dates -- never the money,
        // never the lines. The form is prefilled with what the bill already says, so
        // everything comes back resubmitted and unchanged.
        public void Correct(long billId, BillCorrectionInput input)
        {
            // Any signed-in user may correct a bill. Only the time and the note are stored, not
            // who made the correction.
            app.RequireUser();
            input = input ?? new BillCorrectionInput();
            var check = new Check("");

            // Each field is checked again as it was when the bill was made. Customer name and the
            // correction note are required, and the rest may be blank.
            string customerName = check.Text("customer_name", "Customer name", input.CustomerName, true, 120);
            string doctorName = check.Text("doctor_name", "Doctor's name", input.DoctorName, false, 120);
            string paymentMode = check.Choice("payment_mode", "Payment mode", input.PaymentMode, PaymentModes.All, "cash");
            string patientName = check.Text("patient_name", "Patient's name", input.PatientName, false, 120);
            string patientAddress = check.Text("patient_address", "Patient's address", input.PatientAddress, false, ListLimit);
            string patientAge = (input.PatientAge ?? "").Trim();          // validated once the bill's strictest schedule is known
            string patientGender = (input.PatientGender ?? "").Trim();
            string doctorAddress = check.Text("doctor_address", "Doctor's address", input.DoctorAddress, false, ListLimit);
            string doctorRegNo = check.Text("doctor_reg_no", "Doctor's registration number", input.DoctorRegNo, false, 60);
            // A blank date stays blank; a typed one must parse and may not be in the future.
            string prescriptionDate = PrescriptionDay(check, input.PrescriptionDate);
            string note = check.Text("note", "Reason for the correction", input.Note, true, ListLimit);

            var db = app.Db;
            // The schedule read and the update share one transaction, so the rules are applied to
            // the lines as they stand at the moment of the update.
            db.InTransaction(() =>
            {
                // The bill's existence is checked inside the transaction, before its lines are
                // read.
                if (db.QueryOne("SELECT id FROM bills WHERE id = ?", billId) == null)
                    throw AppException.NotFound("Bill not found.");

                // What this bill may need in the way of names and addresses is a
                // property of its own lines -- one Schedule X medicine on it means the
                // Schedule X details are required, whatever else came along with it.
                string strictest = null;
                // Example: lines with schedules H1, X and H1, in any order, give X. H1 alone gives
                // H1. Any other schedule, blank included, leaves strictest null, and no
                // prescription details are demanded.
                foreach (Row line in db.Query("SELECT DISTINCT schedule FROM bill_items WHERE bill_id = ?", billId))
                {
                    string s = line.Text("schedule");
                    if (s == "X" || (s == "H1" && strictest == null)) strictest = s;
                }
                // The sale applies this doctor's-name rule line by line; here it is applied once,
                // using the strictest schedule.
                if (strictest != null && doctorName.Length == 0)
                    throw check.Fail("doctor_name", "Doctor's name is required for Schedule " + strictest + " medicines.");

                // CheckPatient may put the customer's name in for a blank patient name and
                // normalises age and gender. That is why those three are passed by ref and written
                // afterwards.
                CheckPatient(check, strictest, customerName,
                             ref patientName, patientAddress, ref patientAge, ref patientGender, doctorAddress, doctorRegNo, prescriptionDate);

                // Payment mode is among the fields rewritten. corrected_at and correction_note
                // mark the change, and the bill number is untouched.
                db.Execute(
                    @"UPDATE bills SET customer_name = ?, doctor_name = ?, payment_mode = ?, patient_name = ?, patient_address = ?,
                             patient_age = ?, patient_gender = ?, doctor_address = ?, doctor_reg_no = ?, prescription_date = ?,
                             corrected_at = ?, correction_note = ?
                       WHERE id = ?",
                    customerName, doctorName, paymentMode, patientName, patientAddress,
                    patientAge, patientGender, doctorAddress, doctorRegNo, prescriptionDate,
                    app.Now, note, billId);
            });
        }

        /// <summary>
        /// One checked line of a return, held until every requested line has passed, so nothing is
        /// written while a later line can still fail.
        /// </summary>
        private sealed class ReturnLine
        {
            public BillItem Item;
            public int Qty;
            public long Refund;
        }

        /// <summary>
        /// A bill line as the clerk asked for it, checked but not yet tied to any batch. The
        /// counselling text is trimmed but checked only once the medicine is known.
        /// </summary>
        private sealed class RequestedItem
        {
            public long MedicineId;
            public int Qty;
            public int DiscountBp;
            public bool Loose;
            public long PricePaise;
            public bool Counsel;
            public string CounselWhen;
            public string CounselTimes;
            public string CounselHow;
        }

        /// <summary>
        /// One batch's share of a requested line. A request split over several batches gives
        /// several of these, all pointing at the same RequestedItem.
        /// </summary>
        private sealed class SaleLine
        {
            public Medicine Medicine;
            public Batch Batch;
            public int Qty;
            public int DiscountBp;
            /// <summary>
            /// For loose lines, the packs this batch loses and its loose count afterwards, as
            /// LooseTake works them out. Both stay 0 for pack lines.
            /// </summary>
            public int PacksOpened;
            public int LooseAfter;
            public LineAmounts Amounts;
            /// <summary>
            /// Kept so each bill item written knows whether it was loose, its own price and its
            /// counselling text.
            /// </summary>
            public RequestedItem Wanted;
        }

        // What this bill must say about who it was sold to. The rule reads only
        // the bill's strictest schedule, so the same message -- and the same
        // fields -- stand whether it is recorded here or corrected later: H1 and X
        // need the patient's address (the name defaults to the customer's);
        // Schedule X needs the prescription details as well.
        private static void CheckPatient(Check check, string strictest,
                                         string customerName,
                                         ref string patientName, string patientAddress,
                                         ref string patientAge, ref string patientGender,
                                         string doctorAddress, string doctorRegNo,
                                         string prescriptionDate)
        {
            // A null strictest schedule means no H1 or X line, so none of the patient fields
            // become required.
            if (strictest != null)
            {
                // The name put in here is handed back through ref, so the bill records the
                // customer as the patient rather than a blank.
                if (patientName.Length == 0) patientName = customerName;
                if (patientAddress.Length == 0)
                    throw check.Fail("patient_address", "Patient's address is required for Schedule " + strictest + " medicines.");
            }
            if (strictest == "X")
            {
                // H1 and X both need the doctor's name (checked by the caller);
                // X adds the prescription's own details.
                if (patientAge.Length == 0) throw check.Fail("patient_age", "Patient's age is required for Schedule X medicines.");
                // The age is parsed as an integer from 0 to 130 and written back in invariant
                // form.
                patientAge = check.Integer("patient_age", "Patient's age", patientAge, true, 0, 0, 130).ToString(CultureInfo.InvariantCulture);
                if (patientGender.Length == 0) throw check.Fail("patient_gender", "Patient's gender is required for Schedule X medicines.");
                // The gender must be one of Genders.
                patientGender = check.Choice("patient_gender", "Gender", patientGender, Genders);
                if (doctorAddress.Length == 0) throw check.Fail("doctor_address", "Doctor's address is required for Schedule X medicines.");
                if (doctorRegNo.Length == 0) throw check.Fail("doctor_reg_no", "Doctor's registration number is required for Schedule X medicines.");
                if (prescriptionDate.Length == 0) throw check.Fail("prescription_date", "Prescription date is required for Schedule X medicines.");
            }
            else
            {
                // Below Schedule X, age and gender stay optional, but anything typed must still be
                // valid.
                if (patientAge.Length > 0)
                    patientAge = check.Integer("patient_age", "Patient's age", patientAge, true, 0, 0, 130).ToString(CultureInfo.InvariantCulture);
                if (patientGender.Length > 0)
                    patientGender = check.Choice("patient_gender", "Gender", patientGender, Genders);
            }
        }

        private static void LoadReturns(Db db, BillDetail detail)
        {
            // Lets each return row find its bill item in one lookup. Each BillItem's ReturnedQty
            // grows as its return rows are read.
            var byItem = new Dictionary<long, BillItem>();
            foreach (BillItem item in detail.Items) byItem[item.Id] = item;

            // The LEFT JOIN keeps a return whose user row is gone, shown with a blank name.
            foreach (Row row in db.Query(
                @"SELECT r.*, u.name AS user_name FROM bill_returns r LEFT JOIN users u ON u.id = r.user_id
                   WHERE r.bill_id = ? ORDER BY r.id", detail.Bill.Id))
            {
                var ret = new BillReturn
                {
                    Id = row.Long("id"),
                    ReturnNo = row.Text("return_no"),
                    BillId = detail.Bill.Id,
                    Reason = row.Text("reason"),
                    RefundMode = row.Text("refund_mode"),
                    RefundPaise = row.Long("refund_paise"),
                    Restocked = row.Bool("restocked"),
                    CreatedAt = row.Text("created_at"),
                    UserName = row.Str("user_name") ?? ""
                };
                foreach (Row item in db.Query("SELECT * FROM bill_return_items WHERE return_id = ? ORDER BY id", ret.Id))
                {
                    int qty = item.Int("qty");
                    BillItem line;
                    // A return item whose bill item is not among the loaded lines still appears,
                    // with a blank medicine name and a bare quantity.
                    byItem.TryGetValue(item.Long("bill_item_id"), out line);
                    if (line != null) line.ReturnedQty += qty;
                    // Loose lines read as a count plus the pluralised unit name, with "unit" as
                    // the fallback. Pack lines show the bare number.
                    ret.Items.Add(new BillReturnItem
                    {
                        BillItemId = item.Long("bill_item_id"),
                        MedicineName = line != null ? line.MedicineName : "",
                        Qty = qty,
                        QtyLabel = line != null && line.SoldLoose ? qty + " " + TextUtil.Plural(qty, string.IsNullOrEmpty(line.UnitName) ? "unit" : line.UnitName) : qty.ToString(CultureInfo.InvariantCulture),
                        RefundPaise = item.Long("refund_paise")
                    });
                }
                detail.Returns.Add(ret);
                // Each return's rounded refund is added to the bill's RefundedPaise, not the
                // per-line shares.
                detail.Bill.RefundedPaise += ret.RefundPaise;
            }

            // A bill whose user row is gone gets a blank name.
            detail.Bill.BilledBy = db.ScalarString(
                "SELECT u.name FROM bills b JOIN users u ON u.id = b.user_id WHERE b.id = ?", detail.Bill.Id) ?? "";
        }

        // ------------------------------------------------------------ counselling

        // A suggestion for what to tell this customer, drawn from the medicine's
        // generic name -- its own, else the catalogue's exact match, else its name.
        public CounselSuggestion SuggestCounselling(Medicine medicine)
        {
            if (medicine == null) return null;
            // The medicine's own generic name wins; the catalogue is consulted only when it is
            // blank.
            string generic = (medicine.GenericName ?? "").Trim();
            if (generic.Length == 0)
            {
                CatalogueEntry entry = app.Catalogue.Match(medicine.Name);
                // A catalogue entry counts only if it is an exact match with a generic name.
                // Otherwise the medicine's own name is used, or an empty string if that is null.
                generic = entry != null && entry.Exact && entry.GenericName.Length > 0
                    ? entry.GenericName : (medicine.Name ?? "");
            }
            return CounselAdvice.Suggest(generic, medicine.Form);
        }

        /// <summary>
        /// Internal, so only code in the same assembly can construct the service with its
        /// AppServices.
        /// </summary>
        internal BillingService(AppServices app)
        {
            this.app = app;
        }
        /// <summary>
        /// The public entry point to the sale; all the work happens in Create.
        /// </summary>
        public BillResult CreateBill(BillInput input)
        {
            return Create(input);
        }
        /// <summary>
        /// Shared by the sale and correction. A blank date passes as blank. A typed one must parse
        /// through Dates.TryParseTyped and must not be after today by the app's clock, and it is
        /// returned in the form Dates.Day gives.
        /// </summary>
        private string PrescriptionDay(Check check, string typed)
        {
            string text = (typed ?? "").Trim();
            if (text.Length == 0) return "";
            DateTime day;
            if (!Dates.TryParseTyped(text, out day))
                throw check.Fail("prescription_date", "Prescription date must be a date like 05/10/2026.");
            // Compared by date only, so a prescription dated today is accepted at any hour.
            if (day.Date > app.Clock.Now.Date)
                throw check.Fail("prescription_date", "Prescription date cannot be in the future.");
            return Dates.Day(day);
        }

        // The number, whatever the clerk typed it in -- spaces, hyphens, and as the
        // whole 12 digits or the last 4 -- as the last four digits behind an
        // X-masked gap: the full number is never what gets printed or kept.
        private static string MaskAadhaar(Check check, string number)
        {
            string digits = "";
            string entry = number;
            // Only the characters 0 to 9 are kept, so spaces, hyphens and anything else drop out
            // before the count.
            for (int i = 0; i < entry.Length; i++) { char ch = entry[i]; if (ch >= '0' && ch <= '9') digits += ch; }
            if (digits.Length != 12 && digits.Length != 4)
                throw check.Fail("patient_id_number",
                    "Enter the 12-digit Aadhaar number, or just its last 4 digits. Only the last 4 are kept.");
            // Example: "90 12" becomes "XXXX XXXX 9012", the same result as any full twelve digits
            // ending in 9012.
            return "XXXX XXXX " + digits.Substring(digits.Length - 4);
        }
        /// <summary>
        /// Checks the form, then inside one transaction allocates stock for each line and applies
        /// the patient rules for the bill's strictest schedule. Only then does it write the
        /// customer, bill, lines, guarded stock updates and movements. Any throw rolls all of it
        /// back, including the linked prescription request's change.
        /// </summary>
        private BillResult Create(BillInput input)
        {
            UserInfo user = app.RequireUser();
            // Checked again at sale time, so a counter cannot go on billing once
            // billing has been closed.
            app.Cloud.RequireBillingOpen();
            input = input ?? new BillInput();
            // This check has an empty prefix and reports bill-level fields; itemCheck below
            // reports per-item fields under "items.".
            var check = new Check("");

            string customerName = check.Text("customer_name", "Customer name", input.CustomerName, true, 120);
            // The mobile number is required because the customer record is found or created by it.
            string customerMobile = check.Mobile("customer_mobile", "Customer mobile number", input.CustomerMobile, true);
            string doctorName = check.Text("doctor_name", "Doctor's name", input.DoctorName, false, 120);
            string paymentMode = check.Choice("payment_mode", "Payment mode", input.PaymentMode, PaymentModes.All, "cash");
            // Paid now is read only for credit sales. A bill not on credit never has credit_paise
            // set by this method.
            long paidNow = input.OnCredit ? check.Money("paid_now", "Paid now", input.PaidNow, false, true) : 0;
            // The GST number's form is checked here; it is compared with the store's own number
            // only inside the transaction.
            string buyerGstin = check.Gstin("buyer_gstin", "Buyer's GST number", input.BuyerGstin, false);
            // Unlike the preview, an invalid bill discount refuses the sale.
            int billDiscountBp = check.PercentBp("bill_discount_pct", "Bill discount", input.BillDiscountPct);

            // The patient's details, for the register of that schedule -- H1 and X
            // are dispensed only on a doctor's prescription.
            string patientName = check.Text("patient_name", "Patient's name", input.PatientName, false, 120);
            string patientAddress = check.Text("patient_address", "Patient's address", input.PatientAddress, false, ListLimit);
            string patientAge = (input.PatientAge ?? "").Trim();        // validated once item schedules are known
            string patientGender = (input.PatientGender ?? "").Trim();
            string doctorAddress = check.Text("doctor_address", "Doctor's address", input.DoctorAddress, false, ListLimit);
            string doctorRegNo = check.Text("doctor_reg_no", "Doctor's registration number", input.DoctorRegNo, false, 60);
            // When the prescription was written -- what an inspector measures the
            // dispensing of a Schedule X medicine against.
            string prescriptionDate = PrescriptionDay(check, input.PrescriptionDate);
            // An Aadhaar number is never printed or kept whole -- only its last
            // four digits behind an X mask.
            string idType = (input.PatientIdType ?? "").Trim();
            string idNumber = check.Text("patient_id_number", "ID proof number", input.PatientIdNumber, false, 40);
            // ID proof is all or nothing. A type without a number, or a number without a type, is
            // refused; both blank pass.
            if (idType.Length > 0 || idNumber.Length > 0)
            {
                if (idType.Length == 0) throw check.Fail("patient_id_type", "Choose which ID proof this number is from.");
                idType = check.Choice("patient_id_type", "ID proof", idType, IdProofs);
                if (idNumber.Length == 0) throw check.Fail("patient_id_number", "Enter the number on the ID proof.");
                // Only Aadhaar is masked; other proofs are stored as typed after the text check.
                if (idType == "Aadhaar")
                    idNumber = MaskAadhaar(check, idNumber);
            }

            List<BillItemInput> requested = input.Items;
            if (requested == null || requested.Count == 0) throw check.Fail("items", "Add at least one medicine to the bill.");
            // More than MaxItems lines is refused outright.
            if (requested.Count > MaxItems)
                throw check.Fail("items", string.Format("A bill can have at most {0} medicines.", MaxItems));

            // Validated once, up front; quantities are parsed and range-checked
            // per item below.
            var requests = new List<RequestedItem>();
            // Duplicate medicine ids are refused before anything is read, so each medicine is
            // allocated once.
            var loaded = new HashSet<long>();
            var itemCheck = new Check("items.");
            foreach (BillItemInput given in requested)
            {
                if (given == null || given.MedicineId < 1)
                    throw itemCheck.Fail("medicine_id", "Medicine is required.");
                if (!loaded.Add(given.MedicineId))
                    throw check.Fail("items", "The same medicine is on the bill twice.");
                // The quantity range is 1 to MaxQty, the same rule ParseQty applies in the
                // preview.
                int qty = itemCheck.Integer("qty", "Quantity", given.Qty, true, 0, min: 1, max: MaxQty);
                // An item discount is the pharmacy's own cut off its own price.
                int discountBp = itemCheck.PercentBp("discount_pct", "Item discount", given.DiscountPct);
                // The price the customer pays per unit -- the MRP is the most it may
                // be. Zero means no price of its own.
                long pricePaise = itemCheck.Money("price", "Selling price", given.Price, false, false);
                // An own price and an item discount together refuse the sale, where the preview
                // would drop the discount.
                if (pricePaise > 0 && discountBp > 0)
                    throw itemCheck.Fail("price", "Use either a discount or your own selling price for an item, not both.");
                // The counselling text is trimmed here but is required and length-checked only
                // inside the transaction, where the medicine's name can go into the message.
                requests.Add(new RequestedItem
                {
                    MedicineId = given.MedicineId,
                    Qty = qty,
                    DiscountBp = discountBp,
                    // Checked against the medicine itself inside the sale below.
                    Loose = given.Loose,
                    PricePaise = pricePaise,
                    Counsel = given.Counsel,
                    CounselWhen = (given.CounselWhen ?? "").Trim(),
                    CounselTimes = (given.CounselTimes ?? "").Trim(),
                    CounselHow = (given.CounselHow ?? "").Trim()
                });
            }

            // Today's date for batch sellability and the timestamp for every row are read once,
            // outside the transaction, so all rows share them.
            string today = app.Today;
            string created = app.Now;
            Db db = app.Db;

            return db.InTransaction<BillResult>(() =>
            {
                // Marked only by the write below, on this same connection and not yet
                // committed — so a failure further down rolls that back with the rest
                // and the prescription stays waiting.
                if (input.RequestId.HasValue) app.Requests.EnsureBillable(input.RequestId.Value);

                // Allocate stock first: nothing is written until every line is
                // known to be coverable, so a shortfall mid-bill leaves no trace.
                var sales = new List<SaleLine>();
                // Ends as X if any line is Schedule X, else H1 if any is H1, else null. Correct
                // applies the same strictest rule.
                string prescriptionSchedule = null;
                // Lines are read and allocated in the order given, and the first failing line
                // stops the sale.
                foreach (RequestedItem wanted in requests)
                {
                    // Read inside the sale, so the line is written with the
                    // medicine's values as they stand now.
                    Row medicineRow = db.QueryOne("SELECT * FROM medicines WHERE id = ? AND is_active = 1", wanted.MedicineId);
                    // Inactive medicines read as not found, so a medicine switched off after the
                    // cart was built cannot be sold.
                    if (medicineRow == null) throw AppException.NotFound("Medicine not found.");

                    Medicine medicine = Medicine.FromRow(medicineRow);
                    // Refused at the first H1 or X line if no doctor is named; other schedules
                    // never need one.
                    if (Array.IndexOf(PrescriptionRequired, medicine.Schedule) >= 0 && doctorName.Length == 0)
                        throw check.Fail("doctor_name", "Doctor's name is required for Schedule " + medicine.Schedule + " medicines.");
                    if (medicine.Schedule == "X" || (medicine.Schedule == "H1" && prescriptionSchedule == null))
                        prescriptionSchedule = medicine.Schedule;

                    // The whole counselling line or none of it.
                    if (wanted.Counsel)
                    {
                        if (wanted.CounselWhen.Length == 0)
                            throw itemCheck.Fail("counsel_when", "Patient counselling: say when to take " + medicine.Name + ".");
                        if (wanted.CounselTimes.Length == 0)
                            throw itemCheck.Fail("counsel_times", "Patient counselling: say how many times to take " + medicine.Name + ".");
                        if (wanted.CounselHow.Length == 0)
                            throw itemCheck.Fail("counsel_how", "Patient counselling: say how to take " + medicine.Name + ".");
                        // The limits are 80 characters for when and how often, and 200 for how.
                        // Any overrun is reported on the counsel_how field.
                        if (wanted.CounselWhen.Length > 80 || wanted.CounselTimes.Length > 80 || wanted.CounselHow.Length > 200)
                            throw itemCheck.Fail("counsel_how", "Patient counselling for " + medicine.Name + " is too long.");
                    }

                    // A typed loose request on a medicine that does not sell loose is
                    // refused, rather than quietly pour whole packs.
                    if (wanted.Loose && !medicine.SellsLoose)
                        throw check.Fail("items", medicine.Name + " is not set up for loose sale. Enter how many are in one pack on the medicine first.");

                    // The loose check has just passed, so UnitsPerPack is used only for a medicine
                    // that sells loose.
                    int unitsPerPack = wanted.Loose ? medicine.UnitsPerPack : 1;
                    // Allocate throws a conflict if the batches cannot cover the line, so any line
                    // that gets past here is fully covered.
                    foreach (Allocation allocation in Allocate(db, medicine, wanted.Qty, wanted.Loose, today))
                    {
                        // No batch number or expiry date means neither appears on
                        // the bill -- so the bill cannot say what was sold, and
                        // what was sold would have to go unrecorded.
                        if (allocation.Batch.Blocked)
                            throw check.Fail("items",
                                medicine.Name + ": enter the batch number and expiry date from the pack"
                                + " before selling it (Inventory > Stock to check). Its stock was brought"
                                + " in from another program without them.", ErrorKind.Conflict);

                        long mrpUnit = Pricing.UnitMrp(allocation.Batch.MrpPaise, unitsPerPack);
                        // A price of 0 passes. A typed price above any drawn batch's unit MRP
                        // refuses the sale.
                        if (wanted.PricePaise > mrpUnit)
                            throw itemCheck.Fail("price", "Selling price of " + medicine.Name + " cannot be more than its MRP (" + Money.Format(mrpUnit) + ").");
                        sales.Add(new SaleLine
                        {
                            Medicine = medicine, Batch = allocation.Batch, Qty = allocation.Qty,
                            DiscountBp = wanted.DiscountBp,
                            PacksOpened = allocation.PacksOpened, LooseAfter = allocation.LooseAfter,
                            Amounts = Pricing.Sale(allocation.Batch.MrpPaise, allocation.Qty, unitsPerPack, wanted.PricePaise, wanted.DiscountBp,
                                                   billDiscountBp, medicine.GstRateBp),
                            Wanted = wanted
                        });
                    }
                }

                // The schedule is a property of the bill, known only once every line
                // is allocated -- so the patient details are finally checked here,
                // between the line checks and the first write, where a refusal leaves
                // nothing behind.
                CheckPatient(check, prescriptionSchedule, customerName,
                             ref patientName, patientAddress, ref patientAge, ref patientGender, doctorAddress, doctorRegNo, prescriptionDate);

                // Bill totals from every batch line's amounts, written to the bill and used for
                // the credit check.
                BillTotals totals = Pricing.Totals(sales.ConvertAll(line => line.Amounts));
                // The customer is found or created by mobile number, and the record's name becomes
                // this bill's name.
                long customerId = UpsertCustomer(db, customerName, customerMobile, created);
                // Read inside the transaction that also inserts the bill, so the number and its
                // row are written together.
                string billNo = NextBillNo(db, Dates.FinancialYearLabel(app.Clock.Now));

                // credit_paise, buyer_gstin and interstate are not set here; the steps below
                // update them only when they apply.
                long billId = db.Insert(
                    @"INSERT INTO bills (bill_no, customer_id, customer_name, customer_mobile, doctor_name, payment_mode,
                                         bill_discount_bp, gross_paise, discount_paise, taxable_paise, gst_paise,
                                         round_off_paise, total_paise, user_id, created_at,
                                         patient_name, patient_address, patient_age, patient_gender, prescription_copy_kept,
                                         doctor_address, doctor_reg_no, prescription_date, patient_id_type, patient_id_number)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    billNo, customerId, customerName, customerMobile, doctorName, paymentMode,
                    billDiscountBp, totals.Gross, totals.Discount, totals.Taxable, totals.Gst,
                    totals.RoundOff, totals.Total, user.Id, created,
                    patientName, patientAddress, patientAge, patientGender, input.PrescriptionCopyKept,
                    doctorAddress, doctorRegNo, prescriptionDate, idType, idNumber);

                // The buyer's own GST number -- what decides whether the bill is
                // inter-state.
                if (buyerGstin.Length > 0)
                {
                    // The first store row's GST number, or empty text if none is stored.
                    string ourState = db.ScalarString("SELECT gst_number FROM store LIMIT 1") ?? "";
                    // A buyer number equal to the store's own is refused, and the bill row already
                    // inserted is rolled back with the transaction.
                    if (buyerGstin == ourState)
                        throw check.Fail("buyer_gstin", "That is your own store's GST number.");
                    // PurchaseService.DifferentState decides interstate from the two numbers, and
                    // GetBill later uses that flag to show the tax as IGST.
                    db.Execute("UPDATE bills SET buyer_gstin = ?, interstate = ? WHERE id = ?",
                               buyerGstin, PurchaseService.DifferentState(ourState, buyerGstin), billId);
                    // The buyer's number is also saved on the customer record, replacing whatever
                    // it held.
                    db.Execute("UPDATE customers SET gst_number = ? WHERE id = ?", buyerGstin, customerId);
                }

                // Sold on credit: what is not paid now is owed.
                if (input.OnCredit)
                {
                    // Example: a total of 50000 paise with 20000 paid now leaves credit_paise at
                    // 30000. Paying exactly the total leaves 0 owed.
                    if (paidNow > totals.Total)
                        throw check.Fail("paid_now", "That is more than the bill of " + Money.Format(totals.Total) + ".");
                    db.Execute("UPDATE bills SET credit_paise = ? WHERE id = ?", totals.Total - paidNow, billId);
                }

                // For each batch line, in turn: the bill item row, the guarded stock update, then
                // a sale movement. For a loose line the movement records packs opened as a
                // negative and the change in loose units. For example, one pack opened taking
                // loose stock from 4 to 7 records -1 and +3.
                foreach (SaleLine line in sales)
                {
                    Medicine medicine = line.Medicine;
                    Batch batch = line.Batch;
                    LineAmounts am = line.Amounts;

                    // Medicine and batch details are copied onto the line, so the bill keeps
                    // showing what was sold even after the medicine or batch changes. Counselling
                    // text is blank when none was given, and pack lines store 1 unit per pack and
                    // no unit name.
                    db.Insert(
                        @"INSERT INTO bill_items (bill_id, medicine_id, batch_id, medicine_name, pack, hsn_code, schedule,
                                                  batch_no, expiry_date, qty, mrp_paise, discount_bp, gst_rate_bp,
                                                  gross_paise, discount_paise, taxable_paise, gst_paise, net_paise,
                                                  counsel_when, counsel_times, counsel_how,
                                                  sold_loose, units_per_pack, price_paise, unit_name)
                          VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        billId, medicine.Id, batch.Id, medicine.Name, medicine.Pack, medicine.HsnCode, medicine.Schedule,
                        batch.Number, batch.ExpiryDate, line.Qty, batch.MrpPaise, line.DiscountBp, medicine.GstRateBp,
                        am.Gross, am.Discount, am.Taxable, am.Gst, am.Net,
                        line.Wanted.Counsel ? line.Wanted.CounselWhen : "",
                        line.Wanted.Counsel ? line.Wanted.CounselTimes : "",
                        line.Wanted.Counsel ? line.Wanted.CounselHow : "",
                        line.Wanted.Loose, line.Wanted.Loose ? medicine.UnitsPerPack : 1, line.Wanted.PricePaise,
                        line.Wanted.Loose ? medicine.UnitName : "");

                    // Compare-and-swap against the stock READ at allocation time: any
                    // concurrent sale of the same batch has made SOME column differ, so
                    // a changed batch fails here even if its loose_qty landed where the
                    // old one stood. A clean 0-rows under the transaction lock is also
                    // what keeps printed quantities in step with stock.
                    int changed = line.Wanted.Loose
                        ? db.Execute("UPDATE batches SET qty = qty - ?, loose_qty = ? WHERE id = ? AND qty = ? AND loose_qty = ?",
                                     line.PacksOpened, line.LooseAfter, batch.Id, batch.Qty, batch.LooseQty)
                        : db.Execute("UPDATE batches SET qty = qty - ? WHERE id = ? AND qty >= ?", line.Qty, batch.Id, line.Qty);
                    // Zero rows means the batch no longer matches what was read, or, for packs,
                    // holds fewer than needed. The throw rolls back the whole bill.
                    if (changed != 1)
                        throw AppException.Conflict("Stock for " + medicine.Name + " changed while billing. Please try again.");

                    // The record shows *what* was drawn: `qty` is the whole packs taken
                    // from the batch and `loose` the change in its loose units.
                    db.Insert(
                        @"INSERT INTO stock_movements (batch_id, kind, qty_change, loose_change, reference, user_id, created_at)
                          VALUES (?, 'sale', ?, ?, ?, ?, ?)",
                              batch.Id, line.Wanted.Loose ? -line.PacksOpened : -line.Qty,
                              line.Wanted.Loose ? line.LooseAfter - batch.LooseQty : 0, billNo, user.Id, created);
                }

                // Marked in the same transaction as the bill, so a refusal a moment
                // before can never leave a dead bill behind with the sale kept.
                if (input.RequestId.HasValue) app.Requests.MarkBilled(input.RequestId.Value, billId, created);

                // The caller gets the new id, the bill number and the rounded total.
                return new BillResult { Id = billId, BillNo = billNo, TotalPaise = totals.Total };
            });
        }

        // ---------------------------------------------------------------- history

        public List<Bill> ListBills(BillQuery query)
        {
            query = query ?? new BillQuery();
            var check = new Check("");

            var where = new List<string>();
            var args = new List<object>();
            // Either date may be absent (null), in which case it adds no bound.
            string from = check.Date("from", "From date", query.From, false), to = check.Date("to", "To date", query.To, false);
            // created_at is compared as text against the day's first and last second, so a "to"
            // date includes that whole day.
            if (from != null) { where.Add("created_at >= ?"); args.Add(from + " 00:00:00"); }
            if (to != null) { where.Add("created_at <= ?"); args.Add(to + " 23:59:59"); }

            string search = (query.Search ?? "").Trim();
            if (search.Length > 0)
            {
                // The one pattern from TextUtil.Contains is matched against the bill number,
                // customer name and mobile, with backslash as the LIKE escape.
                string pattern = TextUtil.Contains(search);
                where.Add("(bill_no LIKE ? ESCAPE '\\' OR customer_name LIKE ? ESCAPE '\\' OR customer_mobile LIKE ? ESCAPE '\\')");
                args.Add(pattern); args.Add(pattern); args.Add(pattern);
            }
            if (query.CustomerId.HasValue) { where.Add("customer_id = ?"); args.Add(query.CustomerId.Value); }

            // "1 = 1" keeps the WHERE clause valid when no filter applies.
            string filter = where.Count == 0 ? "1 = 1" : string.Join(" AND ", where);
            var result = new List<Bill>();
            // Newest first by id, at most ListLimit rows. units is each bill's summed line
            // quantity, with packs and loose units added alike.
            foreach (Row row in app.Db.Query(
                "SELECT bills.*,\n                          (SELECT COALESCE(SUM(qty), 0) FROM bill_items WHERE bill_id = bills.id) AS units\n                     FROM bills\n                    WHERE " + filter
                + "\n                    ORDER BY id DESC\n                    LIMIT " + ListLimit, args.ToArray()))
                result.Add(Bill.FromRow(row));
            return result;
        }

        public BillDetail GetBill(long id)
        {
            Db db = app.Db;
            Row bill = db.QueryOne("SELECT * FROM bills WHERE id = ?", id);
            if (bill == null) throw AppException.NotFound("Bill not found.");

            var detail = new BillDetail { Bill = Bill.FromRow(bill) };
            // Lines come in insertion order, so the batch splits of one medicine sit together as
            // they were written.
            foreach (Row item in db.Query("SELECT * FROM bill_items WHERE bill_id = ? ORDER BY id", id))
                detail.Items.Add(BillItem.FromRow(item));

            // Bill's own units (loose units included).
            detail.Bill.Units = 0;
            // Packs and loose units are summed as plain numbers, the same way the units column in
            // ListBills is.
            foreach (BillItem it in detail.Items) detail.Bill.Units += it.Qty;

            // Slabs are built with a CGST/SGST split first; an inter-state bill then moves the
            // whole GST into IGST.
            detail.TaxSummary = TaxSlabs(detail.Items);
            // An inter-state bill charges IGST, not CGST + SGST.
            if (detail.Bill.Interstate)
                foreach (TaxSlab slab in detail.TaxSummary)
                { slab.IgstPaise = slab.GstPaise; slab.CgstPaise = 0; slab.SgstPaise = 0; }
            // Throws if the store row is missing, so no bill can be viewed before the store is set
            // up.
            detail.Store = StoreProfileForPrint(db);

            // Built from the lines alone, before LoadReturns runs, so returns never change the
            // handout.
            detail.CounsellingText = CounsellingSummary(detail);
            // Must come after the lines are loaded, because it adds returned quantities onto those
            // same BillItem objects.
            LoadReturns(db, detail);
            return detail;
        }

        // The handout behind the counselling flow: one numbered line per
        // counselled medicine on the bill.
        public static string CounsellingSummary(BillDetail detail)
        {
            var sb = new System.Text.StringBuilder();
            // A medicine sold from several batches has several lines, but only its first
            // counselled line is printed.
            var seen = new HashSet<long>();
            int n = 0;
            foreach (BillItem item in detail.Items)
            {
                if (!item.HasCounselling || !seen.Add(item.MedicineId)) continue;
                n++;
                sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append(". ").Append(item.MedicineName);
                if (!string.IsNullOrEmpty(item.Pack)) sb.Append(" (").Append(item.Pack).Append(')');
                // A trailing full stop in the "how" text is trimmed, so each line ends with
                // exactly one.
                sb.Append(": ").Append(item.CounselWhen).Append(", ").Append(item.CounselTimes)
                  .Append(". ").Append(item.CounselHow.TrimEnd('.')).Append(".\n");
            }
            // With no counselled line there is no handout at all, not even a header.
            if (n == 0) return "";

            Bill bill = detail.Bill;
            // A missing store profile or name falls back to "Pharmacy". The call-in line appears
            // only when the owner has a mobile number on record.
            StoreProfile store = detail.Store ?? new StoreProfile();
            // The patient's name when one was recorded, otherwise the customer's.
            string who = string.IsNullOrEmpty(bill.PatientName) ? bill.CustomerName : bill.PatientName;
            return (store.StoreName ?? "Pharmacy") + " - Bill " + bill.BillNo + " (" + Dates.Pretty(bill.CreatedAt) + ")\n"
                + "Patient: " + who + "\nHOW TO TAKE YOUR MEDICINES\n" + sb
                + (string.IsNullOrEmpty(store.OwnerMobile) ? "" : "Questions? Call your pharmacist: " + store.OwnerMobile);
        }

        // One row per GST rate on the bill, in rate order.
        public static List<TaxSlab> TaxSlabs(IEnumerable<BillItem> items)
        {
            // Keyed by rate in basis points, so the slabs come out lowest rate first.
            var byRate = new SortedDictionary<int, TaxSlab>();
            foreach (BillItem item in items)
            {
                TaxSlab slab;
                if (!byRate.TryGetValue(item.GstRateBp, out slab))
                {
                    slab = new TaxSlab { GstRateBp = item.GstRateBp };
                    byRate.Add(item.GstRateBp, slab);
                }
                // Taxable value and GST accumulate per rate across all lines, whatever medicine or
                // batch they came from.
                slab.TaxablePaise += item.TaxablePaise;
                slab.GstPaise += item.GstPaise;
            }

            var result = new List<TaxSlab>(byRate.Values);
            foreach (TaxSlab slab in result)
            {
                // CGST takes the lower half, SGST the odd paisa: 2367p -> 1183 / 1184.
                slab.CgstPaise = FloorHalf(slab.GstPaise);
                // SGST is taken as the remainder, so CGST plus SGST always equals the slab's GST
                // exactly.
                slab.SgstPaise = slab.GstPaise - slab.CgstPaise;
            }
            return result;
        }

        // The bill as a printable HTML page.
        public static string InvoiceHtml(BillDetail detail, string logoDataUri)
        {
            return InvoicePrinter.Html(detail, logoDataUri);
        }
        // The amount in words, in rupees.
        public static string AmountInWords(long paise)
        {
            return AmountWords.Rupees(paise);
        }

        // ---------------------------------------------------------------- stock

        // FEFO: soonest to expire first, oldest lot first - the universal
        // "First Expiry, First Out" rule, and what an inspector checks.
        private static List<Allocation> Allocate(Db db, Medicine medicine, int qty, bool loose, string today)
        {
            // Batches come from StockQueries for today's date, and the loops below take them in
            // the order returned.
            List<Batch> fefo = StockQueries.SellableBatches(db, medicine.Id, today);
            // Used only in loose mode; pack mode counts whole packs.
            int unitsPerPack = medicine.UnitsPerPack;
            long available = 0;
            foreach (Batch batch in fefo)
                available += loose ? (long)batch.Qty * unitsPerPack + batch.LooseQty : batch.Qty;
            // A shortfall throws a conflict on the items field before any allocation is made,
            // naming both what is available and what was asked for.
            if (available < qty)
                throw AppException.Conflict(loose
                    ? string.Format("Only {0} {1} of {2} in stock (the bill asks for {3}).", available, TextUtil.Plural((int)available, medicine.UnitName), medicine.Name, qty)
                    : string.Format("Only {0} of {1} in stock (the bill asks for {2}).", available, medicine.Name, qty), "items");

            var allocations = new List<Allocation>();
            int remaining = qty;
            foreach (Batch batch in fefo)
            {
                if (remaining == 0) break;
                if (loose)
                {
                    // LooseTake returns the units taken, the packs opened and the loose count
                    // left. The sale's guarded update and its movement need all three.
                    LooseTake take = LooseTake.From(batch.Qty, batch.LooseQty, unitsPerPack, remaining);
                    if (take.Taken == 0) continue;
                    allocations.Add(new Allocation { Batch = batch, Qty = take.Taken, PacksOpened = take.PacksOpened, LooseAfter = take.LooseAfter });
                    remaining -= take.Taken;
                }
                else
                {
                    // Pack mode takes whole packs only; the batch's loose units are never counted
                    // or touched.
                    int take = Math.Min(remaining, batch.Qty);
                    if (take == 0) continue;
                    allocations.Add(new Allocation { Batch = batch, Qty = take });
                    remaining -= take;
                }
            }
            return allocations;
        }

        /// <summary>
        /// One batch's part of a line. PacksOpened and LooseAfter are meaningful only for loose
        /// allocations.
        /// </summary>
        private struct Allocation
        {
            public Batch Batch;
            public int Qty;
            public int PacksOpened;
            public int LooseAfter;
        }

        // ---------------------------------------------------------------- customers

        // One person, one record: an existing mobile number is taken over rather
        // than duplicated.
        private static long UpsertCustomer(Db db, string name, string mobile, string now)
        {
            // The mobile number is the key; names are never matched.
            Row existing = db.QueryOne("SELECT id FROM customers WHERE mobile = ?", mobile);
            if (existing != null)
            {
                long id = existing.Long("id");
                // The latest bill's name replaces the stored one.
                db.Execute("UPDATE customers SET name = ?, updated_at = ? WHERE id = ?", name, now, id);
                return id;
            }
            return db.Insert("INSERT INTO customers (name, mobile, created_at, updated_at) VALUES (?, ?, ?, ?)",
                             name, mobile, now, now);
        }

        // ---------------------------------------------------------------- numbering

        private static string NextBillNo(Db db, string financialYear)
        {
            // Bill numbers use their own SD/ series, counted apart from return numbers.
            string prefix = "SD/" + financialYear + "/";
            // TextUtil.StartsWith builds the LIKE pattern for the prefix, with backslash as the
            // escape.
            string last = db.ScalarString("SELECT bill_no FROM bills WHERE bill_no LIKE ? ESCAPE '\\' ORDER BY id DESC LIMIT 1",
                                          TextUtil.StartsWith(prefix));
            long next = 1;
            long value;
            // The tail after the last slash must be plain digits (NumberStyles.None), otherwise
            // numbering restarts at 1. Example: a last number ending "/00127" gives 128, printed
            // as "00128".
            if (last != null && long.TryParse(last.Substring(last.LastIndexOf('/') + 1), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                next = value + 1;
            return prefix + next.ToString("00000", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- print data

        // The store's profile for the printed bill, with the owner's contact
        // details.
        private static StoreProfile StoreProfileForPrint(Db db)
        {
            // Only store row 1 is read.
            Row row = db.QueryOne("SELECT " + ProfileColumns + " FROM store WHERE id = 1");
            if (row == null) throw AppException.NotFound("Store is not set up yet.");

            StoreProfile profile = StoreProfile.FromRow(row);
            // The owner with the lowest id supplies the contact details. With no owner, those
            // fields stay as StoreProfile.FromRow left them.
            Row owner = db.QueryOne("SELECT name, email, mobile FROM users WHERE role = 'owner' ORDER BY id LIMIT 1");
            if (owner != null)
            {
                profile.OwnerName = owner.Text("name");
                profile.OwnerEmail = owner.Text("email");
                profile.OwnerMobile = owner.Text("mobile");
            }
            return profile;
        }
        // Floor division by two, correct for negatives too (C# "/" truncates).
        private static long FloorHalf(long value)
        {
            // Example: 5 gives 2, and -5 gives -((5 + 1) / 2) = -3. SGST then takes -5 - (-3) =
            // -2, and the two halves still sum to -5.
            return value >= 0 ? value / 2 : -((-value + 1) / 2);
        }
    }
}
