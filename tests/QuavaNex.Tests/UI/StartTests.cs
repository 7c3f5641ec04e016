/*
 * The program's start as a new user meets it on the player: the splash on an empty data folder
 * leads to the welcome screen; a store is registered on /setup (one missing its licence photo is
 * refused) and shows its recovery key over the dashboard; a wrong password is refused at login and
 * the right one opens the dashboard; and a new store started against the cloud stand-in has its
 * join refused, shown on /subscription, while a bill still saves within the trial.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QuavaNex.CloudStandIn;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class StartTests
    {
        /// <summary>The /setup form filled in full but for the licence photo.</summary>
        static readonly string[] SetupForm =
        {
            "wait 4", "click Register your store", "wait 1",
            "fill Name = Ravi Kumar", "fill Mobile number = 9876501234", "fill Email ID = ravi@example.com",
            "fill Store name = Kumar Medicals", "fill GST number = 18AABCU9603R1ZM", "fill Store address = 4 Station Road, Guwahati",
            "fill Drug licence number = KMP/20B-21B/3001", "fill Password = counter-pass-1", "fill Confirm password = counter-pass-1",
            "fill I have read and agree = on",
        };

        /// <summary>Waits for the splash (a demo's seeding takes longer), then logs in with the email
        /// and password typed on the login page.</summary>
        static string[] LogIn(string start, string email, string password) =>
            new[] { start, "click Log in", "wait 1", "fill Email ID = " + email, "fill Password = " + password, "click Log in", "wait 3" };

        /// <summary>The commands followed by more.</summary>
        static string[] With(string[] commands, params string[] more) => commands.Concat(more).ToArray();

        [Fact]
        public void OnAnEmptyDataFolderTheSplashLeadsToTheWelcomeScreen()
        {
            var run = PlayerRun.Run(null, "", "wait 3", "show");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Label: Welcome to QuavaNex", run.Output);
            Assert.Contains("[Button] Log in (disabled)", run.Output);
            Assert.True(File.Exists(Path.Combine(run.DataDirectory, "quavanex.db")), run.Output);
        }

        [Fact]
        public void SetupWithoutTheLicencePhotoIsRefused()
        {
            var run = PlayerRun.Run(null, "", With(SetupForm, "click Create store and continue", "wait 2", "show"));
            Assert.Contains("Label: Licence photo is required.", run.Output);
            using AppServices store = run.OpenStore();
            Assert.False(store.Auth.Status().SetupDone);
        }

        [Fact]
        public void ARegisteredStoreShowsItsRecoveryKeyOverTheDashboard()
        {
            string photo = Path.Combine(AppContext.BaseDirectory, "Data", "dolo650.png");
            var run = PlayerRun.Run(null, "", With(SetupForm, "click Licence photo", photo,
                "click Create store and continue", "wait 2", "show"));
            Assert.Contains("Label: Your recovery key", run.Output);
            Assert.Contains("Label: Kumar Medicals · ", run.Output);   // the dashboard's greeting line
            using AppServices store = run.OpenStore();
            Assert.True(store.Auth.Login("ravi@example.com", "counter-pass-1").IsOwner);
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndTheRightOneOpensTheDemosDashboardUntilLogOut()
        {
            var run = PlayerRun.Run(null, "-demo", With(LogIn("wait 10", DemoData.DemoEmail, "not-the-pass"), "show",
                "fill Password = " + DemoData.DemoPassword, "click Log in", "wait 2", "show",
                "click Log out", "wait 0.5", "key Return", "wait 1", "show"));
            int refused = run.Output.IndexOf("Incorrect email ID or password.", StringComparison.Ordinal);
            int sales = run.Output.IndexOf("Label: Recent bills", StringComparison.Ordinal);
            int welcome = run.Output.IndexOf("Label: Welcome back", StringComparison.Ordinal);
            Assert.True(refused >= 0 && sales > refused && welcome > sales, run.Output);
            Assert.DoesNotContain("Label: No bills yet", run.Output);
        }

        [Fact]
        public void ANewStoresRefusedJoinShowsOnSubscriptionAndABillStillSaves()
        {
            string home = PlayerRun.NewHome();
            using (AppServices app = AppServices.Open(Path.Combine(home, ".local", "share", "QuavaNex")))
            {
                app.Auth.Setup(new SetupInput
                {
                    Name = "Ravi Kumar", Mobile = "9876501234", Email = "ravi@example.com", StoreName = "Kumar Medicals",
                    GstNumber = "18AABCU9603R1ZM", Address = "4 Station Road, Guwahati", LicenceNumber = "KMP/20B-21B/3001",
                    LicencePhoto = new ImageData { FileName = "licence.png", Bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "dolo650.png")) },
                    Password = "counter-pass-1", ConfirmPassword = "counter-pass-1", AcceptPrivacy = true,
                });
                app.Inventory.Restock(new RestockInput
                {
                    NewMedicine = new MedicineInput { Name = "Dolo 650", Form = "Tablet", Pack = "Strip of 15", GstRate = "12", UnitsPerPack = "15", HsnCode = "30049099" },
                    BatchNo = "DL101", Expiry = "2030-06", Qty = "100", Mrp = "30.50", Cost = "20",
                });
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var cloud = new CloudServer(port);

            var run = PlayerRun.Run(home, "-cloud " + cloud.Address, With(LogIn("wait 4", "ravi@example.com", "counter-pass-1"),
                "go /subscription", "wait 2", "show", "go /billing", "wait 1", "fill Type a medicine = Dolo", "wait 1", "key Return",
                "fill Mobile number = 9706055443", "fill Customer / patient name = Asha Das", "click Save without printing", "wait 2"));
            Assert.Contains("Label: " + CloudServer.JoinRefused, run.Output);
            using AppServices store = run.OpenStore();
            Assert.Equal(CloudServer.JoinRefused, store.Cloud.Status().Refused);
            Assert.Single(store.Billing.ListBills(new BillQuery()));
        }
    }
}
