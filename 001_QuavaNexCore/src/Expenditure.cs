/*
 * Plain data shapes for two reports: an expenditure breakdown, where each dimension is a list of
 * labelled rows with spend, GST, quantity and share, and a reorder list. Each reorder line holds a
 * medicine's stock, sales rate and suggested quantity, priced at the cost on the invoice it was
 * last bought on. All money is held as whole paise in long fields, and the report-level totals sit
 * beside the per-dimension lists.
 */
using System.Collections.Generic;

namespace QuavaNex.Core
{
    // Where the pharmacy's money goes, broken out by month, supplier, brand
    // firm, form, ABC class, VED class, GST rate, and the top medicines by spend.

    #region The report

    public sealed class SpendRow
    {
        public string Label;
        /// <summary>
        /// Whole paise, so one rupee is 100; no fractional currency is carried in any of these
        /// fields.
        /// </summary>
        public long SpendPaise;
        public long GstPaise;
        public int Items;     // quantity, not a count of bills
        public double Share;  // of the period's spend
    }

    public sealed class ExpenditureReport
    {
        public string From, To;
        public bool FromPurchases;          // money actually paid to suppliers
        public long SpendPaise, GstPaise;   // taxable cost, before GST
        public long SentBackPaise;          // the part returned (or quarantined)
        public int Invoices;                // bills or purchase invoices
        public List<SpendRow> ByMonth = new List<SpendRow>();
        public List<SpendRow> BySupplier = new List<SpendRow>();
        public List<SpendRow> ByCompany = new List<SpendRow>();
        public List<SpendRow> ByForm = new List<SpendRow>();
        public List<SpendRow> ByAbc = new List<SpendRow>();
        public List<SpendRow> ByVed = new List<SpendRow>();
        public List<SpendRow> ByGstRate = new List<SpendRow>();
        public List<SpendRow> TopProducts = new List<SpendRow>();
    }

    #endregion

    #region Reorder

    // The decision half: what has run out, what is about to run out, and
    // roughly what it would cost.

    public sealed class ProcurementLine
    {
        public long MedicineId;
        public string Name = "", Pack = "", Manufacturer = "";
        public int Stock, ReorderLevel, Suggested;
        /// <summary>
        /// DaysLeft keeps -1 rather than zero when there is no recent sale, so a reader must test
        /// for it before sorting or dividing; zero would read as already out.
        /// </summary>
        public double Sold, PerDay, DaysLeft = -1;  // -1 = no recent sale
        public string Supplier = "";                 // the invoice it was bought on
        public long CostPaise;                       // what that invoice paid per unit
        public string Reason = "";

        /// <summary>
        /// Worked out on each read and never stored: 12 suggested at 4550 paise gives 54600 paise,
        /// and a line whose CostPaise is 0 gives 0 here.
        /// </summary>
        public long EstimatedPaise { get { return Suggested * CostPaise; } }
    }

    public sealed class ProcurementReport
    {
        public int SalesDays, CoverDays;
        public string From;
        // What the suggestions would cost at the last price, and how many lines
        // could not be priced — quoting a total that omitted them would be dishonest.
        public long EstimatedPaise;
        public int WithoutPrice;
        public List<ProcurementLine> Lines = new List<ProcurementLine>();
    }

    #endregion
}
