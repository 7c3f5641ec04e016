/*
 * Holds the wheel-scroll setting as one of three names, read from PlayerPrefs on first use and
 * then cached, and turns it into the pixel step and glide rate a list uses. Under the tour
 * argument the saved value is neither read nor written, and the default applies.
 */
using QuavaNex.Platform;
using UnityEngine;

namespace QuavaNex.UI
{
    /// <summary>
    /// How far one notch of the mouse wheel moves a list, and how quickly a list
    /// catches up with a pending scroll. Remembered per user, except under the
    /// automated tour.
    /// </summary>
    public static class ScrollSpeed
    {
        public const string Default = "medium";
        private const string Key = "ui.scrollSpeed";

        private static string current;

        public static string Current
        {
            get
            {
                if (current == null)
                {
                    // The automated tour always measures the default: what somebody
                    // set for themselves does not belong in its pixel checks.
                    string forTest = AppPaths.GetArg("tour");
                    string saved = string.IsNullOrEmpty(forTest)
                        ? PlayerPrefs.GetString(Key, Default) : Default;
                    // An unrecognised or empty saved name falls back to medium, so only the three
                    // known names ever reach the switches below.
                    current = System.Array.IndexOf(Choices, saved) >= 0 ? saved : Default;
                }
                return current;
            }
        }

        public static void Set(string speed)
        {
            // An unknown name becomes medium; the cached value changes even under the tour, so the
            // choice still holds for this run.
            current = System.Array.IndexOf(Choices, speed) >= 0 ? speed : Default;
            // Not saved under the automated tour.
            if (string.IsNullOrEmpty(AppPaths.GetArg("tour")))
            {
                PlayerPrefs.SetString(Key, current);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Pixels one wheel notch moves: 13 slow, 21 medium, 34 fast.
        /// </summary>
        public static float PixelsPerLine
        {
            get
            {
                switch (Current)
                {
                    // Anything other than slow or fast, medium included, gets the middle step of
                    // 21.
                    case "slow": return 13f;
                    case "fast": return 34f;
                    default: return 21f;
                }
            }
        }

        /// <summary>
        /// How many pixels of a pending scroll are consumed per frame, rather than
        /// being applied in one jump, so the list glides to rest.
        /// </summary>
        public static float CatchUp
        {
            get
            {
                switch (Current)
                {
                    // Same fallback as PixelsPerLine: any value that is not slow or fast gets the
                    // medium rate.
                    case "slow": return 10f;
                    case "fast": return 16f;
                    default: return 12f;
                }
            }
        }

        /// <summary>Slowest first; the default is the middle one.</summary>
        public static readonly string[] Choices = { "slow", "medium", "fast" };
        /// <summary>
        /// Matched to Choices by index, so Labels[i] is the display text for Choices[i].
        /// </summary>
        public static readonly string[] Labels = { "Slow", "Medium", "Fast" };
    }
}
