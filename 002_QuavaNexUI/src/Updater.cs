/*
 * Finds a newer build and installs it, keeping all of its state in static fields. Check reads the
 * local updates folder into Available, and CheckFeed fetches the feed address and passes the body
 * to TakeFeed, which stores it and calls Check again, so Available always comes from the update
 * service. AtStart and AutoCheck decide when the feed is asked, and InstallIfWanted shows a dialog
 * and calls Install. Install fetches the installer into the temp folder, verifies its SHA-256,
 * starts it and schedules a quit. Web requests are polled on the root element's scheduler every
 * 200 ms, and the busy and checking flags allow one install and one feed request at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// Finds updates and installs them. Updates come from the local updates folder or from a feed
    /// address. An installer is downloaded or copied and checked against the update's SHA-256.
    /// Then it is started, and QuavaNex closes.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Set from the start of an install until verification ends or a step fails. While it is
        /// set, a second Install call does nothing.
        /// </summary>
        static bool busy;
        /// <summary>
        /// True while a feed request is in flight. The polling callback clears it once the request
        /// is done, whether or not it succeeded.
        /// </summary>
        static bool checking;

        /// <summary>The newest update that is available, or null.</summary>
        public static UpdateNotice Available { get; private set; }

        /// <summary>The last installer file that was fetched and checked, or null. Available for tests and tools.</summary>
        public static string LastVerified { get; private set; }

        /// <summary>The last installing problem, or null.</summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// True when the tour argument has any non-empty value. Then AtStart and AutoCheck do
        /// nothing, and Install verifies the file but reports it ready instead of starting it.
        /// </summary>
        static bool DryRun
        {
            get { return !string.IsNullOrEmpty(AppPaths.GetArg("tour")); } // a guided tour never starts an installer.
        }

        /// <summary>Reads the local updates folder and takes the newest update that is available.</summary>
        public static UpdateNotice Check()
        {
            var services = App.Services;
            if (services == null) return null;
            // New files must be taken in before Available is asked, or a freshly dropped update
            // would not be seen until the next check.
            services.Updates.ReceiveFiles(services.UpdatesDirectory);
            Available = services.Updates.Available("2.5.1");
            return Available;
        }

        /// <summary>True when this is not a remote session and an update feed address is set.</summary>
        public static bool HasFeed
        {
            get { return App.Services != null && !App.Services.IsRemote && App.Services.Updates.FeedUrl.Length > 0; }
        }

        /// <summary>
        /// Starts at MinValue so the first AutoCheck always passes the six-hour gate. CheckFeed
        /// stamps it when a request is sent, not when one succeeds, so a failed request also counts
        /// as a check.
        /// </summary>
        static DateTime lastFeedCheck = DateTime.MinValue;

        /// <summary>
        /// Asks the feed at most every six hours. When a new version comes up, a message says so,
        /// and the dashboard is reloaded if it is showing.
        /// </summary>
        public static void AutoCheck()
        {
            // Example: with the last check at 08:00 UTC, a call at 13:59 gives 5.98 hours and
            // returns, and one at 14:00 goes on to ask the feed.
            if (!HasFeed || DryRun || checking || (DateTime.UtcNow - lastFeedCheck).TotalHours < 6) return;
            // The version from before the request is kept, so the message only appears when the
            // feed brings a version different from the one already known.
            var before = Available != null ? Available.Version : null;
            CheckFeed(error =>
            {
                if (error != null || Available == null || Available.Version == before) return;
                Toast.Show("QuavaNex " + Available.Version + " is available. Install it from Settings.", "ok");
                if (Nav.CurrentUrl == "/dashboard") Nav.Reload();
            });
        }

        /// <summary>Asks the feed address. Done gets null on success, otherwise the problem.</summary>
        public static void CheckFeed(Action<string> done)
        {
            if (!HasFeed)
            {
                if (done != null) done("No update address is set.");
                return;
            }
            // A second call while a request is in flight returns without calling done.
            if (checking) return;
            checking = true;
            lastFeedCheck = DateTime.UtcNow;
            var url = App.Services.Updates.FeedUrl;
            var request = UnityWebRequest.Get(url);
            // Gives up after 20 seconds.
            request.timeout = 20;
            request.SetRequestHeader("Cache-Control", "no-cache");
            var asked = request.SendWebRequest();
            IVisualElementScheduledItem watch = null;
            // The watch is assigned before the lambda can run, so the lambda can pause its own
            // schedule once the request is done and stop the 200 ms polling.
            watch = App.Root.schedule.Execute(() =>
            {
                if (!asked.isDone) return;
                watch.Pause();
                checking = false;
                // The result, body and error are read before Dispose, because the request and its
                // handler cannot be used afterwards.
                var answered = request.result == UnityWebRequest.Result.Success;
                var body = answered ? request.downloadHandler.text : null;
                var failure = request.error;
                request.Dispose();
                if (done != null) done(answered ? TakeFeed(url, body) : "The update address could not be reached: " + failure);
            }).Every(200);
        }

        /// <summary>Takes a fetched feed into the local updates and reads them again. Null on success.</summary>
        public static string TakeFeed(string url, string json)
        {
            try
            {
                // An AppException from parsing or storing the feed becomes the returned message
                // instead of being thrown.
                App.Services.Updates.Receive(UpdateService.FromFeed(url, json));
                Check();
                return null;
            }
            catch (AppException caught) { return caught.Message; }
        }

        /// <summary>
        /// Makes AtStart run at most once per session, even if it is called again.
        /// </summary>
        static bool startChecked;

        /// <summary>
        /// Runs once at the start. With a feed address, the feed is asked first; without one, the
        /// local updates folder is used. Then a new version is installed if installing by itself is on.
        /// </summary>
        public static void AtStart()
        {
            if (startChecked || DryRun || AppPaths.HasFlag("demo") || App.Services == null || App.Services.IsRemote) return;
            startChecked = true;
            Check();
            if (!HasFeed) { InstallIfWanted(); return; }
            lastFeedCheck = DateTime.MinValue;
            // The error is ignored on purpose. InstallIfWanted runs whether or not the feed
            // answered and uses whatever Available holds after the local Check or TakeFeed.
            CheckFeed(error => App.Guard(InstallIfWanted));
        }

        static void InstallIfWanted()
        {
            var notice = Available;
            if (notice == null || !App.Services.Updates.InstallByItself) return;
            // Not now sets skip. The progress and failure callbacks then leave the closed dialog
            // alone, and stillWanted returns false, so the download may finish but no installer is
            // started.
            var skip = false;
            VisualElement scrim = null;
            var progress = Ui.Text("Getting QuavaNex " + notice.Version + "…", "t-wrap");
            var body = Ui.El(null,
                Ui.Text("A new version of QuavaNex is out. It is installed now and QuavaNex opens again " +
                        "by itself, in about a minute. Your store's data stays as it is.", "t-wrap mb"),
                progress,
                Dialog.Actions(Ui.Button("Not now", () =>
                {
                    skip = true;
                    Dialog.Close(scrim);
                    Toast.Show("You can install QuavaNex " + notice.Version + " from Settings.", "ok");
                }, "secondary")));
            scrim = Dialog.Show("Updating QuavaNex to " + notice.Version, body, false);
            Install(notice,
                text => { if (!skip) progress.text = text; },
                failed => { if (!skip) progress.text = "The update could not be installed: " + failed + " QuavaNex goes on as before."; },
                true, () => !skip);
        }

        /// <summary>
        /// Downloads the installer when its address is a web address (https, or http on this computer), otherwise copies it from the given path.
        /// Then it checks the file against the update's SHA-256, starts it and closes QuavaNex.
        /// </summary>
        /// <param name="quiet">starts the installer with "/S /LAUNCH".</param>
        /// <param name="stillWanted">asked before the installer starts: false means the person said no in between, so nothing is started.</param>
        public static void Install(UpdateNotice notice, Action<string> status, Action<string> failed, bool quiet = false, Func<bool> stillWanted = null)
        {
            if (busy || notice == null) return;
            busy = true;
            LastError = null;
            // Example: version 2.6.0 gives QuavaNex-Setup-2.6.0.exe in the temp folder, and both
            // the copy and the download overwrite a file left there before.
            var target = Path.Combine(Path.GetTempPath(), "QuavaNex-Setup-" + notice.Version + ".exe");
            // Clears busy so a later Install can run, records the message in LastError and hands
            // it to the caller.
            Action<string> fail = message =>
            {
                busy = false;
                LastError = message;
                failed(message);
            };
            // Runs once the file is in place. An AppException from Verify is reported with its own
            // message, and any other exception gets a prefix.
            Action checkedAndReady = () =>
            {
                try
                {
                    UpdateService.Verify(target, notice.Sha256);
                    LastVerified = target;
                    // Busy is cleared before the installer is started. When stillWanted says no,
                    // the method returns without any status or error.
                    busy = false;
                    if (DryRun) { status("Checked. Ready to install."); return; }
                    if (stillWanted != null && !stillWanted()) return;
                    // QuavaNex quits a moment after the installer has been started.
                    Process.Start(new ProcessStartInfo(target, quiet ? "/S /LAUNCH" : "") { UseShellExecute = true });
                    status("Starting the installer. QuavaNex will close now.");
                    App.Later(UnityEngine.Application.Quit, 600);
                }
                catch (AppException caught) { fail(caught.Message); }
                catch (Exception caught) { fail("The update could not be started: " + caught.Message); }
            };
            try
            {
                if (notice.InstallerUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                    || notice.InstallerUrl.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                    Download(notice.InstallerUrl, target, status, checkedAndReady, fail);
                else
                {
                    status("Copying the update…");
                    File.Copy(notice.InstallerUrl, target, true);
                    checkedAndReady();
                }
            }
            catch (Exception caught) { fail("The update file could not be fetched: " + caught.Message); }
        }

        static void Download(string url, string target, Action<string> status, Action done, Action<string> fail)
        {
            // The file handler writes straight to the target path, and removeFileOnAbort deletes a
            // partial file when the request is aborted. The timeout is 900 seconds, because an
            // installer is large.
            var request = new UnityWebRequest(url, "GET")
            {
                downloadHandler = new DownloadHandlerFile(target) { removeFileOnAbort = true },
                timeout = 900
            };
            var asked = request.SendWebRequest();
            IVisualElementScheduledItem watch = null;
            watch = App.Root.schedule.Execute(() =>
            {
                if (!asked.isDone)
                {
                    // Example: a downloadProgress of 0.427 shows as 43%.
                    status("Downloading the update… " + Mathf.RoundToInt(request.downloadProgress * 100) + "%");
                    return;
                }
                watch.Pause();
                var got = request.result == UnityWebRequest.Result.Success;
                var failure = request.error;
                request.Dispose();
                if (got) done();
                else fail("The update could not be downloaded: " + failure);
            }).Every(200);
        }
    }
}
