/*
 * Keeps the medicine list and its batch stock in the app database. ParseMedicine checks a
 * medicine's fields, and InsertMedicine or UpdateMedicine writes them. Stock comes in through
 * Restock, either at the counter or from an import, as a batch plus a 'restock' row in
 * stock_movements, and goes out through WriteOff as a 'writeoff' row. Stock brought in without
 * batch details waits in an unchecked OPENING batch until CheckBatch renames it or moves it into a
 * numbered batch. Two settings, read by RestockRequired on every call, decide which restocking
 * details must be given, and each quantity change writes its movement in the same transaction as
 * the batch update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>Medicines, batches and receiving stock.</summary>
    public sealed partial class InventoryService
    {
        /// <summary>
        /// Outcome codes an ImportRow carries, counted by ImportTable's switch. The "stock" literal
        /// is also reused as a column heading in ColumnAliases and WeakAliases.
        /// </summary>
        public const string ImportNew = "new";
        public const string ImportStock = "stock";
        public const string ImportExists = "exists";
        public const string ImportError = "error";
        /// <summary>
        /// The most data rows one import file may hold. ParseMedicine also uses it as the highest
        /// reorder level it accepts.
        /// </summary>
        public const int ImportMaxRows = 100000;
        /// <summary>
        /// The most rows a session with app.IsRemote set may import at once. A larger file is
        /// refused as Forbidden.
        /// </summary>
        public const int ImportMaxRowsRemote = 3000;
        /// <summary>
        /// How many row results an import lists in full. ParseMedicine also uses it as the highest
        /// number in one pack it accepts.
        /// </summary>
        public const int ImportRowsListed = 1000;
        /// <summary>
        /// In a file of a thousand or more rows, a salt written on more than this many rows is
        /// dropped by DoubtfulSalts.
        /// </summary>
        private const int DoubtfulSaltCount = 60;

        /// <summary>The batch number given to stock brought in without one.</summary>
        public const string OpeningBatchNo = "OPENING";
        /// <summary>
        /// The expiry given to stock entered with no expiry. As year-first text it sorts after any
        /// real date, so it never fails the expired check in Restock.
        /// </summary>
        public const string OpeningExpiry = "2099-12-31";

        /// <summary>
        /// Reported when a unique constraint fails while a medicine is inserted or updated, against
        /// the name field.
        /// </summary>
        private const string DuplicateMedicineMessage = "A medicine with this name and pack size already exists.";
        /// <summary>
        /// The most medicines Search returns, appended straight into the SQL text.
        /// </summary>
        private const int SearchLimit = 15;
        /// <summary>
        /// The most recent stock movements GetMedicine loads for one medicine, newest first.
        /// </summary>
        private const int MovementLimit = 100;

        /// <summary>
        /// The only forms ParseMedicine accepts. ReadLine maps imported text onto one of these,
        /// matching case-insensitively.
        /// </summary>
        public static readonly string[] Forms =
        {
            "Tablet", "Capsule", "Syrup", "Suspension",
            "Injection", "Ointment", "Cream", "Gel",
            "Drops", "Inhaler", "Powder", "Solution",
            "Device", "Other",
        };

        /// <summary>The schedule marks, in the order they are shown.</summary>
        public static readonly string[] Schedules =
        {
            "OTC", "H", "H1", "X", "Other",
        };

        /// <summary>GST rates, in hundredths of a percent, in the order they are shown.</summary>
        public static readonly int[] GstRatesBp = { 0, 500, 1200, 1800, 2800, 4000 };

        /// <summary>The restocking details a store can make required, each with its label.</summary>
        public static readonly KeyValuePair<string, string>[] RestockOptional =
        {
            new KeyValuePair<string, string>("batch_no", "Batch number"),
            new KeyValuePair<string, string>("expiry", "Expiry date"),
            new KeyValuePair<string, string>("cost", "Purchase price"),
            new KeyValuePair<string, string>("supplier_id", "Supplier"),
            new KeyValuePair<string, string>("invoice_no", "Supplier invoice number"),
            new KeyValuePair<string, string>("medicine.generic_name", "Generic name / salt (new product)"),
            new KeyValuePair<string, string>("medicine.manufacturer", "Manufacturer (new product)"),
            new KeyValuePair<string, string>("medicine.pack", "Pack size (new product)"),
            new KeyValuePair<string, string>("medicine.rack", "Rack / shelf (new product)"),
        };

        /// <summary>
        /// The setting holding the comma-separated RestockOptional keys the owner has made
        /// required. RestockRequired reads it and SetRestockRequired writes it.
        /// </summary>
        private const string RestockRequiredKey = "restock_required";
        /// <summary>
        /// The two details that start out required and can only be made optional, through the
        /// separate restock_core_optional setting.
        /// </summary>
        private static readonly string[] BatchDetails = { "batch_no", "expiry" };

        /// <summary>The HSN code a product with none of its own is taken to carry — general
        /// medicaments (3004.90.99), which is how most medicines are declared.</summary>
        public const string UsualHsn = "30049099";
        /// <summary>
        /// The setting key for the store's own default HSN code, read by DefaultHsn and written by
        /// SetDefaultHsn.
        /// </summary>
        private const string DefaultHsnKey = "default_hsn";

        /// <summary>The stock categories, in the order they are shown.</summary>
        public static readonly string[] Categories =
        {
            "Medicine", "Ayurvedic / herbal", "Nutrition & supplements", "Medical device",
            "Surgical & dressings", "Baby care", "Personal care", "Other",
        };

        /// <summary>The VED classes of the Essential Drugs List, most essential first.</summary>
        public static readonly string[] VedClasses = { "V", "E", "D" };

        /// <summary>
        /// Shared services: the database, the current user, settings and the current date and time,
        /// all read through this one field.
        /// </summary>
        private readonly AppServices app;

        internal InventoryService(AppServices app) { this.app = app; }

        /// <summary>
        /// The filter "1 = 1" lets hidden medicines through as well. Otherwise only rows with
        /// is_active = 1 are listed.
        /// </summary>
        public List<Medicine> ListMedicines(bool includeInactive = false) =>
            StockQueries.MedicinesWithStock(app.Db, app.Today, includeInactive ? "1 = 1" : "m.is_active = 1");

        /// <summary>
        /// Checks the input and inserts one medicine, returning its id. A null input is checked as
        /// an empty one, so it fails on the missing name. ImportOne uses this for rows that bring a
        /// product without a batch.
        /// </summary>
        public long CreateMedicine(MedicineInput input)
        {
            var f = ParseMedicine(input ?? new MedicineInput(), "");
            return InsertMedicine(f, "");
        }

        public MedicineDetail GetMedicine(long id)
        {
            // The date is read once, so the stock figures, the expired flags and the medicine row
            // are all judged against the same day.
            string today = app.Today;
            var medicines = StockQueries.MedicinesWithStock(app.Db, today, "m.id = ?2", id);
            // MedicinesWithStock takes its filter's arguments from ?2 onward, so the id fills
            // "m.id = ?2".
            if (medicines.Count == 0) throw AppException.NotFound("Medicine not found.");
            var detail = new MedicineDetail { Medicine = medicines[0] };
            // Batches holding anything sort first, because "qty = 0 AND loose_qty = 0" is 0 for
            // them. Then come the earliest expiry and the oldest id. The expired flag compares the
            // stored date text with today's.
            foreach (Row r in app.Db.Query(
                "SELECT *, expiry_date < ? AS expired FROM batches" +
                "\n                   WHERE medicine_id = ? ORDER BY qty = 0 AND loose_qty = 0, expiry_date, id", today, id))
                detail.Batches.Add(Batch.FromRow(r));
            // Movements of every batch of the medicine, newest first and capped at MovementLimit.
            // The supplier is a LEFT JOIN because a movement may have none.
            foreach (Row r in app.Db.Query(
                "SELECT sm.id, sm.kind, sm.qty_change, sm.loose_change, sm.reference, sm.note, sm.created_at," +
                "\n                         b.batch_no, s.name AS supplier_name\n                    FROM stock_movements sm" +
                "\n                    JOIN batches b ON b.id = sm.batch_id\n                    LEFT JOIN suppliers s ON s.id = sm.supplier_id\n                   WHERE b.medicine_id = ?\n                   ORDER BY sm.id DESC\n                   LIMIT " + MovementLimit, id))
                detail.Movements.Add(StockMovement.FromRow(r));
            return detail;
        }

        public void UpdateMedicine(long id, MedicineInput input)
        {
            // The existence check comes before parsing, so an unknown id is reported as not found,
            // not as a field error.
            if (app.Db.QueryOne("SELECT id FROM medicines WHERE id = ?", id) == null) throw AppException.NotFound("Medicine not found.");
            var f = ParseMedicine(input ?? new MedicineInput(), "");
            // A blank HSN takes the store default as it is at the time of saving, just as
            // InsertMedicine does for a new medicine.
            if (f.HsnCode.Length == 0) f.HsnCode = DefaultHsn;
            // The medicine's own id is excluded, so it can keep its own barcode.
            CheckBarcode(f.Barcode, id, "");
            // With no input the medicine stays active. Otherwise IsActive decides, so an edit can
            // hide or restore it.
            bool active = input == null || input.IsActive;
            // changing how many are in one pack cannot be right while loose tablets are on the shelf,
            // because those are counted against that number
            if (app.Db.ScalarLong("SELECT COALESCE(SUM(loose_qty), 0) FROM batches WHERE medicine_id = ?", id) > 0
                && app.Db.ScalarLong("SELECT COALESCE(MAX(units_per_pack), 1) FROM medicines WHERE id = ?", id) != f.UnitsPerPack)
                throw AppException.Conflict("Sell or write off the loose stock before changing how many are in one pack.", "units_per_pack");
            try
            {
                // Both UPDATE statements share one try block, so a unique-constraint failure from
                // either one is reported as a duplicate name and pack.
                app.Db.Execute(
                    "UPDATE medicines SET name = ?, generic_name = ?, manufacturer = ?, form = ?, pack = ?," +
                    @"
                             hsn_code = ?, gst_rate_bp = ?, schedule = ?, reorder_level = ?, rack = ?, is_active = ?,
                             category = ?, list_online = ?, units_per_pack = ?
                       WHERE id = ?",
                    f.Name, f.GenericName, f.Manufacturer, f.Form, f.Pack, f.HsnCode, f.GstRateBp, f.Schedule,
                    f.ReorderLevel, f.Rack, active, f.Category, f.ListOnline, f.UnitsPerPack, id);
                // Barcode and VED class are written in a second statement, in the same way
                // InsertMedicine adds them after its insert.
                app.Db.Execute("UPDATE medicines SET barcode = ?, ved = ? WHERE id = ?", f.Barcode, f.Ved, id);
            }
            catch (SqliteException ex) when (ex.IsUniqueViolation)
            {
                throw AppException.Conflict(DuplicateMedicineMessage, "name");
            }
        }

        /// <summary>Add stock to an existing medicine, or create the medicine and add its first
        /// batch. If the batch already exists with the same expiry date, the quantity is added.</summary>
        public RestockResult Restock(RestockInput input) => Restock(input, true);

        /// <summary>
        /// atTheCounter is false only for imports, which then skip CheckRestockRequired. The batch
        /// number and expiry rules below still apply to imports.
        /// </summary>
        internal RestockResult Restock(RestockInput input, bool atTheCounter)
        {
            UserInfo user = app.RequireUser();
            if (input == null) input = new RestockInput();
            // The empty prefix makes error keys the bare field names. A new medicine inside the
            // input is parsed with "medicine.", so its errors name fields such as medicine.name.
            var check = new Check("");
            // the details an owner has told this store are not optional cannot be skipped at the
            // counter; an import brings a list someone has already checked, and must not be
            // refused for line after line the shop has decided it does not need
            if (atTheCounter) CheckRestockRequired(input, check);
            MedicineInput nm = input.NewMedicine;
            // When a new medicine comes with the input, MedicineId is ignored and the medicine is
            // created inside the transaction below.
            MedicineFields newMedicine = nm != null ? ParseMedicine(nm, "medicine.") : null;
            long medicineId = 0;
            if (newMedicine == null)
            {
                if (input.MedicineId == null) throw check.Fail("medicine_id", "Medicine is required.");
                if (input.MedicineId.Value < 1) throw check.Fail("medicine_id", "Medicine must be at least 1.");
                medicineId = input.MedicineId.Value;
            }
            // The required set is read again here, apart from CheckRestockRequired, because the
            // batch number and expiry rules hold for imports too.
            var required = RestockRequired();
            // The batch number is upper-cased, so "pc2411" and "PC2411" are recorded as the same
            // batch.
            string batchNo = check.Text("batch_no", "Batch number", input.BatchNo, required.Contains("batch_no"), 40)
                             .ToUpperInvariant();
            // The reserved opening number, and anything Batch.IsUnnumbered flags, are refused as
            // typed numbers.
            if (batchNo == OpeningBatchNo || Batch.IsUnnumbered(batchNo))
                throw check.Fail("batch_no", "Enter the batch number printed on the pack.");
            string today = app.Today;
            // A blank expiry is allowed only when the owner has made expiry optional, and it then
            // becomes OpeningExpiry.
            string expiry = string.IsNullOrWhiteSpace(input.Expiry) && !required.Contains("expiry")
                ? OpeningExpiry : check.Expiry("expiry", "Expiry", input.Expiry);
            // The check compares text, which relies on both values being written year first.
            // OpeningExpiry always passes.
            if (string.CompareOrdinal(expiry, today) < 0)
                throw check.Fail("expiry", "This batch has already expired. Expired stock cannot be added.");
            // The quantity is required and must be a whole number from 1 to 1,000,000.
            int qty = check.Integer("qty", "Quantity", input.Qty, true, 0, 1, 1000000);
            long mrp = check.Money("mrp", "MRP", input.Mrp, true, false);
            long cost = check.Money("cost", "Purchase price", input.Cost, false, true);
            // Cost is compared in the same paise units as MRP. Equal values pass; a cost one paisa
            // above MRP is refused.
            if (cost > mrp) throw check.Fail("cost", "Purchase price cannot be more than MRP.");
            long? supplierId = input.SupplierId;
            // A given supplier id must be positive. Whether that supplier exists is checked inside
            // the transaction.
            if (supplierId != null && supplierId.Value < 1) throw check.Fail("supplier_id", "Supplier must be at least 1.");
            string invoiceNo = check.Text("invoice_no", "Supplier invoice number", input.InvoiceNo, false, 60);
            string note = check.Text("note", "Note", input.Note, false, 300);
            // ---- from here on, a write ----
            return app.Db.InTransaction(() =>
            {
                if (newMedicine == null && app.Db.QueryOne("SELECT id FROM medicines WHERE id = ?", medicineId) == null)
                    throw AppException.NotFound("Medicine not found.");
                if (supplierId != null && app.Db.QueryOne("SELECT id FROM suppliers WHERE id = ?", supplierId.Value) == null)
                    throw AppException.NotFound("Supplier not found.");
                Row? existing = null;
                // A brand-new medicine has no batches yet, so its first unnumbered batch is always
                // "~1".
                if (batchNo.Length == 0)
                {
                    // no number printed on the pack: this batch is recognised on the next one by its
                    // expiry date and its MRP
                    batchNo = newMedicine != null ? "~1" : UnnumberedBatch(medicineId, expiry, mrp);
                }
                // Only an existing medicine can already have this batch, so the lookup is skipped
                // for a new one.
                if (newMedicine == null)
                {
                    existing = app.Db.QueryOne(
                                   "SELECT id, expiry_date FROM batches WHERE medicine_id = ? AND batch_no = ?", medicineId,
                                   batchNo);
                    // The same batch number with another expiry is treated as a mistake in entry,
                    // not as a second batch.
                    if (existing != null && existing.Text("expiry_date") != expiry)
                    {
                        string other = Dates.ExpiryLabel(existing.Text("expiry_date"));
                        throw check.Fail("expiry", "Batch " + batchNo + " is already recorded with expiry " + other +
                                                   ". Check the expiry.", ErrorKind.Conflict);
                    }
                }
                // The new medicine is inserted only after every check that can fail without
                // writing has passed.
                if (newMedicine != null) medicineId = InsertMedicine(newMedicine, "medicine.");
                string now = app.Now;
                long batchId;
                // The existing batch gets the added quantity, and this receipt's MRP and cost
                // replace the old ones. For example, 20 packs at 100.00 restocked with 10 at
                // 110.00 become 30 packs at 110.00.
                if (existing != null)
                {
                    batchId = existing.Long("id");
                    app.Db.Execute("UPDATE batches SET qty = qty + ?, mrp_paise = ?, cost_paise = ? WHERE id = ?", qty,
                                   mrp, cost, batchId);
                }
                else
                {
                    batchId = app.Db.Insert(
                        "INSERT INTO batches (medicine_id, batch_no, expiry_date, mrp_paise, cost_paise, qty, created_at)" +
                        @"
                          VALUES (?, ?, ?, ?, ?, ?, ?)", medicineId, batchNo, expiry, mrp, cost, qty, now);
                }
                // Every receipt leaves a 'restock' movement with the quantity received, the
                // supplier, the invoice number as reference and the user.
                app.Db.Insert(
                    "INSERT INTO stock_movements (batch_id, kind, qty_change, supplier_id, reference, note, user_id, created_at)" +
                    @"
                      VALUES (?, 'restock', ?, ?, ?, ?, ?, ?)", batchId, qty, supplierId, invoiceNo, note, user.Id, now);
                // The medicine id is returned too, because for a new medicine the caller learns it
                // only here.
                return new RestockResult { MedicineId = medicineId, BatchId = batchId };
            });
        }

        /// <summary>Remove units from a batch — damage, breakage, sampling or missing stock. The
        /// loose tablets of a batch go only when its last sealed pack does. Returns the number
        /// of sealed packs written off.</summary>
        public int WriteOff(long batchId, WriteOffInput input)
        {
            // Requires a signed-in user, whose id goes on the movement row.
            UserInfo user = app.RequireUser();
            if (input == null) input = new WriteOffInput();
            var check = new Check("");
            // The reason is checked before the transaction starts, so bad text fails without
            // touching the database.
            string note = check.Text("note", "Reason", input.Note, false, 300);
            return app.Db.InTransaction(() =>
            {
                Row? batch = app.Db.QueryOne("SELECT id, qty, loose_qty FROM batches WHERE id = ?", batchId);
                if (batch == null) throw AppException.NotFound("Batch not found.");
                int had = batch.Int("qty");
                int looseHad = batch.Int("loose_qty");
                // A batch that is completely empty cannot be written off at all.
                if (had == 0 && looseHad == 0) throw AppException.Conflict("This batch has no stock left to write off.");
                // With no sealed packs left, the quantity is 0 and only the loose units go.
                // Otherwise it must lie between 1 and what the batch holds, and the whole holding
                // is passed as the fallback.
                int qty = had == 0 ? 0
                                   : check.Integer("qty", "Quantity", input.Qty, false, had, 1, had);
                // Example: with 5 packs and 3 loose, writing off 2 leaves 3 packs and 3 loose,
                // while writing off all 5 removes the 3 loose as well.
                int loose = qty == had ? looseHad : 0; // the loose units go with the last sealed pack
                app.Db.Execute("UPDATE batches SET qty = qty - ?, loose_qty = loose_qty - ? WHERE id = ?", qty, loose,
                               batchId);
                // The movement stores both changes as negative numbers, next to the reason and the
                // user.
                app.Db.Insert(
                    "INSERT INTO stock_movements (batch_id, kind, qty_change, loose_change, note, user_id, created_at)" +
                    @"
                      VALUES (?, 'writeoff', ?, ?, ?, ?, ?)", batchId, -qty, -loose, note, user.Id, app.Now);
                // Only sealed packs are counted in the return value, even when loose units went
                // too.
                return qty;
            });
        }

        /// <summary>Find medicines by name, generic name or barcode, each with its sellable batches.</summary>
        public List<SearchResult> Search(string query)
        {
            var result = new List<SearchResult>();
            // Empty or whitespace-only text returns no results without running any query.
            string text = (query ?? "").Trim();
            if (text.Length == 0) return result;
            var ids = new List<long>();
            // ?1 is the contains pattern, ?2 the starts-with pattern and ?3 the text with its
            // spaces removed, for barcodes. An exact barcode ranks first, then names that start
            // with the text, then name, pack and id. A blank barcode never matches.
            foreach (Row r in app.Db.Query(
                "SELECT id FROM medicines" +
                @"
                   WHERE is_active = 1 AND (name LIKE ?1 ESCAPE '\' OR generic_name LIKE ?1 ESCAPE '\' OR (barcode <> '' AND barcode = ?3))
                   ORDER BY (barcode <> '' AND barcode = ?3) DESC, name LIKE ?2 ESCAPE '\' DESC, name, pack, id
                   LIMIT " + SearchLimit, TextUtil.Contains(text), TextUtil.StartsWith(text), text.Replace(" ", "")))
                ids.Add(r.Long("id"));
            if (ids.Count == 0) return result;
            string today = app.Today;
            // Builds "?2, ?3, ..." because MedicinesWithStock fills filter arguments from ?2
            // onward. For example, three ids give "?2, ?3, ?4".
            var marks = new StringBuilder();
            var args = new object[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) marks.Append(", ");
                marks.Append('?').Append(i + 2);
                args[i] = ids[i];
            }
            // The second query returns rows in its own order, so they are keyed by id and re-read
            // in the ranking order from the first query.
            var byId = new Dictionary<long, Medicine>();
            foreach (Medicine m in StockQueries.MedicinesWithStock(app.Db, today, "m.id IN (" + marks + ")", args))
                byId[m.Id] = m;
            foreach (long id in ids)
                result.Add(new SearchResult { Medicine = byId[id], SellableBatches = StockQueries.SellableBatches(app.Db, id, today) });
            return result;
        }

        /// <summary>One medicine with its sellable batches — for when an order is turned into a bill
        /// and a line has to be priced again. Null if it is gone or made inactive since.</summary>
        public SearchResult? ForBilling(long id)
        {
            string today = app.Today;
            // The loop returns on the first match. It returns null when the medicine is gone or
            // now inactive.
            foreach (Medicine m in StockQueries.MedicinesWithStock(app.Db, today, "m.id = ?2 AND m.is_active = 1", id))
                return new SearchResult { Medicine = m, SellableBatches = StockQueries.SellableBatches(app.Db, id, today) };
            return null;
        }

        /// <summary>How many units a pack carries, as far as its <c>pack</c> text says: a strip or
        /// bottle describes the tablets it holds, so <c>"Strip of 10"</c> and <c>"Bottle of 60"</c>
        /// can be sold by the tablet. Anything that says otherwise — and any form that comes in
        /// individual pieces — is one-per-pack, which is also what an unrecognised pack gets.
        /// <para>This is only what a <em>new</em> medicine starts at.</para></summary>
        public static int GuessUnitsPerPack(string form, string pack)
        {
            // Only tablets and capsules are sold one by one. Every other form counts as one unit
            // per pack.
            if (form != "Tablet" && form != "Capsule") return 1;
            int n = 0;
            bool anyDigit = false;
            string text = pack ?? "";
            // Reads the first run of digits only. "Strip of 10" gives 10, "10 x 15" gives 10, and
            // "Strip of 2000" gives 1 because the count passes 1000.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9')
                {
                    n = n * 10 + (c - '0');
                    anyDigit = true;
                    if (n > 1000) return 1; // "1000 mg" is a strength, not a strip of that many
                }
                else if (anyDigit)
                {
                    break; // the first figure is the pack's
                }
            }
            // No digits, or a first figure of 0 or 1, gives one per pack.
            return anyDigit && n >= 2 ? n : 1;
        }

        /// <summary>The medicines shown in the customer app, each with its price and stock.</summary>
        public List<CatalogueItem> Catalogue()
        {
            string today = app.Today;
            var items = new List<CatalogueItem>();
            // Only active medicines that are marked to be listed online appear in the catalogue.
            foreach (Medicine m in StockQueries.MedicinesWithStock(app.Db, today, "m.is_active = 1 AND m.list_online = 1"))
            {
                // Batches are fetched only for medicines in stock. With none, the price below is
                // 0.
                List<Batch> batches = m.Stock > 0 ? StockQueries.SellableBatches(app.Db, m.Id, today) : new List<Batch>();
                items.Add(new CatalogueItem
                {
                    MedicineId = m.Id,
                    Name = m.Name,
                    GenericName = m.GenericName,
                    Manufacturer = m.Manufacturer,
                    Pack = m.Pack,
                    Form = m.Form,
                    Category = m.Category,
                    Schedule = m.Schedule,
                    PrescriptionRequired = m.Schedule == "H" || m.Schedule == "H1" || m.Schedule == "X",
                    PricePaise = batches.Count > 0 ? batches[0].MrpPaise : 0,
                    Stock = m.Stock,
                    InStock = m.Stock > 0,
                });
            }
            return items;
        }

        /// <summary>Bring in stock from another program as one batch whose details are entered
        /// later. Only for a medicine with no batches yet, and only with a quantity and an MRP.</summary>
        private bool AddOpeningStock(long medicineId, long qty, long mrpPaise, long costPaise, long userId)
        {
            // Both a quantity and an MRP are needed, so a row missing either only creates the
            // product.
            if (qty <= 0 || mrpPaise <= 0) return false;
            // Any existing batch blocks this, even an empty one. So importing the same file again
            // adds no stock twice.
            if (app.Db.ScalarLong("SELECT COUNT(*) FROM batches WHERE medicine_id = ?", medicineId) > 0) return false;
            string now = app.Now;
            // Capped at 1,000,000 units, the same ceiling Restock allows.
            long units = Math.Min(qty, 1000000L);
            // The cost is kept only when it is above 0 and not above MRP, otherwise it is 0.
            // unchecked = 1 puts the batch on the list CheckBatch works through.
            long batchId = app.Db.Insert(
                @"INSERT INTO batches (medicine_id, batch_no, expiry_date, mrp_paise, cost_paise, qty, created_at, unchecked)
                  VALUES (?, ?, ?, ?, ?, ?, ?, 1)",
                medicineId, OpeningBatchNo, OpeningExpiry, mrpPaise, costPaise > 0 && costPaise <= mrpPaise ? costPaise : 0L,
                units, now);
            // The opening units are recorded as a 'restock' movement, so the batch's history
            // starts with them.
            app.Db.Insert(
                @"INSERT INTO stock_movements (batch_id, kind, qty_change, reference, note, user_id, created_at)
                  VALUES (?, 'restock', ?, '', ?, ?, ?)",
                batchId, units, "Opening stock brought in from another program", userId, now);
            return true;
        }

        /// <summary>
        /// Only unchecked batches that still hold sealed packs are counted, the same rule
        /// UncheckedStock uses.
        /// </summary>
        public int UncheckedCount() =>
            (int)app.Db.ScalarLong("SELECT COUNT(*) FROM batches WHERE unchecked = 1 AND qty > 0");

        /// <summary>Stock brought in without its batch number and expiry, still on the shelf.</summary>
        public List<UncheckedBatch> UncheckedStock(string search = null, int limit = 300)
        {
            app.RequireUser();
            string text = (search ?? "").Trim();
            var result = new List<UncheckedBatch>();
            // A blank search makes ?1 = '' true, so every unchecked batch is listed. The limit is
            // clamped to 1 to 2000 before it goes into the SQL text.
            foreach (Row r in app.Db.Query(
                @"SELECT b.*, m.name AS medicine_name, m.pack, m.form, m.manufacturer
                    FROM batches b JOIN medicines m ON m.id = b.medicine_id
                   WHERE b.unchecked = 1 AND b.qty > 0 AND (?1 = '' OR m.name LIKE ?2 ESCAPE '\')
                   ORDER BY m.name, m.pack LIMIT " + Math.Max(1, Math.Min(limit, 2000)), text, TextUtil.Contains(text)))
                result.Add(UncheckedBatch.FromRow(r));
            return result;
        }

        /// <summary>
        /// Returns null when the medicine has no unchecked stock. AddOpeningStock makes at most one
        /// such batch per medicine, because it refuses once any batch exists.
        /// </summary>
        public UncheckedBatch UncheckedOf(long medicineId)
        {
            Row row = app.Db.QueryOne(
                @"SELECT b.*, m.name AS medicine_name, m.pack, m.form, m.manufacturer
                    FROM batches b JOIN medicines m ON m.id = b.medicine_id
                   WHERE b.unchecked = 1 AND b.qty > 0 AND b.medicine_id = ?", medicineId);
            return row != null ? UncheckedBatch.FromRow(row) : null;
        }

        /// <summary>Enter the batch number and expiry of stock brought in without them. All of it
        /// takes the details itself; part of it, or a batch already on file, is moved across.
        /// Returns the batch the stock is now in.</summary>
        public long CheckBatch(long batchId, CheckBatchInput input)
        {
            UserInfo user = app.RequireUser();
            if (input == null) input = new CheckBatchInput();
            var check = new Check("");
            // The batch number and expiry follow the same required, upper-case, reserved-number
            // and blank-expiry rules as Restock.
            var required = RestockRequired();
            string batchNo = check.Text("batch_no", "Batch number", input.BatchNo, required.Contains("batch_no"), 40)
                             .ToUpperInvariant();
            if (batchNo == OpeningBatchNo || Batch.IsUnnumbered(batchNo))
                throw check.Fail("batch_no", "Enter the batch number printed on the pack.");
            string expiry = string.IsNullOrWhiteSpace(input.Expiry) && !required.Contains("expiry")
                ? OpeningExpiry : check.Expiry("expiry", "Expiry", input.Expiry);
            return app.Db.InTransaction(() =>
            {
                Row row = app.Db.QueryOne("SELECT * FROM batches WHERE id = ?", batchId);
                if (row == null) throw AppException.NotFound("That stock was not found.");
                Batch batch = Batch.FromRow(row);
                // Details already entered, or stock already sold down to nothing, cannot be
                // entered again.
                if (!batch.Unchecked || batch.Qty <= 0)
                    throw AppException.Conflict("The batch details of this stock have already been entered.");
                // A blank quantity means all of the batch. Otherwise it must be between 1 and what
                // the batch holds.
                int qty = string.IsNullOrWhiteSpace(input.Qty)
                    ? batch.Qty : check.Integer("qty", "Quantity", input.Qty, true, 0, 1, batch.Qty);
                // A blank MRP keeps the MRP given when the stock was brought in.
                long mrp = string.IsNullOrWhiteSpace(input.Mrp)
                    ? batch.MrpPaise : check.Money("mrp", "MRP", input.Mrp, true, false);
                // The opening cost is kept only while it does not exceed the MRP now given,
                // otherwise it is 0.
                long cost = batch.CostPaise <= mrp ? batch.CostPaise : 0;
                // With no number given, the stock joins the "~n" batch of the same expiry and MRP,
                // or starts the next one.
                if (batchNo.Length == 0) batchNo = UnnumberedBatch(batch.MedicineId, expiry, mrp);
                // Looks for another batch of this medicine already carrying the number, excluding
                // the unchecked batch itself.
                Row same = app.Db.QueryOne(
                    "SELECT id, expiry_date FROM batches WHERE medicine_id = ? AND batch_no = ? AND id <> ?",
                    batch.MedicineId, batchNo, batchId);
                if (same != null && same.Text("expiry_date") != expiry)
                    throw check.Fail("expiry", "Batch " + batchNo + " is already recorded with expiry " +
                                               Dates.ExpiryLabel(same.Text("expiry_date")) + ". Check the expiry.", ErrorKind.Conflict);
                // All of the stock with no clash renames the batch in place and clears its flag.
                // No movement is written because no quantity changes.
                if (same == null && qty == batch.Qty)
                {
                    app.Db.Execute(
                        "UPDATE batches SET batch_no = ?, expiry_date = ?, mrp_paise = ?, cost_paise = ?, unchecked = 0 WHERE id = ?",
                        batchNo, expiry, mrp, cost, batchId);
                    return batchId;
                }
                string now = app.Now;
                long targetId;
                // Otherwise units move. An existing batch gets the quantity and the new MRP but
                // keeps its own cost; a new batch takes this MRP and cost.
                if (same != null)
                {
                    targetId = same.Long("id");
                    app.Db.Execute("UPDATE batches SET qty = qty + ?, mrp_paise = ? WHERE id = ?", qty, mrp, targetId);
                }
                else
                {
                    targetId = app.Db.Insert(
                        @"INSERT INTO batches (medicine_id, batch_no, expiry_date, mrp_paise, cost_paise, qty, created_at)
                          VALUES (?, ?, ?, ?, ?, ?, ?)", batch.MedicineId, batchNo, expiry, mrp, cost, qty, now);
                }
                // Example: 50 unchecked with 20 entered leaves 30 still unchecked. With all 50
                // moved into an existing batch, the unchecked batch drops to 0 and leaves the
                // lists, which filter on qty > 0.
                app.Db.Execute("UPDATE batches SET qty = qty - ? WHERE id = ?", qty, batchId);
                // The move leaves a matching pair of movements: +qty on the target and −qty on the
                // unchecked batch.
                app.Db.Insert(
                    @"INSERT INTO stock_movements (batch_id, kind, qty_change, reference, note, user_id, created_at)
                      VALUES (?, 'restock', ?, '', ?, ?, ?)", targetId, qty, "Opening stock: batch details entered", user.Id, now);
                app.Db.Insert(
                    @"INSERT INTO stock_movements (batch_id, kind, qty_change, reference, note, user_id, created_at)
                      VALUES (?, 'restock', ?, '', ?, ?, ?)", batchId, -qty, "Opening stock: batch details entered", user.Id, now);
                return targetId;
            });
        }

        /// <summary>
        /// Which restocking details this store regards as required. The batch number and expiry are
        /// required unless the owner has made them optional; the rest of <see cref="RestockOptional"/>
        /// are optional unless the owner has made them required.
        /// </summary>
        public HashSet<string> RestockRequired()
        {
            // Example: with restock_core_optional set to "expiry" and restock_required set to
            // "cost,invoice_no", the result is batch_no, cost and invoice_no.
            var required = new HashSet<string>();
            // Splitting an empty setting gives one empty element, which matches no key, so both
            // batch details stay required.
            string[] coreOptional = app.Setting("restock_core_optional", "").Split(',');
            foreach (string key in BatchDetails)
                if (Array.IndexOf(coreOptional, key) < 0) required.Add(key);
            // Batch details listed here are ignored, as are keys not found in RestockOptional.
            foreach (string key in app.Setting(RestockRequiredKey, "").Split(','))
                if (Array.IndexOf(BatchDetails, key) < 0 && Array.Exists(RestockOptional, field => field.Key == key))
                    required.Add(key);
            return required;
        }

        /// <summary>
        /// Reads both settings afresh on every call.
        /// </summary>
        public bool BatchNoRequired => RestockRequired().Contains("batch_no");

        public bool ExpiryRequired => RestockRequired().Contains("expiry");

        /// <summary>The batch number for stock with none printed: the one already used for the same
        /// expiry and MRP, or the next free one.</summary>
        private string UnnumberedBatch(long medicineId, string expiry, long mrpPaise)
        {
            // Reuses the "~" number of a checked batch with the same expiry and MRP, so repeat
            // receipts of one unnumbered lot add to one batch.
            string same = app.Db.ScalarString(
                "SELECT batch_no FROM batches WHERE medicine_id = ? AND batch_no LIKE '~%' AND expiry_date = ? AND mrp_paise = ? AND unchecked = 0 LIMIT 1",
                medicineId, expiry, mrpPaise);
            if (same != null) return same;
            // Otherwise the next number counts every "~" batch of the medicine. For example, "~1"
            // and "~2" on file give "~3".
            long count = app.Db.ScalarLong("SELECT COUNT(*) FROM batches WHERE medicine_id = ? AND batch_no LIKE '~%'", medicineId);
            return "~" + (count + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Set which restocking details are required, as keys from <see cref="RestockOptional"/>.</summary>
        public void SetRestockRequired(IEnumerable<string> keys)
        {
            // Only the owner may change which details are required.
            app.RequireOwner();
            var required = new List<string>();
            // The outer loop runs over RestockOptional, so the stored order follows it. Duplicates
            // and unknown keys are dropped, and null keys leave nothing required beyond the
            // defaults.
            foreach (KeyValuePair<string, string> field in RestockOptional)
                foreach (string key in keys ?? new string[0])
                    if (key == field.Key && !required.Contains(key)) required.Add(key);
            var coreOptional = new List<string>();
            // A batch detail that was asked for is taken out of the required list. One that was
            // not asked for is recorded as optional. For example, ["cost", "batch_no"] stores
            // "cost" and marks expiry optional.
            foreach (string key in BatchDetails)
                if (!required.Remove(key)) coreOptional.Add(key);
            app.SetSetting(RestockRequiredKey, string.Join(",", required));
            app.SetSetting("restock_core_optional", string.Join(",", coreOptional));
        }

        private void CheckRestockRequired(RestockInput input, Check check)
        {
            var required = RestockRequired();
            // Nothing is required, so none of the checks below can fail.
            if (required.Count == 0) return;
            MedicineInput nm = input.NewMedicine;
            // The new-product fields are checked only when a new medicine is being created.
            if (nm != null)
            {
                if (required.Contains("medicine.generic_name") && string.IsNullOrWhiteSpace(nm.GenericName))
                    throw check.Fail("medicine.generic_name", "Generic name / salt is required.");
                if (required.Contains("medicine.manufacturer") && string.IsNullOrWhiteSpace(nm.Manufacturer))
                    throw check.Fail("medicine.manufacturer", "Manufacturer is required.");
                if (required.Contains("medicine.pack") && string.IsNullOrWhiteSpace(nm.Pack))
                    throw check.Fail("medicine.pack", "Pack size is required.");
                if (required.Contains("medicine.rack") && string.IsNullOrWhiteSpace(nm.Rack))
                    throw check.Fail("medicine.rack", "Rack / shelf is required.");
            }
            // Only presence is checked here. The values themselves are checked later by Restock.
            if (required.Contains("cost") && string.IsNullOrWhiteSpace(input.Cost))
                throw check.Fail("cost", "Purchase price is required.");
            if (required.Contains("supplier_id") && input.SupplierId == null)
                throw check.Fail("supplier_id", "Choose the supplier.");
            if (required.Contains("invoice_no") && string.IsNullOrWhiteSpace(input.InvoiceNo))
                throw check.Fail("invoice_no", "Supplier invoice number is required.");
        }

        private void CheckBarcode(string barcode, long exceptId, string prefix)
        {
            // An empty barcode is never checked, so many medicines may have none.
            if (string.IsNullOrEmpty(barcode)) return;
            // exceptId excludes the medicine being edited. Inserts pass 0, which excludes no row.
            string other = app.Db.ScalarString("SELECT name FROM medicines WHERE barcode = ? AND id <> ? LIMIT 1", barcode, exceptId);
            if (other != null) throw AppException.Conflict("This barcode is already on " + other + ".", prefix + "barcode");
        }

        /// <summary>The medicine a scanned barcode belongs to, ready for billing, or null.</summary>
        public SearchResult ByBarcode(string barcode)
        {
            app.RequireUser();
            // The forms are tried in order, the code as scanned first, and the first active match
            // wins. ForBilling may still return null.
            foreach (string code in BarcodeForms(barcode))
            {
                Row row = app.Db.QueryOne("SELECT id FROM medicines WHERE barcode = ? AND is_active = 1 LIMIT 1", code);
                if (row != null) return ForBilling(row.Long("id"));
            }
            return null;
        }

        /// <summary>The ways a scanned code may be on file: as scanned, without a scanner's
        /// symbology prefix and control characters, and as the GTIN a GS1 code carries.</summary>
        internal static List<string> BarcodeForms(string scanned)
        {
            var forms = new List<string>();
            // Example: "]C1(01)00012345678905" gives "]C1(01)00012345678905", then
            // "0100012345678905", then "00012345678905", then "12345678905".
            string code = (scanned ?? "").Replace(" ", "").Trim();
            if (code.Length == 0) return forms;
            forms.Add(code);
            // A leading "]" is a symbology identifier, removed with the two characters after it.
            if (code.Length > 3 && code[0] == ']') code = code.Substring(3);
            var clean = new StringBuilder();
            // Drops control characters such as the GS1 group separator, which are below space, and
            // the parentheses printed around application identifiers.
            foreach (char c in code)
                if (c >= ' ' && c != '(' && c != ')') clean.Append(c);
            code = clean.ToString();
            if (code.Length > 0 && !forms.Contains(code)) forms.Add(code);
            // Application identifier 01 followed by a 14-digit GTIN. Anything after those 16
            // characters is ignored.
            if (code.Length >= 16 && code.StartsWith("01", StringComparison.Ordinal))
            {
                string gtin = code.Substring(2, 14);
                bool allDigits = true;
                foreach (char d in gtin) allDigits &= d >= '0' && d <= '9';
                if (allDigits)
                {
                    forms.Add(gtin);
                    // Leading zeros are trimmed, so a 14-digit GTIN also matches a shorter code
                    // stored without them.
                    string trimmed = gtin.TrimStart('0');
                    if (trimmed.Length > 0 && trimmed != gtin) forms.Add(trimmed);
                }
            }
            return forms;
        }

        public void SetBarcode(long medicineId, string barcode)
        {
            app.RequireUser();
            // Up to 40 characters with spaces removed. An empty code clears the medicine's
            // barcode.
            string code = new Check("").Text("barcode", "Barcode", barcode, false, 40).Replace(" ", "");
            if (app.Db.QueryOne("SELECT id FROM medicines WHERE id = ?", medicineId) == null)
                throw AppException.NotFound("Medicine not found.");
            CheckBarcode(code, medicineId, "");
            app.Db.Execute("UPDATE medicines SET barcode = ? WHERE id = ?", code, medicineId);
        }

        private long InsertMedicine(MedicineFields f, string prefix)
        {
            // A blank HSN takes the store default when the medicine is created.
            if (f.HsnCode.Length == 0) f.HsnCode = DefaultHsn;
            try
            {
                // The barcode check runs before the insert. It throws AppException, which passes
                // through the SqliteException filter below.
                CheckBarcode(f.Barcode, 0, prefix);
                long id = app.Db.Insert(
                    @"INSERT INTO medicines (name, generic_name, manufacturer, form, pack, hsn_code, gst_rate_bp,
                                             schedule, reorder_level, rack, category, list_online, units_per_pack, created_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    f.Name, f.GenericName, f.Manufacturer, f.Form, f.Pack, f.HsnCode, f.GstRateBp, f.Schedule,
                    f.ReorderLevel, f.Rack, f.Category, f.ListOnline, f.UnitsPerPack, app.Now);
                // The INSERT has no barcode or ved columns, so they are set afterwards, and only
                // when either one has a value.
                if (f.Barcode.Length > 0 || f.Ved.Length > 0)
                    app.Db.Execute("UPDATE medicines SET barcode = ?, ved = ? WHERE id = ?", f.Barcode, f.Ved, id);
                return id;
            }
            catch (SqliteException ex) when (ex.IsUniqueViolation)
            {
                throw AppException.Conflict(DuplicateMedicineMessage, prefix + "name");
            }
        }

        /// <summary>
        /// Checked values, built only by ParseMedicine. HsnCode is the one field changed
        /// afterwards, when it is blank.
        /// </summary>
        private sealed class MedicineFields
        {
            public string Name;
            public string GenericName;
            public string Manufacturer;
            public string Form;
            public string Pack;
            public string HsnCode;
            public int GstRateBp;
            public string Schedule;
            public int ReorderLevel;
            public string Rack;
            public string Barcode;
            public string Ved;
            public string Category;
            public bool ListOnline;
            public int UnitsPerPack;
        }
    }
}
