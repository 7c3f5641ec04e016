/*
 * Polls once a second on the UI scheduler for the signed-in user's customer requests and announces
 * them with a bell and a taskbar flash. On a local database it also picks up inbox-folder files
 * every third tick. Each pass stores the scan in Latest, bumps Version only when the summary
 * changes, and hands the scan to Shell.ShowOrders. Start must be called once with the root element
 * to begin the beat, and Refresh and LookNow run a pass at once. Every pass goes through Run, so a
 * failure is logged once and never escapes.
 */
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// Watches for incoming requests and lets the whole program know: the bell,
    /// the taskbar flash and the orders badge.
    ///
    /// Files dropped in the inbox folder are received here on the same beat, so a
    /// request sent over the shared folder rings the bell as well.
    /// </summary>
    public static class Orders
    {
        /// <summary>How often, in ticks, the inbox folder is checked for files.</summary>
        private const int LookEverySeconds = 3;

        /// <summary>How often the share host is asked, over the wire, whether it is
        /// still reachable.</summary>
        private const int CheckAvailabilityEverySeconds = 8;

        /// <summary>
        /// Tick counter for the inbox check: the folder is read when the value before incrementing
        /// is 0, 3, 6 and so on.
        /// </summary>
        private static int seconds;
        /// <summary>
        /// Id of the user the last pass watched for, or 0 when nobody is signed in.
        /// </summary>
        private static long watchingUser;
        /// <summary>
        /// Set by the first failure, so later failures in the same process are not logged again.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Starts at int.MaxValue so the first remote tick asks the host at once.
        /// </summary>
        private static int availabilityAge = int.MaxValue;

        /// <summary>Whether the host the program is attached to is still reachable.
        /// Always true when the database is local.</summary>
        public static bool Available { get; private set; } = true;

        /// <summary>The most recent scan of requests, or null while nobody is signed
        /// in.</summary>
        public static RequestAttention Latest { get; private set; }

        /// <summary>Bumped whenever the request picture changes, which is what a
        /// screen paints against.</summary>
        public static int Version { get; private set; }

        /// <summary>Called once, when the program's own hierarchy is built.</summary>
        internal static void Start(VisualElement root)
        {
            // Runs every 1000 ms on the panel's scheduler, so each pass runs on the main thread
            // alongside the UI.
            root.schedule.Execute(() => Run(true)).Every(1000);
        }

        /// <summary>Look again now, without waiting for the next tick.</summary>
        public static void Refresh()
        {
            // A pass with tick false skips the inbox and, over the wire, always asks the host
            // whether it is reachable.
            Run(false);
        }

        /// <summary>Look again now, including the inbox folder.</summary>
        internal static void LookNow()
        {
            // Resetting the counter makes the inbox check fire in this pass, because 0 % 3 is 0.
            seconds = 0;
            Run(true);
        }

        /// <summary>The alert observes; it never takes the shell down with it.</summary>
        private static void Run(bool tick)
        {
            try { Update(tick); }
            catch (System.Exception ex)
            {
                if (!warned)
                    Debug.LogWarning("QuavaNex: watching for requests failed: " + ex.Message);
                warned = true;
            }
        }

        // The last picture, so a new request rings once and the version is only
        // bumped when something changed.
        private static long lastLatestId = -1;
        /// <summary>
        /// Starts far in the past so the reminder interval never holds back the first ring.
        /// </summary>
        private static float lastRing = -1000f;
        private static string signature = "";

        private static void Update(bool tick)
        {
            AppServices services = App.Services;
            if (services == null) return;
            int received = 0;
            if (tick)
            {
                // seconds advances only on ticks, and a remote database never reads the local
                // inbox.
                if ((seconds++ % LookEverySeconds) == 0 && !services.IsRemote)
                    received = services.Requests.ReceiveFiles(services.InboxDirectory);
            }

            if (App.User == null)
            {
                // Nobody signed in, so there is nothing to watch for; files that
                // arrived still ring the bell.
                Latest = null;
                watchingUser = 0;
                if (received > 0) Ring();
                return;
            }

            if (App.User.Id != watchingUser)
            {
                // A different user signed in: the last look belonged to somebody
                // else.
                watchingUser = App.User.Id;
                // Resetting to -1 makes any existing request count as new for this user, so their
                // first pass rings if something is pending.
                lastLatestId = -1;
            }

            // Local is always here. Over the wire the host is asked, but not on
            // every tick.
            if (!services.IsRemote) Available = true;
            else if (!tick || availabilityAge >= CheckAvailabilityEverySeconds)
            {
                availabilityAge = 0;
                // After a check the age counts up from 0 on each tick, so with
                // CheckAvailabilityEverySeconds at 8 the next check falls on the ninth tick; a
                // Refresh asks at once and restarts the count.
                Available = services.Requests.AvailableHere;
            }
            else availabilityAge++;

            // While the host is unreachable, the pass uses a new, empty RequestAttention instead
            // of asking the host.
            RequestAttention attention = Available ? services.Requests.Attention()
                                       : new RequestAttention();
            // lastLatestId is overwritten on every pass, so the same latest request counts as
            // arrived only once.
            bool arrived = attention.LatestId > lastLatestId;
            lastLatestId = attention.LatestId;

            if (attention.Pending > 0)
            {
                // A new arrival rings at once; a pending request rings again after
                // the reminder interval.
                if (arrived || Time.realtimeSinceStartup - lastRing >= RingAgainSeconds) Ring();
            }

            // Joins the pending count, the to-bill count, the latest id, and the next request's id
            // with its status, for example "2/1/57/" followed by that pair; Version moves only
            // when this text differs.
            string settled = attention.Pending + "/" + attention.ToBill + "/"
                             + attention.LatestId + "/"
                             + (attention.Next != null
                                   ? attention.Next.Id + attention.Next.Status : "");
            if (settled != signature)
            {
                signature = settled;
                Version++;
            }

            Latest = attention;
            Shell.ShowOrders(attention);
        }

        /// <summary>A bell now, and when the last one was, so the reminder can hold
        /// off until a fresh interval has passed.</summary>
        private static void Ring()
        {
            lastRing = Time.realtimeSinceStartup;
            Bell.Ring();
            // Flash the taskbar so the request is noticed while the window is in
            // the background.
            WindowAlert.Flash();
        }

        /// <summary>
        /// Seconds a request that is still pending waits after the last ring before it rings again;
        /// a new arrival rings regardless.
        /// </summary>
        private const float RingAgainSeconds = 30f;
    }
}
