/*
 * Reads medicines and batches through Db and turns the rows into Medicine, ExpiringBatch and Batch
 * objects, comparing every expiry with a today string that the caller supplies. MedicinesWithStock
 * folds all of a medicine's batches into its figures in one grouped query, and Totals adds those
 * figures up without going back to the database. The expiring and sellable lists read batches
 * directly, and whether unreviewed batches come back blocked depends on the settings value checked
 * by BatchDetailsRequired. Dates are compared as strings in SQL, so they order correctly only when
 * today and expiry_date use the same sortable form.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    /// <summary>
    /// Inventory reads the whole app agrees on. The medicine queries decorate
    /// every medicine with its LIVE stock / expiry / value (only unexpired qty
    /// counts), so they live here rather than in one screen's controller.
    /// A module that needs a rollup across areas (dashboard, inventory, backup)
    /// uses these — it never re-implements the batch aggregation.
    /// </summary>
    public static class StockQueries
    {
        /// <summary>
        /// ?1 is today in every CASE, and &gt;= keeps a batch that expires today counted as live.
        /// The LEFT JOIN keeps medicines that have no batches; their NULL sums become 0 and
        /// next_expiry stays NULL. Loose units are valued at a pro-rata share of the pack price,
        /// for example 2 packs plus 3 loose at cost 1200 with 10 units per pack gives 2*1200 +
        /// 3*1200/10 = 2760. Batches at or past the fixed upper expiry bound never become
        /// next_expiry, and unchecked_stock counts whatever the expiry.
        /// </summary>
        private const string MedicineStockSql =
@"
SELECT m.*,
       COALESCE(SUM(CASE WHEN b.expiry_date >= ?1 THEN b.qty END), 0) AS stock,
       COALESCE(SUM(CASE WHEN b.expiry_date >= ?1 THEN b.loose_qty END), 0) AS loose_stock,
       COALESCE(SUM(CASE WHEN b.expiry_date <  ?1 THEN b.qty END), 0) AS expired_stock,
       MIN(CASE WHEN (b.qty > 0 OR b.loose_qty > 0) AND b.expiry_date >= ?1 AND b.unchecked = 0 AND b.expiry_date < '2099-12-31'
                THEN b.expiry_date END) AS next_expiry,
       COALESCE(SUM(CASE WHEN b.unchecked = 1 THEN b.qty END), 0) AS unchecked_stock,
       COUNT(b.id) AS batches_ever,
       COALESCE(SUM(CASE WHEN b.expiry_date >= ?1
                         THEN b.qty * b.cost_paise + b.loose_qty * b.cost_paise / m.units_per_pack END), 0) AS stock_cost_paise,
       COALESCE(SUM(CASE WHEN b.expiry_date >= ?1
                         THEN b.qty * b.mrp_paise + b.loose_qty * b.mrp_paise / m.units_per_pack END), 0) AS stock_mrp_paise,
       COALESCE(SUM(CASE WHEN b.expiry_date <  ?1 THEN b.qty * b.cost_paise END), 0) AS expired_cost_paise,
       COUNT(CASE WHEN (b.qty > 0 OR b.loose_qty > 0) AND b.expiry_date >= ?1 THEN 1 END) AS batch_count
  FROM medicines m
  LEFT JOIN batches b ON b.medicine_id = m.id
 WHERE {0}
 GROUP BY m.id
 ORDER BY m.name, m.pack";

        /// <summary>All medicines with their computed stock. The medicine-side
        /// SQL `WHERE` clause fragment (`{0}`) defaults to matching everything.</summary>
        public static List<Medicine> MedicinesWithStock(Db db, string today, string where = "1 = 1",
                                                  params object[] whereArgs)
        {
            // today goes first so that it binds to ?1. Plain ? placeholders in the where fragment
            // then number from 2 onwards, because they follow ?1 in the text.
            object[] allArgs = new object[1 + (whereArgs == null ? 0 : whereArgs.Length)];
            allArgs[0] = today;
            if (whereArgs != null) whereArgs.CopyTo(allArgs, 1);
            List<Medicine> result = new List<Medicine>();
            foreach (Row row in db.Query(string.Format(MedicineStockSql, where), allArgs))
                result.Add(Medicine.FromRow(row));
            return result;
        }

        /// <summary>Expiry report: reviewed batches with stock that expire
        /// within `withinDays` of today.</summary>
        public static List<ExpiringBatch> ExpiringBatches(Db db, string today, int withinDays, int limit = 0)
        {
            // ?2 is the cutoff. There is no lower bound, so already expired batches appear with a
            // negative days_left, such as -5 for one that expired five days ago. The value columns
            // count full packs only.
            string sql =
@"
SELECT b.id, b.batch_no, b.expiry_date, b.qty, b.loose_qty, b.mrp_paise, b.cost_paise,
       b.qty * b.cost_paise AS value_cost_paise, b.qty * b.mrp_paise AS value_mrp_paise,
       CAST(julianday(b.expiry_date) - julianday(?1) AS INTEGER) AS days_left,
       m.id AS medicine_id, m.name AS medicine_name, m.pack, m.form, m.schedule
  FROM batches b
  JOIN medicines m ON m.id = b.medicine_id
 WHERE (b.qty > 0 OR b.loose_qty > 0) AND b.expiry_date <= ?2 AND b.unchecked = 0
 ORDER BY b.expiry_date, m.name";
            // A limit of zero or below returns every matching batch.
            if (limit > 0) sql += " LIMIT " + limit;
            // The cutoff is inclusive because the query uses <=.
            string cutoff = Dates.AddDays(today, withinDays);
            List<ExpiringBatch> result = new List<ExpiringBatch>();
            foreach (Row row in db.Query(sql, today, cutoff)) result.Add(ExpiringBatch.FromRow(row));
            return result;
        }

        /// <summary>Batches that can be sold: in stock, not expired; unreviewed
        /// batches are marked blocked while batch details are required.</summary>
        public static List<Batch> SellableBatches(Db db, long medicineId, string today)
        {
            List<Batch> batches = new List<Batch>();
            // Earliest expiry comes first, and ties fall back to the insertion id.
            foreach (Row row in db.Query(
                "SELECT * FROM batches WHERE medicine_id = ? AND (qty > 0 OR loose_qty > 0) AND expiry_date >= ? ORDER BY expiry_date, id",
                medicineId, today))
                batches.Add(Batch.FromRow(row));
            // An unchecked batch with batch/expiry NOT turned off is still under
            // review — block it regardless of stock. With details off, the
            // unchecked flag is disarmed and stock stands in for the review.
            if (batches.Exists(batch => batch.Unchecked) && BatchDetailsRequired(db))
                foreach (Batch batch in batches)
                    batch.Blocked = batch.Unchecked;
            // If no batch is unchecked, or both details are optional, Blocked stays as
            // Batch.FromRow set it.
            return batches;
        }

        /// <summary>Is the batch/expiry capture required (not both listed as optional)?
        /// Reads restock_core_optional.</summary>
        public static bool BatchDetailsRequired(Db db)
        {
            // Commas around the value let each name match only as a whole item: "batch_no,expiry"
            // becomes ",batch_no,expiry," and returns false, while "batch_no, expiry" misses
            // ",expiry," and returns true. If ScalarString yields null, the concatenation treats
            // it as empty and details count as required.
            string opt = "," + db.ScalarString("SELECT value FROM settings WHERE key = ?", OptionalDetailsKey) + ",";
            return opt.IndexOf(",batch_no,", StringComparison.Ordinal) < 0
                || opt.IndexOf(",expiry,", StringComparison.Ordinal) < 0;
        }

        public static int NearExpiryDays(Db db)
        {
            Row row = db.QueryOne("SELECT near_expiry_days FROM store WHERE id = 1");
            // Falls back to 90 days when the store row with id 1 is absent.
            return row != null ? row.Int("near_expiry_days") : 90;
        }

        public static InventoryTotals Totals(List<Medicine> medicines)
        {
            // Sums figures already computed per medicine, so a filtered list gives totals for that
            // subset only.
            InventoryTotals totals = new InventoryTotals();
            foreach (Medicine medicine in medicines)
            {
                totals.Medicines++;
                totals.Units += medicine.Stock;
                totals.StockCostPaise += medicine.StockCostPaise;
                totals.StockMrpPaise += medicine.StockMrpPaise;
                totals.ExpiredUnits += medicine.ExpiredStock;
                totals.ExpiredCostPaise += medicine.ExpiredCostPaise;
                if (medicine.Status == StockStatus.Low && !medicine.NeverStocked) totals.LowStock++;
            }
            return totals;
        }

        /// <summary>
        /// The settings value is read as a comma-separated list of optional detail names.
        /// </summary>
        public const string OptionalDetailsKey = "restock_core_optional";
    }
}
