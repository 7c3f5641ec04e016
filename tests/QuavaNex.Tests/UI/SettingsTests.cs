/*
 * The owner's settings sections (SettingsSections) as a user works them on the player: the owner
 * of the demo store logs in, opens one section of Settings and does its job there; the test then
 * reads what the program showed, or opens the store the run left, to see that the job was done.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using QuavaNex.CloudStandIn;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class SettingsTests
    {
        /// <summary>Logs the demo store's owner in, opens Settings at one section and types the
        /// commands there.</summary>
        static PlayerRun InSection(string home, string args, string section, params string[] commands)
        {
            return PlayerRun.Run(home, args, PlayerRun.DemoLogin("go /settings?section=" + section, "wait 1").Concat(commands).ToArray());
        }

        /// <summary>A loopback port nobody is listening on.</summary>
        static int FreePort()
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        [Fact]
        public void ARecoveryKeyIsShownOnceAndResetsAForgottenPassword()
        {
            var run = InSection(null, "-demo", "If you forget your password", "click Create a recovery key", "wait 1", "show");
            string key = Regex.Match(run.Output, @"Label: ([A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4})\s").Groups[1].Value;
            Assert.True(key.Length == 19, run.Output);
            using var store = run.OpenStore();
            store.Auth.ResetPasswordWithKey(new RecoveryInput { LoginId = DemoData.DemoEmail, Key = key, NewPassword = "new-pass-22", ConfirmPassword = "new-pass-22" });
            Assert.True(store.Auth.Login(DemoData.DemoEmail, "new-pass-22").IsOwner);
        }

        [Fact]
        public void AStaffLoginAddedThereLogsIn()
        {
            // Enter in the dialog's last field adds the login, as its button does.
            var run = InSection(null, "-demo", "Staff logins", "click Add staff login", "wait 1",
                "fill Name = Ravi Das", "fill Login ID = ravi", "fill Password = ravi-pass-1", "key Return", "wait 1");
            using var store = run.OpenStore();
            Assert.False(store.Auth.Login("ravi", "ravi-pass-1").IsOwner);
        }

        [Fact]
        public void ABackupSavedThereAndRestoredTakesBackWhatCameAfterIt()
        {
            string home = PlayerRun.NewHome();
            string file = Path.Combine(home, "saved.sdbackup");
            var run = InSection(home, "-demo", "Backup and restore", "click Save a backup…", file, "wait 1",
                "go /settings?section=Staff logins", "wait 1", "click Add staff login", "wait 1",
                "fill Name = After Backup", "fill Login ID = after", "fill Password = after-pass-1", "key Return", "wait 1",
                "go /settings?section=Backup and restore", "wait 1", "click Restore a backup…", file, "wait 1", "click Restore", "wait 3");
            Assert.True(File.Exists(file), run.Output);
            using var store = run.OpenStore();
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            Assert.DoesNotContain(store.Auth.ListUsers(), u => u.LoginId == "after");
            Assert.Single(Directory.GetFiles(store.Backups.BackupDirectory, "before-restore-*"));
        }

        [Fact]
        public void SharingGivesACodeTheBrowserLinkItsAddressAndRequestsGoElsewhere()
        {
            // -lanServe and -webServe keep both servers on this computer's loopback address, whatever
            // the switches ask for.
            var run = InSection(null, "-demo -lanServe " + FreePort() + " -lanCode TEST-CODE-0000 -webServe " + FreePort(), "Other computers in this store",
                "fill Let other computers in the shop use this store = on", "fill Open QuavaNex in a phone's or tablet's browser = on",
                "fill Show customer requests on the other computers too = on", "wait 1", "show");
            Assert.Matches(@"CONNECTION CODE\s+Label: [A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}\s", run.Output);
            Assert.Contains("[Button] Try it on this computer", run.Output);
            using var store = run.OpenStore();
            Assert.True(store.Requests.OnOtherComputers);
        }

        [Fact]
        public void AnAiKeyIsSavedAndForgotten()
        {
            var run = InSection(null, "-demo", "AI reading of pack photos", "fill Anthropic API key = sk-ant-test-0000", "click Save key",
                "wait 1", "show", "click Forget the key", "wait 1", "show");
            int saved = run.Output.IndexOf("An AI key is saved on this computer", StringComparison.Ordinal);
            Assert.True(saved > 0 && run.Output.IndexOf("Without a key", saved, StringComparison.Ordinal) > saved, run.Output);
            Assert.DoesNotContain("sk-ant-test-0000", File.ReadAllText(run.DataDirectory + ".computer.json"));
        }

        [Fact]
        public void AMedicineListFileIsLoaded()
        {
            string home = PlayerRun.NewHome();
            string file = Path.Combine(home, "list.csv");
            File.WriteAllText(file, "Name,Generic,Manufacturer\nTestol 500,Paracetamol 500 mg,Test Labs\nTestin 10,Cetirizine 10 mg,Test Labs\n");
            var run = InSection(home, "-demo", "Medicine list for quick entry", "click Load a list from an Excel or CSV file…", file, "wait 1");
            using var store = run.OpenStore();
            Assert.True(store.Catalogue.Stats().Loaded == 2, run.Output);
        }

        [Fact]
        public void TheDefaultHsnChangesAndAMalformedOneIsRefused()
        {
            var run = InSection(null, "-demo", "HSN codes", "fill HSN code for new products = 3004.90", "click Save HSN code", "wait 1", "show",
                "fill HSN code for new products = 30049011", "click Save HSN code", "wait 1");
            Assert.Contains("HSN code must be 4, 6 or 8 digits", run.Output);
            using var store = run.OpenStore();
            Assert.Equal("30049011", store.Inventory.DefaultHsn);
        }

        [Fact]
        public void ARestockFieldIsMadeCompulsory()
        {
            var run = InSection(null, "-demo", "Restock / intake form", "fill Purchase price = Compulsory", "wait 1");
            using var store = run.OpenStore();
            Assert.Equal(new[] { "batch_no", "cost", "expiry" }, store.Inventory.RestockRequired().OrderBy(k => k));
        }

        [Fact]
        public void TheCloudCardShowsTheCloudsRefusal()
        {
            int port = FreePort();
            using var cloud = new CloudServer(port);
            var run = InSection(null, "-demo -cloud http://127.0.0.1:" + port, "QuavaNex cloud", "click Try now", "wait 3", "show");
            Assert.Contains(CloudServer.JoinRefused, run.Output);
        }

        [Fact]
        public void TheUpdateAddressIsSavedAndOneThatIsNotAFileAddressIsRefused()
        {
            var run = InSection(null, "-demo", "Software updates", "fill Update address = example.com/release.json", "click Save update settings",
                "wait 1", "show", "fill Update address = https://example.com/quavanex/release.json",
                "fill Install new versions by themselves when QuavaNex starts = off", "click Save update settings", "wait 1");
            Assert.Contains("The update address must start with https://", run.Output);
            using var store = run.OpenStore();
            Assert.Equal("https://example.com/quavanex/release.json", store.Updates.FeedUrl);
            Assert.False(store.Updates.InstallByItself);
        }

        [Fact]
        public void EraseRefusesAWrongPasswordAndWithTheRightOneEmptiesTheStoreKeepingACopy()
        {
            // The demo store is put in place by a first run: with -demo, the second run would put it
            // back when the services reopen after the erase.
            string home = PlayerRun.Run(null, "-demo", "wait 1").Home;
            var run = InSection(home, "", "Erase this store", "click Erase everything…", "wait 1",
                "fill Your password = not-the-password", "click Erase everything", "wait 1", "show",
                "fill Your password = " + DemoData.DemoPassword, "click Erase everything", "wait 3");
            Assert.Contains("The password is not right.", run.Output);
            using var store = run.OpenStore();
            Assert.False(store.Auth.Status().SetupDone);
            Assert.Single(Directory.GetFiles(store.Backups.BackupDirectory, "before-erase-*.sdbackup"));
        }
    }
}
