/*
 * Helpers shared by the screens. Share turns a mobile number and a message into a WhatsApp link,
 * remembers it and opens it in the browser. Cells builds fixed-width or flexible table cells and
 * an editable text box. Cells also parses what people type: expiry dates into "YYYY-MM", rupee
 * amounts into paise, the line index from form field names, and basis-point rates into percent
 * text.
 */
using System;
using System.Globalization;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// Opens a finished WhatsApp link in the default browser with the message ready;
    /// the user presses Send there.
    /// </summary>
    internal static class Share
    {
        /// <summary>The last link produced.</summary>
        public static string LastLink { get; private set; }

        public static void OnWhatsApp(string mobile, string text)
        {
            string link = WhatsApp.Link(mobile, text);
            // A null link means the number was refused. LastLink then keeps its previous value.
            if (link == null)
            {
                Toast.Show("WhatsApp needs a 10-digit mobile number, and this one is not.", "danger");
                return;
            }

            // The link is recorded before the tour check, so it is still available when the
            // browser is not opened.
            LastLink = link;
            // A tour screenshot must not leave a real WhatsApp tab behind.
            if (!string.IsNullOrEmpty(AppPaths.GetArg("tour"))) return;
            Desktop.Open(link);
            Toast.Show("WhatsApp is opening with the message ready. Press Send there.", "ok");
        }
    }

    /// <summary>
    /// Small pieces shared by the grid screens: table cells and the one editable cell shape.
    /// </summary>
    internal static class Cells
    {
        public static VisualElement Head(string text, float width = 0, bool right = false)
        {
            var cell = Ui.Text(text, right ? "table__th table__th--right" : "table__th");
            Size(cell, width);
            return cell;
        }

        public static VisualElement Cell(VisualElement content, float width = 0, bool right = false)
        {
            var cell = Ui.El(right ? "table__td table__td--right" : "table__td", content);
            Size(cell, width);
            return cell;
        }

        /// <summary>
        /// The change callback runs inside App.Guard. The number flag only chooses between the two
        /// CSS classes.
        /// </summary>
        public static TextField Box(string value, string placeholder, Action<string> changed, bool number = true)
        {
            var field = new TextField();
            field.value = value ?? "";
            field.textEdition.placeholder = placeholder ?? "";
            field.selectAllOnFocus = true;
            field.AddToClassList(number ? "line-box" : "line-box--text");
            field.RegisterValueChangedCallback(evt => App.Guard(() => changed(evt.newValue)));
            return field;
        }

        private static void Size(VisualElement element, float width)
        {
            // A width of zero or less makes the cell share the free space: with a zero basis and a
            // grow of 1, flexible cells split the row equally.
            if (width > 0) { element.style.width = width; element.style.flexShrink = 0; }
            else { element.style.flexGrow = 1; element.style.flexShrink = 1; element.style.flexBasis = 0; }
        }

        /// <summary>
        /// Accepts how a person reads an expiry date and keeps a year and a month,
        /// as "YYYY-MM". Any of 12/2028 · 12-28 · 12.2028 · 1228 · 2028-12 is
        /// December 2028.
        /// </summary>
        public static string ExpiryMonth(string typed)
        {
            string text = (typed ?? "").Trim();
            // Empty or null input gives an empty string, not a date.
            if (text.Length == 0) return "";

            string[] parts = text.Split('/', '-', '.', ' ');
            // "12/28" gives a=12 and b=28. The year is below 100, so 2000 is added and the result
            // is "2028-12". "2028-12" has a four-digit first part, so the two values swap and the
            // result is the same.
            if (parts.Length == 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b))
            {
                // The four-digit number is the year, whichever side it is written on.
                int month = a, year = b;
                if (parts[0].Length == 4) { month = b; year = a; }
                else if (year < 100) year += 2000;
                return year.ToString("0000", CultureInfo.InvariantCulture) + "-" + month.ToString("00", CultureInfo.InvariantCulture);
            }

            // With no separator, four digits are read as MMYY, so "1228" gives month 12 and year
            // 2028, which is "2028-12".
            if (text.Length == 4 && int.TryParse(text.Substring(0, 2), out int m) && int.TryParse(text.Substring(2), out int y))
                return (2000 + y).ToString("0000", CultureInfo.InvariantCulture) + "-" + m.ToString("00", CultureInfo.InvariantCulture);

            // Any other shape comes back trimmed and otherwise as typed.
            return text;
        }

        /// <summary>An amount typed in rupees becomes the paise every module works in.</summary>
        public static long Paise(string rupees)
        {
            // "1,250.50" becomes 1250.50 and then 125050 paise. Text that is zero, negative or
            // unreadable gives 0.
            string text = (rupees ?? "").Replace(",", "").Trim();
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) && value > 0
                ? (long)Math.Round(value * 100)
                : 0;
        }

        /// <summary>The line a field belongs to from Form's "lines.3.qty" naming, -1 if it is not a line's.</summary>
        public static int LineOf(string field)
        {
            if (string.IsNullOrEmpty(field) || !field.StartsWith("lines.", StringComparison.Ordinal)) return -1;
            // For "lines.3.qty", the next dot is at index 7, so "3" is parsed and 3 is returned.
            // For "lines.qty", there is no further dot, so the result is -1.
            int end = field.IndexOf('.', 6);
            return end > 6 && int.TryParse(field.Substring(6, end - 6), out int line) ? line : -1;
        }

        /// <summary>
        /// 1250 basis points gives 12.5 and then "12.5%", and 1800 gives "18%".
        /// </summary>
        public static string Rate(int rateBp) => ((decimal)rateBp / 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}
