/*
 * Turns raw form input into stored values, or into an AppException whose Field names the input to
 * blame. Text is trimmed and capped, numbers and money become integers, and phone, email and GSTIN
 * are normalised before their pattern checks. Expiry and day strings go through the Dates helpers,
 * and images and map points are range-checked. Every method takes the field key, a label spoken in
 * the message, and the value as typed. Empty input either throws "is required" or returns a
 * neutral default. Mobile, Email, Gstin, Expiry and Date call Text first, so its trimming and
 * length limits apply before their own rules.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    /// <summary>An image the pharmacist picked, already read from disk.</summary>
    public sealed class ImageData
    {
        public byte[] Bytes;
        public string Mime;
        public string FileName;
    }

    public sealed class GeoLocation
    {
        public double Latitude;
        public double Longitude;
        public double? AccuracyMeters;
    }

    /// <summary>
    /// Every single check a saved screen asks for, kept whole and pure so it is
    /// written once. Values arrive as entered; each failure names the field it
    /// belongs to.
    /// </summary>
    public sealed class Check
    {
        /// <summary>
        /// Image rejects anything longer than this many bytes, and its message rounds the limit to
        /// 1 MB.
        /// </summary>
        public const int MaxUploadBytes = 1048576;

        public string Prefix { get; }
        public Check(string prefix = "")
        {
            // Null becomes empty so Fail can always concatenate; a prefix "batch." with field
            // "expiry" reports the field as "batch.expiry".
            Prefix = prefix ?? "";
        }

        public AppException Fail(string field, string message, ErrorKind kind = ErrorKind.Invalid)
        {
            return new AppException(message, Prefix + field, kind);
        }

        /// <summary>
        /// Whitespace-only input counts as empty, so "   " is treated exactly like a missing value
        /// in every check below.
        /// </summary>
        static bool Empty(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        static readonly Regex MobilePattern = new Regex(@"^[6-9]\d{9}$");
        static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly Regex GstinPattern = new Regex(@"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");
        static readonly Regex ExpiryPattern = new Regex(@"^(\d{4})-(\d{2})(?:-\d{2})?$");
        static readonly Regex DayPattern = new Regex(@"^\d{4}-\d{2}-\d{2}$");

        public string Text(string field, string label, string value, bool required = true, int maxLength = 200)
        {
            if (Empty(value))
            {
                if (required) throw Fail(field, label + " is required.");
                return "";
            }
            string trimmed = value.Trim();
            // Length is measured after trimming, so surrounding spaces never count against
            // maxLength.
            if (trimmed.Length > maxLength)
                throw Fail(field, string.Format("{0} must be at most {1} characters.", label, maxLength));
            return trimmed;
        }

        public int Integer(string field, string label, string value, bool required = true, int defaultValue = 0, int? min = null, int? max = null)
        {
            if (Empty(value))
            {
                if (required) throw Fail(field, label + " is required.");
                return defaultValue;
            }
            decimal parsed;
            // Parsing as decimal accepts "12.0" and "1,000" (giving 12 and 1000) while "12.5"
            // fails the truncate test. The range tests run before the cast, so the cast cannot
            // overflow.
            if (!decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
                || parsed != decimal.Truncate(parsed) || parsed > int.MaxValue || parsed < int.MinValue)
                throw Fail(field, label + " must be a whole number.");
            int number = (int)parsed;
            // min and max are inclusive, and either can be null for no bound.
            if (min.HasValue && number < min.Value) throw Fail(field, string.Format("{0} must be at least {1}.", label, min.Value));
            if (max.HasValue && number > max.Value) throw Fail(field, string.Format("{0} must be at most {1}.", label, max.Value));
            return number;
        }

        /// <summary>Money as the pharmacist types it — rupees, maybe paise — comes back as whole paise.</summary>
        public long Money(string field, string label, string value, bool required = true, bool allowZero = false)
        {
            if (Empty(value))
            {
                if (required) throw Fail(field, label + " is required.");
                return 0;
            }
            // Commas and a leading rupee sign are dropped first, so "₹1,250.5" becomes "1250.5".
            string cleaned = value.Trim().Replace(",", "").TrimStart('₹').Trim();
            decimal rupees;
            if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out rupees))
                throw Fail(field, label + " must be an amount like 125.50.");
            // The cap is checked in rupees before multiplying, which keeps the paise value well
            // inside a long.
            if (rupees > 100000000m) throw Fail(field, label + " is too large.");
            // Rounds to the nearest paisa, halves away from zero: 1250.5 gives 125050 and 10.005
            // gives 1001.
            long paise = (long)decimal.Round(rupees * 100m, MidpointRounding.AwayFromZero);
            // Negative amounts always fail; zero passes only with allowZero.
            if (paise < 0 || (paise == 0 && !allowZero)) throw Fail(field, label + " must be more than zero.");
            return paise;
        }

        /// <summary>A percentage entered as 18 becomes 1800 (basis points).</summary>
        public int PercentBp(string field, string label, string value, int defaultValue = 0)
        {
            // There is no required flag here: a blank percentage simply yields defaultValue.
            if (Empty(value)) return defaultValue;
            string cleaned = value.Trim().TrimEnd('%').Trim();
            decimal percent;
            if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out percent))
                throw Fail(field, label + " must be a percentage.");
            if (percent < 0 || percent > 100) throw Fail(field, label + " must be between 0 and 100%.");
            // Stored as hundredths of a percent: "18%" gives 1800, and "12.345" gives 1235 after
            // 1234.5 is rounded away from zero.
            return (int)decimal.Round(percent * 100m, MidpointRounding.AwayFromZero);
        }

        public string Choice(string field, string label, string value, string[] options, string defaultValue = null)
        {
            // With no default, blank input reaches the loop as "" and fails unless one option is
            // itself empty.
            if (Empty(value) && defaultValue != null) return defaultValue;
            string trimmed = (value ?? "").Trim();
            foreach (string option in options)
                if (option.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) return option;
            throw Fail(field, "Choose a valid " + label.ToLowerInvariant() + ".");
        }

        /// <summary>Ten digits, optional leading 91/0/+91; spaces and dashes allowed.</summary>
        public string Mobile(string field, string label, string value, bool required = true)
        {
            // The 20-character cap applies to the raw entry, before separators are removed.
            string text = Text(field, label, value, required, 20);
            if (text.Length == 0) return "";
            string digits = Regex.Replace(text, @"[\s\-()]", "");
            // A "+91" prefix is always dropped, while a bare 91 or 0 is dropped only when the
            // length shows it is a prefix. "+91 98765-43210" and "919876543210" both give
            // "9876543210", and "09876543210" loses its 0.
            if (digits.StartsWith("+91")) digits = digits.Substring(3);
            else if (digits.Length == 12 && digits.StartsWith("91")) digits = digits.Substring(2);
            else if (digits.Length == 11 && digits.StartsWith("0")) digits = digits.Substring(1);
            // What remains must be ten digits starting with 6 to 9, and that bare ten-digit form
            // is what is stored.
            if (!MobilePattern.IsMatch(digits))
                throw Fail(field, label + " must be a valid 10-digit Indian mobile number.");
            return digits;
        }

        public string Email(string field, string label, string value, bool required = true)
        {
            // Lower-cased before checking and storing, so the same address typed in different
            // cases is stored identically.
            string email = Text(field, label, value, required, 254).ToLowerInvariant();
            // The pattern asks only for one @, no spaces, and a dot somewhere after the @.
            // Optional blank input returns "".
            if (email.Length > 0 && !EmailPattern.IsMatch(email))
                throw Fail(field, label + " is not a valid email address.");
            return email;
        }

        public string Gstin(string field, string label, string value, bool required = true)
        {
            // Spaces are removed and letters upper-cased only after the 20-character Text cap, so
            // a spaced entry is stored compact.
            string text = Regex.Replace(Text(field, label, value, required, 20), @"\s", "").ToUpperInvariant();
            if (text.Length > 0 && !GstinPattern.IsMatch(text))
                throw Fail(field, label + " must be a 15-character GSTIN, for example 18AABCU9603R1ZM.");
            return text;
        }

        public string Password(string field, string label, string value)
        {
            // The value is kept exactly as typed, spaces included, since Text is not used; null
            // fails the length test.
            if (value == null || value.Length < 8) throw Fail(field, label + " must be at least 8 characters.");
            if (value.Length > 128) throw Fail(field, label + " must be at most 128 characters.");
            return value;
        }

        /// <summary>YYYY-MM or YYYY-MM-DD; either means the last day of that month.</summary>
        public string Expiry(string field, string label, string value)
        {
            string text = Text(field, label, value, true, 10);
            // The day part of YYYY-MM-DD is matched but never read, so 2027-03-15 and 2027-03 both
            // become 2027-03-31.
            Match match = ExpiryPattern.Match(text);
            if (!match.Success) throw Fail(field, label + " must be a month, like 2027-03.");
            int year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Month and year are checked before LastDayOfMonth, so an entry like 2027-13 becomes a
            // field error instead of a DateTime exception.
            if (month < 1 || month > 12 || year < 2000 || year > 2100)
                throw Fail(field, label + " is not a valid month.");
            return Dates.LastDayOfMonth(year, month);
        }

        /// <summary>
        /// An ISO date (2026-09-30). Returns it as entered or, when skippable
        /// and left empty, defaultValue.
        /// </summary>
        public string Date(string field, string label, string value, bool required = true, string defaultValue = null)
        {
            string text = Text(field, label, value, required, 10);
            // When optional and blank, defaultValue is returned even if it is null.
            if (text.Length == 0) return defaultValue;
            DateTime when;
            // The exact-shape pattern plus a real calendar parse rejects both 2026-9-30 and
            // 2026-02-30.
            if (!DayPattern.IsMatch(text) || !Dates.TryParseDay(text, out when))
                throw Fail(field, label + " must be a date like 2026-09-30.");
            return text;
        }

        public ImageData Image(string field, string label, ImageData value, bool required = true)
        {
            if (value == null || value.Bytes == null || value.Bytes.Length == 0)
            {
                if (required) throw Fail(field, label + " is required.");
                return null;
            }
            // The size limit is checked before the type is sniffed. The type comes from the bytes
            // alone, so any Mime on the input is ignored.
            if (value.Bytes.Length > MaxUploadBytes)
                throw Fail(field, label + " is larger than 1 MB. Please choose a smaller file.");
            string mime = DetectImageType(value.Bytes);
            if (mime == null) throw Fail(field, label + " must be a PNG or JPG image.");
            // The result shares the same byte array and carries the detected Mime.
            return new ImageData { Bytes = value.Bytes, Mime = mime, FileName = value.FileName };
        }

        public GeoLocation Location(string field, GeoLocation value)
        {
            // Having no location is allowed and passes through as null.
            if (value == null) return null;
            // NaN is tested separately because every comparison with NaN is false and would get
            // past the range test. The bounds are inclusive.
            if (double.IsNaN(value.Latitude) || double.IsNaN(value.Longitude)
                || value.Latitude < -90 || value.Latitude > 90
                || value.Longitude < -180 || value.Longitude > 180)
                throw Fail(field, "Location is out of range.");
            return value;
        }

        /// <summary>PNG or JPEG by magic bytes, never by trusting the file name.</summary>
        public static string DetectImageType(byte[] bytes)
        {
            // Checks the eight-byte PNG signature, then the three-byte JPEG start marker. Shorter
            // or different input returns null.
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return "image/png";
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
            return null;
        }
    }
}
