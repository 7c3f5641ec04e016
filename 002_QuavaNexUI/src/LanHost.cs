/*
 * Keeps at most one network share of the shop database and at most one browser-page server alive
 * for the whole window, in static fields that every screen reads. StartIfEnabled starts both from
 * the saved sharing settings. Enable, EnableWeb and NewCode each save a changed setting and
 * restart the matching server, and Stop closes both. Every start first disposes the running server
 * and clears its error, then records any failure as a message instead of throwing, so callers only
 * see the running flags and the error strings.
 */
using System.Collections.Generic;
using System.IO;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;

namespace QuavaNex.UI
{
    /// <summary>
    /// The share host, owned by the window rather than by any one screen, so that
    /// sharing the shop's data on the local network carries on whichever screen is
    /// open.
    /// </summary>
    public static class LanHost
    {
        private static LanServer server;

        public static bool Running { get { return server != null; } }
        /// <summary>
        /// Zero while stopped, so a screen can show the count without checking Running first.
        /// </summary>
        public static int Connected { get { return server == null ? 0 : server.Connected; } }
        /// <summary>Null when it started or was not asked to; otherwise why it could
        /// not start, so the sharing screen can say so.</summary>
        public static string LastError { get; private set; }

        // The browser link -- same data, to a phone. A sibling of the classic
        // share, not a replacement for it.
        private static WebServer web;

        public static bool WebRunning { get { return web != null; } }
        public static int WebSignedIn { get { return web == null ? 0 : web.SignedIn; } }
        /// <summary>
        /// While the browser link is stopped this reports 47816 rather than the saved port, and
        /// WebLinks builds its addresses from this value.
        /// </summary>
        public static int WebPort { get { return web == null ? 47816 : web.Port; } }

        /// <summary>Why the browser link did not start.</summary>
        public static string WebError { get; private set; }

        private static string DatabasePath
        {
            // The shared database and the browser server's data directory both come from
            // AppPaths.DataDirectory, so they always point at the same data.
            get { return Path.Combine(AppPaths.DataDirectory, "quavanex.db"); }
        }

        /// <summary>
        /// Open the share if the shop turned it on. The -lanServe and -webServe
        /// arguments start one on behalf of a test, with no setting changed.
        /// </summary>
        internal static void StartIfEnabled()
        {
            LocalSettings.Sharing sharing = LocalSettings.LoadSharing();
            StartSharing(sharing);
            StartWeb(sharing);
        }

        private static void StartSharing(LocalSettings.Sharing sharing)
        {
            // The old server is disposed before a new one is started, so two never run at once;
            // restarting with a new code ends the old server.
            if (server != null) server.Dispose();
            server = null;
            LastError = null;
            try
            {
                // A command-line port takes precedence over the saved settings; a value that is
                // not a number makes int.Parse throw, and that ends up in LastError.
                string serve = AppPaths.GetArg("lanServe");
                if (!string.IsNullOrEmpty(serve))
                    server = LanServer.Start(DatabasePath,
                                             AppPaths.GetArg("lanCode"),
                                             int.Parse(serve), true);
                else if (sharing.Enabled && sharing.Code.Length > 0)
                    server = LanServer.Start(DatabasePath, sharing.Code,
                                             sharing.Port, false);
            }
            catch (System.Exception ex)
            {
                // Only the message is kept; server stays null, so Running reports false.
                LastError = ex.Message;
                Debug.LogWarning("QuavaNex: sharing with other computers could not "
                                 + "start: " + ex.Message);
            }
        }

        /// <summary>
        /// The browser link -- the same data, to a phone. Side by side with the
        /// classic share; -webServe serves one on a test port, with no setting
        /// changed.
        /// </summary>
        private static void StartWeb(LocalSettings.Sharing sharing)
        {
            if (web != null) web.Dispose();
            web = null;
            WebError = null;
            try
            {
                string serve = AppPaths.GetArg("webServe");
                // A webServe port overrides the saved Web flag; a failure in Page or int.Parse is
                // caught below like a failed start.
                if (!string.IsNullOrEmpty(serve))
                    web = WebServer.Start(AppPaths.DataDirectory, Page(),
                                          "2.5.1", int.Parse(serve), true, null);
                else if (sharing.Web)
                    web = WebServer.Start(AppPaths.DataDirectory, Page(),
                                          "2.5.1", sharing.WebPort, false, null);
            }
            catch (System.Exception ex)
            {
                WebError = ex.Message;
                Debug.LogWarning("QuavaNex: the browser link could not start: "
                                 + ex.Message);
            }
        }

        public static void Stop()
        {
            // Errors recorded by earlier starts are left as they were.
            if (server != null) server.Dispose();
            server = null;
            if (web != null) web.Dispose();
            web = null;
        }

        /// <summary>
        /// The browser page -- a Unity resource at Resources/QuavaNex/counter,
        /// not a loose file an installer could miss -- along with the ZXing scan
        /// script wherever that resource is present.
        /// </summary>
        private static string Page()
        {
            // ScanScript is set on every start and becomes an empty string when the resource is
            // absent, so no script is left over from an earlier start.
            TextAsset scan = Resources.Load<TextAsset>("QuavaNex/zxing");
            WebServer.ScanScript = scan != null ? scan.text : "";
            TextAsset asset = Resources.Load<TextAsset>("QuavaNex/counter");
            // The exception is caught in StartWeb and becomes WebError, so a missing page leaves
            // the browser link stopped with a readable reason.
            if (asset == null)
                throw new System.InvalidOperationException(
                    "The browser page is missing from this copy of QuavaNex.");
            return asset.text;
        }

        /// <summary>Every address the phone might be able to reach this computer on.</summary>
        public static List<string> WebLinks()
        {
            var links = new List<string>();
            foreach (string address in LanServer.LocalAddresses())
                links.Add("http://" + address + ":" + WebPort);
            return links;
        }

        /// <summary>Turn the browser link on or off; returns what is now set.</summary>
        public static LocalSettings.Sharing EnableWeb(bool on)
        {
            LocalSettings.Sharing sharing = LocalSettings.LoadSharing();
            sharing.Web = on;
            LocalSettings.SaveSharing(sharing);
            StartWeb(sharing);
            return sharing;
        }

        /// <summary>Turn sharing on or off; returns what is now set.</summary>
        public static LocalSettings.Sharing Enable(bool on)
        {
            LocalSettings.Sharing sharing = LocalSettings.LoadSharing();
            sharing.Enabled = on;
            // Turning sharing on with no code creates one first, since an enabled setting with an
            // empty code would not start; turning it off keeps the existing code.
            if (on && sharing.Code.Length == 0) sharing.Code = LanServer.NewCode();
            LocalSettings.SaveSharing(sharing);
            StartSharing(sharing);
            return sharing;
        }

        /// <summary>Use a new code -- everybody connected with the old one is cut
        /// off.</summary>
        public static LocalSettings.Sharing NewCode()
        {
            LocalSettings.Sharing sharing = LocalSettings.LoadSharing();
            // The new code is saved before the restart, so the server's code matches what a later
            // StartIfEnabled reads.
            sharing.Code = LanServer.NewCode();
            LocalSettings.SaveSharing(sharing);
            StartSharing(sharing);
            return sharing;
        }
    }
}
