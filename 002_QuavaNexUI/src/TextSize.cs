/*
 * Keeps one text-size percentage for the whole app, snapped to the Choices list, and pushes it
 * into the UI Toolkit PanelSettings. Attach must run once with the panel, and until then Set and
 * Step only update Percent. With a pinned UI scale the percentage multiplies the panel scale;
 * otherwise it changes the panel's reference DPI.
 */
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// The screen's text size -- one setting for the whole application, in
    /// percent, like the font size option in a browser's settings.
    ///
    /// 110 is the default; 100 is the styles exactly as written in pixels. When
    /// the shop has pinned its own UI scale, the percentage multiplies that scale
    /// instead.
    /// </summary>
    public static class TextSize
    {
        public static readonly int[] Choices = { 90, 100, 110, 125, 150 };
        public const int Default = 110;

        private const string Key = "ui.textSize";

        /// <summary>The reference DPI at 100 percent.</summary>
        private const float WindowsDpi = 96f;

        private static PanelSettings panel;
        private static float pinnedScale;

        public static int Percent { get; private set; } = Default;

        private static bool Remembered
        {
            // The automated tour always measures the default: what somebody set
            // for themselves does not belong in its pixel checks.
            get { return string.IsNullOrEmpty(AppPaths.GetArg("tour")); }
        }

        /// <summary>Called once the PanelSettings exist, before the first screen is
        /// built.</summary>
        internal static void Attach(PanelSettings settings, float uiScale)
        {
            panel = settings;
            pinnedScale = uiScale;   // 0 when the shop has set no size of its own
            // Under the tour argument the saved value is ignored; otherwise Nearest snaps a stored
            // value that is not in the list, so 120 becomes 125.
            Percent = Remembered
                ? Nearest(PlayerPrefs.GetInt(Key, Default)) : Default;
            Apply();
        }

        public static void Set(int percent)
        {
            Percent = Nearest(percent);
            if (Remembered)
            {
                PlayerPrefs.SetInt(Key, Percent);
                PlayerPrefs.Save();
            }
            Apply();
        }

        /// <summary>One notch bigger or smaller. False at either end.</summary>
        public static bool Step(int direction)
        {
            // Percent is always one of the Choices, so IndexOf never returns -1 here; Math.Sign
            // turns any positive direction into one notch, so 110 with +5 gives 125.
            int i = System.Array.IndexOf(Choices, Percent) + System.Math.Sign(direction);
            if (i < 0 || i >= Choices.Length) return false;
            Set(Choices[i]);
            return true;
        }

        private static int Nearest(int percent)
        {
            // The default is replaced only on a strictly smaller distance, so a tie keeps the
            // default or the earlier choice: 105 stays 110, and 95 gives 90.
            int best = Default;
            foreach (int choice in Choices)
                if (System.Math.Abs(choice - percent) < System.Math.Abs(best - percent))
                    best = choice;
            return best;
        }

        private static void Apply()
        {
            // Before Attach there is no panel, so Set only records Percent.
            if (panel == null) return;
            float scale = Percent / 100f;

            // Pinned: the shop's own sizing is in charge.
            if (pinnedScale > 0f)
            {
                // For example, a pinned scale of 1.5 at 110 percent gives 1.65; the reference DPI
                // is left as it is.
                panel.scale = pinnedScale * scale;
                return;
            }

            // For example, 125 percent gives 96 / 1.25 = 76.8; against the same screen DPI, a
            // smaller reference DPI makes a panel sized by physical DPI draw larger.
            panel.referenceDpi = WindowsDpi / scale;
        }
    }
}
