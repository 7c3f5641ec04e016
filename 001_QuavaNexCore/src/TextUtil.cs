/*
 * Small text helpers shared across the Core and the UI: a word in the singular or plural for a
 * count, the LIKE patterns that searches match with (backslash as the escape), and HTML escaping
 * for the printed pages.
 */
namespace QuavaNex.Core
{
    /// <summary>
    /// Words, search patterns and escaping.
    /// </summary>
    public static class TextUtil
    {
        /// <summary>The word alone: the singular for 1, otherwise singular + "s" ("batch" gives "batchs"; pass the plural for those).</summary>
        public static string Plural(int count, string singular)
        {
            return Plural(count, singular, null);
        }

        /// <summary>
        /// The singular for exactly 1 and the plural for every other count, 0 and negatives
        /// included; a null plural is singular + "s".
        /// </summary>
        public static string Plural(int count, string singular, string plural)
        {
            return count == 1 ? singular : plural ?? singular + "s";
        }

        /// <summary>A LIKE pattern (ESCAPE '\') matching text anywhere: "50%" gives "%50\%%".</summary>
        public static string Contains(string text)
        {
            return "%" + EscapeLike(text) + "%";
        }

        /// <summary>A LIKE pattern (ESCAPE '\') matching text at the start.</summary>
        public static string StartsWith(string text)
        {
            return EscapeLike(text) + "%";
        }

        /// <summary>
        /// Escapes for HTML text and attribute values; ampersand first, so the entities added after
        /// it are not escaped twice. Null gives "".
        /// </summary>
        public static string Html(string text)
        {
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        /// <summary>Backslash, percent and underscore each get a backslash before them.</summary>
        private static string EscapeLike(string text)
        {
            return (text ?? "").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }
    }
}
