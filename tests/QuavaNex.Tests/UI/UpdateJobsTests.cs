/*
 * What the dashboard sets going on its own, as a user meets it on the player: a new version
 * dropped in the store's updates folder or found at the update address (a feed served on this
 * computer), offered and installed only when its installer is the one announced; and the daily
 * automatic backup with the copy to the folder outside this computer. Then the rules the update
 * service holds to when it takes a release in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    /// <summary>
    /// The first three tests drive the player on a seeded demo store and read what it showed. The
    /// rest call the update service directly on a fresh store or through its static FromFeed.
    /// </summary>
    public class UpdateJobsTests
    {
        /// <summary>
        /// Every player run in this class starts with the same demo login commands.
        /// </summary>
        static readonly string[] LogIn = PlayerRun.DemoLogin();

        /// <summary>A demo store put in place by a first run, in a new HOME; its data folder.</summary>
        static string SeededStore(out string home)
        {
            // A null home lets PlayerRun make a new one. The first run leaves a seeded demo data
            // folder there, and later runs pass this home to reuse it.
            var first = PlayerRun.Run(null, "-demo", "wait 1");
            home = first.Home;
            return first.DataDirectory;
        }

        /// <summary>
        /// The sha256 field is the lowercase hex SHA-256 of the announced bytes, not of the named
        /// installer. A test can therefore serve a file that does not match what the release
        /// announces.
        /// </summary>
        static string Release(string version, string installer, byte[] announced) =>
            "{\"version\": \"" + version + "\", \"notes\": \"Faster search\", \"installer\": \"" + installer + "\", \"sha256\": \""
            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(announced)).ToLowerInvariant() + "\"}";

        [Fact]
        public void AnUpdateDroppedInTheUpdatesFolderIsOfferedAndItsInstallerStarted()
        {
            string data = SeededStore(out string home);
            string updates = Directory.CreateDirectory(Path.Combine(data, "updates")).FullName;
            string marker = Path.Combine(home, "installer-ran.txt");
            // The installer is a shell script that writes its arguments to the marker file. If the
            // marker exists after the run, the installer was started.
            byte[] installer = Encoding.ASCII.GetBytes("#!/bin/sh\necho \"$@\" > '" + marker + "'\n");
            File.WriteAllBytes(Path.Combine(updates, "QuavaNex-Setup-9.9.1.exe"), installer);
            File.SetUnixFileMode(Path.Combine(updates, "QuavaNex-Setup-9.9.1.exe"), (UnixFileMode)0x1ED);   // rwxr-xr-x
            // Here the announced bytes are the installer itself, so the hash check passes.
            File.WriteAllText(Path.Combine(updates, "release.json"), Release("9.9.1", "QuavaNex-Setup-9.9.1.exe", installer));
            // The first "show" captures the dashboard right after login, where the offer appears.
            // Install update on Settings then starts the installer.
            var run = PlayerRun.Run(home, "-demo", LogIn.Concat(new[] { "show", "go /settings", "wait 1", "click Install update", "wait 3" }).ToArray());
            Assert.Contains("QuavaNex 9.9.1 is available. Install it from Settings.", run.Output);
            Assert.True(File.Exists(marker), run.Output);
        }

        [Fact]
        public void AReleaseAtTheUpdateAddressIsOfferedAndATamperedInstallerIsRefused()
        {
            // Port 0 makes the system pick a free loopback port. The listener is stopped so
            // HttpListener can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var feed = new HttpListener();
            feed.Prefixes.Add("http://127.0.0.1:" + port + "/");
            feed.Start();
            var files = new System.Collections.Generic.Dictionary<string, byte[]>
            {
                ["/release.json"] = Encoding.UTF8.GetBytes(Release("9.9.2", "QuavaNex-Setup-9.9.2.exe", Encoding.ASCII.GetBytes("the announced installer"))),
                ["/QuavaNex-Setup-9.9.2.exe"] = Encoding.ASCII.GetBytes("another installer"),
            };
            // The feed serves until it is disposed at the end of the test. GetContext then throws,
            // and the thread returns. An unknown path gets a 404, and Close sends each response.
            new Thread(() =>
            {
                while (feed.IsListening)
                {
                    HttpListenerContext asked;
                    try { asked = feed.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    if (!files.TryGetValue(asked.Request.Url.AbsolutePath, out var body)) asked.Response.StatusCode = 404;
                    else asked.Response.OutputStream.Write(body);
                    asked.Response.Close();
                }
            }) { IsBackground = true }.Start();

            var run = PlayerRun.Run(null, "-demo", LogIn.Concat(new[]
            {
                "go /settings?section=Software updates", "wait 1", "fill Update address = http://127.0.0.1:" + port + "/release.json",
                "click Save update settings", "wait 1", "click Check for updates", "wait 3", "show", "click Install update", "wait 3", "show",
            }).ToArray());
            Assert.Contains("QuavaNex 9.9.2 is available", run.Output);
            Assert.Contains("The update file is damaged or is not the one the owner dashboard announced. It was not installed.", run.Output);
        }

        [Fact]
        public void TheDashboardMakesTheDailyBackupAndTheCopyOutsideOnceThePenDriveIsBackKeepingTheNewest()
        {
            string data = SeededStore(out string home);
            string pen = Path.Combine(home, "pen-drive");
            using (var before = AppServices.Open(data))
            {
                before.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
                before.Backups.SetOffsiteFolder(pen);
                // The offsite folder is set and then deleted, so CopyOffsite has nowhere to write
                // and returns null.
                Directory.Delete(pen, true);          // the pen drive is taken out: today's copy fails
                Assert.Null(before.Backups.CopyOffsite());
            }
            Directory.CreateDirectory(pen);                                   // and put back in
            Directory.CreateDirectory(Path.Combine(data, "backups"));
            // Seven old daily backups sit beside the one this run makes. Afterwards exactly
            // KeepDaily remain, and the 2020-01-01 file is gone, so the oldest are the ones
            // removed.
            for (int day = 1; day <= 7; day++) File.WriteAllText(Path.Combine(data, "backups", $"auto-2020-01-0{day}.sdbackup"), "");
            // Fourteen old copies, days 10 to 23, are on the drive before the run. Afterwards
            // KeepOffsite remain, and the last by name is today's copy.
            for (int day = 10; day < 24; day++) File.WriteAllText(Path.Combine(pen, $"QuavaNex-copy-2020-01-{day}-0900.sdbackup"), "");
            var run = PlayerRun.Run(home, "-demo", LogIn);
            using var store = run.OpenStore();
            // Inspect reads the store name inside today's backup file, showing the run wrote a
            // real backup for this store.
            Assert.Equal(store.Store.Get().StoreName, BackupService.Inspect(Path.Combine(data, "backups", "auto-" + store.Today + ".sdbackup")).StoreName);
            Assert.Equal(BackupService.KeepDaily, Directory.GetFiles(Path.Combine(data, "backups"), "auto-*").Length);
            Assert.False(File.Exists(Path.Combine(data, "backups", "auto-2020-01-01.sdbackup")));
            var copies = Directory.GetFiles(pen).Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(BackupService.KeepOffsite, copies.Count);
            Assert.StartsWith("QuavaNex-copy-" + store.Today, copies.Last());
            Assert.Null(store.Backups.Offsite().Problem);
        }

        /// <summary>
        /// Each call opens a store in a new temp folder, so tests share no update state.
        /// </summary>
        static AppServices NewStore() => AppServices.Open(Path.Combine(Path.GetTempPath(), "quavanex-test-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Sixty-four 'a' characters only give the sha256 field the right shape; these tests check
        /// URLs and versions, not file contents.
        /// </summary>
        static UpdateInput Input(string version, string installer) =>
            new UpdateInput { Version = version, InstallerUrl = installer, Sha256 = new string('a', 64) };

        [Fact]
        public void AnInstallerIsTakenFromHttpsOrThisComputerOnlyAndTheNewestVersionIsOfferedByNumber()
        {
            using var store = NewStore();
            var refused = Assert.Throws<AppException>(() => store.Updates.Receive(Input("3.0.0", "http://updates.example/QuavaNex-Setup.exe")));
            Assert.Equal("installer_url", refused.Field);
            store.Updates.Receive(Input("2.10.0", "http://127.0.0.1:8080/QuavaNex-Setup.exe"));
            store.Updates.Receive(Input("2.9.0", "https://updates.example/QuavaNex-Setup.exe"));
            // The version is compared by number, so 2.10.0 beats 2.9.0, even though "2.9" would
            // sort after "2.10" as text. Nothing newer than the current version gives null.
            Assert.Equal("2.10.0", store.Updates.Available("2.5.1").Version);
            Assert.Null(store.Updates.Available("2.10.0"));
        }

        [Fact]
        public void AFeedsInstallerIsFoundBesideItAndAPageThatIsNotAReleaseIsRefused()
        {
            // The installer name is resolved beside the feed, in the feed URL's folder. An empty
            // sha256 is still accepted at this step.
            var release = UpdateService.FromFeed("http://127.0.0.1:8080/quavanex/release.json", "{\"version\": \"2.6.0\", \"installer\": \"QuavaNex-Setup-2.6.0.exe\", \"sha256\": \"\"}");
            Assert.Equal("http://127.0.0.1:8080/quavanex/QuavaNex-Setup-2.6.0.exe", release.InstallerUrl);
            // An HTML page is not a release, so FromFeed throws.
            Assert.Throws<AppException>(() => UpdateService.FromFeed("http://127.0.0.1:8080/release.json", "<html>Not found</html>"));
        }

        [Fact]
        public void AReleaseFileThatIsNotAnUpdateIsSetAsideWithItsReason()
        {
            using var store = NewStore();
            Directory.CreateDirectory(store.UpdatesDirectory);
            string file = Path.Combine(store.UpdatesDirectory, "release.json");
            // "9.9" has only two parts, so it fails the version shape the service asks for.
            File.WriteAllText(file, "{\"version\": \"9.9\", \"installer\": \"Setup.exe\", \"sha256\": \"" + new string('a', 64) + "\"}");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1));   // no longer being copied in
            // ReceiveFiles returns how many releases it took; here none.
            Assert.Equal(0, store.Updates.ReceiveFiles(store.UpdatesDirectory));
            Assert.False(File.Exists(file));
            // The bad release.json is moved out of the updates folder. The reason for refusing it
            // is written to rejected/release.txt.
            Assert.Contains("Version must look like 1.3.0.", File.ReadAllText(Path.Combine(store.UpdatesDirectory, "rejected", "release.txt")));
        }
    }
}
