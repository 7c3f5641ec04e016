/*
 * Builds the store's reports from the SQLite tables through app.Db and hands them back as report
 * objects. CSV writers and one HTML writer then turn those objects into files without querying
 * again; the register page is the exception, since it reads the store's header row. Most periods
 * are bounded by adding " 00:00:00" and " 23:59:59" to a day and comparing created_at as text, so
 * those stamps must sort as day-then-time text. The stock analysis feeds the reorder levels, the
 * ABC grouping of spending and its own CSV. The GST working splits tax into heads and adds rows
 * together by sign. Money stays in whole paise until it is written out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuavaNex.Core
{
    /// What the store sold, bought and spent over a period, and what is in it now.
    public sealed class ReportService
    {
        // Where the ABC, HML and FSN classes begin, in percent.
        public const double ShareA = 70d;
        /// <summary>
        /// An item is A while the value of the items ranked above it is under 70 percent of the
        /// total, and B while that is under 90. The item whose own value crosses a boundary keeps
        /// the class of the band it starts in, so class A can hold somewhat more than 70 percent of
        /// the value.
        /// </summary>
        public const double ShareB = 90d;
        /// <summary>
        /// FSN uses the same running share, but of packs sold. An item is fast while the items
        /// above it have sold under 70 percent of all packs, and slow after that.
        /// </summary>
        public const double ShareFast = 70d;
        /// <summary>
        /// HML ranks by the price of one pack rather than by a running total. The top 10 percent of
        /// priced items by rank are H, and the first item is always H, even in a very short list.
        /// </summary>
        public const double ShareHigh = 10d;
        /// <summary>
        /// Ranks above 10 and up to 30 percent are M, and the rest are L. With 20 priced items, the
        /// first two are H, the next four are M and the last fourteen are L.
        /// </summary>
        public const double ShareMedium = 30d;

        /// <summary>
        /// These setting keys are read by AnalysisSettings and written by SetAnalysisSettings, in
        /// both places as invariant-culture text. Both methods must keep using the same four keys.
        /// </summary>
        private const string OrderCostKey = "analysis_order_cost";
        private const string HoldingKey = "analysis_holding_pct";
        private const string LeadKey = "analysis_lead_days";
        private const string ServiceKey = "analysis_service_level";

        /// Packs in a quantity of a bill line; {0} is the quantity column.
        private const string PacksSold = "CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN {0} * 1.0 / i.units_per_pack ELSE {0} END";

        /// <summary>
        /// Refills looks back this many days for purchases. It also drops any purchase that is
        /// estimated to last longer than this.
        /// </summary>
        public const int RefillHistoryDays = 180;
        /// <summary>
        /// The upper bound on the window Expiry accepts when days are passed in; the lower bound is
        /// 1.
        /// </summary>
        public const int MaxExpiryDays = 730;
        /// <summary>
        /// These caps bound the lists, not the counts. The dashboard shows at most 8 low-stock and
        /// 8 expiring items, 5 pending requests and 6 recent bills. Its count fields are taken
        /// before the lists are cut.
        /// </summary>
        private const int DashboardListSize = 8;
        private const int DashboardPendingRequests = 5;
        private const int DashboardRecentBills = 6;
        /// <summary>
        /// The sales report keeps only the 10 medicines with the highest net amount and the latest
        /// 500 bills of the period.
        /// </summary>
        private const int TopMedicinesLimit = 10;
        private const int SalesBillsLimit = 500;
        /// <summary>
        /// Uses the numbered parameters ?1 and ?2, so it can be spliced into any query that binds
        /// just a start and an end. It assumes the bills table is aliased b.
        /// </summary>
        private const string InRange = "b.created_at BETWEEN ?1 AND ?2";

        private readonly AppServices app;

        /// <summary>
        /// Everything the service needs comes through the shared AppServices: the database, today's
        /// date, settings, the signed-in user and the other services.
        /// </summary>
        internal ReportService(AppServices app) => this.app = app;

        /// Everything in stock, for the inventory report.
        public InventoryReport Inventory()
        {
            // ActiveMedicines gives each active medicine with its stock as of today. The totals
            // come from that same list, so the rows and the totals always agree.
            List<Medicine> medicines = ActiveMedicines();
            return new InventoryReport { Medicines = medicines, Totals = StockQueries.Totals(medicines) };
        }

        /// Medicines that are out of stock or running low, most urgent first.
        public List<Medicine> LowStock() => LowStockOf(ActiveMedicines());

        /// Batches that have expired or will expire within the given number of days.
        public ExpiryReport Expiry(int? days = null)
        {
            var check = new Check();
            int window;
            // When no days are given, the store's near-expiry setting sets the window. A given
            // value must lie between 1 and MaxExpiryDays; 0, a negative number or anything above
            // 730 fails on the "days" field before anything is read.
            if (days.HasValue)
            {
                window = days.Value;
                if (window < 1) throw check.Fail("days", "Days must be at least 1.", ErrorKind.Invalid);
                if (window > MaxExpiryDays) throw check.Fail("days", $"Days must be at most {MaxExpiryDays}.", ErrorKind.Invalid);
            }
            else
            {
                window = StockQueries.NearExpiryDays(app.Db);
            }
            // Today is read once and used for both the query and the split, so no batch is judged
            // against two different days.
            string today = app.Today;
            var report = new ExpiryReport { Days = window };
            // One query returns both expired and soon-expiring batches. Split then sends each to
            // the report's Expired or Expiring list by comparing its expiry day with today.
            Split(StockQueries.ExpiringBatches(app.Db, today, window, 0), today, report.Expired, report.Expiring);
            return report;
        }

        /// Sales between two days (inclusive), today by default. Each bill and refund is counted on its own day.
        public SalesReport Sales(string from = null, string to = null)
        {
            var check = new Check();
            string today = app.Today;
            // A missing from or to falls back to today, so a call with no arguments reports today
            // only. The checked values are day strings that compare correctly as text.
            string fromDay = check.Date("from", "From date", from, required: false, defaultValue: today);
            string toDay = check.Date("to", "To date", to, required: false, defaultValue: today);
            // A reversed range fails rather than giving an empty report. Equal days are allowed
            // and give a one-day report.
            if (string.CompareOrdinal(fromDay, toDay) > 0) throw check.Fail("from", "The start date is after the end date.", ErrorKind.Invalid);

            // The period runs from the first second of fromDay to the last second of toDay, and
            // both ends are included.
            string start = fromDay + " 00:00:00";
            string end = toDay + " 23:59:59";
            var db = app.Db;
            var report = new SalesReport { From = fromDay, To = toDay };

            // Totals over every bill in the period. COALESCE turns the SUMs of an empty period
            // into 0, so the Long reads get numbers rather than nulls.
            Row totals = db.QueryOne(
                @"SELECT COUNT(*) AS bills, COALESCE(SUM(gross_paise), 0) AS gross_paise,
                          COALESCE(SUM(discount_paise), 0) AS discount_paise, COALESCE(SUM(taxable_paise), 0) AS taxable_paise,
                          COALESCE(SUM(gst_paise), 0) AS gst_paise, COALESCE(SUM(total_paise), 0) AS total_paise
                     FROM bills b WHERE b.created_at BETWEEN ?1 AND ?2",
                start, end);
            report.Summary = new SalesSummary
            {
                Bills = totals.Int("bills"), GrossPaise = totals.Long("gross_paise"), DiscountPaise = totals.Long("discount_paise"),
                TaxablePaise = totals.Long("taxable_paise"), GstPaise = totals.Long("gst_paise"), TotalPaise = totals.Long("total_paise"),
            };

            // A refund is counted on the day the return was made, not the day of its bill. A
            // period can therefore show returns whose bills fall outside it.
            Row refunds = db.QueryOne(
                @"SELECT COUNT(*) AS returns, COALESCE(SUM(refund_paise), 0) AS refund_paise
                    FROM bill_returns WHERE created_at >= ? AND created_at <= ?",
                start, end);
            report.Summary.Returns = refunds.Int("returns");
            report.Summary.RefundPaise = refunds.Long("refund_paise");

            // Each payment mode gets only the part of its bills that was paid at the counter, and
            // bills wholly on credit are left out. A cash bill of 1000 paise with 400 on credit
            // adds 600 to cash; the 400 goes to the credit line below.
            foreach (Row row in db.Query(
                @"SELECT payment_mode, COUNT(*) AS bills, SUM(total_paise - credit_paise) AS total_paise
                     FROM bills b WHERE b.created_at BETWEEN ?1 AND ?2 AND total_paise > credit_paise GROUP BY payment_mode ORDER BY total_paise DESC",
                start, end))
                report.ByPayment.Add(new PaymentBreakdown { PaymentMode = row.Text("payment_mode"), Bills = row.Int("bills"), TotalPaise = row.Long("total_paise") });

            // Credit from every mode is listed as a single "credit" line, and only when some bill
            // in the period carried credit. The breakdown then adds up to the period's bill total.
            Row credit = db.QueryOne(
                @"SELECT COUNT(*) AS bills, COALESCE(SUM(credit_paise), 0) AS total_paise FROM bills b WHERE b.created_at BETWEEN ?1 AND ?2 AND credit_paise > 0",
                start, end);
            if (credit.Int("bills") > 0)
                report.ByPayment.Add(new PaymentBreakdown { PaymentMode = "credit", Bills = credit.Int("bills"), TotalPaise = credit.Long("total_paise") });

            // Groups bills by the first ten characters of created_at, which is the day, oldest
            // first. Days without bills do not appear.
            foreach (Row row in db.Query(
                @"SELECT substr(created_at, 1, 10) AS day, COUNT(*) AS bills, SUM(total_paise) AS total_paise
                     FROM bills b WHERE b.created_at BETWEEN ?1 AND ?2 GROUP BY day ORDER BY day",
                start, end))
                report.ByDay.Add(new DaySales { Day = row.Text("day"), Bills = row.Int("bills"), TotalPaise = row.Long("total_paise") });

            const string PacksSold = "CASE WHEN i.sold_loose = 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END";
            // Sold quantities are summed in packs and rounded up by taking ROUND of the sum plus
            // 0.4999. So 2.3 packs shows as 3, while exactly 2 stays 2. Rows are ranked by net
            // amount and capped at TopMedicinesLimit.
            foreach (Row row in db.Query(
                $@"SELECT i.medicine_id, i.medicine_name, i.pack, CAST(ROUND(SUM({PacksSold}) + 0.4999) AS INTEGER) AS qty,
                          SUM(i.net_paise) AS amount_paise
                     FROM bill_items i JOIN bills b ON b.id = i.bill_id
                    WHERE {InRange}
                    GROUP BY i.medicine_id ORDER BY amount_paise DESC LIMIT {TopMedicinesLimit}",
                start, end))
                report.TopMedicines.Add(new TopMedicine { MedicineId = row.Long("medicine_id"), MedicineName = row.Text("medicine_name"),
                    Pack = row.Text("pack"), Qty = row.Int("qty"), AmountPaise = row.Long("amount_paise") });

            // The newest bills come first, capped at SalesBillsLimit. The summary still counts
            // every bill in the period, so this list can be shorter than Summary.Bills.
            foreach (Row row in db.Query(
                @"SELECT id, bill_no, customer_name, customer_mobile, payment_mode, credit_paise, gst_paise, total_paise, created_at
                     FROM bills b WHERE " + InRange + $" ORDER BY id DESC LIMIT {SalesBillsLimit}",
                start, end))
                report.Bills.Add(Bill.FromRow(row));
            return report;
        }

        /// The counter's home screen. Looking at it fails any request that has been left too long and passed its time.
        public Dashboard Dashboard()
        {
            var db = app.Db;
            string today = app.Today;
            // The store's near-expiry window is used both for the expiry split and for the wording
            // of the notice about it.
            int nearExpiry = StockQueries.NearExpiryDays(db);

            // Overdue requests are failed before any request is read, so the list and the counts
            // below already leave them out. Opening the dashboard therefore writes to the data as
            // well as reading it.
            app.Requests.ExpireOverdue();

            List<Medicine> medicines = ActiveMedicines();
            // The low-stock list comes from the same medicine read as the inventory totals, so one
            // stock query serves both.
            List<Medicine> lowStock = LowStockOf(medicines);

            var expiring = new List<ExpiringBatch>();
            var expired = new List<ExpiringBatch>();
            Split(StockQueries.ExpiringBatches(db, today, nearExpiry, 0), today, expired, expiring);

            var pending = new List<MedicineRequest>();
            foreach (Row row in db.Query(
                "SELECT * FROM medicine_requests WHERE status = ? ORDER BY id DESC LIMIT " + DashboardPendingRequests,
                "pending"))
                pending.Add(MedicineRequest.FromRow(row));

            // The counts are taken apart from the capped list, so PendingCount can be larger than
            // the five requests shown.
            int pendingCount = (int)db.ScalarLong("SELECT COUNT(*) FROM medicine_requests WHERE status = ?", "pending");
            int toBillCount = (int)db.ScalarLong("SELECT COUNT(*) FROM medicine_requests WHERE status = ?", "accepted");
            // When requests are not available here, the list and both counts are zeroed. This also
            // keeps the two request notices below from being added.
            if (!app.Requests.AvailableHere) { pending.Clear(); pendingCount = 0; toBillCount = 0; }

            var recentBills = new List<Bill>();
            foreach (Row row in db.Query("SELECT id, bill_no, customer_name, payment_mode, credit_paise, total_paise, created_at FROM bills ORDER BY id DESC LIMIT " + DashboardRecentBills))
                recentBills.Add(Bill.FromRow(row));

            // Notices are appended in a fixed order: the danger-level stock alerts, then the
            // warnings and information about stock and requests. MoreNotices appends its own
            // notices last.
            var notices = new List<Notice>();
            if (expired.Count > 0)
                notices.Add(MakeNotice("danger", "/reports/expiry",
                    $"{expired.Count} expired {TextUtil.Plural(expired.Count, "batch", "batches")} still on the shelf. Remove them from sale."));
            int outCount = CountOf(lowStock, m => m.Status == StockStatus.Out);
            if (outCount > 0)
                notices.Add(MakeNotice("danger", "/reports/low-stock", $"{outCount} {TextUtil.Plural(outCount, "medicine is", "medicines are")} out of stock."));
            // LowStockOf keeps every medicine that is not Ok, so the ones that are not out of
            // stock are the low ones. A list of 5 with 2 out gives one notice for 2 out of stock
            // and one for 3 running low.
            int lowCount = lowStock.Count - outCount;
            if (lowCount > 0)
                notices.Add(MakeNotice("warn", "/reports/low-stock", $"{lowCount} {TextUtil.Plural(lowCount, "medicine is", "medicines are")} running low. Time to reorder."));
            if (expiring.Count > 0)
                notices.Add(MakeNotice("warn", "/reports/expiry", $"{expiring.Count} {TextUtil.Plural(expiring.Count, "batch", "batches")} will expire within {nearExpiry} days."));
            // The opening-stock notice applies only when the store requires batch details.
            // Otherwise the unchecked count is never asked for and stays 0.
            int uncounted = StockQueries.BatchDetailsRequired(db) ? app.Inventory.UncheckedCount() : 0;
            if (uncounted > 0)
                notices.Add(MakeNotice("info", "/inventory/opening-stock",
                    $"{uncounted} {TextUtil.Plural(uncounted, "product has", "products have")} opening stock without a batch number and expiry. " +
                        "Enter them as you check the shelves."));
            if (pendingCount > 0)
                notices.Add(MakeNotice("info", "/requests", $"{pendingCount} {TextUtil.Plural(pendingCount, "request")} from the app waiting to be accepted."));
            if (toBillCount > 0)
                notices.Add(MakeNotice("warn", "/requests", $"{toBillCount} accepted {TextUtil.Plural(toBillCount, "request")} waiting for a bill."));
            MoreNotices(notices);

            // SalesToday and SalesMonth each start at a day and have no end bound. The lists are
            // cut to DashboardListSize, while the count fields keep the full sizes.
            return new Dashboard
            {
                Today = today, NearExpiryDays = nearExpiry,
                SalesToday = SalesSince(today),
                SalesMonth = SalesSince(Dates.FirstOfMonth(today)),
                Inventory = StockQueries.Totals(medicines),
                LowStock = Take(lowStock, DashboardListSize), LowStockCount = lowStock.Count,
                Expiring = Take(expiring, DashboardListSize), ExpiringCount = expiring.Count, ExpiredCount = expired.Count,
                PendingRequests = pending, PendingCount = pendingCount, ToBillCount = toBillCount,
                RecentBills = recentBills,
                Notices = notices,
            };
        }

        // --- CSV for the inventory and sales reports ---

        public static readonly string[] InventoryCsvHeaders =
        {
            "Medicine", "Pack", "Generic name", "Form", "Schedule",
            "Stock", "Reorder level", "Status", "Next expiry (MM/YY)", "Value at cost (Rs)", "Value at MRP (Rs)",
        };

        public static readonly string[] SalesCsvHeaders = { "Bill no", "Date", "Customer", "Mobile", "Payment", "GST (Rs)", "Total (Rs)" };

        /// The inventory report as CSV. The report still carries the medicines, so this does not ask the database again.
        public string InventoryCsv(InventoryReport report)
        {
            // A null report fails at once with ArgumentNullException rather than producing an
            // empty file.
            if (report == null) throw new System.ArgumentNullException(nameof(report));
            var rows = new List<IList<string>>();
            // One row per medicine, in the order the report holds them. Numbers use the invariant
            // culture, so a comma never turns into a decimal mark inside the CSV.
            foreach (Medicine medicine in report.Medicines)
                rows.Add(new[]
                {
                    medicine.Name, medicine.Pack, medicine.GenericName, medicine.Form, medicine.Schedule,
                    medicine.Stock.ToString(CultureInfo.InvariantCulture), medicine.ReorderLevel.ToString(CultureInfo.InvariantCulture),
                    StatusLabel(medicine.Status), Dates.ExpiryLabel(medicine.NextExpiry),
                    Money.Input(medicine.StockCostPaise), Money.Input(medicine.StockMrpPaise),
                });
            return Csv.Write(InventoryCsvHeaders, rows);
        }

        /// The sales report as CSV.
        public string SalesCsv(SalesReport report)
        {
            if (report == null) throw new System.ArgumentNullException(nameof(report));
            var rows = new List<IList<string>>();
            // Works from the report's bill list, which Sales caps at the latest 500. A longer
            // period therefore exports only those bills.
            foreach (Bill bill in report.Bills)
                rows.Add(new[]
                {
                    bill.BillNo, bill.CreatedAt, bill.CustomerName, bill.CustomerMobile, bill.PaymentLabel,
                    Money.Input(bill.GstPaise), Money.Input(bill.TotalPaise),
                });
            return Csv.Write(SalesCsvHeaders, rows);
        }

        /// "Low stock", "Out of stock" or "In stock".
        public static string StatusLabel(StockStatus status)
            => status == StockStatus.Out ? "Out of stock" : status == StockStatus.Low ? "Low stock" : "In stock";

        /// <summary>
        /// Every report here that starts from the medicine list goes through this. It keeps only
        /// medicines flagged active, with their stock as of app.Today.
        /// </summary>
        private List<Medicine> ActiveMedicines()
            => StockQueries.MedicinesWithStock(app.Db, app.Today, "m.is_active = 1");

        /// <summary>
        /// Keeps every medicine not at Ok, except those never stocked, and orders them emptiest
        /// first. Ties are broken by the lower-cased name compared ordinally, so the order does not
        /// depend on the machine's culture.
        /// </summary>
        private static List<Medicine> LowStockOf(List<Medicine> medicines)
            => medicines.Where(m => m.Status != StockStatus.Ok && !m.NeverStocked)
                .OrderBy(m => m.Stock)
                .ThenBy(m => (m.Name ?? "").ToLowerInvariant(), StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Expiry days are yyyy-MM-dd text, so ordinal comparison follows date order. A batch that
        /// expires today goes to expiring, not expired.
        /// </summary>
        private static void Split(List<ExpiringBatch> batches, string today, List<ExpiringBatch> expired, List<ExpiringBatch> expiring)
        {
            foreach (ExpiringBatch batch in batches)
            {
                if (string.CompareOrdinal(batch.ExpiryDate, today) < 0) expired.Add(batch);   // before today: already expired
                else expiring.Add(batch);
            }
        }

        /// <summary>
        /// Counts bills from the first second of startDay onward, with no end bound. Anything
        /// stamped after today is counted too.
        /// </summary>
        private SalesTotal SalesSince(string startDay)
        {
            Row row = app.Db.QueryOne("SELECT COUNT(*) AS bills, COALESCE(SUM(total_paise), 0) AS total_paise FROM bills WHERE created_at >= ?", startDay + " 00:00:00");
            return new SalesTotal { Bills = row.Int("bills"), TotalPaise = row.Long("total_paise") };
        }

        /// Notices that are not about the stock: a changed Privacy Policy, a problem with the licence or the cloud store,
        /// supplier bills that are overdue or due this week, and copies of the store that have not left this computer.
        private void MoreNotices(List<Notice> notices)
        {
            // Without a signed-in user, none of these notices is added.
            if (app.CurrentUser == null) return;
            string today = app.Today;

            if (!app.Auth.PrivacyCurrent())
                notices.Add(MakeNotice("info", "/settings?section=About",
                    "The Privacy Policy and Terms of Use have been updated. Please read them and accept the new version."));

            CloudStatus cloud = app.Cloud.Status();
            string cloudRoute = "/subscription";
            // A paused cloud store takes precedence and is always a danger notice. Otherwise, a
            // non-empty message is danger for an expired or suspended licence and a warning for
            // any other status.
            if (cloud.PausedBecause != null)
                notices.Add(MakeNotice("danger", cloudRoute, cloud.PausedBecause));
            else if (cloud.Message.Length > 0)
                notices.Add(MakeNotice(cloud.LicenceStatus == "expired" || cloud.LicenceStatus == "suspended" ? "danger" : "warn",
                    cloudRoute, cloud.Message));

            // Overdue amounts are summed per supplier as WithDues reports them. The due-soon
            // figure adds the unpaid part of bills that are not overdue and fall due on or before
            // seven days from today.
            long overdue = 0;
            long dueSoon = 0;
            foreach (SupplierDue supplier in app.Suppliers.WithDues())
            {
                overdue += supplier.OverduePaise;
                foreach (SupplierBill bill in supplier.Unpaid)
                    if (!bill.Overdue && string.CompareOrdinal(bill.DueDate, Dates.AddDays(today, 7)) <= 0) dueSoon += bill.UnpaidPaise;
            }
            // At most one supplier notice is shown. The overdue notice wins, and the due-soon
            // notice appears only when nothing is overdue.
            if (overdue > 0) notices.Add(MakeNotice("warn", "/suppliers/dues", $"{Money.Format(overdue)} of supplier bills is past its due date."));
            else if (dueSoon > 0) notices.Add(MakeNotice("info", "/suppliers/dues", $"{Money.Format(dueSoon)} of supplier bills falls due in the next 7 days."));

            // The backup reminder is shown only to the owner, working on this computer. Remote
            // sessions and other users never see it.
            if (!app.IsRemote && app.CurrentUser != null && app.CurrentUser.IsOwner)
            {
                OffsiteStatus offsite = app.Backups.Offsite();
                if (offsite.Folder.Length == 0)
                    notices.Add(MakeNotice("info", "/settings", "Keep a copy of the store outside this computer (a pen drive or Google Drive): Settings > Backup and restore."));
                else if (offsite.LastCopy == null || string.CompareOrdinal(offsite.LastCopy.Substring(0, 10), Dates.AddDays(today, -2)) < 0)
                    notices.Add(MakeNotice("warn", "/settings",
                        "No copy of the store has reached " + offsite.Folder + " for a while" + (offsite.LastCopy != null ? " (last on " + Dates.Pretty(offsite.LastCopy) + ")" : "") + ". Is the pen drive in?"));
            }
        }

        private static Notice MakeNotice(string level, string route, string text) => new Notice { Level = level, Route = route, Text = text };

        /// <summary>
        /// Counts the items for which the test returns true; an empty list gives 0.
        /// </summary>
        private static int CountOf<T>(List<T> items, System.Func<T, bool> test)
        {
            int count = 0;
            foreach (T item in items) if (test(item)) count++;
            return count;
        }

        /// <summary>
        /// Copies at most count items from the front of the list. A shorter list is copied whole,
        /// and the source list is left unchanged.
        /// </summary>
        private static List<T> Take<T>(List<T> items, int count)
        {
            var taken = new List<T>();
            for (int i = 0; i < count && i < items.Count; i++) taken.Add(items[i]);
            return taken;
        }

        // --- Stock analysis: ABC, HML, FSN and VED, and the reorder levels that follow ---

        /// The cost of an order, of holding stock, the lead time and the service level the analysis works with.
        /// A setting that is missing or out of range keeps its default.
        public AnalysisSettings AnalysisSettings()
        {
            // Starts from the defaults of a new AnalysisSettings and overrides a field only when
            // its stored text parses and is positive. The service level is taken only if it is 90,
            // 95 or 99, so a stored 97 keeps the default.
            var settings = new AnalysisSettings();
            if (long.TryParse(app.Setting(OrderCostKey, ""), out long orderCost) && orderCost > 0) settings.OrderingCostPaise = orderCost;
            if (int.TryParse(app.Setting(HoldingKey, ""), out int holding) && holding > 0) settings.HoldingPercent = holding;
            if (int.TryParse(app.Setting(LeadKey, ""), out int lead) && lead > 0) settings.LeadTimeDays = lead;
            if (int.TryParse(app.Setting(ServiceKey, ""), out int service) && (service == 90 || service == 95 || service == 99))
                settings.ServiceLevel = service;
            return settings;
        }

        public void SetAnalysisSettings(string orderingCost, string holdingPercent, string leadDays, string serviceLevel)
        {
            // Only the owner may change these. All four values are checked before any is written,
            // so one bad field leaves every setting as it was.
            app.RequireOwner();
            var check = new Check();
            long cost = check.Money("ordering_cost", "Cost of placing one order", orderingCost, true, false);
            // The holding percent must lie between 1 and 100, and the lead time between 1 and 90
            // days.
            int holding = check.Integer("holding_pct", "Cost of keeping stock a year", holdingPercent, true, 0, 1, 100);
            int lead = check.Integer("lead_days", "Days for an order to arrive", leadDays, true, 0, 1, 90);
            // A percent sign and surrounding spaces are stripped first, so "95%" is accepted. The
            // value must be 90, 95 or 99, with 95 as the fallback that Choice is given.
            string service = check.Choice("service_level", "Service level", (serviceLevel ?? "").Replace("%", "").Trim(), new[] { "90", "95", "99" }, "95");
            // Stored as invariant-culture text so that AnalysisSettings can parse it back the same
            // way on any machine.
            app.SetSetting(OrderCostKey, cost.ToString(CultureInfo.InvariantCulture));
            app.SetSetting(HoldingKey, holding.ToString(CultureInfo.InvariantCulture));
            app.SetSetting(LeadKey, lead.ToString(CultureInfo.InvariantCulture));
            app.SetSetting(ServiceKey, service);
        }

        /// Classes every medicine that sold or is in stock over the last so many days, and works out its safety stock,
        /// reorder level and order quantity.
        public InventoryAnalysis Analysis(int days = 365)
        {
            app.RequireUser();
            // Requires a signed-in user. The window must be 30 to 730 days, and a value outside
            // that throws AppException on the "days" field.
            if (days < 30 || days > 730) throw new AppException("Look at between 30 and 730 days.", "days", ErrorKind.Invalid);
            Db db = app.Db;
            string today = app.Today;
            // The window ends today and includes it, so days = 365 starts 364 days back. The means
            // and deviations below divide by exactly days.
            string from = Dates.AddDays(today, -(days - 1));
            AnalysisSettings settings = this.AnalysisSettings();
            var analysis = new InventoryAnalysis { From = from, To = today, Days = days, Settings = settings };
            string since = from + " 00:00:00";

            // Packs sold a day: the total and the sum of squares give the mean and the spread.
            var sold = new Dictionary<long, double[]>();
            var lastSold = new Dictionary<long, string>();
            // The inner query sums packs per medicine per day. The outer query totals those daily
            // figures and their squares, and takes the last day sold. Days without a sale add
            // nothing to either sum, but the divisions below still count them, which is how quiet
            // days lower the mean and widen the spread.
            foreach (Row row in db.Query(
                @"SELECT medicine_id, SUM(packs) AS total, SUM(packs * packs) AS squares, MAX(day) AS last_day
                    FROM (SELECT i.medicine_id, substr(b.created_at, 1, 10) AS day,
                                 SUM(CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END) AS packs
                            FROM bill_items i JOIN bills b ON b.id = i.bill_id
                           WHERE b.created_at >= ?
                           GROUP BY i.medicine_id, day)
                   GROUP BY medicine_id",
                since))
            {
                // Index 0 holds the total packs and index 1 the sum of the squared daily packs.
                sold[row.Long("medicine_id")] = new[] { row.Double("total"), row.Double("squares") };
                lastSold[row.Long("medicine_id")] = row.Text("last_day");
            }
            // Returns in the window lower the total of a medicine already in sold, never below
            // zero. The sum of squares stays as sold. Returns for a medicine with no sales in the
            // window are ignored.
            foreach (Row row in db.Query(
                @"SELECT i.medicine_id, SUM(CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN r.qty * 1.0 / i.units_per_pack ELSE r.qty END) AS packs
                    FROM bill_return_items r JOIN bill_returns br ON br.id = r.return_id JOIN bill_items i ON i.id = r.bill_item_id
                   WHERE br.created_at >= ? GROUP BY i.medicine_id",
                since))
                if (sold.TryGetValue(row.Long("medicine_id"), out double[] counted)) counted[0] = Math.Max(0, counted[0] - row.Double("packs"));

            // The latest purchase price of each medicine.
            var lastCost = new Dictionary<long, long>();
            // Rows come oldest batch first, and each one overwrites the last. The batch with the
            // highest id that has a cost therefore sets the price.
            foreach (Row row in db.Query("SELECT medicine_id, cost_paise FROM batches WHERE cost_paise > 0 ORDER BY id"))
                lastCost[row.Long("medicine_id")] = row.Long("cost_paise");

            foreach (Medicine medicine in ActiveMedicines())
            {
                // A medicine is analysed if it sold in the window or has stock. One with neither
                // is skipped entirely and appears in no class.
                bool hasSales = sold.TryGetValue(medicine.Id, out double[] sales) && sales[0] > 0;
                if (!hasSales && medicine.Stock <= 0) continue;
                var item = new AnalysisItem
                {
                    MedicineId = medicine.Id, Name = medicine.Name, Pack = medicine.Pack ?? "", Manufacturer = medicine.Manufacturer ?? "",
                    Form = medicine.Form ?? "", Ved = medicine.Ved ?? "", Stock = medicine.Stock, CurrentReorderLevel = medicine.ReorderLevel,
                };
                if (hasSales)
                {
                    item.Packs = sales[0];
                    // Mean and spread are taken over every day of the window. 6 packs sold on one
                    // day of a 3-day window gives a mean of 2 and a variance of 36/3 − 4 = 8, so a
                    // deviation of about 2.83. Max(0, …) keeps floating-point error from giving a
                    // negative variance.
                    item.DailyMean = sales[0] / days;
                    item.DailyDeviation = Math.Sqrt(Math.Max(0, sales[1] / days - item.DailyMean * item.DailyMean));
                    item.AnnualPacks = item.DailyMean * 365;
                    // DaysOfStock is −1 when nothing sold, and the CSV turns −1 into a blank cell.
                    item.DaysOfStock = item.DailyMean > 0 ? medicine.Stock / item.DailyMean : -1;
                    if (lastSold.TryGetValue(medicine.Id, out string lastDay)) item.LastSold = lastDay;
                }
                if (lastCost.TryGetValue(medicine.Id, out long cost))
                {
                    item.UnitCostPaise = cost;
                    // The yearly value is yearly packs times the last purchase price in paise,
                    // rounded to a whole paisa. Without a price it stays 0, and the item cannot
                    // get an ABC class.
                    item.AnnualValuePaise = (long)Math.Round(item.AnnualPacks * cost);
                }
                analysis.Items.Add(item);
            }

            // ABC: by what a year's sales are worth at cost, the costliest first.
            List<AnalysisItem> valued = analysis.Items.FindAll(i => i.UnitCostPaise > 0 && i.AnnualValuePaise > 0);
            valued.Sort((a, b) => b.AnnualValuePaise.CompareTo(a.AnnualValuePaise));
            foreach (AnalysisItem item in valued) analysis.AnnualValuePaise += item.AnnualValuePaise;
            long valueBefore = 0;
            foreach (AnalysisItem item in valued)
            {
                // share is the running value of the items ranked above this one. With values 50,
                // 30 and 20 out of 100, the classes come out A at 0 percent, A at 50 percent and B
                // at 80 percent.
                double share = analysis.AnnualValuePaise > 0 ? valueBefore * 100d / analysis.AnnualValuePaise : 0;
                item.Abc = share < ShareA ? "A" : share < ShareB ? "B" : "C";
                valueBefore += item.AnnualValuePaise;
            }
            // Counts the analysed items with no purchase price at all. These items have no ABC or
            // HML class.
            analysis.WithoutCost = analysis.Items.FindAll(i => i.UnitCostPaise == 0).Count;

            // HML: by the price of one pack, the dearest first.
            List<AnalysisItem> priced = analysis.Items.FindAll(i => i.UnitCostPaise > 0);
            priced.Sort((a, b) => b.UnitCostPaise.CompareTo(a.UnitCostPaise));
            for (int n = 0; n < priced.Count; n++)
            {
                // The share depends on rank, not price. With 20 priced items, the item at index n
                // has a share of (n+1)×5, so indexes 0–1 are H, 2–5 are M and the rest L.
                double share = (n + 1) * 100d / priced.Count;
                priced[n].Hml = share <= ShareHigh || n == 0 ? "H" : share <= ShareMedium ? "M" : "L";
            }

            // FSN: by the packs sold, the fastest first; what did not sell at all is non-moving.
            List<AnalysisItem> moving = analysis.Items.FindAll(i => i.Packs > 0);
            moving.Sort((a, b) => b.Packs.CompareTo(a.Packs));
            double allPacks = 0;
            foreach (AnalysisItem item in moving) allPacks += item.Packs;
            double packsBefore = 0;
            foreach (AnalysisItem item in moving)
            {
                // Uses the same running-share rule as ABC, but on packs sold. Sales are never
                // split across the boundary.
                double share = allPacks > 0 ? packsBefore * 100d / allPacks : 0;
                item.Fsn = share < ShareFast ? "F" : "S";
                packsBefore += item.Packs;
            }
            // Any item with no packs left after returns is N, including one whose every sale in
            // the window came back.
            foreach (AnalysisItem item in analysis.Items) if (item.Packs <= 0) item.Fsn = "N";

            double lead = settings.LeadTimeDays;
            foreach (AnalysisItem item in analysis.Items)
            {
                // Items that did not sell get no safety stock, reorder level or order quantity,
                // and those fields stay 0. ApplyReorderLevels skips them because their reorder
                // level is not above 0.
                if (item.DailyMean <= 0)
                {
                    if (item.Stock > 0) item.Action = "";
                    continue;
                }
                // Safety stock is Z times the daily deviation times the square root of the lead
                // days, rounded up; Z comes from the chosen service level. Subtracting 1e-9 keeps
                // a result like 4.0000000001, caused by floating-point error, from becoming 5.
                item.SafetyStock = (int)Math.Ceiling(settings.Z * item.DailyDeviation * Math.Sqrt(lead) - 1e-9);
                // The reorder level covers the lead time at the mean pace, plus safety stock, and
                // is at least 1. A mean of 2 a day, 3 days of lead time and a safety stock of 4
                // give 10.
                item.ReorderLevel = Math.Max(1, (int)Math.Ceiling(item.DailyMean * lead + item.SafetyStock - 1e-9));
                if (item.UnitCostPaise > 0)
                {
                    // The yearly holding cost of one pack, in paise.
                    double holdingCost = item.UnitCostPaise * settings.HoldingPercent / 100d;
                    // The economic order quantity is sqrt(2·D·S/H), rounded up and at least 1.
                    // Take 365 packs a year, an ordering cost of 10000 paise, and a 5000-paise
                    // pack held at 20 percent (H = 1000). That gives sqrt(7300) ≈ 85.4, so 86.
                    item.Eoq = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(2 * item.AnnualPacks * settings.OrderingCostPaise / holdingCost) - 1e-9));
                }
                else
                {
                    // Without a price, order about two weeks' worth.
                    item.Eoq = Math.Max(1, (int)Math.Ceiling(item.DailyMean * 15 - 1e-9));
                }
                // MaxStock is the reorder level plus one order. Stock at or under the reorder
                // level is "Order now", stock above this sum is "Overstocked", and anything in
                // between gets no action.
                item.MaxStock = item.ReorderLevel + item.Eoq;
                item.Action = item.Stock <= item.ReorderLevel ? "Order now" : item.Stock > item.MaxStock ? "Overstocked" : "";
                if (item.Action == "Order now") analysis.OrderNow++;
                else if (item.Action == "Overstocked") analysis.Overstocked++;
            }

            // Each class table is taken over the list its class was assigned from. ABC shares are
            // of valued items, HML shares of priced items, and FSN and VED shares of every
            // analysed item.
            analysis.Abc = Shares(valued, i => i.Abc, new[] { "A", "B", "C" }, new[] { "A — the costliest", "B — middle", "C — the many cheap" });
            analysis.Hml = Shares(priced, i => i.Hml, new[] { "H", "M", "L" }, new[] { "High price", "Medium price", "Low price" });
            analysis.Fsn = Shares(analysis.Items, i => i.Fsn, new[] { "F", "S", "N" }, new[] { "Fast-moving", "Slow-moving", "Non-moving" });
            analysis.Ved = Shares(analysis.Items, i => i.Ved, new[] { "V", "E", "D" }, new[] { "Vital", "Essential", "Desirable" });
            // VED comes from the medicine record. Items with no VED set are counted here and left
            // out of the VED shares.
            analysis.NotClassedVed = analysis.Items.FindAll(i => i.Ved.Length == 0).Count;

            // The ABC-VED matrix, for the medicines that have both classes.
            List<AnalysisItem> both = analysis.Items.FindAll(i => i.Abc.Length > 0 && i.Ved.Length > 0);
            // All nine cells are created even when empty, so the matrix always has the keys AV
            // through CD.
            foreach (string abc in new[] { "A", "B", "C" })
                foreach (string ved in new[] { "V", "E", "D" })
                {
                    var cell = new ClassShare { Class = abc + ved, Label = AbcVedCategory(abc, ved) };
                    foreach (AnalysisItem item in both)
                        if (item.Abc == abc && item.Ved == ved)
                        {
                            cell.Items++;
                            cell.ValuePaise += item.AnnualValuePaise;
                        }
                    analysis.Matrix[abc + ved] = cell;
                }
            // The three categories are counted only over items that have both an ABC and a VED
            // class.
            analysis.Categories = Shares(both, i => i.Category, new[] { "I", "II", "III" },
                new[] { "Category I — closest watch", "Category II — usual care", "Category III — least attention" });

            // The final order puts the highest yearly value first, then the most packs sold. Items
            // with no value, whether unpriced or unsold, therefore come last, ranked by how much
            // they sold.
            analysis.Items.Sort((a, b) =>
            {
                int byValue = b.AnnualValuePaise.CompareTo(a.AnnualValuePaise);
                return byValue != 0 ? byValue : b.Packs.CompareTo(a.Packs);
            });
            return analysis;
        }

        /// "I", "II" or "III" for an ABC and a VED class; blank when either is missing.
        public static string AbcVedCategory(string abc, string ved)
        {
            // Returns "I" for every A cell and for BV and CV, and "III" only for CD. Every other
            // non-empty pair gets "II", including one with a letter outside the usual classes.
            if (string.IsNullOrEmpty(abc) || string.IsNullOrEmpty(ved)) return "";
            string cell = abc + ved;
            if (cell == "AV" || cell == "AE" || cell == "AD" || cell == "BV" || cell == "CV") return "I";
            return cell == "CD" ? "III" : "II";
        }

        /// <summary>
        /// The percentage totals count only items whose class is in classes, so an item with an
        /// empty or other class adds to neither count nor value. When no item qualifies, every
        /// share is 0 rather than a division by zero.
        /// </summary>
        private static List<ClassShare> Shares(List<AnalysisItem> items, Func<AnalysisItem, string> classOf, string[] classes, string[] labels)
        {
            var shares = new List<ClassShare>();
            long allValue = 0;
            int allItems = 0;
            foreach (AnalysisItem item in items)
            {
                if (Array.IndexOf(classes, classOf(item)) < 0) continue;
                allValue += item.AnnualValuePaise;
                allItems++;
            }
            for (int n = 0; n < classes.Length; n++)
            {
                var share = new ClassShare { Class = classes[n], Label = labels[n] };
                foreach (AnalysisItem item in items)
                    if (classOf(item) == classes[n])
                    {
                        share.Items++;
                        share.ValuePaise += item.AnnualValuePaise;
                    }
                share.ItemShare = allItems > 0 ? share.Items * 100d / allItems : 0;
                share.ValueShare = allValue > 0 ? share.ValuePaise * 100d / allValue : 0;
                shares.Add(share);
            }
            return shares;
        }

        /// Sets the worked-out reorder level on the medicines of the given ABC classes. Returns how many changed.
        public int ApplyReorderLevels(string classes, int days = 365)
        {
            // Only the owner may apply reorder levels.
            app.RequireOwner();
            // classes is a string of ABC letters, upper-cased first, so "ab" selects A and B. A
            // null or empty string selects nothing, and the method returns 0.
            string wanted = (classes ?? "").ToUpperInvariant();
            int changed = 0;
            // The whole analysis runs before the transaction begins, so only the updates happen
            // inside the InTransaction call.
            InventoryAnalysis analysis = Analysis(days);
            app.Db.InTransaction(() =>
            {
                foreach (AnalysisItem item in analysis.Items)
                {
                    // Skips items with no worked-out level, because they did not sell, and items
                    // with no ABC class, because they have no price. A level equal to the current
                    // one is neither written nor counted.
                    if (item.ReorderLevel <= 0 || item.Abc.Length == 0 || wanted.IndexOf(item.Abc, StringComparison.Ordinal) < 0) continue;
                    if (item.ReorderLevel == item.CurrentReorderLevel) continue;
                    app.Db.Execute("UPDATE medicines SET reorder_level = ? WHERE id = ?", item.ReorderLevel, item.MedicineId);
                    changed++;
                }
            });
            return changed;
        }

        public static string AnalysisCsv(InventoryAnalysis report)
        {
            // The "Sold in" header carries the report's window, so the column states the period it
            // covers.
            string[] headers =
            {
                "Product", "Pack", "Company", "Form", "In stock", "Sold in " + report.Days + " days", "Per day", "Purchase price",
                "Value a year", "ABC", "VED", "ABC-VED category", "FSN", "HML", "Stock lasts (days)", "Last sold", "EOQ (packs)",
                "Safety stock", "Reorder level", "Most to hold", "Action",
            };
            var rows = new List<IList<string>>();
            // Packs are written with up to two decimals and the daily pace with up to three, since
            // loose sales give fractions of a pack. A DaysOfStock of −1 becomes a blank cell, and
            // other values are floored to whole days.
            foreach (AnalysisItem item in report.Items)
                rows.Add(new[]
                {
                    item.Name, item.Pack, item.Manufacturer, item.Form, item.Stock.ToString(CultureInfo.InvariantCulture),
                    item.Packs.ToString("0.##", CultureInfo.InvariantCulture), item.DailyMean.ToString("0.###", CultureInfo.InvariantCulture),
                    item.UnitCostPaise > 0 ? Rupees(item.UnitCostPaise) : "", Rupees(item.AnnualValuePaise),
                    item.Abc, item.Ved, item.Category, item.Fsn, item.Hml,
                    item.DaysOfStock < 0 ? "" : Math.Floor(item.DaysOfStock).ToString("0", CultureInfo.InvariantCulture),
                    item.LastSold ?? "", item.Eoq.ToString(CultureInfo.InvariantCulture), item.SafetyStock.ToString(CultureInfo.InvariantCulture),
                    item.ReorderLevel.ToString(CultureInfo.InvariantCulture), item.MaxStock.ToString(CultureInfo.InvariantCulture), item.Action,
                });
            return Csv.Write(headers, rows);
        }

        // --- The cash drawer ---

        /// What came into and went out of the drawer on one day, by mode of payment.
        public CashDay CashDay(string day)
        {
            app.RequireUser();
            // The day must parse and must not be after today. Today itself is allowed, so a
            // closing can be made before the day is over.
            if (!Dates.TryParseDay(day, out _)) throw new AppException("Choose a day.", "day", ErrorKind.Invalid);
            if (string.CompareOrdinal(day, app.Today) > 0) throw new AppException("That day has not come yet.", "day", ErrorKind.Invalid);
            Db db = app.Db;
            string start = day + " 00:00:00";
            string end = day + " 23:59:59";
            var cash = new CashDay { Day = day };
            var lines = new Dictionary<string, CashLine>();
            // Returns the line for a mode, creating it on first use. Any mode found in the data
            // therefore gets a line, even one not in PaymentModes.All.
            CashLine LineFor(string mode)
            {
                if (!lines.TryGetValue(mode, out CashLine found))
                {
                    found = new CashLine { Mode = mode };
                    lines[mode] = found;
                }
                return found;
            }
            // Seeding with every known mode makes those lines exist at zero, even on a day with no
            // takings.
            foreach (string mode in PaymentModes.All) LineFor(mode);

            foreach (Row row in db.Query(
                @"SELECT payment_mode, COUNT(*) AS bills, SUM(total_paise) AS total, SUM(credit_paise) AS credit
                    FROM bills WHERE created_at BETWEEN ? AND ? GROUP BY payment_mode",
                start, end))
            {
                cash.Bills += row.Int("bills");
                cash.SalesTotalPaise += row.Long("total");
                cash.CreditGivenPaise += row.Long("credit");
                // A bill adds its full total to the day's sales, but only total minus credit to
                // its own mode, since credit is not money received. A 1500-paise cash bill with
                // 500 on credit adds 1000 to cash and 500 to CreditGivenPaise.
                LineFor(row.Text("payment_mode")).SalesPaise += row.Long("total") - row.Long("credit");
            }
            // Payments customers make against earlier credit add to the dues of the mode they paid
            // by.
            foreach (Row row in db.Query("SELECT mode, SUM(amount_paise) AS paid FROM customer_payments WHERE created_at BETWEEN ? AND ? GROUP BY mode", start, end))
                LineFor(row.Text("mode")).DuesPaise += row.Long("paid");
            // Refunds given as credit move no money through any mode, so they are left out.
            foreach (Row row in db.Query(
                @"SELECT refund_mode, SUM(refund_paise) AS refunded FROM bill_returns
                   WHERE created_at BETWEEN ? AND ? AND refund_mode <> 'credit' GROUP BY refund_mode",
                start, end))
                LineFor(row.Text("refund_mode")).RefundsPaise += row.Long("refunded");
            // Payments to suppliers are recorded on the line of the mode they were made by.
            foreach (Row row in db.Query("SELECT mode, SUM(amount_paise) AS paid FROM supplier_payments WHERE created_at BETWEEN ? AND ? GROUP BY mode", start, end))
                LineFor(row.Text("mode")).SupplierPaise += row.Long("paid");

            // Lines are listed in this fixed order, and a mode outside these five never appears
            // even if it has a line. Of the five, a mode is shown when it is a known mode or when
            // money moved through it.
            foreach (string mode in new[] { "cash", "upi", "card", "bank", "cheque" })
                if (lines.TryGetValue(mode, out CashLine line) && (Array.IndexOf(PaymentModes.All, mode) >= 0 || line.NetPaise != 0 || line.SupplierPaise != 0))
                    cash.ByMode.Add(line);

            // A saved closing fixes the opening at what was recorded then. Without one, the
            // opening is carried from the latest earlier closing as counted minus taken out, or is
            // 0 when there is none. OpeningFromYesterday records whether a carried value was
            // found.
            cash.Closing = Closing(day);
            if (cash.Closing != null)
            {
                cash.OpeningPaise = cash.Closing.OpeningPaise;
            }
            else
            {
                // The day opens with what was left in the drawer at the last closing.
                Row previous = db.QueryOne("SELECT counted_paise, taken_out_paise FROM cash_closings WHERE day < ? ORDER BY day DESC LIMIT 1", day);
                cash.OpeningPaise = previous != null ? previous.Long("counted_paise") - previous.Long("taken_out_paise") : 0;
                cash.OpeningFromYesterday = previous != null;
            }
            // The expected cash is the opening plus the net of the cash line alone. Money in other
            // modes never reaches the drawer.
            cash.ExpectedPaise = cash.OpeningPaise + LineFor("cash").NetPaise;
            return cash;
        }

        private CashClosing Closing(string day)
        {
            // Returns null when the day has no closing. The LEFT JOIN keeps a closing whose user
            // no longer exists, with an empty closed_by.
            Row row = app.Db.QueryOne("SELECT c.*, COALESCE(u.name, '') AS closed_by FROM cash_closings c LEFT JOIN users u ON u.id = c.user_id WHERE c.day = ?", day);
            if (row == null) return null;
            return new CashClosing
            {
                Day = row.Text("day"), OpeningPaise = row.Long("opening_paise"), ExpectedPaise = row.Long("expected_paise"),
                CountedPaise = row.Long("counted_paise"), TakenOutPaise = row.Long("taken_out_paise"), Note = row.Text("note"),
                ClosedBy = row.Text("closed_by"), UpdatedAt = row.Text("updated_at"),
            };
        }

        /// Records the count of the drawer at the end of a day, or corrects an earlier count.
        public CashClosing CloseDay(string day, CashClosingInput input)
        {
            UserInfo user = app.RequireUser();
            // A null input is replaced with an empty one, so the field checks below report their
            // own errors instead of failing on null.
            input = input ?? new CashClosingInput();
            var check = new Check();
            // CashDay checks the day (it must parse and not be in the future) before any input is
            // looked at, and it supplies the worked-out opening and expected cash.
            CashDay cashDay = this.CashDay(day);
            // A blank opening keeps the worked-out figure, and an entered one overrides it.
            long opening = string.IsNullOrWhiteSpace(input.Opening)
                ? cashDay.OpeningPaise
                : check.Money("opening", "Cash at the start of the day", input.Opening, true, true);
            long counted = check.Money("counted", "Cash counted in the drawer", input.Counted, true, true);
            long takenOut = check.Money("taken_out", "Taken out", input.TakenOut, false, true);
            string note = check.Text("note", "Note", input.Note, false, 300);
            // Taking out more than was counted is refused, so the carried opening of the next day
            // never goes below zero.
            if (takenOut > counted) throw check.Fail("taken_out", "More cannot be taken out than was counted in the drawer.", ErrorKind.Invalid);

            // The expected figure is rebuilt around the chosen opening. A worked-out opening of
            // 5000 with expected cash of 25000 becomes 26000 when 6000 is entered as the opening.
            long expected = opening + cashDay.ExpectedPaise - cashDay.OpeningPaise;
            long difference = Math.Abs(counted - expected);
            // A count more than 1000 paise from expected, in either direction, needs a note. A
            // difference of exactly 1000 passes without one.
            if (difference > 1000 && note.Length == 0)
                throw check.Fail("note", "The count is " + Money.Format(difference) + (counted > expected ? " more" : " less") +
                    " than expected. Say why, so it can be checked later.", ErrorKind.Invalid);

            // One timestamp serves as both created_at and updated_at for a new row.
            string stamp = app.Now;
            app.Db.InTransaction(() =>
            {
                // There is one closing per day. An existing row is overwritten, including who
                // closed it, while its created_at keeps the first value.
                if (app.Db.QueryOne("SELECT id FROM cash_closings WHERE day = ?", day) != null)
                {
                    app.Db.Execute(
                        @"UPDATE cash_closings SET opening_paise = ?, expected_paise = ?, counted_paise = ?, taken_out_paise = ?, note = ?,
                                 user_id = ?, updated_at = ? WHERE day = ?",
                        opening, expected, counted, takenOut, note, user.Id, stamp, day);
                    return;
                }
                app.Db.Insert(
                    @"INSERT INTO cash_closings (day, opening_paise, expected_paise, counted_paise, taken_out_paise, note, user_id, created_at, updated_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    day, opening, expected, counted, takenOut, note, user.Id, stamp, stamp);
            });
            // Reads the row back so the result carries the closer's name from the users join.
            return Closing(day);
        }

        /// The closings of the last so many days, the latest first.
        public List<CashClosing> Closings(int days = 31)
        {
            app.RequireUser();
            var closings = new List<CashClosing>();
            // A days value below 1 counts as 1. The lower bound is that many days before today and
            // both ends are included, so 31 covers 32 calendar days. Each day is then read again
            // through Closing, one query per row.
            foreach (Row row in app.Db.Query("SELECT day FROM cash_closings WHERE day >= ? ORDER BY day DESC", Dates.AddDays(app.Today, -Math.Max(1, days))))
                closings.Add(Closing(row.Text("day")));
            return closings;
        }

        // --- What was spent on stock ---

        /// What was spent on stock over a period: from the purchase bills, or where none were entered, from what the goods sold had cost.
        public ExpenditureReport Expenditure(string from, string to)
        {
            app.RequireUser();
            // Both days must parse, the end may not come before the start, and the two may be at
            // most 366 days apart, so a leap year can be looked at whole.
            if (!Dates.TryParseDay(from, out DateTime first) || !Dates.TryParseDay(to, out DateTime last))
                throw new AppException("Choose the period.", "period", ErrorKind.Invalid);
            if (last < first) throw new AppException("The period ends before it begins.", "period", ErrorKind.Invalid);
            if ((last - first).TotalDays > 366) throw new AppException("Look at up to a year at a time.", "period", ErrorKind.Invalid);

            Db db = app.Db;
            var report = new ExpenditureReport { From = from, To = to };
            var spends = new List<Spend>();
            // Purchase lines are chosen by invoice date, compared as day text. Each spend is
            // taxable value plus GST, and Doc keeps the purchase id so the invoices can be
            // counted.
            foreach (Row row in db.Query(
                @"SELECT i.medicine_id, i.medicine_name, i.gst_rate_bp, i.taxable_paise, i.gst_paise, p.invoice_date AS day, s.name AS supplier, p.id AS doc
                    FROM purchase_items i JOIN purchases p ON p.id = i.purchase_id JOIN suppliers s ON s.id = p.supplier_id
                   WHERE p.invoice_date >= ? AND p.invoice_date <= ?",
                from, to))
                spends.Add(new Spend
                {
                    MedicineId = row.Long("medicine_id"), Name = row.Text("medicine_name"), RateBp = row.Int("gst_rate_bp"),
                    Paise = row.Long("taxable_paise") + row.Long("gst_paise"), Gst = row.Long("gst_paise"),
                    Day = row.Text("day"), Supplier = row.Text("supplier"), Doc = row.Long("doc"),
                });

            // Falls back to the cost of what sold only when the period has no purchase lines at
            // all.
            report.FromPurchases = spends.Count > 0;
            if (report.FromPurchases)
            {
                var invoices = new HashSet<long>();
                foreach (Spend spend in spends) invoices.Add(spend.Doc);
                report.Invoices = invoices.Count;
                // Goods sent back are chosen by created_at, not by an invoice date.
                report.SentBackPaise = db.ScalarLong("SELECT COALESCE(SUM(total_paise), 0) FROM purchase_returns WHERE created_at BETWEEN ? AND ?",
                    from + " 00:00:00", to + " 23:59:59");
            }
            else
            {
                // The cost of what sold is the batch cost times packs sold, grouped per medicine,
                // day and GST rate. Lines from batches without a cost are not included.
                foreach (Row row in db.Query(
                    @"SELECT i.medicine_id, i.medicine_name, i.gst_rate_bp, substr(b.created_at, 1, 10) AS day,
                             SUM(bt.cost_paise * (CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END)) AS cost
                        FROM bill_items i JOIN bills b ON b.id = i.bill_id JOIN batches bt ON bt.id = i.batch_id
                       WHERE b.created_at BETWEEN ? AND ? AND bt.cost_paise > 0
                       GROUP BY i.medicine_id, day, i.gst_rate_bp",
                    from + " 00:00:00", to + " 23:59:59"))
                {
                    // The summed cost is rounded to whole paise. The tax comes from
                    // PurchaseService.Tax on that cost and the line's rate, and the spend is cost
                    // plus tax. Supplier stays empty, so BySupplier is not built in this case.
                    long cost = (long)Math.Round(row.Double("cost"));
                    long tax = PurchaseService.Tax(cost, row.Int("gst_rate_bp"));
                    spends.Add(new Spend
                    {
                        MedicineId = row.Long("medicine_id"), Name = row.Text("medicine_name"), RateBp = row.Int("gst_rate_bp"),
                        Paise = cost + tax, Gst = tax, Day = row.Text("day"), Supplier = "",
                    });
                }
            }

            // Company, form and VED are read for every medicine, active or not, so spending on
            // medicines no longer in use still falls into the right group.
            var company = new Dictionary<long, string>();
            var form = new Dictionary<long, string>();
            var ved = new Dictionary<long, string>();
            foreach (Row row in db.Query("SELECT id, manufacturer, form, ved FROM medicines"))
            {
                company[row.Long("id")] = row.Text("manufacturer");
                form[row.Long("id")] = row.Text("form");
                ved[row.Long("id")] = row.Text("ved");
            }
            var abc = new Dictionary<long, string>();
            // The ABC classes come from a 365-day analysis ending today, not from the chosen
            // period. That call also requires a signed-in user.
            foreach (AnalysisItem item in Analysis(365).Items) abc[item.MedicineId] = item.Abc;

            foreach (Spend spend in spends)
            {
                report.SpendPaise += spend.Paise;
                report.GstPaise += spend.Gst;
            }

            // Blank or whitespace text is replaced with the given fallback label.
            string Or(string text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;

            // Months are grouped by yyyy-MM, relabelled as full month names, then re-sorted by
            // parsing those labels back. The re-sort is needed because Group orders rows by spend.
            report.ByMonth = Group(spends, s => s.Day.Substring(0, 7), report.SpendPaise);
            foreach (SpendRow month in report.ByMonth)
                month.Label = DateTime.ParseExact(month.Label + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            report.ByMonth.Sort((a, b) => DateTime.ParseExact(a.Label, "MMMM yyyy", CultureInfo.InvariantCulture)
                .CompareTo(DateTime.ParseExact(b.Label, "MMMM yyyy", CultureInfo.InvariantCulture)));
            if (report.FromPurchases) report.BySupplier = Group(spends, s => s.Supplier, report.SpendPaise);
            report.ByCompany = Group(spends, s => Or(company.TryGetValue(s.MedicineId, out string name) ? name : "", "Company not recorded"), report.SpendPaise);
            report.ByForm = Group(spends, s => Or(form.TryGetValue(s.MedicineId, out string name) ? name : "", "Other"), report.SpendPaise);
            // Spending on medicines with no ABC class, because they had no sales or no price, is
            // gathered under a single label.
            report.ByAbc = Group(spends,
                s => abc.TryGetValue(s.MedicineId, out string cls) && cls.Length > 0 ? "Class " + cls : "Not classed (no sales or no price)", report.SpendPaise);
            report.ByVed = Group(spends, s => InventoryService.VedLabel(ved.TryGetValue(s.MedicineId, out string cls) ? cls : ""), report.SpendPaise);
            report.ByGstRate = Group(spends, s => RateText(s.RateBp) + "% GST", report.SpendPaise);
            // Products are grouped by name rather than id, and only the 25 with the most spending
            // are kept.
            report.TopProducts = Group(spends, s => s.Name, report.SpendPaise);
            if (report.TopProducts.Count > 25) report.TopProducts = report.TopProducts.GetRange(0, 25);
            return report;
        }

        /// <summary>
        /// Adds spend and GST per label. Items counts distinct medicine ids, so two lines for one
        /// medicine count once. Share is a percent of the given total, or 0 when that total is 0.
        /// Rows come out with the largest spend first.
        /// </summary>
        private static List<SpendRow> Group(List<Spend> lines, Func<Spend, string> key, long total)
        {
            var rows = new Dictionary<string, SpendRow>();
            var products = new Dictionary<string, HashSet<long>>();
            foreach (Spend line in lines)
            {
                string label = key(line);
                if (!rows.TryGetValue(label, out SpendRow row))
                {
                    row = new SpendRow { Label = label };
                    rows[label] = row;
                    products[label] = new HashSet<long>();
                }
                row.SpendPaise += line.Paise;
                row.GstPaise += line.Gst;
                products[label].Add(line.MedicineId);
            }
            var grouped = new List<SpendRow>();
            foreach (KeyValuePair<string, SpendRow> entry in rows)
            {
                entry.Value.Items = products[entry.Key].Count;
                entry.Value.Share = total > 0 ? entry.Value.SpendPaise * 100d / total : 0;
                grouped.Add(entry.Value);
            }
            grouped.Sort((a, b) => b.SpendPaise.CompareTo(a.SpendPaise));
            return grouped;
        }

        public static string ExpenditureCsv(ExpenditureReport report)
        {
            // Each part is written as its own CSV block. A one-cell title row comes first, then
            // the summary row, then one block per section, with a blank line before each section.
            var file = new StringBuilder();
            file.Append(Csv.Write(new[]
            {
                "Drug expenditure " + report.From + " to " + report.To +
                    (report.FromPurchases ? " (purchase bills)" : " (cost of what was sold: no purchase bills were entered)"),
            }, new List<IList<string>>()));
            file.Append(Csv.Write(new[] { "Spent", "GST in it", "Invoices", "Sent back (debit notes)" }, new List<IList<string>>
            {
                new[] { Rupees(report.SpendPaise), Rupees(report.GstPaise), report.Invoices.ToString(CultureInfo.InvariantCulture), Rupees(report.SentBackPaise) },
            }));
            var sections = new[]
            {
                ("By month", report.ByMonth), ("By supplier", report.BySupplier), ("By company", report.ByCompany),
                ("By form", report.ByForm), ("By ABC class", report.ByAbc), ("By VED class", report.ByVed),
                ("By GST rate", report.ByGstRate), ("Products that took the most", report.TopProducts),
            };
            foreach (var (title, rows) in sections)
            {
                // Empty sections are left out, as is the section heading.
                if (rows.Count == 0) continue;
                file.Append("\r\n");
                var lines = new List<IList<string>>();
                foreach (SpendRow row in rows)
                    lines.Add(new[]
                    {
                        row.Label, Rupees(row.SpendPaise), row.Share.ToString("0.0", CultureInfo.InvariantCulture),
                        Rupees(row.GstPaise), row.Items.ToString(CultureInfo.InvariantCulture),
                    });
                file.Append(Csv.Write(new[] { title, "Spent", "% of all", "GST", "Products" }, lines));
            }
            return file.ToString();
        }

        // --- GST ---

        private static readonly string[] RateHeaders = { "GST rate %", "Taxable value", "IGST", "CGST", "SGST", "Total tax", "Value with tax" };

        /// The GST working for a period, read off the same bills and the same taxes the sales report uses:
        /// tax on sales less returns, input credit on purchases less goods sent back, and what is left to pay.
        public GstReport Gst(string from, string to)
        {
            app.RequireUser();
            if (!Dates.TryParseDay(from, out DateTime first) || !Dates.TryParseDay(to, out DateTime last))
                throw new AppException("Choose the period.", "period", ErrorKind.Invalid);
            if (last < first) throw new AppException("The period ends before it begins.", "period", ErrorKind.Invalid);
            if ((last - first).TotalDays > 366) throw new AppException("Look at up to a year at a time.", "period", ErrorKind.Invalid);

            Db db = app.Db;
            string start = from + " 00:00:00";
            string end = to + " 23:59:59";
            // The store's GSTIN appears in the CSV title when it is set; ?? "" covers a missing
            // store row.
            var gst = new GstReport { From = from, To = to, StoreGstin = db.ScalarString("SELECT gst_number FROM store LIMIT 1") ?? "" };

            var sales = new Dictionary<string, GstHsnRow>();
            var returns = new Dictionary<string, GstHsnRow>();
            // Sales are grouped by HSN, rate, whether the bill is interstate and whether the buyer
            // has a GSTIN. Packs are counted the same way as in the other reports.
            foreach (Row row in db.Query(
                @"SELECT i.hsn_code, i.gst_rate_bp, b.interstate, CASE WHEN b.buyer_gstin <> '' THEN 1 ELSE 0 END AS b2b,
                         SUM(CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END) AS packs,
                         SUM(i.taxable_paise) AS taxable, SUM(i.gst_paise) AS gst
                    FROM bill_items i JOIN bills b ON b.id = i.bill_id
                   WHERE b.created_at BETWEEN ? AND ?
                   GROUP BY i.hsn_code, i.gst_rate_bp, b.interstate, b2b",
                start, end))
            {
                GstHsnRow part = Split(row.Text("hsn_code"), row.Int("gst_rate_bp"),
                    row.Double("packs"), row.Long("taxable"), row.Long("gst"), row.Bool("interstate"));
                // Every sale goes into the HSN summary, merged by HSN and rate whether it is
                // interstate or B2B.
                Merge(sales, part);
                // A bill to a registered buyer is filed on the B2B invoice list instead.
                if (!row.Bool("b2b")) Add(Rate(gst.SalesByRate, part.RateBp), part);
            }
            foreach (Row row in db.Query(
                @"SELECT i.hsn_code, i.gst_rate_bp, b.interstate, CASE WHEN b.buyer_gstin <> '' THEN 1 ELSE 0 END AS b2b,
                         SUM(CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN r.qty * 1.0 / i.units_per_pack ELSE r.qty END) AS packs,
                         SUM(r.refund_paise) AS refund
                    FROM bill_return_items r JOIN bill_returns br ON br.id = r.return_id JOIN bill_items i ON i.id = r.bill_item_id
                         JOIN bills b ON b.id = br.bill_id
                   WHERE br.created_at BETWEEN ? AND ?
                   GROUP BY i.hsn_code, i.gst_rate_bp, b.interstate, b2b",
                start, end))
            {
                int rate = row.Int("gst_rate_bp");
                long refund = row.Long("refund");
                // A return stores only the refund including tax, so the taxable part is backed out
                // of it. A refund of 1120 paise at 1200 basis points (12 percent) gives 1000
                // taxable and 120 tax.
                long taxable = Pricing.DivRound(refund * 10000L, 10000 + rate);
                GstHsnRow part = Split(row.Text("hsn_code"), rate, row.Double("packs"), taxable, refund - taxable, row.Bool("interstate"));
                Merge(returns, part);
                if (!row.Bool("b2b")) Add(Rate(gst.SalesReturnsByRate, part.RateBp), part);
            }

            // HSN keys come from sales first, then any keys that have only returns. An HSN with
            // returns but no sales in the period still appears, netted below zero.
            var keys = new List<string>(sales.Keys);
            foreach (string key in returns.Keys) if (!sales.ContainsKey(key)) keys.Add(key);
            foreach (string key in keys)
            {
                sales.TryGetValue(key, out GstHsnRow bills);
                returns.TryGetValue(key, out GstHsnRow refunds);
                GstHsnRow any = bills ?? refunds;
                // The net row takes its HSN and rate from whichever side has the key, then adds
                // sales and subtracts returns.
                var net = new GstHsnRow { Hsn = any.Hsn, RateBp = any.RateBp };
                if (bills != null) Add(net, bills, 1);
                if (refunds != null) Add(net, refunds, -1);
                gst.SalesByHsn.Add(net);
            }
            // Sorted by HSN as ordinal text, then by rate.
            gst.SalesByHsn.Sort((a, b) =>
            {
                int byHsn = string.CompareOrdinal(a.Hsn, b.Hsn);
                return byHsn != 0 ? byHsn : a.RateBp.CompareTo(b.RateBp);
            });
            // Net B2C by rate is sales by rate minus returns by rate. Rates that appear only in
            // returns come out negative.
            foreach (GstRateRow row in gst.SalesByRate) Add(Rate(gst.NetSalesByRate, row.RateBp), row, 1);
            foreach (GstRateRow row in gst.SalesReturnsByRate) Add(Rate(gst.NetSalesByRate, row.RateBp), row, -1);
            SortByRate(gst.SalesByRate);
            SortByRate(gst.SalesReturnsByRate);
            SortByRate(gst.NetSalesByRate);

            // One row per B2B bill and rate. total_paise is the whole bill's value, repeated on
            // each rate row of that bill.
            foreach (Row row in db.Query(
                @"SELECT b.id, b.bill_no, b.created_at, b.customer_name, b.buyer_gstin, b.interstate, b.total_paise, i.gst_rate_bp,
                         SUM(i.taxable_paise) AS taxable, SUM(i.gst_paise) AS gst
                    FROM bills b JOIN bill_items i ON i.bill_id = b.id
                   WHERE b.buyer_gstin <> '' AND b.created_at BETWEEN ? AND ?
                   GROUP BY b.id, i.gst_rate_bp ORDER BY b.id, i.gst_rate_bp",
                start, end))
                gst.B2b.Add(Invoice(row, row.Text("bill_no"), "", row.Long("taxable"), row.Long("gst"), row.Long("total_paise")));
            // Credit notes against bills to buyers with a GSTIN, one row per return and rate. The
            // taxable part is backed out of the refund as for B2C returns, and Original carries
            // the bill number.
            foreach (Row row in db.Query(
                @"SELECT br.id, br.return_no, br.created_at, b.bill_no, b.customer_name, b.buyer_gstin, b.interstate, i.gst_rate_bp,
                         SUM(ri.refund_paise) AS refund, br.refund_paise AS total_paise
                    FROM bill_return_items ri JOIN bill_returns br ON br.id = ri.return_id JOIN bill_items i ON i.id = ri.bill_item_id
                         JOIN bills b ON b.id = br.bill_id
                   WHERE b.buyer_gstin <> '' AND br.created_at BETWEEN ? AND ?
                   GROUP BY br.id, i.gst_rate_bp ORDER BY br.id, i.gst_rate_bp",
                start, end))
            {
                long refund = row.Long("refund");
                long taxable = Pricing.DivRound(refund * 10000L, 10000 + row.Int("gst_rate_bp"));
                gst.B2bReturns.Add(Invoice(row, row.Text("return_no"), row.Text("bill_no"), taxable, refund - taxable, row.Long("total_paise")));
            }

            Row counts = db.QueryOne(
                "SELECT COUNT(*) AS bills, COALESCE(SUM(round_off_paise), 0) AS round_off FROM bills WHERE created_at BETWEEN ? AND ?",
                start, end);
            gst.Bills = counts.Int("bills");
            gst.SalesRoundOffPaise = counts.Long("round_off");
            gst.SalesReturns = (int)db.ScalarLong("SELECT COUNT(*) FROM bill_returns WHERE created_at BETWEEN ? AND ?", start, end);

            // Each document range is chosen by created_at. The table and column names come from
            // these fixed literals.
            gst.Documents.Add(Range("Bills (tax invoices)", "bills", "bill_no", start, end));
            gst.Documents.Add(Range("Sales returns (credit notes)", "bill_returns", "return_no", start, end));
            gst.Documents.Add(Range("Goods sent back to suppliers (debit notes)", "purchase_returns", "return_no", start, end));

            // current follows the purchase being built. Rows arrive ordered by purchase, so a new
            // document starts whenever the id changes, and each later row of that id adds its
            // rate's amounts to it.
            GstDocumentRow current = null;
            foreach (Row row in db.Query(
                @"SELECT p.id, p.invoice_no, p.invoice_date, p.interstate, p.round_off_paise, s.name, s.gst_number, i.gst_rate_bp,
                         SUM(i.taxable_paise) AS taxable, SUM(i.gst_paise) AS gst
                    FROM purchases p JOIN suppliers s ON s.id = p.supplier_id JOIN purchase_items i ON i.purchase_id = p.id
                   WHERE p.invoice_date >= ? AND p.invoice_date <= ?
                   GROUP BY p.id, i.gst_rate_bp ORDER BY p.invoice_date, p.id, i.gst_rate_bp",
                from, to))
            {
                if (current == null || current.Id != row.Long("id"))
                {
                    current = new GstDocumentRow
                    {
                        Id = row.Long("id"), Number = row.Text("invoice_no"), Date = row.Text("invoice_date"),
                        Party = row.Text("name"), Gstin = row.Text("gst_number"), Interstate = row.Bool("interstate"),
                        RoundOffPaise = row.Long("round_off_paise"),
                    };
                    gst.Purchases.Add(current);
                }
                // Purchase rows here carry no HSN. The tax split follows the purchase's interstate
                // flag.
                GstHsnRow part = Split("", row.Int("gst_rate_bp"), 0, row.Long("taxable"), row.Long("gst"), current.Interstate);
                Add(current, part);
                Add(Rate(gst.PurchasesByRate, part.RateBp), part);
            }
            SortByRate(gst.PurchasesByRate);

            // The purchase HSN summary counts free quantity as packs too. Rows with the same HSN
            // and rate are merged across interstate and local purchases.
            foreach (Row row in db.Query(
                @"SELECT i.hsn_code, i.gst_rate_bp, p.interstate, SUM(i.qty + i.free_qty) AS packs,
                         SUM(i.taxable_paise) AS taxable, SUM(i.gst_paise) AS gst
                    FROM purchase_items i JOIN purchases p ON p.id = i.purchase_id
                   WHERE p.invoice_date >= ? AND p.invoice_date <= ?
                   GROUP BY i.hsn_code, i.gst_rate_bp, p.interstate ORDER BY i.hsn_code, i.gst_rate_bp",
                from, to))
            {
                GstHsnRow part = Split(row.Text("hsn_code"), row.Int("gst_rate_bp"),
                    row.Double("packs"), row.Long("taxable"), row.Long("gst"), row.Bool("interstate"));
                GstHsnRow existing = gst.PurchasesByHsn.Find(h => h.Hsn == part.Hsn && h.RateBp == part.RateBp);
                if (existing == null) gst.PurchasesByHsn.Add(part);
                else Add(existing, part, 1);
            }

            // current is reset so that the first debit note can never be added onto a purchase
            // that happens to share its id.
            current = null;
            foreach (Row row in db.Query(
                @"SELECT r.id, r.return_no, r.created_at, r.interstate, s.name, s.gst_number, i.gst_rate_bp,
                         SUM(i.taxable_paise) AS taxable, SUM(i.gst_paise) AS gst
                    FROM purchase_returns r JOIN suppliers s ON s.id = r.supplier_id JOIN purchase_return_items i ON i.return_id = r.id
                   WHERE r.created_at BETWEEN ? AND ?
                   GROUP BY r.id, i.gst_rate_bp ORDER BY r.id, i.gst_rate_bp",
                start, end))
            {
                if (current == null || current.Id != row.Long("id"))
                {
                    current = new GstDocumentRow
                    {
                        Id = row.Long("id"), Number = row.Text("return_no"),
                        Date = row.Text("created_at").Substring(0, 10),
                        Party = row.Text("name"), Gstin = row.Text("gst_number"), Interstate = row.Bool("interstate"),
                    };
                    gst.PurchaseReturns.Add(current);
                }
                GstHsnRow part = Split("", row.Int("gst_rate_bp"), 0, row.Long("taxable"), row.Long("gst"), current.Interstate);
                Add(current, part);
                Add(Rate(gst.PurchaseReturnsByRate, part.RateBp), part);
            }
            SortByRate(gst.PurchaseReturnsByRate);

            // The taxable and exempt totals are net B2C by rate, plus B2B invoices, less B2B
            // credit notes. Rate 0 counts as exempt and every other rate as taxable.
            foreach (GstRateRow row in gst.NetSalesByRate)
            {
                if (row.RateBp == 0) gst.ExemptSalesPaise += row.TaxablePaise;
                else gst.TaxableSalesPaise += row.TaxablePaise;
            }
            foreach (GstInvoiceRow row in gst.B2b)
            {
                if (row.RateBp == 0) gst.ExemptSalesPaise += row.TaxablePaise;
                else gst.TaxableSalesPaise += row.TaxablePaise;
            }
            foreach (GstInvoiceRow row in gst.B2bReturns)
            {
                if (row.RateBp == 0) gst.ExemptSalesPaise -= row.TaxablePaise;
                else gst.TaxableSalesPaise -= row.TaxablePaise;
            }

            // Output tax is B2C sales net of returns, plus B2B invoices, less B2B credit notes.
            // Input tax is purchases less goods sent back. SetOff then splits what remains into
            // tax to pay and credit left over.
            gst.OutputTax = GstHeads.Of(gst.NetSalesByRate).Plus(GstHeads.OfInvoices(gst.B2b)).Minus(GstHeads.OfInvoices(gst.B2bReturns));
            gst.InputTax = GstHeads.Of(gst.PurchasesByRate).Minus(GstHeads.Of(gst.PurchaseReturnsByRate));
            SetOff(gst.OutputTax, gst.InputTax, out gst.Payable, out gst.CreditLeft);
            return gst;
        }

        /// Sets the period's input credit against the tax on sales. IGST credit goes to IGST, then to what CGST and SGST credit
        /// cannot cover, then to CGST and SGST; CGST and SGST credit go to their own head and then to IGST.
        public static void SetOff(GstHeads output, GstHeads input, out GstHeads payable, out GstHeads creditLeft)
        {
            // A head that came out below nothing on one side counts on the other.
            long igst = Math.Max(0, output.Igst) + Math.Max(0, -input.Igst);
            // For example, output IGST of −30 paise, from returns larger than sales, adds 30 to
            // the IGST credit instead of lowering the tax.
            long cgst = Math.Max(0, output.Cgst) + Math.Max(0, -input.Cgst);
            long sgst = Math.Max(0, output.Sgst) + Math.Max(0, -input.Sgst);
            long igstCredit = Math.Max(0, input.Igst) + Math.Max(0, -output.Igst);
            long cgstCredit = Math.Max(0, input.Cgst) + Math.Max(0, -output.Cgst);
            long sgstCredit = Math.Max(0, input.Sgst) + Math.Max(0, -output.Sgst);

            // A worked case: tax of IGST 100, CGST 50 and SGST 50, with credit of IGST 120 and
            // CGST 10. IGST takes 100, leaving 20. CGST is short 40 after its own credit, so the
            // 20 goes there, leaving CGST at 30. CGST credit then clears 10, leaving CGST 20 and
            // SGST 50 to pay.
            Use(ref igstCredit, ref igst);
            // Each shortfall is measured against the head's own credit before that credit is used.
            // Leftover IGST credit therefore goes to the gaps CGST and SGST credit cannot cover.
            long cgstShort = Math.Max(0, cgst - cgstCredit);
            long sgstShort = Math.Max(0, sgst - sgstCredit);
            long toCgst = Math.Min(igstCredit, cgstShort);
            cgst -= toCgst;
            igstCredit -= toCgst;
            long toSgst = Math.Min(igstCredit, sgstShort);
            sgst -= toSgst;
            igstCredit -= toSgst;
            // Any IGST credit still left then goes to what remains of CGST, then SGST.
            Use(ref igstCredit, ref cgst);
            Use(ref igstCredit, ref sgst);
            // CGST and SGST credit go to their own head first and then to IGST. They are never set
            // against each other.
            Use(ref cgstCredit, ref cgst);
            Use(ref cgstCredit, ref igst);
            Use(ref sgstCredit, ref sgst);
            Use(ref sgstCredit, ref igst);

            // Every figure stays at or above zero, since Use only moves the smaller of credit and
            // tax.
            payable = new GstHeads { Igst = igst, Cgst = cgst, Sgst = sgst };
            creditLeft = new GstHeads { Igst = igstCredit, Cgst = cgstCredit, Sgst = sgstCredit };
        }

        private static void Use(ref long credit, ref long tax)
        {
            // Moves the smaller of the two off both sides. A zero on either side leaves both
            // unchanged.
            long used = Math.Min(credit, tax);
            credit -= used;
            tax -= used;
        }

        /// Splits the tax into IGST, or into equal halves of CGST and SGST.
        private static GstHsnRow Split(string hsn, int rateBp, double packs, long taxable, long gst, bool interstate)
        {
            // A null HSN becomes an empty one.
            var row = new GstHsnRow { Hsn = hsn ?? "", RateBp = rateBp, Packs = packs, TaxablePaise = taxable };
            if (interstate)
            {
                row.IgstPaise = gst;
            }
            else
            {
                // Tax is halved in whole paise, with the odd paisa going to SGST: 101 gives CGST
                // 50 and SGST 51.
                row.CgstPaise = gst / 2;
                row.SgstPaise = gst - row.CgstPaise;
            }
            return row;
        }

        private static void Merge(Dictionary<string, GstHsnRow> rows, GstHsnRow part)
        {
            // Rows are keyed by HSN and rate. A repeated key is added into the existing row;
            // otherwise the part itself is stored, and later parts change it in place.
            if (rows.TryGetValue(Key(part), out GstHsnRow existing))
            {
                Add(existing, part, 1);
                return;
            }
            rows[Key(part)] = part;
        }

        private static void Add(GstRateRow to, GstRateRow part, int sign)
        {
            // A sign of +1 adds the part and −1 subtracts it. Packs are not a field of GstRateRow,
            // so none are moved here.
            to.TaxablePaise += sign * part.TaxablePaise;
            to.CgstPaise += sign * part.CgstPaise;
            to.SgstPaise += sign * part.SgstPaise;
            to.IgstPaise += sign * part.IgstPaise;
        }

        private static GstInvoiceRow Invoice(Row row, string number, string original, long taxable, long gst, long value)
        {
            // The query row must supply id, created_at, customer_name, buyer_gstin, interstate and
            // gst_rate_bp. The date is the first ten characters of created_at.
            bool interstate = row.Bool("interstate");
            GstHsnRow split = Split("", row.Int("gst_rate_bp"), 0, taxable, gst, interstate);
            return new GstInvoiceRow
            {
                BillId = row.Long("id"), Number = number, Original = original, Date = row.Text("created_at").Substring(0, 10),
                Party = row.Text("customer_name"), Gstin = row.Text("buyer_gstin"), Interstate = interstate, RateBp = split.RateBp,
                TaxablePaise = taxable, CgstPaise = split.CgstPaise, SgstPaise = split.SgstPaise, IgstPaise = split.IgstPaise,
                InvoiceValuePaise = value,
            };
        }

        /// <summary>
        /// The HSN and the rate in basis points, joined by a bar. The same HSN at two rates gives
        /// two separate rows.
        /// </summary>
        private static string Key(GstHsnRow row) => row.Hsn + "|" + row.RateBp.ToString(CultureInfo.InvariantCulture);

        private static void Add(GstHsnRow to, GstHsnRow part, int sign)
        {
            // Packs move with the same sign as the money, so netting returns also nets the
            // quantity.
            to.Packs += sign * part.Packs;
            to.TaxablePaise += sign * part.TaxablePaise;
            to.CgstPaise += sign * part.CgstPaise;
            to.SgstPaise += sign * part.SgstPaise;
            to.IgstPaise += sign * part.IgstPaise;
        }

        private static void Add(GstRateRow to, GstHsnRow part)
        {
            to.TaxablePaise += part.TaxablePaise;
            to.CgstPaise += part.CgstPaise;
            to.SgstPaise += part.SgstPaise;
            to.IgstPaise += part.IgstPaise;
        }

        private static void Add(GstDocumentRow to, GstHsnRow part)
        {
            to.TaxablePaise += part.TaxablePaise;
            to.CgstPaise += part.CgstPaise;
            to.SgstPaise += part.SgstPaise;
            to.IgstPaise += part.IgstPaise;
        }

        private static GstRateRow Rate(List<GstRateRow> rows, int rateBp)
        {
            // Finds the row for a rate or appends a new one at the end. The list stays in
            // first-seen order until SortByRate runs.
            GstRateRow row = rows.Find(r => r.RateBp == rateBp);
            if (row == null)
            {
                row = new GstRateRow { RateBp = rateBp };
                rows.Add(row);
            }
            return row;
        }

        private static void SortByRate(List<GstRateRow> rows) => rows.Sort((a, b) => a.RateBp.CompareTo(b.RateBp));

        /// How many of a kind of document were issued in the period, and the first and last number.
        private GstDocumentRange Range(string kind, string table, string column, string start, string end)
        {
            // The count comes first. First and Last are filled only when there is at least one
            // document, taken from the lowest and highest id rather than the order of the number
            // text.
            var range = new GstDocumentRange { Kind = kind };
            range.Count = (int)app.Db.ScalarLong("SELECT COUNT(*) FROM " + table + " WHERE created_at BETWEEN ? AND ?", start, end);
            if (range.Count > 0)
            {
                range.First = app.Db.ScalarString("SELECT " + column + " FROM " + table + " WHERE created_at BETWEEN ? AND ? ORDER BY id LIMIT 1", start, end);
                range.Last = app.Db.ScalarString("SELECT " + column + " FROM " + table + " WHERE created_at BETWEEN ? AND ? ORDER BY id DESC LIMIT 1", start, end);
            }
            return range;
        }

        /// <summary>
        /// Divides as a decimal, so no floating-point error reaches the text. 12345 gives "123.45"
        /// and −50 gives "-0.50".
        /// </summary>
        internal static string Rupees(long paise) => (paise / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Turns basis points into a percent with up to two decimals: 1200 gives "12", 1250 gives
        /// "12.5" and 0 gives "0".
        /// </summary>
        internal static string RateText(int rateBp) => (rateBp / 100m).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The cells follow the order of RateHeaders, which puts IGST before CGST and SGST.
        /// </summary>
        private static IList<string> RateLine(GstRateRow r)
            => new[] { RateText(r.RateBp), Rupees(r.TaxablePaise), Rupees(r.IgstPaise), Rupees(r.CgstPaise), Rupees(r.SgstPaise), Rupees(r.TaxPaise), Rupees(r.ValuePaise) };

        private static void Section(StringBuilder file, string title, IList<string> headers, IEnumerable<IList<string>> rows)
        {
            // The title becomes a one-cell header row with no data under it. The header and rows
            // follow, then a blank line.
            file.Append(Csv.Write(new[] { title }, new List<IList<string>>()));
            file.Append(Csv.Write(headers, rows));
            file.Append("\r\n");
        }

        private static List<IList<string>> RateLines(List<GstRateRow> rows)
        {
            var lines = new List<IList<string>>();
            foreach (GstRateRow row in rows) lines.Add(RateLine(row));
            return lines;
        }

        private static IList<string> HeadsLine(string label, GstHeads heads)
            => new[] { label, Rupees(heads.Igst), Rupees(heads.Cgst), Rupees(heads.Sgst), Rupees(heads.Total) };

        /// The whole GST working as one CSV file, section after section.
        public static string GstCsv(GstReport report)
        {
            var file = new StringBuilder();
            string title = "GST working, " + report.From + " to " + report.To + (report.StoreGstin.Length > 0 ? ", GSTIN " + report.StoreGstin : "");
            // The file opens with the summary: tax on sales, input credit, what is left to pay and
            // credit left over, each split into IGST, CGST, SGST and a total.
            Section(file, title, new[] { "", "IGST", "CGST", "SGST", "Total" }, new List<IList<string>>
            {
                HeadsLine("Tax on sales, less sales returns", report.OutputTax),
                HeadsLine("Input credit on purchases, less goods sent back", report.InputTax),
                HeadsLine("To pay after setting off this period's credit", report.Payable),
                HeadsLine("Credit of this period left over", report.CreditLeft),
            });
            Section(file, "Sales", new[] { "Taxable sales (net)", "Sales at 0% (net)", "Bills", "Sales returns", "Round off on bills" }, new List<IList<string>>
            {
                new[]
                {
                    Rupees(report.TaxableSalesPaise), Rupees(report.ExemptSalesPaise), report.Bills.ToString(CultureInfo.InvariantCulture),
                    report.SalesReturns.ToString(CultureInfo.InvariantCulture), Rupees(report.SalesRoundOffPaise),
                },
            });
            // The B2B block is written only when there is at least one B2B invoice or credit note.
            if (report.B2b.Count > 0 || report.B2bReturns.Count > 0)
            {
                file.Append(Csv.Write(new[] { "Bills to buyers with a GST number (B2B), and credit notes against them" }, new List<IList<string>>()));
                file.Append(GstB2bCsv(report));
                file.Append("\r\n");
            }
            Section(file, "Sales to customers (B2C), less returns, by rate", RateHeaders, RateLines(report.NetSalesByRate));
            Section(file, "Sales before returns, by rate", RateHeaders, RateLines(report.SalesByRate));
            Section(file, "Sales returns (credit notes), by rate", RateHeaders, RateLines(report.SalesReturnsByRate));
            file.Append(Csv.Write(new[] { "HSN summary of sales, less returns" }, new List<IList<string>>()));
            file.Append(GstHsnCsv(report));
            file.Append("\r\n");
            var documents = new List<IList<string>>();
            foreach (GstDocumentRange range in report.Documents)
                documents.Add(new[] { range.Kind, range.First, range.Last, range.Count.ToString(CultureInfo.InvariantCulture) });
            Section(file, "Documents issued", new[] { "Document", "From", "To", "Count" }, documents);
            Section(file, "Purchases, by rate", RateHeaders, RateLines(report.PurchasesByRate));
            Section(file, "Goods sent back to suppliers, by rate", RateHeaders, RateLines(report.PurchaseReturnsByRate));
            // The purchase register closes the file, with no blank line after it.
            file.Append(Csv.Write(new[] { "Purchase register" }, new List<IList<string>>()));
            file.Append(PurchaseRegisterCsv(report));
            return file.ToString();
        }

        public static string GstB2bCsv(GstReport report)
        {
            string[] headers =
            {
                "Type", "Buyer's GSTIN", "Buyer", "Number", "Against bill", "Date", "Value", "Place of supply (state code)",
                "GST rate %", "Taxable value", "IGST", "CGST", "SGST",
            };
            var rows = new List<IList<string>>();
            // All invoices are listed first, then all credit notes, each in the order the report
            // holds them.
            foreach (GstInvoiceRow row in report.B2b) rows.Add(B2bLine("Invoice", row));
            foreach (GstInvoiceRow row in report.B2bReturns) rows.Add(B2bLine("Credit note", row));
            return Csv.Write(headers, rows);
        }

        private static IList<string> B2bLine(string type, GstInvoiceRow row)
            => new[]
            {
                type, row.Gstin, row.Party, row.Number, row.Original, row.Date, Rupees(row.InvoiceValuePaise), row.PlaceOfSupply,
                RateText(row.RateBp), Rupees(row.TaxablePaise), Rupees(row.IgstPaise), Rupees(row.CgstPaise), Rupees(row.SgstPaise),
            };

        public static string GstHsnCsv(GstReport report)
        {
            string[] headers = { "HSN code", "GST rate %", "Quantity (packs)", "Taxable value", "IGST", "CGST", "SGST", "Total tax", "Value with tax" };
            var rows = new List<IList<string>>();
            foreach (GstHsnRow row in report.SalesByHsn)
                rows.Add(new[]
                {
                    row.Hsn, RateText(row.RateBp), row.Packs.ToString("0.##", CultureInfo.InvariantCulture), Rupees(row.TaxablePaise),
                    Rupees(row.IgstPaise), Rupees(row.CgstPaise), Rupees(row.SgstPaise), Rupees(row.TaxPaise), Rupees(row.ValuePaise),
                });
            return Csv.Write(headers, rows);
        }

        public static string PurchaseRegisterCsv(GstReport report)
        {
            string[] headers = { "Type", "Date", "Number", "Supplier", "Supplier GSTIN", "Taxable value", "IGST", "CGST", "SGST", "Round off", "Total" };
            var rows = new List<IList<string>>();
            foreach (GstDocumentRow row in report.Purchases) rows.Add(DocumentLine("Purchase", row, 1));
            // Debit notes are written with sign −1, so their amounts show as negative beside the
            // purchases.
            foreach (GstDocumentRow row in report.PurchaseReturns) rows.Add(DocumentLine("Debit note", row, -1));
            return Csv.Write(headers, rows);
        }

        private static IList<string> DocumentLine(string type, GstDocumentRow row, int sign)
            => new[]
            {
                type, row.Date, row.Number, row.Party, row.Gstin, Rupees(sign * row.TaxablePaise), Rupees(sign * row.IgstPaise),
                Rupees(sign * row.CgstPaise), Rupees(sign * row.SgstPaise), Rupees(sign * row.RoundOffPaise), Rupees(sign * row.TotalPaise),
            };

        // --- What to order ---

        /// What to order, and how much, to last the given number of days at the pace of recent sales, or to bring a medicine
        /// that is at its reorder level back to twice that level. The most urgent first.
        public ProcurementReport Procurement(int salesDays = 30, int coverDays = 15)
        {
            app.RequireUser();
            // The sales window must be 7 to 365 days and the cover 1 to 180 days. A value outside
            // either range fails on its own field.
            if (salesDays < 7 || salesDays > 365) throw new AppException("Look at between 7 and 365 days of sales.", "sales_days", ErrorKind.Invalid);
            if (coverDays < 1 || coverDays > 180) throw new AppException("Order for between 1 and 180 days.", "cover_days", ErrorKind.Invalid);

            Db db = app.Db;
            // The window includes today, so salesDays = 30 starts 29 days back.
            string from = Dates.AddDays(app.Today, -(salesDays - 1));
            var report = new ProcurementReport { SalesDays = salesDays, CoverDays = coverDays, From = from };

            // Packs sold, less what came back.
            var sold = new Dictionary<long, double>();
            // Each bill line counts its quantity less every return ever made against it, whatever
            // the return's date. It is then turned into packs when sold loose. A medicine whose
            // net comes out below zero is held at 0.
            foreach (Row row in db.Query(
                @"SELECT i.medicine_id,
                         SUM((i.qty - COALESCE((SELECT SUM(r.qty) FROM bill_return_items r WHERE r.bill_item_id = i.id), 0)) * 1.0
                             / CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN i.units_per_pack ELSE 1 END) AS packs
                    FROM bill_items i JOIN bills b ON b.id = i.bill_id
                   WHERE b.created_at >= ?
                   GROUP BY i.medicine_id",
                from + " 00:00:00"))
                sold[row.Long("medicine_id")] = Math.Max(0, row.Double("packs"));

            // The supplier each medicine last came from.
            var supplierOf = new Dictionary<long, string>();
            // Rows are ordered by movement id, and each one overwrites the last, so the supplier
            // of the most recent restock wins.
            foreach (Row row in db.Query(
                @"SELECT b.medicine_id, s.name FROM stock_movements sm
                    JOIN batches b ON b.id = sm.batch_id JOIN suppliers s ON s.id = sm.supplier_id
                   WHERE sm.kind = 'restock' ORDER BY sm.id"))
                supplierOf[row.Long("medicine_id")] = row.Text("name");

            var lastCost = new Dictionary<long, long>();
            // Uses the same last-price rule as the analysis: the highest batch id with a cost.
            foreach (Row row in db.Query("SELECT medicine_id, cost_paise FROM batches WHERE cost_paise > 0 ORDER BY id"))
                lastCost[row.Long("medicine_id")] = row.Long("cost_paise");

            foreach (Medicine medicine in ActiveMedicines())
            {
                // A medicine with no sales gets 0 packs, so its pace is 0, and only the reorder
                // rule can suggest it.
                sold.TryGetValue(medicine.Id, out double packs);
                double perDay = packs / salesDays;
                // 45 packs in 30 days is 1.5 a day. Fifteen days of cover needs 22.5, rounded up
                // to 23, and with 5 in stock forCover is 18.
                int forCover = Math.Max(0, (int)Math.Ceiling(perDay * coverDays - 1e-9) - medicine.Stock);
                // With a reorder level of 10 and 5 in stock, forReorder is 15, so the suggestion
                // is the larger figure, 18. Never-stocked medicines and those without a reorder
                // level get 0 here.
                int forReorder = medicine.ReorderLevel > 0 && medicine.Stock <= medicine.ReorderLevel && !medicine.NeverStocked
                    ? medicine.ReorderLevel * 2 - medicine.Stock
                    : 0;
                int suggested = Math.Max(forCover, forReorder);
                // A medicine with nothing to order gets no line at all.
                if (suggested <= 0) continue;

                var line = new ProcurementLine
                {
                    MedicineId = medicine.Id, Name = medicine.Name, Pack = medicine.Pack ?? "", Manufacturer = medicine.Manufacturer ?? "",
                    Stock = medicine.Stock, Sold = Math.Round(packs, 1), PerDay = perDay, DaysLeft = perDay > 0 ? medicine.Stock / perDay : -1,
                    ReorderLevel = medicine.ReorderLevel, Suggested = suggested,
                };
                if (supplierOf.TryGetValue(medicine.Id, out string supplier)) line.Supplier = supplier;
                if (lastCost.TryGetValue(medicine.Id, out long cost)) line.CostPaise = cost;
                // The reason states the sales in the window and how long the stock lasts, shown as
                // at least 1 day. It also mentions the reorder rule when that rule gave the larger
                // amount.
                if (perDay > 0)
                    line.Reason = (medicine.Stock == 0 ? "Out of stock; sold " : "Sold ") + Quantity(packs) + " in " + salesDays + " days"
                        + (medicine.Stock > 0 ? ", stock lasts about " + Math.Max(1, (int)Math.Floor(line.DaysLeft)) + (line.DaysLeft < 2 ? " day" : " days") : "")
                        + (forReorder > forCover ? "; brought up to twice its reorder level of " + medicine.ReorderLevel : "");
                else
                    line.Reason = "At or below its reorder level of " + medicine.ReorderLevel + "; none sold in " + salesDays + " days";

                report.Lines.Add(line);
                // Lines without a last price are counted in WithoutPrice instead of being added to
                // the estimate.
                if (line.CostPaise > 0) report.EstimatedPaise += line.EstimatedPaise;
                else report.WithoutPrice++;
            }

            // Lines with the fewest days left come first, and those with no sales (−1) go last.
            // Ties go to the faster seller, then to the name ignoring case.
            report.Lines.Sort((a, b) =>
            {
                double aLeft = a.DaysLeft < 0 ? double.MaxValue : a.DaysLeft;
                double bLeft = b.DaysLeft < 0 ? double.MaxValue : b.DaysLeft;
                int byLeft = aLeft.CompareTo(bLeft);
                if (byLeft != 0) return byLeft;
                int byPace = b.PerDay.CompareTo(a.PerDay);
                return byPace != 0 ? byPace : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return report;
        }

        public static string ProcurementCsv(ProcurementReport report)
        {
            string[] headers =
            {
                "Product", "Pack", "Company", "In stock", "Sold in " + report.SalesDays + " days", "Sold per day", "Stock lasts (days)",
                "Order (packs)", "Last supplier", "Last purchase price", "Estimated cost",
            };
            var rows = new List<IList<string>>();
            // Days left are floored to whole days, and −1 becomes a blank cell. The price cells
            // stay blank when no last price is known.
            foreach (ProcurementLine line in report.Lines)
                rows.Add(new[]
                {
                    line.Name, line.Pack, line.Manufacturer, line.Stock.ToString(CultureInfo.InvariantCulture), Quantity(line.Sold),
                    line.PerDay.ToString("0.##", CultureInfo.InvariantCulture),
                    line.DaysLeft < 0 ? "" : Math.Floor(line.DaysLeft).ToString("0", CultureInfo.InvariantCulture),
                    line.Suggested.ToString(CultureInfo.InvariantCulture), line.Supplier,
                    line.CostPaise > 0 ? Money.Plain(line.CostPaise) : "", line.CostPaise > 0 ? Money.Plain(line.EstimatedPaise) : "",
                });
            return Csv.Write(headers, rows);
        }

        /// <summary>
        /// Whole numbers print without decimals, so 3 gives "3" and 2.5 gives "2.5". Other
        /// fractions round to one decimal, so 2.46 gives "2.5".
        /// </summary>
        private static string Quantity(double packs)
            => packs != Math.Floor(packs)
                ? packs.ToString("0.#", CultureInfo.InvariantCulture)
                : packs.ToString("0", CultureInfo.InvariantCulture);

        // --- Profit ---

        /// What the period's sales brought in against what the goods had cost, both without tax, net of returns.
        public ProfitReport Profit(string from, string to)
        {
            app.RequireUser();
            if (!Dates.TryParseDay(from, out DateTime first) || !Dates.TryParseDay(to, out DateTime last))
                throw new AppException("Choose the period.", "period", ErrorKind.Invalid);
            if (last < first) throw new AppException("The period ends before it begins.", "period", ErrorKind.Invalid);
            if ((last - first).TotalDays > 366) throw new AppException("Look at up to a year at a time.", "period", ErrorKind.Invalid);

            string start = from + " 00:00:00";
            string end = to + " 23:59:59";
            var report = new ProfitReport { From = from, To = to };
            var lines = new Dictionary<long, ProfitLine>();
            // Finds the medicine's line or creates it. The name and pack come from the first row
            // seen for that medicine.
            ProfitLine LineFor(Row source)
            {
                long medicineId = source.Long("medicine_id");
                if (!lines.TryGetValue(medicineId, out ProfitLine found))
                {
                    found = new ProfitLine { MedicineId = medicineId, Name = source.Text("medicine_name"), Pack = source.Text("pack") };
                    lines[medicineId] = found;
                }
                return found;
            }

            // PacksSold with i.qty filled in. A loose quantity becomes a fraction of a pack when
            // the pack holds more than one unit.
            string soldPacks = string.Format(PacksSold, "i.qty");
            // Sales are taxable value, without GST. Cost is batch cost times packs where the batch
            // has a cost, and the taxable value of lines without one is collected as uncosted
            // sales.
            foreach (Row row in app.Db.Query(
                @"SELECT i.medicine_id, i.medicine_name, i.pack,
                         SUM(" + soldPacks + @") AS packs,
                         SUM(i.taxable_paise) AS sales,
                         SUM(CASE WHEN bt.cost_paise > 0 THEN bt.cost_paise * (" + soldPacks + @") ELSE 0 END) AS cost,
                         SUM(CASE WHEN bt.cost_paise > 0 THEN 0 ELSE i.taxable_paise END) AS uncosted
                    FROM bill_items i JOIN bills b ON b.id = i.bill_id JOIN batches bt ON bt.id = i.batch_id
                   WHERE b.created_at BETWEEN ? AND ?
                   GROUP BY i.medicine_id",
                start, end))
            {
                ProfitLine line = LineFor(row);
                line.Packs += row.Double("packs");
                line.SalesPaise += row.Long("sales");
                line.CostPaise += (long)Math.Round(row.Double("cost"));
                line.UncostedSalesPaise += row.Long("uncosted");
            }
            // Returns are grouped by rate and batch cost, so each group's taxable part and cost
            // are taken off with the right figures. They count by the return's date, not the
            // bill's.
            foreach (Row row in app.Db.Query(
                @"SELECT i.medicine_id, i.medicine_name, i.pack, i.gst_rate_bp, bt.cost_paise,
                         SUM(" + string.Format(PacksSold, "r.qty") + @") AS packs, SUM(r.refund_paise) AS refund
                    FROM bill_return_items r JOIN bill_returns br ON br.id = r.return_id
                         JOIN bill_items i ON i.id = r.bill_item_id JOIN batches bt ON bt.id = i.batch_id
                   WHERE br.created_at BETWEEN ? AND ?
                   GROUP BY i.medicine_id, i.gst_rate_bp, bt.cost_paise",
                start, end))
            {
                ProfitLine line = LineFor(row);
                // The taxable part is backed out of the refund as in the GST working: 1120 paise
                // at 1200 basis points gives 1000.
                long taxable = Pricing.DivRound(row.Long("refund") * 10000L, 10000 + row.Int("gst_rate_bp"));
                double packs = row.Double("packs");
                line.Packs -= packs;
                line.SalesPaise -= taxable;
                // A return from a costed batch lowers the cost. One from an uncosted batch lowers
                // the uncosted sales instead.
                if (row.Long("cost_paise") > 0) line.CostPaise -= (long)Math.Round(row.Long("cost_paise") * packs);
                else line.UncostedSalesPaise -= taxable;
            }

            // A medicine with only returns in the period still gets a line, with negative packs
            // and sales.
            foreach (ProfitLine line in lines.Values)
            {
                report.Lines.Add(line);
                report.SalesPaise += line.SalesPaise;
                report.UncostedSalesPaise += line.UncostedSalesPaise;
                report.CostPaise += line.CostPaise;
            }
            // Costed sales are the sales left after uncosted sales are taken out, so they pair
            // with CostPaise.
            report.CostedSalesPaise = report.SalesPaise - report.UncostedSalesPaise;
            // Highest profit first, with ties ordered by name ignoring case.
            report.Lines.Sort((a, b) =>
            {
                int byProfit = b.ProfitPaise.CompareTo(a.ProfitPaise);
                return byProfit != 0 ? byProfit : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return report;
        }

        public static string ProfitCsv(ProfitReport report)
        {
            string[] headers = { "Product", "Pack", "Packs sold", "Sales before GST", "Cost before GST", "Profit", "Margin %", "Sales with no purchase price" };
            var rows = new List<IList<string>>();
            foreach (ProfitLine line in report.Lines)
                rows.Add(new[]
                {
                    line.Name, line.Pack, line.Packs.ToString("0.##", CultureInfo.InvariantCulture), Rupees(line.SalesPaise), Rupees(line.CostPaise),
                    Rupees(line.ProfitPaise), line.Margin.ToString("0.0", CultureInfo.InvariantCulture), Rupees(line.UncostedSalesPaise),
                });
            return Csv.Write(headers, rows);
        }

        // --- Refills ---

        /// Regular customers whose medicine runs out within the given number of days, or ran out less than a month ago.
        public List<RefillRow> Refills(int daysAhead = 7)
        {
            app.RequireUser();
            // The look-ahead must be 0 to 60 days. With 0, only medicines that run out today or
            // have already run out are listed.
            if (daysAhead < 0 || daysAhead > 60) throw new AppException("Look between 0 and 60 days ahead.", "days_ahead", ErrorKind.Invalid);
            string today = app.Today;
            string since = Dates.AddDays(today, -RefillHistoryDays);
            var rows = new List<RefillRow>();
            var visits = new List<Visit>();
            // Tracks the current customer and medicine; a change in either ends the group.
            long customerId = 0;
            long medicineId = 0;
            Row last = null;
            // Flush turns the visits gathered for one customer and medicine into a refill row, if
            // one qualifies, and then clears them. The last row read supplies the names and the
            // pack.
            void Flush()
            {
                if (last != null)
                {
                    RefillRow refill = Refill(visits, last, today, daysAhead);
                    if (refill != null) rows.Add(refill);
                }
                visits.Clear();
            }

            // A line sold by the pack stores 1 unit per pack, so its pack size comes from the medicine.
            var packSize = new Dictionary<long, int>();
            foreach (Row row in app.Db.Query("SELECT id, units_per_pack FROM medicines")) packSize[row.Long("id")] = row.Int("units_per_pack");

            // Ordered by customer, medicine and time, so each pair's visits arrive together and in
            // order. The join to customers leaves out bills with no matching customer.
            foreach (Row row in app.Db.Query(
                @"SELECT b.customer_id, c.name AS customer_name, c.mobile, i.medicine_id, i.medicine_name, i.pack,
                         substr(b.created_at, 1, 10) AS day, i.qty, i.sold_loose, i.units_per_pack, i.counsel_times, i.unit_name
                    FROM bill_items i JOIN bills b ON b.id = i.bill_id JOIN customers c ON c.id = b.customer_id
                   WHERE b.created_at >= ?
                   ORDER BY b.customer_id, i.medicine_id, b.created_at, i.id",
                since + " 00:00:00"))
            {
                // The first row always starts a group. Flush then finds no row yet and adds
                // nothing.
                if (row.Long("customer_id") != customerId || row.Long("medicine_id") != medicineId)
                {
                    Flush();
                    customerId = row.Long("customer_id");
                    medicineId = row.Long("medicine_id");
                }
                last = row;
                // A units_per_pack below 1 is treated as 1.
                int perPack = Math.Max(1, row.Bool("sold_loose") ? row.Int("units_per_pack") : packSize.GetValueOrDefault(row.Long("medicine_id"), 1));
                bool loose = row.Bool("sold_loose");
                // Everything is turned into units: 2 packs of 10 make 20 units, and 15 loose make
                // 15.
                int units = loose ? row.Int("qty") : row.Int("qty") * perPack;
                string day = row.Text("day");
                if (visits.Count > 0 && visits[visits.Count - 1].Day == day)
                {
                    // Lines bought on the same day count as one visit.
                    Visit visit = visits[visits.Count - 1];
                    visit.Units += units;
                    // Qty grows only when a line is sold the same way as the day's first line, so
                    // the quantity text stays in one kind of unit.
                    visit.Qty += loose == visit.Loose ? row.Int("qty") : 0;
                    // The last non-empty instruction of the day wins.
                    if (row.Text("counsel_times").Length > 0) visit.Times = row.Text("counsel_times");
                }
                else
                {
                    visits.Add(new Visit { Day = day, Units = units, Qty = row.Int("qty"), Loose = loose, PerPack = perPack, Times = row.Text("counsel_times") });
                }
            }
            // The final customer and medicine are flushed after the loop, since no later row
            // changes the pair.
            Flush();

            // Soonest to run out comes first, including those already past, then ties go by
            // customer and by medicine, ignoring case.
            rows.Sort((a, b) =>
            {
                int byDays = a.DaysLeft.CompareTo(b.DaysLeft);
                if (byDays != 0) return byDays;
                int byCustomer = string.Compare(a.CustomerName, b.CustomerName, StringComparison.OrdinalIgnoreCase);
                return byCustomer != 0 ? byCustomer : string.Compare(a.MedicineName, b.MedicineName, StringComparison.OrdinalIgnoreCase);
            });
            return rows;
        }

        /// When the last purchase runs out: from the doses a day where they are known, otherwise from how often it is bought.
        private static RefillRow Refill(List<Visit> visits, Row last, string today, int daysAhead)
        {
            // A single visit gives no pattern, so at least two visit days are needed.
            if (visits.Count < 2) return null;
            Visit latest = visits[visits.Count - 1];
            // The dose count is used only when a pack holds more than one unit.
            double doses = latest.PerPack > 1 ? DosesPerDay(latest.Times) : 0;
            int lasts;
            string basis;
            if (doses > 0)
            {
                // 30 units taken twice a day last 15 days. 4 units taken once a week last 28 days.
                lasts = (int)Math.Ceiling(latest.Units / doses);
                basis = latest.Times.ToLowerInvariant() + ", " + latest.Units.ToString(CultureInfo.InvariantCulture) + " bought";
            }
            else
            {
                // Otherwise the mean gap between visits is used. Visits on day 1, day 31 and day
                // 61 give 60 / 2 = 30 days.
                lasts = (int)Math.Round((double)Dates.DaysBetween(visits[0].Day, latest.Day) / (visits.Count - 1));
                basis = "buys it about every " + lasts.ToString(CultureInfo.InvariantCulture) + " days";
            }
            // An estimate under 2 days, or longer than the look-back period, gives no row.
            if (lasts < 2 || lasts > RefillHistoryDays) return null;

            string runsOut = Dates.AddDays(latest.Day, lasts);
            int daysLeft = Dates.DaysBetween(today, runsOut);
            // The row is kept only if the medicine runs out within daysAhead from today or ran out
            // at most 30 days ago.
            if (daysLeft > daysAhead || daysLeft < -30) return null;

            string unit = last.Text("unit_name");
            string pack = last.Text("pack");
            // Loose sales read like "15 tablets" or "1 unit". Packs read like "2 × 10 tablets"
            // when a pack label exists, or "2 packs" when it does not.
            string quantity = latest.Loose
                ? latest.Qty.ToString(CultureInfo.InvariantCulture) + " " + (unit.Length > 0 ? unit : "unit") + (latest.Qty == 1 ? "" : "s")
                : latest.Qty.ToString(CultureInfo.InvariantCulture) + (pack.Length > 0 ? " × " + pack : latest.Qty == 1 ? " pack" : " packs");
            return new RefillRow
            {
                CustomerId = last.Long("customer_id"), CustomerName = last.Text("customer_name"), Mobile = last.Text("mobile"),
                MedicineId = last.Long("medicine_id"), MedicineName = last.Text("medicine_name"), Pack = pack,
                LastBought = latest.Day, LastQty = quantity, Times = visits.Count, RunsOutOn = runsOut, DaysLeft = daysLeft, Basis = basis,
            };
        }

        /// The doses a day a counselling instruction stands for; 0 when it cannot be told.
        internal static double DosesPerDay(string times)
        {
            // Matches a fixed set of phrases after trimming and lower-casing. Anything else gives
            // 0, which makes Refill fall back to the gaps between purchases.
            switch ((times ?? "").Trim().ToLowerInvariant())
            {
                case "once a day": return 1;
                case "twice a day": return 2;
                case "3 times a day": return 3;
                case "every 8 hours": return 3;
                case "4 times a day": return 4;
                case "every 6 hours": return 4;
                case "once a week": return 1d / 7;
                default: return 0;
            }
        }

        public static string RefillsCsv(List<RefillRow> rows)
        {
            string[] headers = { "Customer", "Mobile", "Medicine", "Pack", "Last bought", "Quantity", "Times bought", "Runs out on", "Days left", "Worked out from" };
            var lines = new List<IList<string>>();
            foreach (RefillRow row in rows)
                lines.Add(new[]
                {
                    row.CustomerName, row.Mobile, row.MedicineName, row.Pack, row.LastBought, row.LastQty,
                    row.Times.ToString(CultureInfo.InvariantCulture), row.RunsOutOn, row.DaysLeft.ToString(CultureInfo.InvariantCulture), row.Basis,
                });
            return Csv.Write(headers, lines);
        }

        // --- The Schedule H1 and X register ---

        public static readonly string[] RegisterSchedules = { "all", "H1", "X" };

        private static readonly string[] RegisterColumns =
        {
            "Date", "Bill no", "Schedule", "Medicine", "Composition", "Manufacturer", "Pack", "Batch", "Expiry", "Quantity", "Returned",
            "Patient", "Patient address", "Age", "Gender", "Mobile", "ID proof", "Doctor", "Doctor address", "Doctor reg. no.",
            "Prescription date", "Prescription copy kept", "Sold by",
        };

        /// Every sale of a Schedule H1 or X medicine between two days, this month by default.
        public ScheduleRegister ScheduleRegister(string from = null, string to = null, string schedule = "all")
        {
            app.RequireUser();
            var check = new Check();
            string today = app.Today;
            // Defaults to the first day of this month through today.
            string fromDay = check.Date("from", "From date", from, false, Dates.FirstOfMonth(today));
            string toDay = check.Date("to", "To date", to, false, today);
            if (string.CompareOrdinal(fromDay, toDay) > 0) throw check.Fail("from", "The start date is after the end date.", ErrorKind.Invalid);
            // The schedule must be "all", "H1" or "X", and defaults to "all".
            string chosen = check.Choice("schedule", "Schedule", schedule, RegisterSchedules, "all");
            var register = new ScheduleRegister { From = fromDay, To = toDay, Schedule = chosen };

            var args = new List<object>();
            string filter;
            // With "all" the filter has no placeholder. Otherwise the schedule is added before the
            // two dates, so the arguments match the ? marks in order.
            if (chosen == "all")
            {
                filter = "i.schedule IN ('H1', 'X')";
            }
            else
            {
                filter = "i.schedule = ?";
                args.Add(chosen);
            }
            args.Add(fromDay + " 00:00:00");
            args.Add(toDay + " 23:59:59");

            // returned sums every return ever made against the line. The LEFT JOINs keep lines
            // whose medicine or user record is gone; those fields come back null and are read with
            // Str.
            foreach (Row row in app.Db.Query(
                @"SELECT b.id AS bill_id, b.bill_no, b.created_at, b.customer_name, b.customer_mobile, b.patient_name,
                          b.patient_address, b.patient_age, b.patient_gender, b.patient_id_type, b.patient_id_number,
                          b.doctor_name, b.doctor_address, b.doctor_reg_no, b.prescription_date, b.prescription_copy_kept,
                          i.schedule, i.medicine_name, i.pack, i.batch_no, i.expiry_date, i.qty, i.sold_loose, i.unit_name,
                          m.generic_name, m.manufacturer, u.name AS sold_by,
                          (SELECT COALESCE(SUM(r.qty), 0) FROM bill_return_items r WHERE r.bill_item_id = i.id) AS returned
                     FROM bill_items i
                     JOIN bills b ON b.id = i.bill_id
                     LEFT JOIN medicines m ON m.id = i.medicine_id
                     LEFT JOIN users u ON u.id = b.user_id
                    WHERE " + filter + @" AND b.created_at >= ? AND b.created_at <= ?
                    ORDER BY b.created_at, i.id",
                args.ToArray()))
            {
                bool loose = row.Bool("sold_loose");
                string unit = row.Text("unit_name").Length > 0 ? row.Text("unit_name") : "unit";
                int qty = row.Int("qty");
                int returned = row.Int("returned");
                // When no patient name was recorded, the customer's name is used as the patient.
                string patient = row.Text("patient_name");
                string idType = row.Text("patient_id_type");
                register.Entries.Add(new RegisterEntry
                {
                    BillId = row.Long("bill_id"), BillNo = row.Text("bill_no"), SoldAt = row.Text("created_at"), Schedule = row.Text("schedule"),
                    MedicineName = row.Text("medicine_name"), GenericName = row.Str("generic_name") ?? "", Manufacturer = row.Str("manufacturer") ?? "",
                    Pack = row.Text("pack"), BatchNo = row.Text("batch_no"), ExpiryDate = row.Text("expiry_date"),
                    Quantity = Count(qty, loose, unit), Returned = returned > 0 ? Count(returned, loose, unit) : "",
                    PatientName = patient.Length > 0 ? patient : row.Text("customer_name"), PatientAddress = row.Text("patient_address"),
                    PatientAge = row.Text("patient_age"), PatientGender = row.Text("patient_gender"), PatientMobile = row.Text("customer_mobile"),
                    PatientId = idType.Length > 0 ? idType + " " + row.Text("patient_id_number") : "",
                    DoctorName = row.Text("doctor_name"), DoctorAddress = row.Text("doctor_address"), DoctorRegNo = row.Text("doctor_reg_no"),
                    PrescriptionDate = row.Text("prescription_date"), PrescriptionCopyKept = row.Bool("prescription_copy_kept"),
                    SoldBy = row.Str("sold_by") ?? "",
                });
            }
            return register;
        }

        /// <summary>
        /// Loose quantities carry the unit, as in "3 tablets". Pack quantities are a bare number.
        /// </summary>
        private static string Count(int qty, bool loose, string unit)
            => loose ? qty + " " + TextUtil.Plural(qty, unit) : qty.ToString(CultureInfo.InvariantCulture);

        private static string[] RegisterCells(RegisterEntry e)
            => new[]
            {
                e.SoldAt, e.BillNo, e.Schedule, e.MedicineName, e.GenericName, e.Manufacturer, e.Pack, e.BatchNo, Dates.ExpiryLabel(e.ExpiryDate),
                e.Quantity, e.Returned, e.PatientName, e.PatientAddress, e.PatientAge, e.PatientGender, e.PatientMobile, e.PatientId,
                e.DoctorName, e.DoctorAddress, e.DoctorRegNo, e.PrescriptionDate, e.PrescriptionCopyKept ? "Yes" : "No", e.SoldBy,
            };

        /// The register as CSV. A cell that starts like a formula is kept as text.
        public string ScheduleRegisterCsv(ScheduleRegister register)
        {
            // Written cell by cell instead of through Csv.Write, so that every cell gets the
            // leading-character check below. The header row is joined as it stands.
            var file = new StringBuilder();
            file.Append(string.Join(",", RegisterColumns)).Append("\r\n");
            foreach (RegisterEntry entry in register.Entries)
            {
                string[] cells = RegisterCells(entry);
                for (int n = 0; n < cells.Length; n++)
                {
                    if (n > 0) file.Append(',');
                    string cell = cells[n] ?? "";
                    // A cell starting with =, +, - or @ gets a leading apostrophe, so a
                    // spreadsheet shows it as text; "-5" becomes "'-5".
                    if (cell.Length > 0 && "=+-@".IndexOf(cell[0]) >= 0) cell = "'" + cell;
                    // After that, a cell holding a comma, quote or line break is wrapped in
                    // quotes, with inner quotes doubled.
                    if (cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) cell = "\"" + cell.Replace("\"", "\"\"") + "\"";
                    file.Append(cell);
                }
                file.Append("\r\n");
            }
            return file.ToString();
        }

        /// The register as a page to print on A4 landscape, with room for the pharmacist's signature.
        public string ScheduleRegisterHtml(ScheduleRegister register)
        {
            // Reads the store row with id 1. When it is missing, the store line under the title is
            // left out.
            Row store = app.Db.QueryOne("SELECT store_name, address, licence_number, pci_reg_number FROM store WHERE id = 1");
            string title = (register.Schedule == "all" ? "Schedule H1 and X" : "Schedule " + register.Schedule) + " register";
            var html = new StringBuilder();
            // The page calls window.print when it loads, so opening it goes straight to printing.
            html.Append("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>").Append(Esc(title))
                .Append("</title>\n<style>\n@page { size: A4 landscape; margin: 10mm; }\n")
                .Append("body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 8.5pt; color: #111; }\n")
                .Append("h1 { font-size: 14pt; margin: 0 0 1mm 0; } .sub { color: #444; margin-bottom: 4mm; }\n")
                .Append("table { border-collapse: collapse; width: 100%; } th, td { border: 0.5pt solid #777; padding: 1.2mm 1.5mm; vertical-align: top; text-align: left; }\n")
                .Append("th { background: #eef3f2; font-size: 7.8pt; } tr { page-break-inside: avoid; } .n { white-space: nowrap; }\n")
                .Append(".sign { margin-top: 12mm; text-align: right; } @media print { .noprint { display: none; } }\n</style></head>\n<body onload=\"window.print()\">\n");
            html.Append("<h1>").Append(Esc(title)).Append("</h1>\n<div class=\"sub\">");
            if (store != null)
                html.Append("<b>").Append(Esc(store.Text("store_name"))).Append("</b> &middot; ").Append(Esc(store.Text("address")))
                    .Append(" &middot; Drug licence ").Append(Esc(store.Text("licence_number")))
                    .Append(store.Text("pci_reg_number").Length > 0 ? " &middot; PCI reg. " + Esc(store.Text("pci_reg_number")) : "")
                    .Append("<br>");
            html.Append(Esc(Dates.Pretty(register.From))).Append(" to ").Append(Esc(Dates.Pretty(register.To))).Append(" &middot; ")
                .Append(register.Entries.Count.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(TextUtil.Plural(register.Entries.Count, "entry", "entries")).Append("</div>\n");
            // There are 11 columns, matching the colspan of the row shown for an empty period.
            html.Append("<table>\n<thead><tr><th>#</th><th>Date</th><th>Bill</th><th>Sch.</th><th>Medicine</th><th>Batch / expiry</th><th>Qty</th>")
                .Append("<th>Patient</th><th>Prescribed by</th><th>Prescription</th><th>Sold by</th></tr></thead>\n<tbody>\n");
            int number = 0;
            foreach (RegisterEntry entry in register.Entries)
            {
                number++;
                html.Append("<tr><td>").Append(number.ToString(CultureInfo.InvariantCulture))
                    .Append("</td><td class=\"n\">").Append(Esc(Dates.PrettyStamp(entry.SoldAt)))
                    .Append("</td><td class=\"n\">").Append(Esc(entry.BillNo))
                    .Append("</td><td>").Append(Esc(entry.Schedule))
                    .Append("</td><td><b>").Append(Esc(entry.MedicineName)).Append("</b>").Append(Line(entry.GenericName)).Append(Line(entry.Manufacturer))
                    .Append("</td><td class=\"n\">").Append(Esc(entry.BatchNo)).Append("<br>").Append(Esc(Dates.ExpiryLabel(entry.ExpiryDate)))
                    .Append("</td><td class=\"n\">").Append(Esc(entry.Quantity))
                    .Append(entry.Returned.Length > 0 ? "<br>(" + Esc(entry.Returned) + " returned)" : "")
                    .Append("</td><td><b>").Append(Esc(entry.PatientName)).Append("</b>")
                    .Append(Line(entry.PatientAge.Length > 0 ? entry.PatientAge + " years" + (entry.PatientGender.Length > 0 ? ", " + entry.PatientGender : "") : ""))
                    .Append(Line(entry.PatientAddress)).Append(Line(entry.PatientMobile)).Append(Line(entry.PatientId))
                    .Append("</td><td><b>").Append(Esc(entry.DoctorName)).Append("</b>")
                    .Append(Line(entry.DoctorRegNo.Length > 0 ? "Reg. No. " + entry.DoctorRegNo : "")).Append(Line(entry.DoctorAddress))
                    .Append("</td><td>").Append(Esc(entry.PrescriptionDate.Length > 0 ? Dates.Pretty(entry.PrescriptionDate) : ""))
                    .Append(Line(entry.PrescriptionCopyKept ? "Copy kept" : ""))
                    .Append("</td><td>").Append(Esc(entry.SoldBy)).Append("</td></tr>\n");
            }
            if (register.Entries.Count == 0)
                html.Append("<tr><td colspan=\"11\">No Schedule H1 or X medicine was sold in this period.</td></tr>\n");
            html.Append("</tbody>\n</table>\n<div class=\"sign\">Signature of the registered pharmacist: ______________________</div>\n</body></html>\n");
            return html.ToString();
        }

        /// <summary>
        /// Blank text adds nothing. Other text goes on a new line, escaped.
        /// </summary>
        private static string Line(string text) => string.IsNullOrWhiteSpace(text) ? "" : "<br>" + Esc(text);

        /// <summary>
        /// &amp; is replaced first, so the entities added after it are not escaped a second time.
        /// </summary>
        private static string Esc(string text)
            => (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// One line of stock bought, or of the cost of what was sold.
        private sealed class Spend
        {
            public long MedicineId;
            public string Name;
            public int RateBp;
            /// <summary>
            /// Taxable value plus GST, in paise.
            /// </summary>
            public long Paise;
            public long Gst;
            public string Day;
            public string Supplier;
            /// <summary>
            /// The purchase id, used to count distinct invoices. It stays 0 for cost-of-sales
            /// lines.
            /// </summary>
            public long Doc;
        }

        /// What a customer bought of one medicine on one day.
        private sealed class Visit
        {
            public string Day;
            /// <summary>
            /// All units bought that day, across every line.
            /// </summary>
            public int Units;
            /// <summary>
            /// Quantity in the kind of unit of the day's first line, loose or packs.
            /// </summary>
            public int Qty;
            public bool Loose;
            /// <summary>
            /// Units per pack of the day's first line. Above 1, the dose rule can be used.
            /// </summary>
            public int PerPack;
            /// <summary>
            /// The last non-empty dosing instruction seen that day.
            /// </summary>
            public string Times;
        }
    }
}
