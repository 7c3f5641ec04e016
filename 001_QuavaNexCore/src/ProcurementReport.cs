/*
 * Holds the results that ReportService fills in for order suggestions, refill reminders and
 * profit, which its CSV writers then read; the types carry no logic, and amounts are in paise.
 */
using System.Collections.Generic;

namespace QuavaNex.Core
{
    /// How much of something was sold over a stretch of days, and what is left — the basis for what to order and by how much.
    public sealed class ProcurementReport
    {
        /// The days of sales the suggestions are worked out from.
        public int SalesDays;
        /// Order enough to last this many days.
        public int CoverDays;
        /// The first day of the sales window (inclusive).
        public string From;
        /// <summary>
        /// One line per medicine worth ordering, sorted by Procurement with the fewest days of
        /// stock first and unsold items last.
        /// </summary>
        public readonly List<ProcurementLine> Lines = new List<ProcurementLine>();
        /// What the suggested orders come to, where the last purchase price is known.
        public long EstimatedPaise;
        /// Suggested, but with no price on what was bought last — so not yet in the figure above.
        public int WithoutPrice;
    }

    /// A regular customer's medicine that is about to run out, or has just run out.
    public sealed class RefillRow
    {
        /// <summary>
        /// These identity and contact fields come from the last bill row of that customer and
        /// medicine.
        /// </summary>
        public long CustomerId;
        public string CustomerName;
        public string Mobile;
        public long MedicineId;
        public string MedicineName;
        public string Pack;
        /// When the customer last bought it.
        public string LastBought;
        /// How much that was, in words, e.g. "2 × 10 tablets" or "15 tablets".
        public string LastQty;
        /// The day the box is expected to be finished — it can already be in the past.
        public string RunsOutOn;
        /// <summary>
        /// Days from today to RunsOutOn. Refills keeps values from −30 up to its look-ahead, and
        /// the value is negative once the medicine has run out.
        /// </summary>
        public int DaysLeft;
        /// How it was worked out: from the doses a day, or from how often they buy it.
        public string Basis;
        /// How many times the customer has bought it, counted over the six months this looks back.
        public int Times;
    }

    /// Whether the business made money over a period, and on what.
    public sealed class ProfitReport
    {
        /// <summary>
        /// The period's first and last day, both included.
        /// </summary>
        public string From;
        public string To;
        /// What the period brought in, net of returns and stock that came back, excluding tax.
        public long SalesPaise;
        /// What the things that were sold had cost when they reached the shelf, excluding tax.
        public long CostPaise;
        /// The part of the sales that had no cost on record to set against it. When this is not nothing, the profit is overstated.
        public long UncostedSalesPaise;
        /// The sales the cost was set against, for the line on the report.
        public long CostedSalesPaise;
        /// <summary>
        /// One line per medicine sold or returned in the period, highest profit first.
        /// </summary>
        public readonly List<ProfitLine> Lines = new List<ProfitLine>();
    }
}
