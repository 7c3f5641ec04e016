/*
 * The sale's arithmetic in whole paise. MRP includes GST, so a line's tax is backed out of what is
 * charged rather than added on top. Rounding is to the nearest paisa with halves away from zero
 * (as Check.Money rounds typed amounts), and a bill's total is rounded to the whole rupee with the
 * difference kept as its round-off. LooseTake works out one batch's part of a loose sale.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    /// <summary>
    /// Pure pricing rules: no database, no session.
    /// </summary>
    public static class Pricing
    {
        /// <summary>
        /// numerator / denominator rounded to the nearest whole number, halves away from zero:
        /// 1120 * 10000 / 11200 gives 1000. The denominator is positive.
        /// </summary>
        public static long DivRound(long numerator, long denominator)
        {
            long half = denominator / 2;
            return numerator >= 0 ? (numerator + half) / denominator : -((-numerator + half) / denominator);
        }

        /// <summary>
        /// The MRP of one unit as a line sells it: the pack MRP over the units in the pack, rounded;
        /// with 1 it is the pack MRP.
        /// </summary>
        public static long UnitMrp(long mrpPaise, int unitsPerPack)
        {
            return DivRound(mrpPaise, Math.Max(1, unitsPerPack));
        }

        /// <summary>
        /// One batch's share of a line. Gross is the MRP value of qty units; the seller's own unit
        /// price (when above 0) or else the item discount brings it down, then the bill discount;
        /// Net is what is charged, and its GST is backed out at the medicine's rate.
        /// </summary>
        public static LineAmounts Sale(long mrpPaise, int qty, int unitsPerPack, long pricePaise, int discountBp, int billDiscountBp, int gstRateBp)
        {
            long gross = DivRound(mrpPaise * qty, Math.Max(1, unitsPerPack));
            long afterItem = pricePaise > 0
                ? Math.Min(gross, pricePaise * qty)
                : gross - DivRound(gross * discountBp, 10000);
            long net = afterItem - DivRound(afterItem * billDiscountBp, 10000);
            long taxable = DivRound(net * 10000, 10000 + gstRateBp);
            return new LineAmounts { Gross = gross, Discount = gross - net, Taxable = taxable, Gst = net - taxable, Net = net };
        }

        /// <summary>
        /// The bill's sums: Total is the lines' net rounded to the whole rupee, RoundOff the
        /// difference (negative when rounded down). An empty list gives zeros.
        /// </summary>
        public static BillTotals Totals(List<LineAmounts> lines)
        {
            BillTotals totals = new BillTotals();
            long net = 0;
            foreach (LineAmounts line in lines)
            {
                totals.Gross += line.Gross;
                totals.Discount += line.Discount;
                totals.Taxable += line.Taxable;
                totals.Gst += line.Gst;
                net += line.Net;
            }
            totals.Total = DivRound(net, 100) * 100;
            totals.RoundOff = totals.Total - net;
            return totals;
        }
    }

    /// <summary>
    /// One batch's part of a loose sale: loose units go first, then whole packs are opened.
    /// </summary>
    public struct LooseTake
    {
        /// <summary>Units this batch gives.</summary>
        public int Taken;
        /// <summary>Packs opened for them (never more than the batch holds).</summary>
        public int PacksOpened;
        /// <summary>Loose units the batch holds afterwards.</summary>
        public int LooseAfter;

        /// <summary>
        /// Six tablets from a batch of 2 strips of 15 and none loose: 6 taken, 1 strip opened, 9
        /// loose after.
        /// </summary>
        public static LooseTake From(int packs, int looseUnits, int unitsPerPack, int wantedUnits)
        {
            int perPack = Math.Max(1, unitsPerPack);
            int taken = (int)Math.Min((long)wantedUnits, looseUnits + (long)packs * perPack);
            int fromPacks = Math.Max(0, taken - looseUnits);
            int opened = Math.Min(packs, (fromPacks + perPack - 1) / perPack);
            return new LooseTake { Taken = taken, PacksOpened = opened, LooseAfter = looseUnits + opened * perPack - taken };
        }
    }
}
