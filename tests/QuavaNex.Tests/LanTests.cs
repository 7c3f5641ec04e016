/*
 * A second computer in the store, joined as the program joins it: the main computer shares its
 * store with LanServer on 127.0.0.1, the second computer opens a RemoteLink with the connection
 * code and works through AppServices.Connect. A bill made there must land in the main's store, a
 * wrong code must be refused, and the /connect screen must refuse a main of another schema version.
 */
using System;
using System.IO;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    /// <summary>
    /// Each test gets two new temporary folders, one for the main computer's store and one for the
    /// second computer, so no test sees another's data.
    /// </summary>
    public sealed class LanTests : IDisposable
    {
        /// <summary>
        /// The first test types this code in lower case with spaces for the hyphens and expects it
        /// to be accepted.
        /// </summary>
        private const string Code = "LANT-EST2-CODE";
        private readonly string main = Path.Combine(Path.GetTempPath(), "qn-lan-main-" + Guid.NewGuid().ToString("N"));
        private readonly string second = Path.Combine(Path.GetTempPath(), "qn-lan-second-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Both folders are deleted with everything in them. An IOException is swallowed so cleanup
        /// never fails a test; a folder that was never made throws DirectoryNotFoundException,
        /// which is an IOException, and is skipped the same way.
        /// </summary>
        public void Dispose()
        {
            foreach (string folder in new[] { main, second })
                try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>The main computer's store: registered, with one medicine in stock; its id.</summary>
        private long NewMainStore()
        {
            using (AppServices app = AppServices.Open(main))
            {
                // This registers the owner whose email and password the second computer logs in
                // with later.
                app.Auth.Setup(new SetupInput
                {
                    Name = "Meera Rao", Mobile = "9876501234", Email = "meera@store.example", StoreName = "Rao Medicals",
                    GstNumber = "18AABCU9603R1ZM", Address = "4 Station Road, Guwahati", LicenceNumber = "DL-20B-1234",
                    LicencePhoto = new ImageData { Bytes = DemoImages.Licence(), FileName = "licence.png" },
                    Password = "counter-pass-1", ConfirmPassword = "counter-pass-1", AcceptPrivacy = true,
                });
                // Restock with a NewMedicine creates the medicine together with its first batch of
                // 10 units. The expiry keeps only the year and month, two years from today. The
                // returned id is what the bills use.
                return app.Inventory.Restock(new RestockInput
                {
                    NewMedicine = new MedicineInput { Name = "Dolo 650", Form = "Tablet", Pack = "Strip of 15", GstRate = "12", UnitsPerPack = "15" },
                    BatchNo = "AB123", Expiry = Dates.Day(DateTime.Today.AddYears(2)).Substring(0, 7), Qty = "10", Mrp = "30.00", Cost = "20",
                }).MedicineId;
            }
        }

        private LanServer Share()
        {
            // The server is given the main store's database file and the connection code. It is
            // passed port 0, and the tests read the port actually used from server.Port.
            return LanServer.Start(Path.Combine(main, "quavanex.db"), Code, 0, true);
        }

        [Fact]
        public void ASecondComputerWithTheRightCodeLogsInAndItsBillIsInTheMainStore()
        {
            long medicine = NewMainStore();
            using (LanServer server = Share())
            {
                long billId;
                // The second folder serves as the second computer's own local folder, while its
                // data goes through the link.
                using (AppServices counter = AppServices.Connect(RemoteLink.Connect("127.0.0.1", server.Port, "lant est2 code"), second))
                {
                    Assert.True(counter.IsRemote);
                    Assert.True(counter.Auth.Login("meera@store.example", "counter-pass-1").IsOwner);
                    billId = counter.Billing.CreateBill(new BillInput
                    {
                        CustomerName = "Second Counter", CustomerMobile = "9706055443", PaymentMode = "cash",
                        Items = { new BillItemInput { MedicineId = medicine, Qty = "2" } },
                    }).Id;
                    // The server counts this session only while the link is still open.
                    Assert.Equal(1, server.Connected);
                }

                // The main store is reopened directly once the second computer has closed. The
                // bill was made remotely, so finding it here proves it was written to the main
                // store.
                using (AppServices store = AppServices.Open(main))
                {
                    Assert.Equal("Second Counter", store.Billing.GetBill(billId).Bill.CustomerName);
                    // Stock was 10 and two were billed, so 10 − 2 = 8.
                    Assert.Equal(8, store.Inventory.GetMedicine(medicine).Medicine.Stock);
                }
            }
        }

        [Fact]
        public void AWrongCodeIsRefused()
        {
            NewMainStore();
            using (LanServer server = Share())
            {
                // The wrong code is refused at Connect, so no session is ever counted.
                AppException refused = Assert.Throws<AppException>(() => RemoteLink.Connect("127.0.0.1", server.Port, "WRON-GCOD-EXXX"));
                Assert.Equal("code", refused.Field);
                Assert.Equal("The connection code is not the one shown on the main computer.", refused.Message);
                Assert.Equal(0, server.Connected);
            }
        }

        [Fact]
        public void TheConnectScreenRefusesAMainOfAnotherSchemaVersion()
        {
            NewMainStore();
            using (AppServices app = AppServices.Open(main))
                app.Db.ExecuteScript("PRAGMA user_version = " + (Schema.Version + 1));
            using (LanServer server = Share())
            {
                // A null home gives the player a fresh HOME, and the commands drive the /connect
                // screen the way a user would.
                PlayerRun run = PlayerRun.Run(null, "", "wait 2", "go /connect", "wait 1",
                    "fill Main computer's address = 127.0.0.1:" + server.Port, "fill Connection code = " + Code,
                    "click Connect", "wait 3", "show");
                Assert.Contains("That computer has a different version of QuavaNex. Install the same version on both.", run.Output);
                string settings = Path.Combine(run.Home, ".local", "share", "QuavaNex.computer.json");
                // This passes when the settings file is missing, or when it does not contain the
                // refused address.
                Assert.False(File.Exists(settings) && File.ReadAllText(settings).Contains("127.0.0.1"), "the refused main computer is not saved");
            }
        }
    }
}
