/*
 * Draws the user's eye to the program when something arrives while its window is in the
 * background, by flashing its taskbar button (HostDesktop.Taskbar here). Capture remembers that
 * the window is up; before that, Flash does nothing.
 */

namespace QuavaNex.Platform
{
    /// <summary>The taskbar alert of the program's window.</summary>
    public static class WindowAlert
    {
        /// <summary>Set by Capture once the window exists.</summary>
        private static bool captured;

        /// <summary>Called once the window is up, to remember it for Flash.</summary>
        public static void Capture()
        {
            captured = true;
        }

        /// <summary>Flashes the window's taskbar button; nothing when no window was captured.</summary>
        public static void Flash()
        {
            if (captured) HostDesktop.Taskbar.Flash();
        }
    }
}
