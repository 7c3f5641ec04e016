/*
 * Carries the inputs and outputs of a stock analysis: AnalysisSettings holds the costs, lead time
 * and service level that go in, AnalysisItem one medicine's figures and class letters, ClassShare
 * the item and value shares of one class, and InventoryAnalysis the period, the items and their
 * groupings.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    /// <summary>Settings for stock analysis: ordering cost, holding cost, lead time and service level.</summary>
    public sealed class AnalysisSettings
    {
        /// <summary>The cost of placing one order.</summary>
        public long OrderingCostPaise = 10000;
        /// <summary>The yearly cost of holding stock, as a percentage of its value.</summary>
        public int HoldingPercent = 20;
        /// <summary>Days a supplier takes to deliver.</summary>
        public int LeadTimeDays = 3;
        /// <summary>
        /// Read as a percentage, but Z distinguishes only 99 and above, 95 and above, and anything
        /// lower.
        /// </summary>
        public int ServiceLevel = 95;

        /// <summary>The z-score behind the service level.</summary>
        public double Z
        {
            get
            {
                // Thresholds are checked from the top down, so a level of 97 yields 1.65 and 90
                // yields 1.28.
                if (ServiceLevel >= 99) return 2.33;
                if (ServiceLevel >= 95) return 1.65;
                return 1.28;
            }
        }
    }

    public sealed class AnalysisItem
    {
        public long MedicineId;
        public string Name, Pack, Manufacturer, Form;
        public int Stock;                                // packs
        public double Packs;                             // sold in the period
        public double AnnualPacks;                       // the same, scaled to a year
        public long UnitCostPaise, AnnualValuePaise;
        public double DailyMean, DailyDeviation;
        public string LastSold;
        public int Eoq, SafetyStock, ReorderLevel, MaxStock, CurrentReorderLevel;
        public string Ved = "", Abc = "", Hml = "", Fsn = "";
        /// <summary>
        /// Computed each time from the Abc and Ved letters, so it follows any change to either.
        /// </summary>
        public string Category { get { return ReportService.AbcVedCategory(Abc, Ved); } }
        /// <summary>
        /// Holds -1 until a value is set.
        /// </summary>
        public double DaysOfStock = -1;
        public string Action = "";
    }

    public sealed class ClassShare
    {
        public string Class, Label;
        public int Items;
        public long ValuePaise;
        public double ItemShare, ValueShare;
    }

    public sealed class InventoryAnalysis
    {
        public string From, To;
        public int Days;
        public AnalysisSettings Settings;
        public List<AnalysisItem> Items = new List<AnalysisItem>();

        public List<ClassShare> Abc = new List<ClassShare>(), Ved = new List<ClassShare>();
        public List<ClassShare> Fsn = new List<ClassShare>(), Hml = new List<ClassShare>();
        /// <summary>
        /// Keyed by text rather than held in a list like the other groupings.
        /// </summary>
        public Dictionary<string, ClassShare> Matrix = new Dictionary<string, ClassShare>();
        public List<ClassShare> Categories = new List<ClassShare>();

        public long AnnualValuePaise;
        /// <summary>
        /// Counts of items in particular conditions across the whole analysis, not per item.
        /// </summary>
        public int WithoutCost, NotClassedVed, OrderNow, Overstocked;
    }
}
