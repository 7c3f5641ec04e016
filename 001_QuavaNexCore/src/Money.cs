/*
 * Turns paise into text: Format for display with the rupee symbol and Indian digit grouping
 * ("₹1,00,000.00"), Input and Plain for a form field or a spreadsheet cell ("21.50", invariant
 * culture, no symbol), and Percent for a rate held in basis points ("12.5", no sign). The symbol is
 * set by the UI to "₹" or, where the font lacks it, "Rs. ".
 */
using System;
using System.Globalization;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>
    /// Money is held as long paise everywhere; this is the one place it becomes text.
    /// </summary>
    public static class Money
    {
        /// <summary>What Format puts before the rupees: "₹" or "Rs. ".</summary>
        public static string Symbol { get; set; } = "₹";

        /// <summary>
        /// For display: 10000 gives "₹100.00", 10000000 gives "₹1,00,000.00" and -50 gives
        /// "-₹0.50".
        /// </summary>
        public static string Format(long paise)
        {
            ulong whole = (ulong)Math.Abs((decimal)paise) / 100;
            long fraction = Math.Abs(paise % 100);
            string digits = whole.ToString(CultureInfo.InvariantCulture);
            StringBuilder grouped = new StringBuilder();
            // The last three digits stand together, and every two before them (Indian grouping).
            int head = digits.Length > 3 ? digits.Length - 3 : 0;
            for (int i = 0; i < head; i++)
            {
                grouped.Append(digits[i]);
                if ((head - i - 1) % 2 == 0) grouped.Append(',');
            }
            grouped.Append(digits, head, digits.Length - head);
            return (paise < 0 ? "-" : "") + Symbol + grouped + "." + fraction.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>As a form field holds it, so Check.Money reads it back: 2150 gives "21.50".</summary>
        public static string Input(long paise) => ReportService.Rupees(paise);

        /// <summary>A figure for a spreadsheet cell, without the symbol: 2150 gives "21.50".</summary>
        public static string Plain(long paise) => ReportService.Rupees(paise);

        /// <summary>Basis points as a percent without the sign: 1200 gives "12", 1250 gives "12.5".</summary>
        public static string Percent(int basisPoints) => ReportService.RateText(basisPoints);
    }
}
