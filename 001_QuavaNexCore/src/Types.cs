/*
 * Shared data shapes for the app: input classes that carry what the pharmacist types, read models
 * that each build themselves from one database Row, and bundles that group them for a screen.
 * Input classes keep numbers, dates and percentages as raw strings, so half-typed values pass
 * through unchanged and are parsed by the code that receives them. Each static FromRow reads
 * required columns directly and guards optional ones with Has, which lets one class serve queries
 * that select different column sets; a missing optional column leaves its default. Money is held
 * as long paise and tax or discount rates as int basis points throughout. Display text such as
 * labels, quantity lines and payment lines is computed from these stored values on each read.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    // The shapes the app speaks. Every function, every WebView message, every
    // browser test uses these — there is no other dialect.

    /// <summary>The four ways a sale can be paid.</summary>
    public static class PaymentModes
    {
        /// <summary>
        /// Stored values are these lowercase codes. Label turns a code into display text.
        /// </summary>
        public const string Cash = "cash";
        public const string Upi = "upi";
        public const string Card = "card";
        public const string Credit = "credit";
        /// <summary>
        /// All holds only the three till modes. Credit is left out because BillInput flags a credit
        /// sale with OnCredit, while its PaymentMode keeps one of these three. Refund adds Credit
        /// as a fourth choice.
        /// </summary>
        public static readonly string[] All = { Cash, Upi, Card };
        public static readonly string[] Refund = { Cash, Upi, Card, Credit };
        /// <summary>
        /// Unknown codes pass through unchanged, null included. For example, "upi" gives "UPI",
        /// "credit" gives "Credit", and an unexpected "cheque" comes back as "cheque", so an odd
        /// stored value still shows instead of a blank.
        /// </summary>
        public static string Label(string mode) { return mode == Upi ? "UPI" : mode == Card ? "Card" : mode == Cash ? "Cash" : mode == Credit ? "Credit" : mode; }
    }

    /// <summary>Where a medicine request is in its life. A request is a
    /// prescription a customer asked a shop to fill: it waits, the pharmacist
    /// accepts or refuses it, and it can be turned into a sale. The database
    /// keeps six values; <see cref="RequestList.Open"/> counts the two that still need the
    /// pharmacist to act.</summary>
    public static class RequestStatuses
    {
        public const string Pending = "pending";
        public const string Accepted = "accepted";
        public const string Billed = "billed";
        public const string Rejected = "rejected";
        public const string Transferred = "transferred";
        public const string Expired = "expired";
        /// <summary>
        /// Values lists the six stored statuses. All below is a filter word meaning any status, and
        /// it is not among them, so it never names a stored request.
        /// </summary>
        public static readonly string[] Values = { Pending, Accepted, Billed, Rejected, Transferred, Expired };
        public const string All = "all";

        /// <summary>
        /// The wording differs from the codes: "pending" shows as "New" and "accepted" as "Pending
        /// bill", because an accepted request is still waiting for its sale. Any other string is
        /// returned as given.
        /// </summary>
        public static string Label(string status) { switch (status) { case Pending: return "New"; case Accepted: return "Pending bill"; case Billed: return "Billed"; case Rejected: return "Rejected"; case Transferred: return "Transferred"; case Expired: return "Timed out"; default: return status; } }
    }

    public sealed class UserInfo
    {
        public long Id;
        public string Name;
        public string Email;
        public string Mobile;
        public string Role;
        /// <summary>
        /// IsOwner is an exact, case-sensitive comparison, so a role stored as "Owner" or " owner"
        /// would not count as owner.
        /// </summary>
        public bool IsOwner { get { return Role == "owner"; } }
        /// <summary>
        /// All five columns are read without a Has guard, so the query must select every one of
        /// them.
        /// </summary>
        public static UserInfo FromRow(Row r) { return new UserInfo { Id = r.Long("id"), Name = r.Text("name"), Email = r.Text("email"), Mobile = r.Text("mobile"), Role = r.Text("role") }; }
    }

    public sealed class SessionStatus
    {
        public bool SetupDone;
        public string StoreName;
        public bool HasLogo;
        public UserInfo User;            // null when not logged in
        public int PendingRequests;      // customer requests awaiting a pharmacist
    }

    /// <summary>
    /// Every typed field stays a string, ShelfCount included, so a blank or half-typed entry
    /// reaches the receiving code exactly as keyed. Images and the location travel as ImageData and
    /// GeoLocation.
    /// </summary>
    public sealed class SetupInput
    {
        public string Name;
        public string Mobile;
        public string Email;
        public string StoreName;
        public string GstNumber;
        public string Address;
        public string PciRegNumber;
        public string LicenceNumber;
        public ImageData LicencePhoto;
        public ImageData Logo;
        public GeoLocation Location;
        public ImageData Photo;
        public string Password;
        public string ConfirmPassword;
        public bool AcceptPrivacy;
        public string ShelfCount;        // optional
    }

    public sealed class ProfileInput
    {
        public string Name;
        public string Email;
        public string Mobile;
        public string CurrentPassword;   // needed to change the e-mail on which login and OTP rest
    }

    /// <summary>
    /// The new password is carried twice, beside the current one, so the receiving code can compare
    /// the two copies.
    /// </summary>
    public sealed class PasswordChangeInput { public string CurrentPassword; public string NewPassword; public string ConfirmPassword; }

    /// <summary>
    /// One login as the owner's staff list shows it; LoginId is the users.email column.
    /// </summary>
    public sealed class StaffMember
    {
        public long Id;
        public string Name, LoginId, Mobile, Role, CreatedAt;
        public bool IsActive;
    }

    /// <summary>A staff login the owner adds, as typed.</summary>
    public sealed class StaffInput
    {
        public string Name, LoginId, Mobile, Password;
    }

    /// <summary>An owner's way back in with the recovery key, as typed.</summary>
    public sealed class RecoveryInput
    {
        public string LoginId, Key, NewPassword, ConfirmPassword;
    }

    public sealed class StoreProfile
    {
        public string StoreName;
        public string GstNumber;
        public string Address;
        public string PciRegNumber;
        public string LicenceNumber;
        /// <summary>
        /// These three are nullable and read with NDouble, so a store with no recorded location
        /// keeps null rather than a position of 0,0.
        /// </summary>
        public double? Latitude;
        public double? Longitude;
        public double? LocationAccuracyMeters;
        public string LocationRecordedAt;
        public int NearExpiryDays;
        public string CreatedAt;
        public bool HasLogo;
        public bool HasLicencePhoto;
        public string OwnerName, OwnerEmail, OwnerMobile;
        public static StoreProfile FromRow(Row r)
        {
            return new StoreProfile
            {
                StoreName = r.Text("store_name"), GstNumber = r.Text("gst_number"), Address = r.Text("address"),
                PciRegNumber = r.Text("pci_reg_number"), LicenceNumber = r.Text("licence_number"),
                Latitude = r.NDouble("latitude"), Longitude = r.NDouble("longitude"),
                LocationAccuracyMeters = r.NDouble("location_accuracy_m"), LocationRecordedAt = r.Str("location_recorded_at"),
                NearExpiryDays = r.Int("near_expiry_days"), CreatedAt = r.Text("created_at"),
                HasLogo = r.Bool("has_logo"), HasLicencePhoto = r.Bool("has_licence_photo")
            };
        }
    }

    /// <summary>
    /// NearExpiryDays is text here, unlike the int in StoreProfile, so the typed value must be
    /// parsed before it is stored.
    /// </summary>
    public sealed class StoreUpdateInput
    {
        public string StoreName;
        public string GstNumber;
        public string Address;
        public string PciRegNumber;
        public string LicenceNumber;
        public string NearExpiryDays;
    }

    /// <summary>
    /// The numeric fields (GstRate, ReorderLevel, UnitsPerPack) are strings, as the form holds
    /// them.
    /// </summary>
    public sealed class MedicineInput
    {
        public string Name;
        public string GenericName;
        public string Manufacturer;
        public string Form;
        public string Pack;
        public string HsnCode;
        public string GstRate;
        public string Schedule;
        public string ReorderLevel;
        public string Rack;
        public string Barcode;
        public string Ved;
        public string UnitsPerPack;      // how many units one pack holds: 10 for a strip of tablets, 1 for an unbreakable tube
        public string Category;
        public bool ListOnline;
        /// <summary>
        /// IsActive starts true, so a new medicine is active unless the form clears the box.
        /// </summary>
        public bool IsActive = true;
    }

    /// <summary>
    /// A catalogue entry, plus stock aggregates that are filled only when the query selected the
    /// stock columns. Money is in paise and the GST rate is in basis points.
    /// </summary>
    public sealed class Medicine
    {
        public long Id;
        public string Name;
        public string GenericName;
        public string Manufacturer;
        public string Form;
        public string Pack;
        public string HsnCode;
        public int GstRateBp;            // 0..10000 — basis points: 12.5 % is 1250
        public string Schedule;          // OTC | H | H1 | X
        public int ReorderLevel;
        public string Rack;
        public string Barcode = "";
        public string Ved = "";          // V-E-D criticality: Vital / Essential / Desirable / blank
        public bool IsActive;
        public string CreatedAt;
        public bool ListOnline;          // shown to customers on the storefront
        public int Stock;                // total units across enabled batches
        public int UncheckedStock;       // of those, the pharmacist hasn't confirmed this particular tin
        public bool NeverStocked;        // true until the first delivery's invoice is entered
        public int LooseStock;           // units from opened packs, selling as singles — a real sellable stock, not packaging
        public int UnitsPerPack = 1;     // how many units one pack of this medicine holds
        public int ExpiredStock;         // units past their expiry date
        public string NextExpiry;        // earliest expiry among enabled batches, else null
        public long StockCostPaise;      // value of Stock at cost price
        public long StockMrpPaise;       // value of Stock at MRP
        public long ExpiredCostPaise;    // value tied up in expired batches
        public int BatchCount;
        public string Category = "Medicine";  // Medicine | OTC | SURGICAL | DEVICE | SUPPLEMENT
        /// <summary>
        /// Status is not read from a column. FromRow derives it from Stock, LooseStock and
        /// ReorderLevel.
        /// </summary>
        public StockStatus Status;

        /// <summary>Whether there is anything to sell at all — sealed packs or
        /// loose singles from an opened pack. The distinction between the two
        /// belongs at the point of sale, where the pharmacist decides what the
        /// customer takes home and how the bill is made up.</summary>
        public bool InStock { get { return Stock > 0 || LooseStock > 0; } }

        /// <summary>Whether one pack is several units, so a pharmacist can sell
        /// loose singles without breaking the rest of the strip.</summary>
        public bool SellsLoose { get { return UnitsPerPack > 1; } }

        /// <summary>What a unit of this medicine is called when it is sold loose:
        /// "tablet" for tablets, "capsule" for capsules, "unit" otherwise.</summary>
        public string UnitName { get { return Form == "Tablet" ? "tablet" : Form == "Capsule" ? "capsule" : "unit"; } }

        /// <summary>What a sealed pack is called, taken from the pack size the
        /// pharmacist entered itself — "10 tablets in a strip" and "1 tube" are the
        /// same unit but quite different packs, and the bill should say true. Falls
        /// back to "pack" when the size doesn't begin with a pack word.</summary>
        public string PackName
        {
            // Only the first word of Pack counts, lowercased. For example, "Strip of 10" gives
            // "strip", "Bottle 100ml" gives "bottle", and "10 tablets in a strip" gives "pack"
            // because its first word is "10".
            get
            {
                // A null Pack becomes "", which splits to a single empty word and falls through to
                // "pack". The split is on single spaces only, after the ends are trimmed.
                var first = (Pack ?? "").Trim().Split(' ')[0].ToLowerInvariant();
                // The match is exact, so a plural such as "strips" or "tubes" does not match and
                // also ends as "pack".
                foreach (string word in new[] { "strip", "box", "bottle", "tube", "sachet", "vial", "jar", "tin" })
                    if (first == word) return word;
                return "pack";
            }
        }

        /// <summary>
        /// For example, Name "Paracetamol 500" with Pack "Strip of 10" shows as "Paracetamol 500 ·
        /// Strip of 10", while an empty or null Pack shows the name alone.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(Pack) ? Name : Name + " · " + Pack; } }

        /// <summary>Reorder threshold semantics, per the v1 spec: low-stock fires
        /// once the quantity is AT OR BELOW the reorder level (level 30 → alert
        /// at 30), never at zero. Extracted so the rule is testable without the
        /// database.</summary>
        public static StockStatus StatusFor(int stock, int reorderLevel)
        {
            // Zero is tested first. Otherwise a zero stock would satisfy stock <= reorderLevel and
            // read as Low rather than Out.
            if (stock == 0) return StockStatus.Out;
            // With level 30, stock 30 is Low and 31 is Ok. Only exactly zero is Out, so a negative
            // stock at or below the level reads as Low.
            if (stock <= reorderLevel) return StockStatus.Low;
            return StockStatus.Ok;
        }

        /// <summary>
        /// Core columns are required. Barcode, Ved, Category, ListOnline and UnitsPerPack are
        /// optional and fall back to "", "", "Medicine", false and 1.
        /// </summary>
        public static Medicine FromRow(Row r)
        {
            // UnitsPerPack is clamped to at least 1, so a stored 0 or negative value reads as one
            // unit per pack and SellsLoose stays false.
            var m = new Medicine
            {
                Id = r.Long("id"), Name = r.Text("name"), GenericName = r.Text("generic_name"),
                Manufacturer = r.Text("manufacturer"), Form = r.Text("form"), Pack = r.Text("pack"),
                HsnCode = r.Text("hsn_code"), GstRateBp = r.Int("gst_rate_bp"), Schedule = r.Text("schedule"),
                ReorderLevel = r.Int("reorder_level"), Rack = r.Text("rack"), Barcode = r.Has("barcode") ? r.Text("barcode") : "", Ved = r.Has("ved") ? r.Text("ved") : "",
                IsActive = r.Bool("is_active"), CreatedAt = r.Text("created_at"),
                Category = r.Has("category") ? r.Text("category") : "Medicine",
                ListOnline = r.Has("list_online") && r.Bool("list_online"),
                UnitsPerPack = r.Has("units_per_pack") ? Math.Max(1, r.Int("units_per_pack")) : 1
            };
            // All stock figures depend on the stock column. If it was not selected, they stay at 0
            // or null, and the status computed below then comes out as Out because Stock is 0.
            if (r.Has("stock"))
            {
                m.Stock = r.Int("stock");
                m.LooseStock = r.Has("loose_stock") ? r.Int("loose_stock") : 0;
                m.ExpiredStock = r.Int("expired_stock");
                m.NextExpiry = r.Str("next_expiry");
                m.UncheckedStock = r.Has("unchecked_stock") ? r.Int("unchecked_stock") : 0;
                // NeverStocked needs batches_ever both present and zero. If the column is absent,
                // the flag stays false.
                m.NeverStocked = r.Has("batches_ever") && r.Int("batches_ever") == 0;
                m.StockCostPaise = r.Long("stock_cost_paise");
                m.StockMrpPaise = r.Long("stock_mrp_paise");
                m.ExpiredCostPaise = r.Long("expired_cost_paise");
                m.BatchCount = r.Int("batch_count");
            }
            // Out of sealed packs but loose singles left stand a step above out:
            // they still sell at the counter, only not from a shelf unopened, so
            // the stock watch keeps the medicine in view and out of the wrong
            // column.
            m.Status = m.Stock == 0 && m.LooseStock > 0 ? StockStatus.Low : StatusFor(m.Stock, m.ReorderLevel);
            // For example, Stock 0 with LooseStock 4 and level 10 gives Low through the loose
            // branch. Stock 0 with LooseStock 0 gives Out. Stock 12 with level 10 gives Ok
            // whatever LooseStock holds.
            return m;
        }
    }

    /// <summary>
    /// One delivery lot of a medicine, with its own price, cost and expiry. Money is in paise per
    /// unit.
    /// </summary>
    public sealed class Batch
    {
        public long Id;
        public long MedicineId;
        public string BatchNo;
        public string ExpiryDate;        // yyyy-MM-dd, always known
        public long MrpPaise;            // MRP for this batch — prefills the sale price
        public long CostPaise;           // what this batch cost us per unit
        public int Qty;
        public int LooseQty;             // units from an opened pack, sellable as singles
        public string CreatedAt;
        public bool Expired;
        public bool Unchecked;
        public bool Blocked;             // opening-balance stock: sealed, can't sell until physically verified

        /// <summary>
        /// Only id, batch_no, expiry_date, mrp_paise and qty are required. The other columns
        /// default to 0, "" or false when not selected, and Expired or Unchecked is true only when
        /// its column is present and true.
        /// </summary>
        public static Batch FromRow(Row r)
        {
            return new Batch
            {
                Id = r.Long("id"), MedicineId = r.Has("medicine_id") ? r.Long("medicine_id") : 0,
                BatchNo = r.Text("batch_no"), ExpiryDate = r.Text("expiry_date"),
                MrpPaise = r.Long("mrp_paise"), CostPaise = r.Has("cost_paise") ? r.Long("cost_paise") : 0, Qty = r.Int("qty"),
                LooseQty = r.Has("loose_qty") ? r.Int("loose_qty") : 0,
                CreatedAt = r.Has("created_at") ? r.Text("created_at") : "",
                Expired = r.Has("expired") && r.Bool("expired"),
                Unchecked = r.Has("unchecked") && r.Bool("unchecked")
            };
        }

        /// <summary>
        /// Number is blank for an unchecked batch or one whose number starts with "~", such as
        /// "~3". Describe then falls back to "No batch number" rather than printing the
        /// placeholder.
        /// </summary>
        public string Number { get { return Unchecked || IsUnnumbered(BatchNo) ? "" : BatchNo; } }
        /// <summary>
        /// HasExpiry is false only when ExpiryDate equals exactly the sentinel string compared
        /// here. Any other value, blank included, counts as a recorded expiry.
        /// </summary>
        public bool HasExpiry { get { return ExpiryDate != "2099-12-31"; } }

        // A batch number starting with ~ is a placeholder for a batch received
        // with no batch number printed on the carton. OPENING is a second case,
        // and it shows as "Opening stock".
        public static bool IsUnnumbered(string batchNo) { return (batchNo ?? "").StartsWith("~", StringComparison.Ordinal); }
        /// <summary>
        /// The checks run in order: unchecked or exactly "OPENING" gives "Opening stock", then a
        /// "~" prefix gives "No batch number", and anything else is returned as the number itself.
        /// For example, "B2301" shows as "B2301".
        /// </summary>
        public static string LabelOf(string batchNo, bool isUnchecked = false) { if (isUnchecked || batchNo == "OPENING") return "Opening stock"; return IsUnnumbered(batchNo) ? "No batch number" : batchNo; }
        /// <summary>
        /// Label passes the batch's own Unchecked flag, so an unchecked batch reads as opening
        /// stock whatever its number.
        /// </summary>
        public string Label { get { return LabelOf(BatchNo, Unchecked); } }

        /// <summary>The batch's identity in words: its number, or "No batch
        /// number" where there is none, together with its expiry date.</summary>
        public string Describe() { if (Blocked) return "Opening stock: batch details to enter"; return (Number.Length > 0 ? "Batch " + Number : "No batch number") + " · " + (HasExpiry ? "exp " + Dates.ExpiryLabel(ExpiryDate) : "no expiry recorded"); }
    }

    /// <summary>
    /// A batch still awaiting the pharmacist's check, together with the medicine details needed to
    /// find it on the shelf.
    /// </summary>
    public sealed class UncheckedBatch
    {
        public Batch Batch;
        /// <summary>
        /// One row carries both the batch columns and the joined medicine columns. The qualified
        /// name points at the Batch type rather than the field of the same name.
        /// </summary>
        public static UncheckedBatch FromRow(Row r) { return new UncheckedBatch { Batch = QuavaNex.Core.Batch.FromRow(r), MedicineName = r.Text("medicine_name"), Pack = r.Text("pack"), Form = r.Text("form"), Manufacturer = r.Text("manufacturer") }; }
        /// <summary>
        /// Field initialisers run before the object initializer in FromRow, so these empty defaults
        /// are always replaced by the row's values there.
        /// </summary>
        public string MedicineName = "", Pack = "", Form = "", Manufacturer = "";
    }

    /// <summary>
    /// What the pharmacist types to confirm a batch, kept as raw strings like the other inputs.
    /// </summary>
    public sealed class CheckBatchInput
    {
        public string BatchNo;
        public string Expiry;
        public string Qty;
        public string Mrp;
    }

    /// <summary>
    /// One line of a medicine's stock ledger. Loose units move in LooseChange, separately from the
    /// QtyChange of sealed stock.
    /// </summary>
    public sealed class StockMovement
    {
        public long Id;
        public string Kind;              // receive | sale | sale_return | adjust | write_off
        public int QtyChange;
        public int LooseChange;
        public string Reference;
        public string Note;
        public string CreatedAt;
        public string BatchNo;
        public string SupplierName;

        /// <summary>
        /// LooseChange defaults to 0 when the query lacks it. SupplierName is read with Str, unlike
        /// the Text reads around it.
        /// </summary>
        public static StockMovement FromRow(Row r)
        {
            return new StockMovement
            {
                Id = r.Long("id"), Kind = r.Text("kind"), QtyChange = r.Int("qty_change"),
                LooseChange = r.Has("loose_change") ? r.Int("loose_change") : 0,
                Reference = r.Text("reference"), Note = r.Text("note"), CreatedAt = r.Text("created_at"),
                BatchNo = r.Text("batch_no"), SupplierName = r.Str("supplier_name")
            };
        }
    }

    /// <summary>
    /// One medicine with its batches and ledger. Both lists start empty, so an unfilled list is
    /// empty rather than null.
    /// </summary>
    public sealed class MedicineDetail
    {
        public Medicine Medicine;
        public List<Batch> Batches = new List<Batch>();        // enabled batches, even zero/expired
        public List<StockMovement> Movements = new List<StockMovement>();
    }

    public sealed class RestockInput
    {
        public long? MedicineId;             // existing medicine — OR
        public MedicineInput NewMedicine;    // a medicine being added for the first time
        public string BatchNo;               // left blank: received without one
        public string Expiry;                // may be left blank if the carton genuinely carries no expiry date; topping up an existing batch keeps the recorded one
        public string Qty;
        public string Mrp;
        public string Cost;                  // purchase price per unit
        public long? SupplierId;
        public string InvoiceNo;
        public string Note;
    }

    /// <summary>
    /// The ids the restock settled on: the medicine it was added to, whether existing or just
    /// created, and the batch the units landed in.
    /// </summary>
    public sealed class RestockResult
    {
        public long MedicineId;
        public long BatchId;
    }

    /// <summary>
    /// Qty stays a string until the receiving code parses it.
    /// </summary>
    public sealed class WriteOffInput
    {
        public string Qty;
        public string Note;
    }

    /// <summary>
    /// A search hit with the batches it can be sold from.
    /// </summary>
    public sealed class SearchResult
    {
        public Medicine Medicine;
        public List<Batch> SellableBatches = new List<Batch>();   // unexpired batch with qty > 0
    }

    public sealed class BillItemInput
    {
        // Qty and Price stay strings: the pharmacist may be mid-keystroke.
        // Price is the per-line override box — what the drug actually cost this customer.
        // Absent or blank means "use what the app knows".
        public long MedicineId;                          // the catalogue entry
        public string Qty;                               // what the pharmacist keys on the line
        public string DiscountPct;                       // "10" means 10 %; blank or 0 = none
        public bool Loose;                               // sell one unit from an opened pack — the medicine must allow it
        public string Price;                             // the per-line price override
        /// <summary>
        /// Counsel is only a flag; the three Counsel strings carry the advice itself. BillItem
        /// keeps only the texts, and its HasCounselling tests those rather than any flag.
        /// </summary>
        public bool Counsel;                             // medication counselling needed for this line
        public string CounselWhen;
        public string CounselTimes;
        public string CounselHow;
    }

    /// <summary>
    /// The whole sale as submitted from the counter. Numbers and dates stay strings, and Items
    /// starts empty rather than null.
    /// </summary>
    public sealed class BillInput
    {
        public string CustomerName;
        public string CustomerMobile;            // optional; fills the sale into the medicines a customer keeps buying
        public string DoctorName;                // optional
        public string PaymentMode;               // "cash" | "upi" | "card"
        public bool OnCredit;                    // nothing moves at the till; the whole bill is due later
        public string BuyerGstin;                // optional; gives an interstate bill its party in the returns
        /// <summary>
        /// PaidNow is the amount taken at the till, kept as typed.
        /// </summary>
        public string PaidNow;
        public string BillDiscountPct;           // bill-level discount, blank or 0 = none; percentage of the pre-tax base
        public string PatientName;
        public string PatientAddress;
        public string PatientAge;
        public string PatientGender;
        public bool PrescriptionCopyKept;
        // The rest stay plain strings so the JSON bridge carries them like the rest of this family.
        public string DoctorAddress;             // the prescriber's address
        public string DoctorRegNo;               // the doctor's registration number
        public string PrescriptionDate;          // the date the prescription was issued, if it differs from the sale
        public string PatientIdType;             // Aadhaar, Voter ID, ... — blank unless the prescription carries one
        public string PatientIdNumber;
        public long? RequestId;                  // set when this sale is answering a customer's medicine request
        public List<BillItemInput> Items = new List<BillItemInput>();
    }

    /// <summary>
    /// What a saved sale reports back: its id, bill number and final total in paise.
    /// </summary>
    public sealed class BillResult
    {
        public long Id;
        public string BillNo;
        public long TotalPaise;
    }

    /// <summary>
    /// A saved sale as its queries read it. Amounts are in paise, so 100 paise make one rupee, and
    /// rates are in basis points.
    /// </summary>
    public sealed class Bill
    {
        public long Id;
        public string BillNo;
        public long CustomerId;          // 0 on a walk-in sale
        public string CustomerName;
        public string CustomerMobile;
        public string BuyerGstin = "";   // blank for a walk-in
        public string DoctorName;
        public string PaymentMode;       // cash | upi | card
        public int BillDiscountBp;        // the bill-level discount
        /// <summary>
        /// The six amounts are stored per bill in paise, so the bill shows the figures computed
        /// when it was made.
        /// </summary>
        public long GrossPaise, DiscountPaise, TaxablePaise, GstPaise, RoundOffPaise, TotalPaise;
        public string CreatedAt;
        public int Units;                  // from the Sales list query, never per row
        public long RefundedPaise;
        /// <summary>
        /// CreditPaise decides PaymentLabel and PaidText. At 0 the bill is paid by its mode; below
        /// TotalPaise it is a split; at or above TotalPaise it is all credit. For example, total
        /// 50000 with credit 20000 by upi gives "UPI + credit" and a paid part of 30000.
        /// </summary>
        public long CreditPaise;            // the part never collected
        public bool Interstate;             // IGST rather than CGST + SGST
        public string BilledBy = "";        // who handed it over; joined for display, never per row
        public string CorrectedAt;          // null unless the prescription copy was fixed after the fact
        public string CorrectionNote = "";
        public bool PrescriptionCopyKept;
        public string PatientName = "";
        public string PatientAddress = "";
        public string PatientAge = "";
        public string PatientGender = "";
        public string DoctorAddress = "";
        public string DoctorRegNo = "";
        public string PrescriptionDate = "";
        public string PatientIdType = "";
        public string PatientIdNumber = "";

        /// <summary>The bill's payment line in words, financing included: what was paid and
        /// at what till, with whatever was not collected held back to be paid later.</summary>
        public string PaymentLabel { get { return CreditPaise > 0 ? (CreditPaise < TotalPaise ? PaymentModes.Label(PaymentMode) + " + credit" : "Credit") : PaymentModes.Label(PaymentMode); } }

        /// <summary>The same line as a sentence: how the bill was settled, and what, if anything,
        /// is still owed.</summary>
        public string PaidText { get { return CreditPaise > 0 ? (CreditPaise < TotalPaise ? "Paid " + Money.Format(TotalPaise - CreditPaise) + " by " + PaymentModes.Label(PaymentMode) + "; " + Money.Format(CreditPaise) + " to be paid later" : "On credit: " + Money.Format(CreditPaise) + " to be paid later") : "Paid by " + PaymentModes.Label(PaymentMode); } }

        // Reads whichever columns the query selected; the rest keep their defaults.
        public static Bill FromRow(Row r)
        {
            // Only id and bill_no are required. The guarded reads let the same method serve a
            // short sales list and a full bill view.
            var b = new Bill
            {
                Id = r.Long("id"), BillNo = r.Text("bill_no"), CustomerName = r.Has("customer_name") ? r.Text("customer_name") : "", CustomerMobile = r.Has("customer_mobile") ? r.Text("customer_mobile") : "",
                PaymentMode = r.Has("payment_mode") ? r.Text("payment_mode") : "", TotalPaise = r.Has("total_paise") ? r.Long("total_paise") : 0, CreatedAt = r.Has("created_at") ? r.Text("created_at") : ""
            };
            // Fields with no initializer keep their type defaults when their column is missing:
            // CustomerId and CreditPaise 0, and DoctorName and CorrectedAt null. Fields
            // initialised to "" stay "".
            if (r.Has("customer_id")) b.CustomerId = r.Long("customer_id");
            if (r.Has("credit_paise")) b.CreditPaise = r.Long("credit_paise");
            if (r.Has("buyer_gstin")) b.BuyerGstin = r.Text("buyer_gstin");
            if (r.Has("interstate")) b.Interstate = r.Bool("interstate");
            if (r.Has("doctor_name")) b.DoctorName = r.Text("doctor_name");
            if (r.Has("bill_discount_bp")) b.BillDiscountBp = r.Int("bill_discount_bp");
            if (r.Has("gross_paise")) b.GrossPaise = r.Long("gross_paise");
            if (r.Has("discount_paise")) b.DiscountPaise = r.Long("discount_paise");
            if (r.Has("taxable_paise")) b.TaxablePaise = r.Long("taxable_paise");
            if (r.Has("gst_paise")) b.GstPaise = r.Long("gst_paise");
            if (r.Has("round_off_paise")) b.RoundOffPaise = r.Long("round_off_paise");
            if (r.Has("units")) b.Units = r.Int("units");
            if (r.Has("patient_name")) b.PatientName = r.Text("patient_name");
            if (r.Has("patient_address")) b.PatientAddress = r.Text("patient_address");
            if (r.Has("patient_age")) b.PatientAge = r.Text("patient_age");
            if (r.Has("patient_gender")) b.PatientGender = r.Text("patient_gender");
            if (r.Has("prescription_copy_kept")) b.PrescriptionCopyKept = r.Bool("prescription_copy_kept");
            if (r.Has("corrected_at")) b.CorrectedAt = r.Str("corrected_at");
            if (r.Has("correction_note")) b.CorrectionNote = r.Text("correction_note");
            if (r.Has("doctor_address")) b.DoctorAddress = r.Text("doctor_address");
            if (r.Has("doctor_reg_no")) b.DoctorRegNo = r.Text("doctor_reg_no");
            if (r.Has("prescription_date")) b.PrescriptionDate = r.Text("prescription_date");
            if (r.Has("patient_id_type")) b.PatientIdType = r.Text("patient_id_type");
            if (r.Has("patient_id_number")) b.PatientIdNumber = r.Text("patient_id_number");
            return b;
        }
    }

    /// <summary>
    /// One line of a saved bill. Name, pack, batch, expiry and rates are copied at sale time, so
    /// later catalogue edits leave old bills unchanged.
    /// </summary>
    public sealed class BillItem
    {
        public long Id, BillId, MedicineId, BatchId;
        public string MedicineName;
        public string Pack;
        public string HsnCode;
        public string Schedule;
        public string BatchNo, ExpiryDate;   // snapshots
        public int Qty;
        public long MrpPaise;
        public int DiscountBp;
        public int GstRateBp;
        public long GrossPaise, DiscountPaise, TaxablePaise, GstPaise, NetPaise;
        public int ReturnedQty;
        public bool SoldLoose;           // sold as single units from an opened pack
        public int UnitsPerPack = 1;     // the pack size at the time of sale, for the unit-rate column
        public long PricePaise;          // what was actually charged per unit — the medicine's price unless the pharmacist typed another
        public string UnitName = "";      // "tablet" or "capsule", for a loose sale
        public string CounselWhen = "";
        public string CounselTimes = "";
        public string CounselHow = "";
        /// <summary>
        /// For a loose sale of 3 tablets, this gives "3 " followed by TextUtil.Plural of 3 and
        /// "tablet". A blank UnitName falls back to "unit", and a sealed line shows the bare count,
        /// such as "2".
        /// </summary>
        public string QtyLabel { get { return SoldLoose ? Qty + " " + TextUtil.Plural(Qty, string.IsNullOrEmpty(UnitName) ? "unit" : UnitName) : Qty.ToString(); } }

        /// <summary>What a unit bought on this line is worth on the MRP — the pack
        /// price over its unit count, so it always agrees with what Qty of them was
        /// printed at.</summary>
        public long UnitMrpPaise { get { return Pricing.UnitMrp(MrpPaise, SoldLoose ? UnitsPerPack : 1); } }

        /// <summary>
        /// HasCounselling is true when any one of the three texts is non-empty. Null and "" both
        /// count as absent.
        /// </summary>
        public bool HasCounselling { get { return !string.IsNullOrEmpty(CounselWhen) || !string.IsNullOrEmpty(CounselTimes) || !string.IsNullOrEmpty(CounselHow); } }

        /// <summary>
        /// The core price and tax columns are required. The counsel, loose, pack-size, price and
        /// unit-name columns are optional and default to "", false, 1, 0 and "".
        /// </summary>
        public static BillItem FromRow(Row r)
        {
            return new BillItem
            {
                Id = r.Long("id"), BillId = r.Long("bill_id"), MedicineId = r.Long("medicine_id"), BatchId = r.Long("batch_id"),
                MedicineName = r.Text("medicine_name"), Pack = r.Text("pack"), HsnCode = r.Text("hsn_code"), Schedule = r.Text("schedule"),
                BatchNo = r.Text("batch_no"), ExpiryDate = r.Text("expiry_date"), Qty = r.Int("qty"), MrpPaise = r.Long("mrp_paise"),
                DiscountBp = r.Int("discount_bp"), GstRateBp = r.Int("gst_rate_bp"), GrossPaise = r.Long("gross_paise"),
                DiscountPaise = r.Long("discount_paise"), TaxablePaise = r.Long("taxable_paise"), GstPaise = r.Long("gst_paise"),
                NetPaise = r.Long("net_paise"), CounselWhen = r.Has("counsel_when") ? r.Text("counsel_when") : "",
                CounselTimes = r.Has("counsel_times") ? r.Text("counsel_times") : "", CounselHow = r.Has("counsel_how") ? r.Text("counsel_how") : "",
                SoldLoose = r.Has("sold_loose") && r.Bool("sold_loose"), UnitsPerPack = r.Has("units_per_pack") ? Math.Max(1, r.Int("units_per_pack")) : 1,
                PricePaise = r.Has("price_paise") ? r.Long("price_paise") : 0, UnitName = r.Has("unit_name") ? r.Text("unit_name") : ""
            };
        }
    }

    /// <summary>
    /// The tax for one GST rate on a bill, in paise. The Cgst, Sgst and Igst fields hold the split
    /// between the central-plus-state pair and the interstate levy.
    /// </summary>
    public sealed class TaxSlab
    {
        public int GstRateBp;
        public long TaxablePaise, GstPaise, CgstPaise, SgstPaise, IgstPaise;
    }

    /// <summary>
    /// Everything needed to print one bill: the sale, the seller, its lines, returns and per-rate
    /// tax. The lists start empty.
    /// </summary>
    public sealed class BillDetail
    {
        public Bill Bill;
        public StoreProfile Store;                       // the seller — the tax invoice prints their GSTIN and address
        public List<BillItem> Items = new List<BillItem>();
        public List<BillReturn> Returns = new List<BillReturn>();
        public List<TaxSlab> TaxSummary = new List<TaxSlab>();
        public string CounsellingText = "";
    }

    /// <summary>
    /// Filters for the bills list. A null field applies no filter on that point.
    /// </summary>
    public sealed class BillQuery
    {
        // from/to are inclusive yyyy-MM-dd day keys.
        public string From;
        public string To;
        public string Search;            // substring over bill_no + customer name, case-insensitive
        public long? CustomerId;         // null = all customers; 0 = walk-in bills only
    }

    /// <summary>One line as the cart holds it: the search result plus the
    /// fields the pharmacist is editing, still as raw strings.</summary>
    public sealed class CartLine
    {
        /// <summary>
        /// Item keeps the whole SearchResult, so the cart can show the medicine and its sellable
        /// batches while the edit fields are still raw.
        /// </summary>
        public SearchResult Item;
        public string Qty;
        public string DiscountPct;
        public bool Loose;
        public string Price = "";                        // the per-line price override, as typed
        public bool Counsel;
        public string CounselWhen = "";
        public string CounselTimes = "";
        public string CounselHow = "";
    }

    /// <summary>
    /// One batch's share of a sale line in paise, GST inside: Gross at MRP, Discount = Gross - Net,
    /// Taxable + Gst = Net. Made by Pricing.Sale.
    /// </summary>
    public sealed class LineAmounts
    {
        public long Gross, Discount, Taxable, Gst, Net;
    }

    /// <summary>
    /// A bill's sums in paise; Total is the lines' net rounded to the rupee and RoundOff the
    /// difference (may be negative). All zero when new. Made by Pricing.Totals.
    /// </summary>
    public sealed class BillTotals
    {
        public long Gross, Discount, Taxable, Gst, RoundOff, Total;
    }

    /// <summary>
    /// One cart line as priced before saving.
    /// </summary>
    public sealed class PreviewLine
    {
        public long MedicineId;
        public Batch Batch;              // the batch it would be drawn from
        public int Qty;
        public bool Loose;               // sold as single units from an opened pack
        public LineAmounts Amounts;      // null if the line could not be priced; see LineErrors
    }

    /// <summary>
    /// LineErrors and NeedsBatch are keyed by medicine id, so a medicine holds at most one error
    /// message and one flag, even across several lines.
    /// </summary>
    public sealed class BillPreview
    {
        public List<PreviewLine> Lines = new List<PreviewLine>();
        public BillTotals Totals = new BillTotals();
        public Dictionary<long, string> LineErrors = new Dictionary<long, string>();   // medicineId -> friendly error
        public HashSet<long> NeedsBatch = new HashSet<long>();                         // lines whose batch won't be chosen until they are charged
    }

    /// <summary>
    /// A customer record. The aggregate fields at the end are filled only by queries that select
    /// them.
    /// </summary>
    public sealed class Customer
    {
        public long Id;
        public string Name;
        public string Mobile;
        public string Address;
        public string Notes;
        public string CreatedAt;
        public string UpdatedAt;
        public string GstNumber = "";            // blank for anyone but a wholesale buyer
        public int BillCount;
        public long TotalSpentPaise;
        public string LastVisit;         // yyyy-MM-dd, null for a customer with no bills
        public long DuePaise;            // owed across unsettled sales
        public string LastPayment;       // yyyy-MM-dd, null until one is recorded

        // The aggregate columns are optional: only some reads select them.
        public static Customer FromRow(Row r)
        {
            // Name, mobile, address, notes and the two stamps are required. The aggregates default
            // to 0, null or "" when absent.
            var c = new Customer
            {
                Id = r.Long("id"), Name = r.Text("name"), Mobile = r.Text("mobile"),
                Address = r.Text("address"), Notes = r.Text("notes"), CreatedAt = r.Text("created_at"),
                UpdatedAt = r.Text("updated_at"),
                BillCount = r.Has("bill_count") ? r.Int("bill_count") : 0,
                TotalSpentPaise = r.Has("total_spent_paise") ? r.Long("total_spent_paise") : 0,
                LastVisit = r.Has("last_visit") ? r.Str("last_visit") : null,
                DuePaise = r.Has("due_paise") ? r.Long("due_paise") : 0,
                GstNumber = r.Has("gst_number") ? r.Text("gst_number") : ""
            };
            // LastPayment is set only when the query selected it. Otherwise it stays null, the
            // same value it has for a customer with no payment.
            if (r.Has("last_payment")) c.LastPayment = r.Str("last_payment");
            return c;
        }
    }

    /// <summary>
    /// A customer's buying history for one medicine, summed over their bills. Every column is
    /// required.
    /// </summary>
    public sealed class CustomerMedicine
    {
        public long MedicineId;
        public string MedicineName;
        public string Pack;
        public string Schedule;
        public int Qty;                 // the medicine's total in this customer's bills
        public int Times;               // distinct bills carrying it
        public string LastBought;       // yyyy-MM-dd, the most recent bill

        public static CustomerMedicine FromRow(Row r)
        {
            return new CustomerMedicine
            {
                MedicineId = r.Long("medicine_id"), MedicineName = r.Text("medicine_name"), Pack = r.Text("pack"),
                Schedule = r.Text("schedule"), Qty = r.Int("qty"), Times = r.Int("times"), LastBought = r.Text("last_bought")
            };
        }
    }

    /// <summary>
    /// One customer's page: the record plus three lists, each starting empty.
    /// </summary>
    public sealed class CustomerDetail
    {
        public Customer Customer;
        public List<Bill> Bills = new List<Bill>();                           // newest first
        public List<CustomerMedicine> Medicines = new List<CustomerMedicine>(); // newest-bought first
        public List<MedicineRequest> Requests = new List<MedicineRequest>();   // medicines this customer asked for, newest first
    }

    /// <summary>
    /// Only name, address and notes are editable here. Mobile is not part of this input.
    /// </summary>
    public sealed class CustomerUpdateInput
    {
        public string Name;
        public string Address;
        public string Notes;
    }

    /// <summary>
    /// A supplier, with delivery counts and credit terms read only when the query selects them.
    /// </summary>
    public sealed class Supplier
    {
        public long Id;
        public string Name;
        public string ContactPerson;
        public string Mobile;
        public string Email;
        public string GstNumber;
        public string Address;
        public string CreatedAt;
        public int Deliveries;
        public string LastDelivery;      // yyyy-MM-dd, null when nothing has been received
        /// <summary>
        /// CreditDays is an int here but a typed string in SupplierInput. A row without the column
        /// reads as 0.
        /// </summary>
        public int CreditDays;

        public static Supplier FromRow(Row r)
        {
            return new Supplier
            {
                Id = r.Long("id"), Name = r.Text("name"), ContactPerson = r.Text("contact_person"), Mobile = r.Text("mobile"),
                Email = r.Text("email"), GstNumber = r.Text("gst_number"), Address = r.Text("address"), CreatedAt = r.Text("created_at"),
                Deliveries = r.Has("deliveries") ? r.Int("deliveries") : 0,
                LastDelivery = r.Has("last_delivery") ? r.Str("last_delivery") : null,
                CreditDays = r.Has("credit_days") ? r.Int("credit_days") : 0   // some rows carry only the fields their screen shows
            };
        }
    }

    public sealed class SupplierInput
    {
        public string Name;
        public string ContactPerson;
        public string Mobile;
        public string Email;
        public string GstNumber;
        public string Address;
        public string CreditDays;                       // typed, "30"
    }

    /// <summary>
    /// A medicine suggested against a customer's request, with its units on hand.
    /// </summary>
    public sealed class StockMatch
    {
        public long MedicineId;
        public string Name;
        public string Pack;
        public int Stock;                // units on hand
    }

    /// <summary>
    /// A customer's request as submitted, all text. A blank Qty becomes MedicineRequest.Qty 0,
    /// meaning unstated.
    /// </summary>
    public sealed class RequestInput
    {
        public string CustomerName;      // optional — falls back to "Customer" in the UI
        public string Mobile;            // at least one of Mobile / Address identifies where to call
        public string MedicineText;      // the customer's own words; required
        public string Qty;               // optional; blank means unstated
        public string Note;
        public string Address;           // where the caller lives, for a home delivery
        public string ExternalId;        // the website's id for this request, so the JSON API is idempotent
    }

    public sealed class RequestList
    {
        /// <summary>
        /// Counts per status. For example, 4 pending, 2 accepted, 7 billed, 1 rejected, 0
        /// transferred and 3 expired give Open 6 and Closed 4. Billed is in neither total.
        /// </summary>
        public int Pending, Accepted, Billed, Rejected, Transferred, Expired;

        /// <summary>Requests still needing a pharmacist: counted together wherever
        /// the app surfaces them, since "accepted" is mid-way, not yet done.</summary>
        public int Open { get { return Pending + Accepted; } }

        /// <summary>Requests decided some way other than billed.</summary>
        public int Closed { get { return Rejected + Transferred + Expired; } }

        public List<MedicineRequest> Requests = new List<MedicineRequest>();
    }

    /// <summary>A prescription a customer asked a shop to fill, with the
    /// medicines in stock that could go with it.</summary>
    public sealed class MedicineRequest
    {
        public long Id;
        public string CustomerName;
        public string Mobile;
        public string Address = "";      // optional; the delivery address when the caller lives elsewhere
        public string MedicineText;      // the customer's own words, as typed
        /// <summary>
        /// Qty 0 marks a quantity the customer did not state, not a request for nothing.
        /// </summary>
        public int Qty;                  // 0 means unstated
        public string Note;
        public string Status;            // one of RequestStatuses.Values
        public string ResponseNote;
        public string CreatedAt;
        public string RespondedAt;       // null until accepted/rejected
        public List<StockMatch> Matches = new List<StockMatch>();

        public string AcceptedAt;        // null until accepted
        public long? BillId;             // the sale this request produced, if any
        public string ExternalId;        // the website's id for it
        /// <summary>
        /// DeadlineAt is a stamp string that SecondsLeft parses with Dates.ParseStamp. A null value
        /// means the request has no deadline.
        /// </summary>
        public string DeadlineAt;

        /// <summary>Whole seconds left before a request lapses; 0 for one that
        /// has no deadline or whose deadline has passed.</summary>
        public int SecondsLeft(DateTime now)
        {
            // A null deadline returns 0, the same result as an elapsed one, so callers cannot tell
            // the two apart from this value alone.
            if (DeadlineAt == null) return 0;
            // DateTime subtraction ignores the Kind of each value, so now must be on the same
            // clock, local or UTC, as the parsed deadline.
            double left = (Dates.ParseStamp(DeadlineAt) - now).TotalSeconds;
            // Any part of a second rounds up. For example, 0.2 seconds left gives 1, 59.0 gives
            // 59, and -5 gives 0, so the count reaches 0 only once the deadline has passed.
            return left <= 0 ? 0 : (int)Math.Ceiling(left);
        }

        /// <summary>
        /// Core request columns are required. Address, AcceptedAt, BillId and ExternalId are
        /// optional and default to "", null, null and null.
        /// </summary>
        public static MedicineRequest FromRow(Row r)
        {
            var m = new MedicineRequest
            {
                Id = r.Long("id"), CustomerName = r.Text("customer_name"), Mobile = r.Text("mobile"),
                MedicineText = r.Text("medicine_text"), Qty = r.Int("qty"), Note = r.Text("note"),
                Status = r.Text("status"), ResponseNote = r.Text("response_note"),
                CreatedAt = r.Text("created_at"), RespondedAt = r.Str("responded_at"),
                Address = r.Has("address") ? r.Text("address") : "",
                AcceptedAt = r.Has("accepted_at") ? r.Str("accepted_at") : null,
                BillId = r.Has("bill_id") ? r.NLong("bill_id") : (long?)null,
                ExternalId = r.Has("external_id") ? r.Str("external_id") : null
            };
            return m;
        }
    }

    /// <summary>
    /// One batch on the expiry report, joined to its medicine. Values are in paise.
    /// </summary>
    public sealed class ExpiringBatch
    {
        public long BatchId;
        public string BatchNo;
        public string ExpiryDate;        // yyyy-MM-dd
        public int Qty;
        public int LooseQty;             // units from opened packs
        public long MrpPaise;
        public long CostPaise;
        public long ValueCostPaise;      // qty x cost — kept because the expiry screen reports what expiring stock cost us
        public long ValueMrpPaise;       // qty x mrp
        public int DaysLeft;             // negative once expired
        public long MedicineId;
        public string MedicineName;
        public string Pack;
        public string Form;
        public string Schedule;
        /// <summary>
        /// Expired is true only when DaysLeft is below 0, so a batch with DaysLeft 0 still counts
        /// as expiring, not expired.
        /// </summary>
        public bool Expired { get { return DaysLeft < 0; } }

        /// <summary>One enabled batch, joined to its medicine and the two valuations.</summary>
        public static ExpiringBatch FromRow(Row r)
        {
            // BatchId comes from the row's id column. Every column except loose_qty is required.
            return new ExpiringBatch
            {
                BatchId = r.Long("id"), BatchNo = r.Text("batch_no"), ExpiryDate = r.Text("expiry_date"),
                Qty = r.Int("qty"), LooseQty = r.Has("loose_qty") ? r.Int("loose_qty") : 0, MrpPaise = r.Long("mrp_paise"), CostPaise = r.Long("cost_paise"),
                ValueCostPaise = r.Long("value_cost_paise"), ValueMrpPaise = r.Long("value_mrp_paise"), DaysLeft = r.Int("days_left"),
                MedicineId = r.Long("medicine_id"), MedicineName = r.Text("medicine_name"), Pack = r.Text("pack"),
                Form = r.Text("form"), Schedule = r.Text("schedule")
            };
        }
    }

    /// <summary>
    /// Totals over a whole inventory report, in units and paise.
    /// </summary>
    public sealed class InventoryTotals
    {
        public int Medicines;
        public int Units;
        public long StockCostPaise;
        public long StockMrpPaise;
        public int ExpiredUnits;
        public long ExpiredCostPaise;
        public int LowStock;             // medicines where stock <= reorder level but > 0
    }

    public sealed class InventoryReport
    {
        public List<Medicine> Medicines = new List<Medicine>();
        public InventoryTotals Totals = new InventoryTotals();
    }

    /// <summary>
    /// The expiry report: Days, and two lists of the same row shape; each row's own Expired
    /// property also tells the two kinds apart.
    /// </summary>
    public sealed class ExpiryReport
    {
        public int Days;
        public List<ExpiringBatch> Expired = new List<ExpiringBatch>();
        public List<ExpiringBatch> Expiring = new List<ExpiringBatch>();
    }
}
