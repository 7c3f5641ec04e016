/*
 * Plain data records that carry sales, stock, cash, purchase, credit and GST figures between the
 * desk's stores, reports and screens. Money is always held as whole paise in long fields, while
 * amounts a person keys in are held as unparsed strings. Several records build themselves from a
 * Row through a static FromRow that reads named columns, checking optional ones with Has and
 * falling back to a default. Derived figures such as net cash, drawer difference, profit, margin
 * and GST totals are properties worked out on every read, so they can never drift from the fields
 * they come from.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace QuavaNex.Core
{
    // Everything that counts what was sold lives here, so the dashboard, the
    // reports, the closing day book and a customer's profile can never disagree
    // about a figure. A single bill is the only unit every one of them uses.

    // --- Sales -----------------------------------------------------------

    public sealed class SalesTotal { public int Bills; public long TotalPaise; }

    /// <summary>
    /// Every money field is a whole number of paise, so the gross, discount, taxable, GST and total
    /// figures add up without rounding error; returns and their refunds are counted in their own
    /// fields rather than netted into the bill figures.
    /// </summary>
    public sealed class SalesSummary
    {
        public int Bills;
        public long GrossPaise, DiscountPaise, TaxablePaise, GstPaise, TotalPaise;

        public int Returns;
        public long RefundPaise;
    }

    public sealed class PaymentBreakdown { public string PaymentMode; public int Bills; public long TotalPaise; }

    public sealed class DaySales { public string Day; public int Bills; public long TotalPaise; }

    public sealed class TopMedicine
    {
        public long MedicineId;
        public string MedicineName, Pack;
        public int Qty;
        public long AmountPaise;
    }

    /// <summary>
    /// Every list and the summary start out as empty objects, so a range with no sales still yields
    /// empty lists and zero figures instead of nulls.
    /// </summary>
    public sealed class SalesReport
    {
        public string From, To;
        public SalesSummary Summary = new SalesSummary();
        public List<PaymentBreakdown> ByPayment = new List<PaymentBreakdown>();
        public List<DaySales> ByDay = new List<DaySales>();
        public List<TopMedicine> TopMedicines = new List<TopMedicine>();
        public List<Bill> Bills = new List<Bill>();
    }

    // Owner-sent notices shown on the dashboard.

    public sealed class Notice
    {
        public string Level;
        public string Text;
        public string Route; // where to go; empty for a plain line of text
    }

    // One screenful of numbers. Every figure derives from bills and batches, so
    // nothing on the dashboard can disagree with the day book or a report.
    public sealed class Dashboard
    {
        public string Today;
        public int NearExpiryDays;

        public SalesTotal SalesToday = new SalesTotal();
        public SalesTotal SalesMonth = new SalesTotal();

        public InventoryTotals Inventory = new InventoryTotals();

        /// <summary>
        /// These counts are separate fields and are not worked out here from the lengths of the
        /// lists below, so a count and its list can hold different numbers.
        /// </summary>
        public int LowStockCount, ExpiringCount, ExpiredCount, PendingCount, ToBillCount;

        public List<Medicine> LowStock = new List<Medicine>();
        public List<ExpiringBatch> Expiring = new List<ExpiringBatch>();
        public List<MedicineRequest> PendingRequests = new List<MedicineRequest>();
        public List<Bill> RecentBills = new List<Bill>();
        public List<Notice> Notices = new List<Notice>();
    }
    // --- House adverts ---------------------------------------------------
    //
    // Adverts the owner sends out from the corporate portal, shown to every
    // desk. They are read-only here.

    public sealed class Ad
    {
        public long Id;
        public string Title, Body, LinkUrl, LinkLabel;
        public bool HasImage;
        /// <summary>
        /// Read with Str, unlike the other text columns, which are read with Text.
        /// </summary>
        public string StartsOn, EndsOn;   // "" when unset
        public string ReceivedAt;         // when it reached this desk

        /// <summary>
        /// Copies one stored row into an advert by its snake_case column names; every column named
        /// here is read without a Has check.
        /// </summary>
        public static Ad FromRow(Row r)
        {
            return new Ad
            {
                Id = r.Long("id"),
                Title = r.Text("title"),
                Body = r.Text("body"),
                LinkUrl = r.Text("link_url"),
                LinkLabel = r.Text("link_label"),
                HasImage = r.Bool("has_image"),
                StartsOn = r.Str("starts_on"),
                EndsOn = r.Str("ends_on"),
                ReceivedAt = r.Text("received_at")
            };
        }
    }

    // What a caller supplies when publishing an advert (corporate portal).
    public sealed class AdInput
    {
        public string Title, Body, LinkUrl, LinkLabel;
        public ImageData Image;
        public string StartsOn, EndsOn; // "" to leave unset
    }

    // One medicine as seen from the listings drilldown at a pharmacy:
    // who carries it, at what price and how many packs are on the shelf.
    // There is deliberately no margin here — purchase cost stays on the desk
    // that bought the stock.
    public sealed class CatalogueItem
    {
        public long MedicineId;
        public string Name, GenericName, Manufacturer, Pack, Form;
        public string Category, Schedule;
        public bool PrescriptionRequired;
        public long PricePaise;
        public int Stock;
        public bool InStock;
    }

    // --- Catalogue import -------------------------------------------------
    //
    // A medicine list from a spreadsheet, a saved web page or a pasted block of
    // text.

    public sealed class ImportRow
    {
        public int Line;
        public string Name, Outcome, Message;
        /// <summary>
        /// Left at zero on rows that open no stock, so summing this field over all rows gives the
        /// opening units for the whole import.
        /// </summary>
        public long OpeningUnits;      // > 0 on a row that would open stock
    }

    public sealed class ImportResult
    {
        public bool DryRun;
        /// <summary>
        /// Tallies of the rows by what became of each; DryRun marks a result that reports what an
        /// import would do.
        /// </summary>
        public int Total, Created, Restocked, Skipped, Failed;
        public bool ItemList;

        // Filled in by an item list only. The report always says what it did about
        // stock.
        public bool HasStockColumn;
        public int InStock;        // rows that named themselves on the shelf
        public int NotStocked;     // rows that named themselves NOT on the shelf
        public int Listed;         // rows put on the seller's shelf
        public int SaltsLeftOut;   // generic rows that were active ingredients
        public int OpeningStock;   // rows that opened stock
        public long OpeningUnits;  // units opened across all of them

        public List<ImportRow> Rows = new List<ImportRow>();
    }

    // How an item-list import decides what to do with a row beyond adding it.
    public sealed class ImportOptions
    {
        // Put only what the seller named "in stock" on this pharmacy's medicine
        // list. Off by default.
        public bool OnlyInStock;

        // Put every row on the seller's shelf, named or not.
        public bool ToMedicineList;

        // Open stock for rows that named a quantity.
        public bool OpeningStock;
    }

    // What the dispensing-time assist suggests when a medicine is chosen.
    public sealed class CounselSuggestion
    {
        /// <summary>
        /// Both start as empty strings, so a suggestion with nothing to say can be shown without a
        /// null check.
        /// </summary>
        public string When = "", How = "";
    }

    // One recognised line of text from the OCR engine, with its height in
    // pixels so a caller can spot the line that is biggest on the pack.
    public sealed class OcrLine
    {
        public string Text;
        public int Height;
    }

    public sealed class CatalogueEntry
    {
        public long Id;
        public string Name = "", GenericName = "", Manufacturer = "";
        public string Form = "", Pack = "", Schedule = "", Source = "";
        public string HsnCode = "";
        /// <summary>
        /// Defaults to -1 rather than 0, so a medicine taxed at a zero rate stays distinguishable
        /// from one with no rate recorded.
        /// </summary>
        public int GstRateBp = -1;
        public bool Exact;

        /// <summary>
        /// The hsn_code and gst_rate_bp columns are optional and fall back to "" and -1 when a row
        /// lacks them; Exact is never read from the row, so it stays false unless a caller sets it.
        /// </summary>
        public static CatalogueEntry FromRow(Row r)
        {
            return new CatalogueEntry
            {
                Id = r.Long("id"),
                Name = r.Text("name"),
                GenericName = r.Text("generic_name"),
                Manufacturer = r.Text("manufacturer"),
                Form = r.Text("form"),
                Pack = r.Text("pack"),
                Schedule = r.Text("schedule"),
                Source = r.Text("source"),
                HsnCode = r.Has("hsn_code") ? r.Text("hsn_code") : "",
                GstRateBp = r.Has("gst_rate_bp") ? r.Int("gst_rate_bp") : -1
            };
        }
    }

    public sealed class CatalogueStats
    {
        public int BuiltIn, Loaded;
        /// <summary>
        /// Worked out on every read, so it always matches the two counts; for example, 1200
        /// built-in and 300 loaded give 1500.
        /// </summary>
        public int Total { get { return BuiltIn + Loaded; } }
    }

    public sealed class CatalogueImportResult
    {
        public int Loaded, Skipped;
    }

    // --- Scan-to-create ---------------------------------------------------
    //
    // What a pack photo read into, with nothing asked first: every field the
    // engine could find, labelled by what it is. Nothing here is saved — the
    // pharmacy checks each line against the pack in their hand before the scan
    // becomes a medicine.
    public sealed class LabelGuess
    {
        public string Name = "";
        public string GenericName = "";
        public string Manufacturer = "";
        public string Form = "";
        public string Pack = "";
        public string Schedule = "";
        public string BatchNo = "";
        public string Expiry = "";
        public string Mrp = "";
        public string UnitsPerPack = "";
        public string RawText = "";         // the engine's own reading, for checking
        public string Source = "text";

        // How many of the main fields this scan filled.
        public int Found
        {
            get
            {
                int n = 0;
                string[] all = { Name, GenericName, Manufacturer, Form, Pack,
                                 Schedule, BatchNo, Expiry, Mrp };
                foreach (string s in all) if (!string.IsNullOrEmpty(s)) n++;
                return n;
            }
        }
    }

    // --- Supplier payment terms and the outstanding dues they produce --------
    //
    // What has been paid to a supplier against what was bought. The figures
    // below trace to the purchases and the payments themselves.

    // The ways one settlement payment is recorded.
    public static class SupplierPaymentModes
    {
        public const string Cash = "cash";
        public const string Upi = "upi";
        public const string Bank = "bank";
        public const string Cheque = "cheque";
        public const string Card = "card";

        /// <summary>
        /// The same five modes as the constants above, in the order they are listed.
        /// </summary>
        public static readonly string[] All =
            { Cash, Upi, Bank, Cheque, Card };

        /// <summary>
        /// Turns a stored mode into the text a person reads; a mode outside the five comes back
        /// unchanged, and a null mode falls to the default and comes back as null.
        /// </summary>
        public static string Label(string mode)
        {
            switch (mode)
            {
                case Upi: return "UPI";
                case Bank: return "Bank transfer";
                case Cheque: return "Cheque";
                case Card: return "Card";
                case Cash: return "Cash";
                default: return mode;
            }
        }
    }

    // What the caller supplies when settling against a bill.
    public sealed class SupplierPaymentInput
    {
        /// <summary>
        /// Held as typed, unparsed, so whatever reads them has to turn Amount into paise and check
        /// Mode itself.
        /// </summary>
        public string Amount, Mode;
        public string Reference, Note;
    }

    // One supplier bill that still owes money — a purchase less what has been paid
    // against it.
    public sealed class SupplierBill
    {
        public long PurchaseId;
        public string InvoiceNo, InvoiceDate, DueDate;
        /// <summary>
        /// UnpaidPaise is the part of TotalPaise still owing on this bill.
        /// </summary>
        public long TotalPaise, UnpaidPaise;
        public bool Overdue;
    }

    // What one supplier is owed, with the bills that make it up.
    public sealed class SupplierDue
    {
        public Supplier Supplier;
        /// <summary>
        /// OverduePaise is the overdue part of OwedPaise, and the Unpaid list holds the bills that
        /// make up both figures.
        /// </summary>
        public long OwedPaise, OverduePaise;
        public string NextDue, LastPayment;
        public List<SupplierBill> Unpaid = new List<SupplierBill>();
    }

    // --- Cash & banking ---------------------------------------------------
    //
    // The money that actually moved, shown alongside the figures the bills make.
    // `Sales` is what the bills collected, `Dues` what customers paid off,
    // `Refunds` what went back out again and `SupplierPaise` what the pharmacy
    // paid its suppliers. Net is the difference.
    public sealed class CashLine
    {
        public string Mode;
        public long SalesPaise, DuesPaise, RefundsPaise;
        // Paid out to suppliers. Settling a supplier is money leaving the business.
        public long SupplierPaise;

        /// <summary>
        /// Worked out on every read; for example, 10000 paise of sales plus 2000 of dues, less 500
        /// refunded and 3000 paid to suppliers, gives 8500.
        /// </summary>
        public long NetPaise { get { return SalesPaise + DuesPaise - RefundsPaise - SupplierPaise; } }
    }

    // One day's cash book.
    public sealed class CashDay
    {
        public string Day;
        public int Bills;
        public long SalesTotalPaise;       // what the pharmacy rang up, whatever the mode
        /// <summary>
        /// Part of SalesTotalPaise, not added to it.
        /// </summary>
        public long CreditGivenPaise;      // part of that sale that went up as credit

        // Money that was there when the day opened, and whether it was taken
        // from the day before.
        public long OpeningPaise;
        public bool OpeningFromYesterday;

        // What the drawer should hold.
        public long ExpectedPaise;

        // What was written down about the drawer for this day, if anything.
        public CashClosing Closing;

        /// <summary>
        /// One line per payment mode.
        /// </summary>
        public List<CashLine> ByMode = new List<CashLine>();
    }

    // What was counted in the drawer when a day was closed.
    public sealed class CashClosing
    {
        public string Day;
        public long OpeningPaise, ExpectedPaise, CountedPaise, TakenOutPaise;
        public string UpdatedAt;
        public string Note = "";
        public string ClosedBy = "";

        /// <summary>
        /// Positive when the drawer holds more than it should; for example, 150000 counted against
        /// 152000 expected gives -2000.
        /// </summary>
        public long DifferencePaise { get { return CountedPaise - ExpectedPaise; } }
        /// <summary>
        /// What stays behind after the take-out; for example, 150000 counted less 100000 taken out
        /// leaves 50000.
        /// </summary>
        public long LeftInDrawerPaise { get { return CountedPaise - TakenOutPaise; } }
    }

    // What the caller supplies when closing a day.
    public sealed class CashClosingInput
    {
        /// <summary>
        /// Amounts as typed, unparsed here.
        /// </summary>
        public string Opening, Counted, TakenOut, Note;
    }

    // One gross-profit report. Profit per batch is read off the cost this desk
    // paid when it bought the stock, so a batch with no recorded cost is left
    // out of profit rather than invented a price for.
    public sealed class ProfitLine
    {
        public long MedicineId;
        public string Name, Pack;
        /// <summary>
        /// A double, so part of a pack can be counted.
        /// </summary>
        public double Packs;
        public long SalesPaise;        // all the sales of this medicine, costed or not
        public long CostPaise;         // what the dispensed batches cost us
        public long UncostedSalesPaise; // sales from batches with no recorded cost

        /// <summary>
        /// Uncosted sales are taken off before the cost, so profit covers only the sales that have
        /// a cost behind them; for example, 10000 of sales, 2000 of it uncosted, against a cost of
        /// 6000 gives 2000.
        /// </summary>
        public long ProfitPaise { get { return SalesPaise - UncostedSalesPaise - CostPaise; } }

        public double Margin
        {
            get
            {
                // Margin is over priced revenue only; 0 when there is none.
                long priced = SalesPaise - UncostedSalesPaise;
                // The zero check keeps a medicine with no costed sales from dividing by zero.
                // Continuing the example, 2000 profit over 8000 priced revenue gives a margin of
                // 25.
                return priced <= 0 ? 0 : ProfitPaise * 100.0 / priced;
            }
        }
    }

    public sealed class ProfitReport
    {
        public string From, To;
        public long SalesPaise;          // every sale in the range
        public long CostedSalesPaise;    // the part of it with a cost behind it
        public long CostPaise;
        public long UncostedSalesPaise;  // sold from batches with no recorded cost

        /// <summary>
        /// Uses the costed part of sales directly, so uncosted sales add nothing to profit; for
        /// example, 8000 costed sales against a cost of 6000 gives 2000.
        /// </summary>
        public long ProfitPaise { get { return CostedSalesPaise - CostPaise; } }

        public double Margin
        {
            // Same rule as the line margin: 0 when there are no costed sales, otherwise profit as
            // a percentage of costed sales.
            get { return CostedSalesPaise <= 0 ? 0 : ProfitPaise * 100.0 / CostedSalesPaise; }
        }

        /// <summary>
        /// The per-medicine breakdown behind the report's totals.
        /// </summary>
        public List<ProfitLine> Lines = new List<ProfitLine>();
    }
    // --- GST ------------------------------------------------------------
    //
    // Gross profit above works out a margin; these work out the tax. A pharmacy's
    // GST liability each month is sales tax collected less the purchase tax its
    // own bills carry, so this report brings both sides together.

    // One invoice: the party and the breakup by the rate recorded on the bill.
    public sealed class GstInvoiceRow
    {
        public long BillId;
        public string Number, Date, Party, Gstin;
        public bool Interstate;
        /// <summary>
        /// Empty by default, so it is never null on a fresh row.
        /// </summary>
        public string Original = "";
        public int RateBp;                 // the invoice's rate
        public long TaxablePaise, CgstPaise, SgstPaise, IgstPaise;
        public long InvoiceValuePaise;

        // A GSTIN encodes its state in the first two digits — the same code a
        // GSTR-1 asks for.
        public string PlaceOfSupply
        {
            // A null GSTIN, or one shorter than two characters, gives "" instead of throwing;
            // otherwise the first two characters are returned.
            get { return Gstin != null && Gstin.Length >= 2 ? Gstin.Substring(0, 2) : ""; }
        }

        /// <summary>
        /// The sum of all three heads.
        /// </summary>
        public long TaxPaise { get { return CgstPaise + SgstPaise + IgstPaise; } }
    }

    // Whether a portable copy of the desk is going where it is supposed to.
    // `Problem` is what a human reads when it is not.
    public sealed class OffsiteStatus
    {
        public string Folder = "";
        public string LastCopy;
        public string LastFile;
        public int Copies;
        /// <summary>
        /// A null Problem here means no problem text has been set.
        /// </summary>
        public string Problem;
    }

    // One line as the pharmacy keyed it. MedicineId is null when the name on the
    // bill matched no medicine on file.
    public sealed class PurchaseLineInput
    {
        /// <summary>
        /// Nullable, so a keyed line can be saved without a matching medicine on file.
        /// </summary>
        public long? MedicineId;
        public string BatchNo, Expiry;
        /// <summary>
        /// Every figure is held as typed, unparsed, and has to be turned into numbers before any
        /// totals are worked out.
        /// </summary>
        public string Qty, FreeQty, Rate, DiscountPct, Mrp, GstRate;
    }

    public sealed class PurchaseInput
    {
        public long? SupplierId;
        public string InvoiceNo, InvoiceDate, InvoiceTotal, Note;
        /// <summary>
        /// Nullable: null means the keyed bill did not say whether the supply is interstate.
        /// </summary>
        public bool? Interstate = null;

        // How the supplier is to be settled.
        public string PaidBy;

        // At least one line is expected, but an empty list is a valid save — a
        // bill can be recorded before its stock has been keyed in.
        public List<PurchaseLineInput> Lines = new List<PurchaseLineInput>();
    }

    public sealed class PurchaseTotals
    {
        public int Lines;
        public int Packs;
        public long TaxablePaise, GstPaise;

        /// <summary>
        /// Worked out on every read; for example, 10000 taxable plus 1200 GST gives 11200.
        /// </summary>
        public long TotalPaise { get { return TaxablePaise + GstPaise; } }

        /// <summary>
        /// One entry per line total.
        /// </summary>
        public List<long> LineTotals = new List<long>();
    }

    public sealed class PurchaseItem
    {
        public long Id, MedicineId, BatchId;
        public string MedicineName, Pack, HsnCode;
        public string BatchNo, ExpiryDate;
        public int Qty, FreeQty;
        public long RatePaise, MrpPaise;
        public int DiscountBp, GstRateBp;
        public long TaxablePaise, GstPaise;

        /// <summary>
        /// free_qty, mrp_paise and discount_bp are optional and read as 0 when a row lacks them;
        /// every other column is read without a Has check.
        /// </summary>
        public static PurchaseItem FromRow(Row r)
        {
            return new PurchaseItem
            {
                Id = r.Long("id"),
                MedicineId = r.Long("medicine_id"),
                BatchId = r.Long("batch_id"),
                MedicineName = r.Text("medicine_name"),
                Pack = r.Text("pack"),
                HsnCode = r.Text("hsn_code"),
                BatchNo = r.Text("batch_no"),
                ExpiryDate = r.Text("expiry_date"),
                Qty = r.Int("qty"),
                FreeQty = r.Has("free_qty") ? r.Int("free_qty") : 0,
                RatePaise = r.Long("rate_paise"),
                MrpPaise = r.Has("mrp_paise") ? r.Long("mrp_paise") : 0,
                DiscountBp = r.Has("discount_bp") ? r.Int("discount_bp") : 0,
                GstRateBp = r.Int("gst_rate_bp"),
                TaxablePaise = r.Long("taxable_paise"),
                GstPaise = r.Long("gst_paise")
            };
        }
    }

    public sealed class Purchase
    {
        public long Id, SupplierId;
        public string SupplierName = "", SupplierGstin = "";
        public string InvoiceNo, InvoiceDate;
        public string Note = "";
        public bool Interstate;
        public long TaxablePaise, GstPaise, RoundOffPaise, TotalPaise;
        public string CreatedAt;
        public int LineCount;
        public List<PurchaseItem> Items = new List<PurchaseItem>();

        /// <summary>
        /// supplier_name and supplier_gstin fall back to "" and line_count to 0 when a row lacks
        /// them, so a plain purchase row with no supplier joined still loads.
        /// </summary>
        public static Purchase FromRow(Row r)
        {
            return new Purchase
            {
                Id = r.Long("id"),
                SupplierId = r.Long("supplier_id"),
                SupplierName = r.Has("supplier_name") ? r.Text("supplier_name") : "",
                SupplierGstin = r.Has("supplier_gstin") ? r.Text("supplier_gstin") : "",
                InvoiceNo = r.Text("invoice_no"),
                InvoiceDate = r.Text("invoice_date"),
                Interstate = r.Bool("interstate"),
                TaxablePaise = r.Long("taxable_paise"),
                GstPaise = r.Long("gst_paise"),
                RoundOffPaise = r.Long("round_off_paise"),
                TotalPaise = r.Long("total_paise"),
                Note = r.Text("note"),
                CreatedAt = r.Text("created_at"),
                LineCount = r.Has("line_count") ? r.Int("line_count") : 0
            };
        }
    }

    // --- Purchase returns -----------------------------------------------
    //
    // The reverse of a purchase: stock off the shelf, supplier tax off the
    // liability.

    // One line pulled back out of stock.
    public sealed class PurchaseReturnLineInput
    {
        public long BatchId;
        public string Qty, Rate;
    }

    public sealed class PurchaseReturnInput
    {
        public long? SupplierId;
        public string Reason, Note;
        /// <summary>
        /// Nullable in the same way as on a purchase: null means not stated.
        /// </summary>
        public bool? Interstate;
        public List<PurchaseReturnLineInput> Lines = new List<PurchaseReturnLineInput>();
    }

    // How much of a batch is still to go back, and at what.
    public sealed class ReturnableBatch
    {
        public long BatchId, MedicineId;
        public string MedicineName, Pack, BatchNo, ExpiryDate;
        /// <summary>
        /// How many are still to go back.
        /// </summary>
        public int Qty;
        public long CostPaise, MrpPaise;
        public int GstRateBp;
        public bool Expired;

        // Who the receipt came from, as far as is known: 0 / "" when unknown.
        // A hint for the screen only.
        public long LastSupplierId;
        public string LastSupplierName = "";
    }

    public sealed class PurchaseReturn
    {
        public long Id;
        public string ReturnNo, SupplierName = "", SupplierGstin = "";
        public long SupplierId;
        public string Reason;
        public string Note = "";
        public bool Interstate;
        public long TaxablePaise, GstPaise, TotalPaise;
        public string CreatedAt;
        public int LineCount;
        public List<PurchaseItem> Items = new List<PurchaseItem>();

        /// <summary>
        /// Same fallbacks as Purchase.FromRow: supplier name and GSTIN become "" and line_count
        /// becomes 0 when the row lacks them. Items is not filled from the row.
        /// </summary>
        public static PurchaseReturn FromRow(Row r)
        {
            return new PurchaseReturn
            {
                Id = r.Long("id"),
                ReturnNo = r.Text("return_no"),
                SupplierId = r.Long("supplier_id"),
                SupplierName = r.Has("supplier_name") ? r.Text("supplier_name") : "",
                SupplierGstin = r.Has("supplier_gstin") ? r.Text("supplier_gstin") : "",
                Reason = r.Text("reason"),
                Interstate = r.Bool("interstate"),
                TaxablePaise = r.Long("taxable_paise"),
                GstPaise = r.Long("gst_paise"),
                TotalPaise = r.Long("total_paise"),
                Note = r.Text("note"),
                CreatedAt = r.Text("created_at"),
                LineCount = r.Has("line_count") ? r.Int("line_count") : 0
            };
        }
    }
    // --- Khata (customer credit) ------------------------------------------

    public sealed class CustomerPaymentInput
    {
        public string Amount;
        public string Mode;
        public string Note;
    }

    public sealed class LedgerEntry
    {
        public string At;
        public string Kind;
        public string Reference;
        /// <summary>
        /// OwedPaise and PaidPaise are what this entry added to and took off the account;
        /// BalancePaise is held alongside them and is not worked out here.
        /// </summary>
        public long OwedPaise;
        public long PaidPaise;
        public long BalancePaise;
        public long BillId;
        public string Note = "";
    }

    // Who is about to run out of what.
    public sealed class RefillRow
    {
        public long CustomerId;
        public string CustomerName, Mobile;
        public long MedicineId;
        public string MedicineName, Pack;
        /// <summary>
        /// LastQty is held as text.
        /// </summary>
        public string LastBought, LastQty;
        public int Times;
        public string RunsOutOn;
        /// <summary>
        /// An int, so nothing here stops it from being negative.
        /// </summary>
        public int DaysLeft;
        public string Basis;               // how the dates were worked out
    }

    // --- GST (GSTR-1 / GSTR-3B aids) ------------------------------------

    // A rate's breakup, shared by sales and purchases.
    public sealed class GstRateRow
    {
        /// <summary>
        /// The three heads for one rate, stored separately so a caller can split them by head.
        /// </summary>
        public int RateBp;
        public long TaxablePaise, CgstPaise, SgstPaise, IgstPaise;

        public long TaxPaise { get { return CgstPaise + SgstPaise + IgstPaise; } }
        /// <summary>
        /// Taxable plus all three heads; for example, 10000 taxable with 600 CGST and 600 SGST
        /// gives 11200.
        /// </summary>
        public long ValuePaise { get { return TaxablePaise + TaxPaise; } }
    }

    // One HSN row.
    public sealed class GstHsnRow
    {
        public string Hsn;
        public int RateBp;
        public double Packs;
        public long TaxablePaise, CgstPaise, SgstPaise, IgstPaise;

        public long TaxPaise { get { return CgstPaise + SgstPaise + IgstPaise; } }
        /// <summary>
        /// Same sum as the rate row: taxable plus all three heads.
        /// </summary>
        public long ValuePaise { get { return TaxablePaise + TaxPaise; } }
    }

    // A GSTR-1 document-issued range: how many and the series ends.
    public sealed class GstDocumentRange
    {
        public string Kind;
        public int Count;
        /// <summary>
        /// Both start as "", so a kind with no documents in the range still gives empty series ends
        /// rather than nulls.
        /// </summary>
        public string First = "", Last = "";
    }

    // A document row for the register: total = taxable + tax + round-off.
    public sealed class GstDocumentRow
    {
        public long Id;
        public string Number, Date, Party, Gstin;
        public bool Interstate;
        public long TaxablePaise, CgstPaise, SgstPaise, IgstPaise, RoundOffPaise;

        public long TaxPaise { get { return CgstPaise + SgstPaise + IgstPaise; } }
        /// <summary>
        /// Round-off is added as it is stored, so a negative round-off lowers the total.
        /// </summary>
        public long TotalPaise { get { return TaxablePaise + TaxPaise + RoundOffPaise; } }
    }

    // The three GST heads as one value.
    public struct GstHeads
    {
        public long Igst, Cgst, Sgst;

        public long Total { get { return Igst + Cgst + Sgst; } }

        /// <summary>
        /// Adds each head across the rows; an empty sequence gives all zeros.
        /// </summary>
        public static GstHeads Of(IEnumerable<GstRateRow> rows)
        {
            GstHeads h = new GstHeads();
            foreach (GstRateRow r in rows) { h.Igst += r.IgstPaise; h.Cgst += r.CgstPaise; h.Sgst += r.SgstPaise; }
            return h;
        }

        /// <summary>
        /// Takes each head off separately and returns a new value, leaving both operands unchanged;
        /// nothing is clamped, so any head can come out negative.
        /// </summary>
        public GstHeads Minus(GstHeads other)
        {
            return new GstHeads { Igst = Igst - other.Igst, Cgst = Cgst - other.Cgst, Sgst = Sgst - other.Sgst };
        }

        /// <summary>
        /// Adds each head separately and returns a new value.
        /// </summary>
        public GstHeads Plus(GstHeads other)
        {
            return new GstHeads { Igst = Igst + other.Igst, Cgst = Cgst + other.Cgst, Sgst = Sgst + other.Sgst };
        }
        /// <summary>
        /// The same per-head sum as Of, taken over invoice rows instead of rate rows.
        /// </summary>
        public static GstHeads OfInvoices(IEnumerable<QuavaNex.Core.GstInvoiceRow> rows)
        {
            GstHeads h = new GstHeads();
            foreach (QuavaNex.Core.GstInvoiceRow r in rows) { h.Igst += r.IgstPaise; h.Cgst += r.CgstPaise; h.Sgst += r.SgstPaise; }
            return h;
        }
    }
    public sealed class GstReport
    {
        public string From, To;
        public long SalesRoundOffPaise;
        public int Bills, SalesReturns;
        public long TaxableSalesPaise, ExemptSalesPaise;

        /// <summary>
        /// OutputTax, InputTax, Payable and CreditLeft are struct fields, so they read as zeros
        /// until a caller sets them.
        /// </summary>
        public GstHeads OutputTax;
        public GstHeads InputTax;
        public GstHeads Payable;     // can be negative — never clamped
        public GstHeads CreditLeft;

        // The business's own GSTIN; empty when the pharmacy has not filled it in.
        public string StoreGstin = "";

        /// <summary>
        /// B2b and B2bReturns hold one row per invoice; the ByRate and ByHsn lists hold the same
        /// sales grouped by rate and by HSN.
        /// </summary>
        public List<GstInvoiceRow> B2b = new List<GstInvoiceRow>();
        public List<GstInvoiceRow> B2bReturns = new List<GstInvoiceRow>();
        public List<GstRateRow> SalesByRate = new List<GstRateRow>();
        public List<GstRateRow> SalesReturnsByRate = new List<GstRateRow>();
        public List<GstRateRow> NetSalesByRate = new List<GstRateRow>();
        public List<GstHsnRow> SalesByHsn = new List<GstHsnRow>();
        public List<GstDocumentRange> Documents = new List<GstDocumentRange>();

        /// <summary>
        /// The purchase side, the input tax, set out in the same shapes as the sales side above.
        /// </summary>
        public List<GstDocumentRow> Purchases = new List<GstDocumentRow>();
        public List<GstRateRow> PurchasesByRate = new List<GstRateRow>();
        public List<GstHsnRow> PurchasesByHsn = new List<GstHsnRow>();
        public List<GstDocumentRow> PurchaseReturns = new List<GstDocumentRow>();
        public List<GstRateRow> PurchaseReturnsByRate = new List<GstRateRow>();
    }
}
