/*
 * Supplies the current time through IClock, either live or fixed. Converts between DateTime and
 * the two string shapes the program stores, and builds the short labels shown on screen. Parsing
 * always uses the invariant culture, so Windows regional settings cannot change any result.
 */
using System;
using System.Globalization;

namespace QuavaNex.Core
{
    /// <summary>The real local clock. .NET's DateTime.Now follows the Windows time zone.</summary>
    public sealed class SystemClock : IClock
    {
        public DateTime Now { get { return DateTime.Now; } }
    }

    /// <summary>
    /// Time here moves only when told: Now is set directly or pushed forward with Advance, so
    /// date-dependent code gives repeatable results.
    /// </summary>
    public sealed class FixedClock : IClock
    {
        public FixedClock(DateTime now) { Now = now; }
        public DateTime Now { get; set; }
        public void Advance(TimeSpan by) { Now = Now + by; }
    }

    /// <summary>
    /// Dates travel as one of two exact shapes: "yyyy-MM-dd" for days and
    /// "yyyy-MM-dd HH:mm:ss" for moments. They sort alphabetically in the same
    /// order as chronologically, so comparisons can stay on strings.
    /// </summary>
    public static class Dates
    {
        /// <summary>
        /// Stored in place of a real expiry; ExpiryLabel shows it as a dash.
        /// </summary>
        public const string NoExpiry = "2099-12-31";

        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        /// <summary>
        /// The day comes before the month in every typed shape, so 9/3/26 is 9 March, never 3
        /// September.
        /// </summary>
        static readonly string[] TypedDayFormats = { "yyyy-MM-dd", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d-M-yy" };

        public static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss", Invariant);
        public static string Day(DateTime time) => time.ToString("yyyy-MM-dd", Invariant);

        /// <summary>
        /// Only the first ten characters are read, so a full stamp also parses as its day.
        /// </summary>
        public static DateTime ParseDay(string isoDay) => DateTime.ParseExact(isoDay.Substring(0, 10), "yyyy-MM-dd", Invariant);
        public static DateTime ParseStamp(string stamp) => DateTime.ParseExact(stamp, "yyyy-MM-dd HH:mm:ss", Invariant);
        public static bool TryParseDay(string text, out DateTime day) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out day);

        /// <summary>
        /// Date the pharmacist typed, in any natural day/month/year shape:
        /// 2026-09-30, 30/09/2026, 30-09-2026, 30.09.2026, 9/3/26.
        /// </summary>
        public static bool TryParseTyped(string text, out DateTime day)
        {
            return DateTime.TryParseExact((text ?? "").Trim(), TypedDayFormats, Invariant, DateTimeStyles.None, out day);
        }

        public static string AddDays(string isoDay, int days) => Day(ParseDay(isoDay).AddDays(days));

        /// <summary>
        /// Both days are at midnight, so TotalDays is whole. The result is negative when to is
        /// earlier: 2026-10-01 to 2026-09-30 gives -1.
        /// </summary>
        public static int DaysBetween(string fromIsoDay, string toIsoDay) =>
            (int)(ParseDay(toIsoDay) - ParseDay(fromIsoDay)).TotalDays;

        /// <summary>
        /// Rewrites only the day digits: "2026-09-30" gives "2026-09-01".
        /// </summary>
        public static string FirstOfMonth(string isoDay) => isoDay.Substring(0, 8) + "01";

        public static string LastDayOfMonth(int year, int month) =>
            Day(new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0, DateTimeKind.Unspecified));

        /// <summary>Financial year label like "25-26" for the given date.</summary>
        public static string FinancialYearLabel(DateTime when)
        {
            // The financial year runs April to March: 15 Mar 2026 starts in 2025 and gives
            // "25-26", while 1 Apr 2026 gives "26-27".
            int start = when.Month >= 4 ? when.Year : when.Year - 1;
            return string.Format("{0:00}-{1:00}", start % 100, (start + 1) % 100);
        }

        /// <summary>"2026-09-30" -> "09/26" (MM/YY for the pharmacist). Sentinel -> "—".</summary>
        public static string ExpiryLabel(string isoDay)
        {
            if (string.IsNullOrEmpty(isoDay)) return "";
            if (isoDay == NoExpiry) return "—";
            // Takes the month digits and the last two year digits, so "2027-03-31" shows as
            // "03/27".
            return isoDay.Substring(5, 2) + "/" + isoDay.Substring(2, 2);
        }

        public static string ExpiryMonth(string isoDay) => string.IsNullOrEmpty(isoDay) ? "" : isoDay.Substring(0, 7);

        public static string Pretty(string isoDayOrStamp)
        {
            // Input shorter than a day string is shown as given. Longer input is cut to its day,
            // so "2026-09-30 14:05:00" gives "30 Sep 2026".
            if (string.IsNullOrEmpty(isoDayOrStamp) || isoDayOrStamp.Length < 10) return isoDayOrStamp ?? "";
            var day = ParseDay(isoDayOrStamp);
            return string.Format("{0} {1} {2}", day.Day, MonthNames[day.Month - 1], day.Year);
        }

        public static string PrettyStamp(string stamp)
        {
            if (string.IsNullOrEmpty(stamp) || stamp.Length < 16) return Pretty(stamp);
            int hour = int.Parse(stamp.Substring(11, 2), Invariant);
            string minute = stamp.Substring(14, 2);
            string suffix = hour >= 12 ? "pm" : "am";
            // Midnight and noon both show as 12: "00:05" gives "12:05 am" and "12:30" gives "12:30
            // pm". Seconds are dropped.
            int hour12 = hour % 12 == 0 ? 12 : hour % 12;
            return string.Format("{0}, {1}:{2} {3}", Pretty(stamp), hour12, minute, suffix);
        }
    }
}
