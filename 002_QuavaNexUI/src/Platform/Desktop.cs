/*
 * Hands an address, a file or a folder to the system, which opens it with the program the user
 * chose for it (the browser, the file manager). Errors are not caught here: the buttons that call
 * Open run it guarded and show what went wrong.
 */
using System.Diagnostics;
using System.Globalization;

namespace QuavaNex.Platform
{
    /// <summary>The desktop's own handlers.</summary>
    public static class Desktop
    {
        /// <summary>Opens the web address, file or folder with the system's handler for it.</summary>
        public static void Open(string target)
        {
            using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
        }

        /// <summary>A web map centred on the point, with a marker on it.</summary>
        public static string MapUrl(double latitude, double longitude)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "https://www.openstreetmap.org/?mlat={0}&mlon={1}#map=17/{0}/{1}", latitude, longitude);
        }
    }
}
