/*
 * The Core's first jobs through the program's own services: a store opened on an empty folder, a
 * new store registered and logged into, a medicine restocked and billed (GST inside the MRP, the
 * round-off to the rupee, the stock left), a loose sale opening a strip, and a wrong password
 * refused. Each test works in a folder of its own under the temp folder.
 */
using System;
using System.IO;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public sealed class CoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "qn-core-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>A store registered with Auth.Setup, which leaves its owner signed in.</summary>
        private AppServices NewStore()
        {
            AppServices app = AppServices.Open(folder);
            app.Auth.Setup(new SetupInput
            {
                Name = "Meera Rao", Mobile = "9876501234", Email = "meera@store.example", StoreName = "Rao Medicals",
                GstNumber = "18AABCU9603R1ZM", Address = "4 Station Road, Guwahati", LicenceNumber = "DL-20B-1234",
                LicencePhoto = new ImageData { Bytes = DemoImages.Licence(), FileName = "licence.png" },
                Password = "counter-pass-1", ConfirmPassword = "counter-pass-1", AcceptPrivacy = true,
            });
            return app;
        }

        /// <summary>Restocks a new medicine and returns its id.</summary>
        private static long Restock(AppServices app, string name, string qty, string mrp, string unitsPerPack)
        {
            return app.Inventory.Restock(new RestockInput
            {
                NewMedicine = new MedicineInput { Name = name, Form = "Tablet", Pack = "Strip of " + unitsPerPack, GstRate = "12",
                                                  UnitsPerPack = unitsPerPack },
                BatchNo = "AB123", Expiry = Dates.Day(DateTime.Today.AddYears(2)).Substring(0, 7), Qty = qty, Mrp = mrp, Cost = "20",
            }).MedicineId;
        }

        [Fact]
        public void OpenOnAnEmptyFolderGivesAMigratedStoreWithTheStarterList()
        {
            using (AppServices app = AppServices.Open(folder))
            {
                Assert.True(File.Exists(Path.Combine(folder, "quavanex.db")));
                Assert.Equal(Schema.Version, app.Db.ScalarLong("PRAGMA user_version"));
                Assert.True(app.Db.ScalarLong("SELECT COUNT(*) FROM catalogue") > 300);
                Assert.False(app.Auth.Status().SetupDone);
            }
        }

        [Fact]
        public void SetupThenLoginWithTheRightPasswordOnly()
        {
            using (AppServices app = NewStore())
            {
                Assert.True(app.RequireOwner().IsOwner);
                app.Auth.Logout();
                Assert.Null(app.CurrentUser);

                AppException wrong = Assert.Throws<AppException>(() => app.Auth.Login("meera@store.example", "counter-pass-2"));
                Assert.Equal("password", wrong.Field);
                Assert.Null(app.CurrentUser);
                Assert.Equal(ErrorKind.Unauthorized, Assert.Throws<AppException>(() => app.RequireUser()).Kind);

                app.Auth.Login("MEERA@store.example", "counter-pass-1");
                Assert.Equal("Meera Rao", app.RequireUser().Name);
                Assert.True(app.Auth.Status().SetupDone);
            }
        }

        [Fact]
        public void ABillTakesGstOutOfTheMrpRoundsToTheRupeeAndLowersTheStock()
        {
            using (AppServices app = NewStore())
            {
                long id = Restock(app, "Amoxil 500", "10", "105.55", "1");
                BillResult bill = app.Billing.CreateBill(new BillInput
                {
                    CustomerName = "Ravi Kumar", CustomerMobile = "9706011220", PaymentMode = "cash",
                    Items = { new BillItemInput { MedicineId = id, Qty = "2" } },
                });

                Bill saved = app.Billing.GetBill(bill.Id).Bill;
                // 2 x 105.55 = 211.10 with 12% GST inside: 188.48 taxable and 22.62 tax, billed as 211.00.
                Assert.Equal(21110, saved.GrossPaise);
                Assert.Equal(18848, saved.TaxablePaise);
                Assert.Equal(2262, saved.GstPaise);
                Assert.Equal(-10, saved.RoundOffPaise);
                Assert.Equal(21100, saved.TotalPaise);
                Assert.Equal(21100, bill.TotalPaise);
                Assert.Equal(8, app.Inventory.GetMedicine(id).Medicine.Stock);
            }
        }

        [Fact]
        public void ALooseSaleOpensAStripAndKeepsTheRestLoose()
        {
            using (AppServices app = NewStore())
            {
                long id = Restock(app, "Dolo 650", "2", "30.00", "15");
                BillResult bill = app.Billing.CreateBill(new BillInput
                {
                    CustomerName = "Nilima Das", CustomerMobile = "9706011221", PaymentMode = "upi",
                    Items = { new BillItemInput { MedicineId = id, Qty = "6", Loose = true } },
                });

                // Six tablets of a strip of 15 at 30.00 are 12.00; one strip is opened and nine stay loose.
                Assert.Equal(1200, app.Billing.GetBill(bill.Id).Items[0].NetPaise);
                Medicine after = app.Inventory.GetMedicine(id).Medicine;
                Assert.Equal(1, after.Stock);
                Assert.Equal(9, after.LooseStock);
            }
        }
    }
}
