using System;

namespace QuavaNex.Core
{
    // QuavaNex version 1. Money is stored as whole paise (integers, never floats) and
    // quantities as whole numbers; discount and GST rates are stored in basis points
    // (500 = 5.00%) so the arithmetic stays exact.
    //
    // "medicines" is the shop's own stock catalogue. "batches" and "stock_movements" are
    // deliberately subtable: each batch has its own batch number, expiry and MRP, and every
    // change of a batch's stock (a restock, a sale, a write-off) is recorded as a signed
    // movement so the batch's current quantity always equals the sum of its movements.
    public static class Schema
    {
        /// <summary>
        /// The schema version this copy of the program needs. Bump it only when a new
        /// numbered change is added below.
        /// </summary>
        public const int Version = 13;

        /// <summary>
        /// Runs only for a database whose user_version is still below 1; databases that already
        /// have it never see this text again, so later changes must go in a numbered script. The
        /// CHECK (id = 1) on store allows at most one store row. Money columns hold paise, so an
        /// MRP of 12.50 rupees is stored as 1250. UNIQUE (name, pack) on medicines uses NOCASE on
        /// both columns, so the same name and pack in different letter case count as duplicates.
        /// batches.qty may not go below zero, but stock_movements.qty_change is signed: a sale of 3
        /// is stored as -3. bill_items and the bill itself keep their own copies of names, packs,
        /// batch numbers and customer details alongside the ids.
        /// </summary>
        private const string V1 = @"
CREATE TABLE store (
    id                   INTEGER PRIMARY KEY CHECK (id = 1),
    store_name           TEXT    NOT NULL,
    gst_number           TEXT    NOT NULL,
    address              TEXT    NOT NULL,
    pci_reg_number       TEXT    NOT NULL,
    licence_number       TEXT    NOT NULL,
    licence_photo        BLOB,
    licence_photo_type   TEXT,
    logo                 BLOB,
    logo_type            TEXT,
    latitude             REAL,
    longitude            REAL,
    location_accuracy_m  REAL,
    location_recorded_at TEXT,
    near_expiry_days     INTEGER NOT NULL DEFAULT 90,
    created_at           TEXT    NOT NULL
);

CREATE TABLE users (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL,
    email         TEXT NOT NULL UNIQUE COLLATE NOCASE,
    mobile        TEXT NOT NULL,
    password_hash TEXT NOT NULL,
    role          TEXT NOT NULL DEFAULT 'owner',
    created_at    TEXT NOT NULL
);

CREATE TABLE suppliers (
    id             INTEGER PRIMARY KEY,
    name           TEXT NOT NULL,
    contact_person TEXT NOT NULL DEFAULT '',
    mobile         TEXT NOT NULL DEFAULT '',
    email          TEXT NOT NULL DEFAULT '',
    gst_number     TEXT NOT NULL DEFAULT '',
    address        TEXT NOT NULL DEFAULT '',
    created_at     TEXT NOT NULL
);

CREATE TABLE medicines (
    id            INTEGER PRIMARY KEY,
    name          TEXT    NOT NULL COLLATE NOCASE,
    generic_name  TEXT    NOT NULL DEFAULT '',
    manufacturer  TEXT    NOT NULL DEFAULT '',
    form          TEXT    NOT NULL DEFAULT 'Tablet',
    pack          TEXT    NOT NULL DEFAULT '' COLLATE NOCASE,
    hsn_code      TEXT    NOT NULL DEFAULT '3004',
    gst_rate_bp   INTEGER NOT NULL DEFAULT 500,
    schedule      TEXT    NOT NULL DEFAULT 'OTC' CHECK (schedule IN ('OTC', 'H', 'H1', 'X')),
    reorder_level INTEGER NOT NULL DEFAULT 10 CHECK (reorder_level >= 0),
    rack          TEXT    NOT NULL DEFAULT '',
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_at    TEXT    NOT NULL,
    UNIQUE (name, pack)
);

CREATE TABLE batches (
    id          INTEGER PRIMARY KEY,
    medicine_id INTEGER NOT NULL REFERENCES medicines (id),
    batch_no    TEXT    NOT NULL COLLATE NOCASE,
    expiry_date TEXT    NOT NULL,
    mrp_paise   INTEGER NOT NULL CHECK (mrp_paise > 0),
    cost_paise  INTEGER NOT NULL DEFAULT 0 CHECK (cost_paise >= 0),
    qty         INTEGER NOT NULL DEFAULT 0 CHECK (qty >= 0),
    created_at  TEXT    NOT NULL,
    UNIQUE (medicine_id, batch_no)
);
CREATE INDEX idx_batches_medicine ON batches (medicine_id);
CREATE INDEX idx_batches_expiry ON batches (expiry_date);

CREATE TABLE stock_movements (
    id          INTEGER PRIMARY KEY,
    batch_id    INTEGER NOT NULL REFERENCES batches (id),
    kind        TEXT    NOT NULL CHECK (kind IN ('restock', 'sale', 'writeoff')),
    qty_change  INTEGER NOT NULL,
    supplier_id INTEGER REFERENCES suppliers (id),
    reference   TEXT    NOT NULL DEFAULT '',
    note        TEXT    NOT NULL DEFAULT '',
    user_id     INTEGER REFERENCES users (id),
    created_at  TEXT    NOT NULL
);
CREATE INDEX idx_movements_batch ON stock_movements (batch_id);

CREATE TABLE customers (
    id         INTEGER PRIMARY KEY,
    name       TEXT NOT NULL,
    mobile     TEXT NOT NULL UNIQUE,
    address    TEXT NOT NULL DEFAULT '',
    notes      TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE bills (
    id               INTEGER PRIMARY KEY,
    bill_no          TEXT    NOT NULL UNIQUE,
    customer_id      INTEGER NOT NULL REFERENCES customers (id),
    customer_name    TEXT    NOT NULL,
    customer_mobile  TEXT    NOT NULL,
    doctor_name      TEXT    NOT NULL DEFAULT '',
    payment_mode     TEXT    NOT NULL CHECK (payment_mode IN ('cash', 'upi', 'card')),
    bill_discount_bp INTEGER NOT NULL DEFAULT 0,
    gross_paise      INTEGER NOT NULL,
    discount_paise   INTEGER NOT NULL,
    taxable_paise    INTEGER NOT NULL,
    gst_paise        INTEGER NOT NULL,
    round_off_paise  INTEGER NOT NULL,
    total_paise      INTEGER NOT NULL,
    user_id          INTEGER REFERENCES users (id),
    created_at       TEXT    NOT NULL
);
CREATE INDEX idx_bills_created ON bills (created_at);
CREATE INDEX idx_bills_customer ON bills (customer_id);

CREATE TABLE bill_items (
    id             INTEGER PRIMARY KEY,
    bill_id        INTEGER NOT NULL REFERENCES bills (id),
    medicine_id    INTEGER NOT NULL REFERENCES medicines (id),
    batch_id       INTEGER NOT NULL REFERENCES batches (id),
    medicine_name  TEXT    NOT NULL,
    pack           TEXT    NOT NULL,
    hsn_code       TEXT    NOT NULL,
    schedule       TEXT    NOT NULL,
    batch_no       TEXT    NOT NULL,
    expiry_date    TEXT    NOT NULL,
    qty            INTEGER NOT NULL CHECK (qty > 0),
    mrp_paise      INTEGER NOT NULL,
    discount_bp    INTEGER NOT NULL,
    gst_rate_bp    INTEGER NOT NULL,
    gross_paise    INTEGER NOT NULL,
    discount_paise INTEGER NOT NULL,
    taxable_paise  INTEGER NOT NULL,
    gst_paise      INTEGER NOT NULL,
    net_paise      INTEGER NOT NULL
);
CREATE INDEX idx_bill_items_bill ON bill_items (bill_id);
CREATE INDEX idx_bill_items_medicine ON bill_items (medicine_id);

CREATE TABLE medicine_requests (
    id            INTEGER PRIMARY KEY,
    customer_name TEXT    NOT NULL,
    mobile        TEXT    NOT NULL,
    medicine_text TEXT    NOT NULL,
    qty           INTEGER NOT NULL DEFAULT 1 CHECK (qty > 0),
    note          TEXT    NOT NULL DEFAULT '',
    status        TEXT    NOT NULL DEFAULT 'pending' CHECK (status IN ('pending', 'accepted', 'rejected')),
    response_note TEXT    NOT NULL DEFAULT '',
    created_at    TEXT    NOT NULL,
    responded_at  TEXT
);
CREATE INDEX idx_requests_status ON medicine_requests (status);
";

        // Everything added after version 1 is numbered here and appended in order; an
        // existing database adds whatever it is missing, so upgrading loses nothing.
        // Editing one of these once it has shipped would leave databases that already ran
        // it behind the new definition.
        //
        // Version 2: user photos and privacy acceptance, a category and online listing for
        // each medicine (and 'Other' as a schedule), the patient and counselling details
        // printed on a bill, and adverts published by the platform owner.
        private const string V2 = @"
ALTER TABLE users ADD COLUMN photo BLOB;
ALTER TABLE users ADD COLUMN photo_type TEXT;
ALTER TABLE users ADD COLUMN privacy_version TEXT;
ALTER TABLE users ADD COLUMN privacy_accepted_at TEXT;

CREATE TABLE medicines_v2 (
    id            INTEGER PRIMARY KEY,
    name          TEXT    NOT NULL COLLATE NOCASE,
    generic_name  TEXT    NOT NULL DEFAULT '',
    manufacturer  TEXT    NOT NULL DEFAULT '',
    form          TEXT    NOT NULL DEFAULT 'Tablet',
    pack          TEXT    NOT NULL DEFAULT '' COLLATE NOCASE,
    hsn_code      TEXT    NOT NULL DEFAULT '3004',
    gst_rate_bp   INTEGER NOT NULL DEFAULT 500,
    schedule      TEXT    NOT NULL DEFAULT 'OTC' CHECK (schedule IN ('OTC', 'H', 'H1', 'X', 'Other')),
    reorder_level INTEGER NOT NULL DEFAULT 10 CHECK (reorder_level >= 0),
    rack          TEXT    NOT NULL DEFAULT '',
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_at    TEXT    NOT NULL,
    category      TEXT    NOT NULL DEFAULT 'Medicine',
    list_online   INTEGER NOT NULL DEFAULT 0,
    UNIQUE (name, pack)
);
INSERT INTO medicines_v2 (id, name, generic_name, manufacturer, form, pack, hsn_code, gst_rate_bp, schedule,
                          reorder_level, rack, is_active, created_at)
SELECT id, name, generic_name, manufacturer, form, pack, hsn_code, gst_rate_bp, schedule,
       reorder_level, rack, is_active, created_at
  FROM medicines;
DROP TABLE medicines;
ALTER TABLE medicines_v2 RENAME TO medicines;

ALTER TABLE bills ADD COLUMN patient_name TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN patient_address TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN patient_age TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN patient_gender TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN prescription_copy_kept INTEGER NOT NULL DEFAULT 0;

ALTER TABLE bill_items ADD COLUMN counsel_when TEXT NOT NULL DEFAULT '';
ALTER TABLE bill_items ADD COLUMN counsel_times TEXT NOT NULL DEFAULT '';
ALTER TABLE bill_items ADD COLUMN counsel_how TEXT NOT NULL DEFAULT '';

CREATE TABLE platform_ads (
    id          INTEGER PRIMARY KEY,
    title       TEXT NOT NULL,
    body        TEXT NOT NULL DEFAULT '',
    link_url    TEXT NOT NULL DEFAULT '',
    link_label  TEXT NOT NULL DEFAULT '',
    image       BLOB,
    image_type  TEXT,
    starts_on   TEXT,
    ends_on     TEXT,
    received_at TEXT NOT NULL
);
";

        // Medicines whose stock was brought in as opening stock from another program still
        // carry the default reorder level of 10; it is cleared once so they stop raising
        // reorder reminders. Anything set after this upgrade is kept.
        private const string V10 = @"
UPDATE medicines SET reorder_level = 0
 WHERE reorder_level = 10
   AND id IN (SELECT b.medicine_id FROM batches b JOIN stock_movements sm ON sm.batch_id = b.id
               WHERE sm.note = 'Opening stock brought in from another program');
";

        // Batches can be marked 'unchecked' - waiting for the owner to count them in
        // Stocktake.
        private const string V9 = @"
ALTER TABLE batches ADD COLUMN unchecked INTEGER NOT NULL DEFAULT 0;
";

        // The catalogue gains an HSN code and a GST rate; both stay blank (a rate of -1)
        // until the catalogue has one.
        private const string V8 = @"
ALTER TABLE catalogue ADD COLUMN hsn_code TEXT NOT NULL DEFAULT '';
ALTER TABLE catalogue ADD COLUMN gst_rate_bp INTEGER NOT NULL DEFAULT -1;
";

        // 'device_logins' (version 6) is gone. 'settings' holds key/value pairs the program
        // keeps in the database itself, and 'catalogue' is the built-in medicine catalogue,
        // with a search key for lookups.
        private const string V7 = @"
DROP TABLE IF EXISTS device_logins;

CREATE TABLE settings (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL DEFAULT ''
);

CREATE TABLE catalogue (
    id           INTEGER PRIMARY KEY,
    name         TEXT NOT NULL COLLATE NOCASE,
    generic_name TEXT NOT NULL DEFAULT '',
    manufacturer TEXT NOT NULL DEFAULT '',
    form         TEXT NOT NULL DEFAULT '',
    pack         TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    schedule     TEXT NOT NULL DEFAULT '',
    source       TEXT NOT NULL DEFAULT 'starter',
    search_key   TEXT NOT NULL DEFAULT '',
    UNIQUE (name, pack)
);
CREATE INDEX idx_catalogue_key ON catalogue (search_key);
";

        // Users can be deactivated, and a user who forgets their password can set a new
        // one with a recovery answer, with failed attempts counted and a lock-out time.
        // Returns are their own records against the original bill, which is never
        // re-opened, and a bill can be flagged as corrected with a note.
        private const string V6 = @"
ALTER TABLE users ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE users ADD COLUMN recovery_hash TEXT;
ALTER TABLE users ADD COLUMN failed_resets INTEGER NOT NULL DEFAULT 0;
ALTER TABLE users ADD COLUMN reset_locked_until TEXT;

CREATE TABLE device_logins (
    id           INTEGER PRIMARY KEY,
    user_id      INTEGER NOT NULL REFERENCES users (id),
    token_hash   TEXT NOT NULL UNIQUE,
    device_name  TEXT NOT NULL DEFAULT '',
    created_at   TEXT NOT NULL,
    last_used_at TEXT
);

CREATE TABLE bill_returns (
    id           INTEGER PRIMARY KEY,
    return_no    TEXT NOT NULL UNIQUE,
    bill_id      INTEGER NOT NULL REFERENCES bills (id),
    reason       TEXT NOT NULL,
    refund_mode  TEXT NOT NULL,
    refund_paise INTEGER NOT NULL,
    restocked    INTEGER NOT NULL DEFAULT 1,
    user_id      INTEGER REFERENCES users (id),
    created_at   TEXT NOT NULL
);
CREATE INDEX idx_bill_returns_bill ON bill_returns (bill_id);

CREATE TABLE bill_return_items (
    id           INTEGER PRIMARY KEY,
    return_id    INTEGER NOT NULL REFERENCES bill_returns (id),
    bill_item_id INTEGER NOT NULL REFERENCES bill_items (id),
    qty          INTEGER NOT NULL CHECK (qty > 0),
    refund_paise INTEGER NOT NULL
);
CREATE INDEX idx_bill_return_items_item ON bill_return_items (bill_item_id);

ALTER TABLE bills ADD COLUMN corrected_at TEXT;
ALTER TABLE bills ADD COLUMN correction_note TEXT NOT NULL DEFAULT '';
";

        // A medicine now records how many units one pack is worth (10 in a strip of 10),
        // stock can be recorded loose, and a bill says which way each line was sold. New
        // versions published by the platform owner are kept for the operator to choose from.
        private const string V5 = @"
ALTER TABLE medicines ADD COLUMN units_per_pack INTEGER NOT NULL DEFAULT 1;
ALTER TABLE batches ADD COLUMN loose_qty INTEGER NOT NULL DEFAULT 0;
ALTER TABLE stock_movements ADD COLUMN loose_change INTEGER NOT NULL DEFAULT 0;
ALTER TABLE bill_items ADD COLUMN sold_loose INTEGER NOT NULL DEFAULT 0;
ALTER TABLE bill_items ADD COLUMN units_per_pack INTEGER NOT NULL DEFAULT 1;
ALTER TABLE bill_items ADD COLUMN price_paise INTEGER NOT NULL DEFAULT 0;
ALTER TABLE bill_items ADD COLUMN unit_name TEXT NOT NULL DEFAULT '';

CREATE TABLE platform_updates (
    id            INTEGER PRIMARY KEY,
    version       TEXT NOT NULL UNIQUE,
    notes         TEXT NOT NULL DEFAULT '',
    installer_url TEXT NOT NULL,
    sha256        TEXT NOT NULL,
    received_at   TEXT NOT NULL
);
";

        // The prescribing doctor on a bill is printed on it, so a bill carries the
        // doctor's address and registration number, the date on the prescription, and
        // the identification given for the patient.
        private const string V4 = @"
ALTER TABLE bills ADD COLUMN doctor_address TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN doctor_reg_no TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN prescription_date TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN patient_id_type TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN patient_id_number TEXT NOT NULL DEFAULT '';
";

        // A medicine request now carries whoever submitted it (its own address), says
        // whether a shop has acted on it (billed) or simply stopped looking at it
        // (expired), and can be pushed to another shop rather than only accepted or
        // rejected. Requests have no bill_id until one is billed.
        private const string V3 = @"
CREATE TABLE medicine_requests_v3 (
    id            INTEGER PRIMARY KEY,
    customer_name TEXT    NOT NULL,
    mobile        TEXT    NOT NULL,
    medicine_text TEXT    NOT NULL,
    qty           INTEGER NOT NULL DEFAULT 1 CHECK (qty > 0),
    note          TEXT    NOT NULL DEFAULT '',
    status        TEXT    NOT NULL DEFAULT 'pending'
                  CHECK (status IN ('pending', 'accepted', 'billed', 'rejected', 'transferred', 'expired')),
    response_note TEXT    NOT NULL DEFAULT '',
    created_at    TEXT    NOT NULL,
    responded_at  TEXT,
    address       TEXT    NOT NULL DEFAULT '',
    accepted_at   TEXT,
    bill_id       INTEGER REFERENCES bills (id),
    external_id   TEXT UNIQUE
);
INSERT INTO medicine_requests_v3 (id, customer_name, mobile, medicine_text, qty, note, status, response_note,
                                  created_at, responded_at, accepted_at)
SELECT id, customer_name, mobile, medicine_text, qty, note, status, response_note, created_at, responded_at,
       CASE WHEN status = 'accepted' THEN responded_at END
  FROM medicine_requests;
DROP TABLE medicine_requests;
ALTER TABLE medicine_requests_v3 RENAME TO medicine_requests;
CREATE INDEX idx_requests_status ON medicine_requests (status);
";

        // Version 11. A medicine now records its barcode, so scanning can find it. A bill
        // records how much of it was taken on credit, and payments against it are
        // recorded, so a customer's running balance is a real figure. A shop also records
        // every purchase it makes - supplier, their invoice number, the rate paid and GST
        // charged - and a return to the supplier is its own record.
        private const string V11 = @"
ALTER TABLE medicines ADD COLUMN barcode TEXT NOT NULL DEFAULT '';
CREATE INDEX idx_medicines_barcode ON medicines (barcode);

ALTER TABLE bills ADD COLUMN credit_paise INTEGER NOT NULL DEFAULT 0;

CREATE TABLE customer_payments (
    id           INTEGER PRIMARY KEY,
    customer_id  INTEGER NOT NULL REFERENCES customers (id),
    amount_paise INTEGER NOT NULL CHECK (amount_paise > 0),
    mode         TEXT    NOT NULL,
    note         TEXT    NOT NULL DEFAULT '',
    user_id      INTEGER REFERENCES users (id),
    created_at   TEXT    NOT NULL
);
CREATE INDEX idx_customer_payments_customer ON customer_payments (customer_id);

CREATE TABLE purchases (
    id              INTEGER PRIMARY KEY,
    supplier_id     INTEGER NOT NULL REFERENCES suppliers (id),
    invoice_no      TEXT    NOT NULL COLLATE NOCASE,
    invoice_date    TEXT    NOT NULL,
    interstate      INTEGER NOT NULL DEFAULT 0,
    taxable_paise   INTEGER NOT NULL,
    gst_paise       INTEGER NOT NULL,
    round_off_paise INTEGER NOT NULL DEFAULT 0,
    total_paise     INTEGER NOT NULL,
    note            TEXT    NOT NULL DEFAULT '',
    user_id         INTEGER REFERENCES users (id),
    created_at      TEXT    NOT NULL,
    UNIQUE (supplier_id, invoice_no)
);
CREATE INDEX idx_purchases_date ON purchases (invoice_date);

CREATE TABLE purchase_items (
    id            INTEGER PRIMARY KEY,
    purchase_id   INTEGER NOT NULL REFERENCES purchases (id),
    medicine_id   INTEGER NOT NULL REFERENCES medicines (id),
    batch_id      INTEGER NOT NULL REFERENCES batches (id),
    medicine_name TEXT    NOT NULL,
    pack          TEXT    NOT NULL,
    hsn_code      TEXT    NOT NULL,
    batch_no      TEXT    NOT NULL,
    expiry_date   TEXT    NOT NULL,
    qty           INTEGER NOT NULL CHECK (qty > 0),
    free_qty      INTEGER NOT NULL DEFAULT 0,
    rate_paise    INTEGER NOT NULL,
    mrp_paise     INTEGER NOT NULL,
    discount_bp   INTEGER NOT NULL DEFAULT 0,
    gst_rate_bp   INTEGER NOT NULL,
    taxable_paise INTEGER NOT NULL,
    gst_paise     INTEGER NOT NULL
);
CREATE INDEX idx_purchase_items_purchase ON purchase_items (purchase_id);

CREATE TABLE purchase_returns (
    id            INTEGER PRIMARY KEY,
    return_no     TEXT    NOT NULL UNIQUE,
    supplier_id   INTEGER NOT NULL REFERENCES suppliers (id),
    reason        TEXT    NOT NULL,
    interstate    INTEGER NOT NULL DEFAULT 0,
    taxable_paise INTEGER NOT NULL,
    gst_paise     INTEGER NOT NULL,
    total_paise   INTEGER NOT NULL,
    note          TEXT    NOT NULL DEFAULT '',
    user_id       INTEGER REFERENCES users (id),
    created_at    TEXT    NOT NULL
);

CREATE TABLE purchase_return_items (
    id            INTEGER PRIMARY KEY,
    return_id     INTEGER NOT NULL REFERENCES purchase_returns (id),
    medicine_id   INTEGER NOT NULL REFERENCES medicines (id),
    batch_id      INTEGER NOT NULL REFERENCES batches (id),
    medicine_name TEXT    NOT NULL,
    pack          TEXT    NOT NULL,
    hsn_code      TEXT    NOT NULL,
    batch_no      TEXT    NOT NULL,
    expiry_date   TEXT    NOT NULL,
    qty           INTEGER NOT NULL CHECK (qty > 0),
    rate_paise    INTEGER NOT NULL,
    gst_rate_bp   INTEGER NOT NULL,
    taxable_paise INTEGER NOT NULL,
    gst_paise     INTEGER NOT NULL
);
CREATE INDEX idx_purchase_return_items_return ON purchase_return_items (return_id);
";

        // Version 12. Payments made to suppliers, and a supplier's credit period in days.
        // The day's cash drawer is reconciled - what it should hold, what was counted and
        // what was taken out. A bill records the buyer's GSTIN and whether the supply is
        // inter-state, and a customer can carry a GST number.
        private const string V12 = @"
ALTER TABLE suppliers ADD COLUMN credit_days INTEGER NOT NULL DEFAULT 0;

CREATE TABLE supplier_payments (
    id           INTEGER PRIMARY KEY,
    supplier_id  INTEGER NOT NULL REFERENCES suppliers (id),
    amount_paise INTEGER NOT NULL CHECK (amount_paise > 0),
    mode         TEXT    NOT NULL,
    reference    TEXT    NOT NULL DEFAULT '',
    note         TEXT    NOT NULL DEFAULT '',
    purchase_id  INTEGER REFERENCES purchases (id),
    user_id      INTEGER REFERENCES users (id),
    created_at   TEXT    NOT NULL
);
CREATE INDEX idx_supplier_payments_supplier ON supplier_payments (supplier_id);

CREATE TABLE cash_closings (
    id             INTEGER PRIMARY KEY,
    day            TEXT    NOT NULL UNIQUE,
    opening_paise  INTEGER NOT NULL,
    expected_paise INTEGER NOT NULL,
    counted_paise  INTEGER NOT NULL,
    taken_out_paise INTEGER NOT NULL DEFAULT 0,
    note           TEXT    NOT NULL DEFAULT '',
    user_id        INTEGER REFERENCES users (id),
    created_at     TEXT    NOT NULL,
    updated_at     TEXT    NOT NULL
);

ALTER TABLE bills ADD COLUMN buyer_gstin TEXT NOT NULL DEFAULT '';
ALTER TABLE bills ADD COLUMN interstate INTEGER NOT NULL DEFAULT 0;
ALTER TABLE customers ADD COLUMN gst_number TEXT NOT NULL DEFAULT '';
";

        // Version 13. A medicine gains a 'ved' column for its classification.
        private const string V13 = @"
ALTER TABLE medicines ADD COLUMN ved TEXT NOT NULL DEFAULT '';
";

        // Fills the new column for the medicines that were already there, guessed from
        // each one's form and pack.
        private static void BackfillUnitsPerPack(Db db)
        {
            // The ids and guesses are gathered first and written in a second loop, so no UPDATE
            // runs while the loop over the query's rows is still going.
            var packs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, int>>();
            // This runs inside the version 5 transaction after the V5 script, so units_per_pack
            // already exists with its default of 1 on every row.
            foreach (Row row in db.Query("SELECT id, form, pack FROM medicines"))
            {
                // The guess comes only from the stored form and pack text. A row whose guess is 1
                // or less needs no write, because it already has the default.
                int unitsPerPack = InventoryService.GuessUnitsPerPack(row.Text("form"), row.Text("pack"));
                // Only guesses above 1 are kept. For example, a pack guessed at 10 units is queued
                // as (id, 10), and one guessed at 1 is skipped and keeps the default of 1.
                if (unitsPerPack > 1) packs.Add(new System.Collections.Generic.KeyValuePair<long, int>(row.Long("id"), unitsPerPack));
            }
            // Each queued medicine gets one parameterised UPDATE by id. If nothing was guessed
            // above 1, no updates run.
            foreach (var pack in packs)
            {
                // Parameters are bound in order: the unit count, then the medicine id.
                db.Execute("UPDATE medicines SET units_per_pack = ? WHERE id = ?", pack.Value, pack.Key);
            }
        }

        /// <summary>
        /// Brings the database up to the latest version, adding anything that is missing in
        /// upgrade order and remembering what it has reached. A database that is already
        /// there is left alone.
        ///
        /// From version 2 on each change runs with foreign keys switched off for the
        /// duration (that pragma has no effect inside a transaction, hence the split) and
        /// switches them back on again afterwards.
        /// </summary>
        public static void Migrate(Db db)
        {
            // SQLite starts a new database at user_version 0. This value is read only once, so
            // every check below compares against the version found at the start, not the one each
            // step writes.
            long found = db.ScalarLong("PRAGMA user_version");
            // This runs only for a database with no schema yet. Afterwards found is still 0, so
            // every numbered step below also runs on it.
            if (found < 1) CreateVersion1(db);
            // V2 rebuilds medicines by copying into medicines_v2, dropping the old table and
            // renaming. batches, bill_items and others reference medicines, which is why Rebuild
            // turns foreign keys off around it.
            if (found < 2) Rebuild(db, V2, 2);
            // V3 rebuilds medicine_requests the same way and has to recreate idx_requests_status,
            // because dropping the old table drops its index. Only requests that were already
            // 'accepted' get accepted_at, taken from responded_at.
            if (found < 3) Rebuild(db, V3, 3);
            if (found < 4) Rebuild(db, V4, 4);
            // Only this step passes a follow-up action: the backfill needs the units_per_pack
            // column that the V5 script has just added.
            if (found < 5) Rebuild(db, V5, 5, BackfillUnitsPerPack);
            if (found < 6) Rebuild(db, V6, 6);
            // V7 drops device_logins, which V6 creates, with IF EXISTS. It also creates catalogue,
            // which V8 alters, so these steps must keep this order.
            if (found < 7) Rebuild(db, V7, 7);
            if (found < 8) Rebuild(db, V8, 8);
            if (found < 9) Rebuild(db, V9, 9);
            // V10 runs after V9 even though it is declared above it. It relies on the exact note
            // text in stock_movements, so it only touches medicines whose batches carry that note
            // and still have reorder_level 10.
            if (found < 10) Rebuild(db, V10, 10);
            if (found < 11) Rebuild(db, V11, 11);
            if (found < 12) Rebuild(db, V12, 12);
            // The last step writes Version, so after a full run user_version equals the version
            // this program declares. A database already at or above 13 runs nothing here.
            if (found < 13) Rebuild(db, V13, Version);
        }

        private static void Rebuild(Db db, string script, int toVersion, Action<Db> then = null)
        {
            // Foreign keys are switched off outside the transaction, since SQLite ignores
            // this pragma inside one; the links between tables are checked before the
            // change is committed.
            db.ExecuteScript("PRAGMA foreign_keys = OFF");
            try
            {
                // Everything that changes the schema or data for this step happens inside this one
                // block. Throwing from it is how a step is abandoned.
                db.InTransaction(() =>
                {
                    // Scripts hold many statements separated by semicolons, so they go through
                    // ExecuteScript rather than a single-statement call.
                    db.ExecuteScript(script);
                    // The follow-up action runs after the script, so it sees the new columns, and
                    // before the link check, so its writes are checked too. When then is null,
                    // nothing runs.
                    then?.Invoke(db);
                    if (db.QueryOne("PRAGMA foreign_key_check") != null)
                        throw new SqliteException("Upgrading the database left broken links between tables.", 0);
                    // The version is written last, after the check has passed, so a step that
                    // throws never records its number. The value comes from an int, so the text
                    // added is always a plain number.
                    db.ExecuteScript("PRAGMA user_version = " + toVersion);
                });
            }
            finally
            {
                // This sits in finally so enforcement is switched back on whether the step
                // finished or threw, before the exception leaves Migrate.
                db.ExecuteScript("PRAGMA foreign_keys = ON");
            }
        }

        internal static void CreateVersion1(Db db)
        {
            db.InTransaction(() =>
            {
                // V1 creates tables and indexes in an order where every referenced table already
                // exists; for example, medicines comes before batches.
                db.ExecuteScript(V1);
                // The version is written in the same block as the tables, so the tables and the
                // number 1 are recorded together.
                db.ExecuteScript("PRAGMA user_version = 1");
            });
        }
    }
}
