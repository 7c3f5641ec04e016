/*
 * The medicine jobs as a user does them on the player, on the demo store: adding a medicine from
 * the medicine list with its shelf and barcode, editing it and finding it in the list by that
 * barcode, writing stock off and deleting an unbilled medicine, entering the batch details of
 * imported stock, and restocking by hand with a scanned barcode and the compulsory fields the
 * owner chose. The store the run left is then opened to see that each job was done. JobsDemo
 * makes the demo store before the player starts on it, so a test can read its ids and put in what
 * the job needs first. Then the rules these jobs rest on: a billed medicine is only hidden, and a
 * batch number on file takes more stock only with its own expiry.
 */
using System;
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class MedicineJobsTests
    {
        [Fact]
        public void AMedicinePickedFromTheListIsAddedOnItsShelfWithItsBarcodeAndEdited()
        {
            string home = JobsDemo.Home(app => app.Store.SetShelfCount("4"));
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /inventory/medicines/new", "wait 1", "fill Medicine name = Amox", "wait 0.8", "click Almox 500", "wait 0.3",
                "fill Pack size = Strip of 10", "fill Rack / shelf = Shelf 2", "fill Barcode = 8901234567894", "click Add medicine", "wait 1",
                "click Edit", "wait 1", "fill Reorder level = 15", "click Save changes", "wait 1",
                "go /inventory/medicines", "wait 1", "fill Search by name = 8901234567894", "wait 0.5", "show"));
            using var store = JobsDemo.Open(home);
            var added = store.Inventory.ListMedicines().Single(m => m.Name == "Almox 500");
            Assert.True(added.Manufacturer == "Alkem" && added.Form == "Capsule" && added.UnitsPerPack == 10, run.Output);
            Assert.Equal(("Shelf 2", "8901234567894", 15), (added.Rack, added.Barcode, added.ReorderLevel));
            Assert.Contains("in stock  ·  1 match", run.Output);
            Assert.Contains("Label: Almox 500\n", run.Output);
        }

        [Fact]
        public void StockIsWrittenOffAndAMedicineOnNoBillIsDeleted()
        {
            long dolo = 0, spare = 0;
            Batch batch = null;
            string home = JobsDemo.Home(app =>
            {
                dolo = app.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Id;
                batch = app.Inventory.GetMedicine(dolo).Batches.First(b => b.Qty > 2);
                spare = app.Inventory.CreateMedicine(new MedicineInput { Name = "Zeta Cold 10", Pack = "Strip of 10" });
            });
            // Enter in the dialog writes off, as its button does; the delete confirmation takes Enter
            // on its focused button.
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /inventory/medicines/" + dolo, "wait 1", "click Write off", "wait 0.5",
                "fill Units to write off = 2", "fill Reason = Damaged strip", "key Return", "wait 1",
                "go /inventory/medicines/" + spare, "wait 1", "click Delete", "wait 0.5", "key Return", "wait 0.5", "show"));
            using var store = JobsDemo.Open(home);
            var after = store.Inventory.GetMedicine(dolo);
            Assert.Equal(batch.Qty - 2, after.Batches.Single(b => b.Id == batch.Id).Qty);
            Assert.Equal("Damaged strip", after.Movements.First().Note);
            Assert.DoesNotContain(store.Inventory.ListMedicines(true), m => m.Id == spare);
            Assert.Contains("Zeta Cold 10 · Strip of 10 deleted.", run.Output);
        }

        [Fact]
        public void ImportedStockGetsItsBatchDetailsPartByPart()
        {
            string home = JobsDemo.Home(app => app.Inventory.ImportTable(Csv.Parse("Name,Pack,Form,Qty,MRP\nZeta Cold 10,Strip of 10,Tablet,12,45.00\n"),
                false, new ImportOptions { OpeningStock = true }));
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /inventory/opening-stock", "wait 1", "click Enter batch details", "wait 0.5",
                "fill Batch number = zc55", "fill Expiry (month / year) = 09/2030", "fill Packs of this batch = 10", "key Return", "wait 1"));
            using var store = JobsDemo.Open(home);
            var zeta = store.Inventory.ListMedicines().Single(m => m.Name == "Zeta Cold 10");
            var batches = store.Inventory.GetMedicine(zeta.Id).Batches;
            Assert.True(batches.Any(b => b.BatchNo == "ZC55" && b.Qty == 10 && b.ExpiryDate == "2030-09-30" && !b.Unchecked), run.Output);
            Assert.Equal(2, store.Inventory.UncheckedOf(zeta.Id).Batch.Qty);
        }

        [Fact]
        public void ARestockFoundByItsScannedBarcodeNeedsTheInvoiceNumberTheOwnerMadeCompulsory()
        {
            long dolo = 0;
            string home = JobsDemo.Home(app =>
            {
                dolo = app.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Id;
                app.Inventory.SetBarcode(dolo, "MNR4471A2B");
                app.Inventory.SetRestockRequired(new[] { "batch_no", "expiry", "invoice_no" });
            });
            // A scanner types the code (a Code 128 one, letters and all) into the search box; the
            // medicine is picked at once.
            var run = PlayerRun.Run(home, "-demo", JobsDemo.LoggedIn(
                "go /inventory/restock", "wait 1", "fill Type a medicine name = MNR4471A2B", "wait 0.5",
                "fill Batch number = dx90", "fill Expiry (month / year) = 06/2030", "fill Quantity received = 40",
                "fill MRP per unit = 33.60", "fill Supplier = NE Medico Agencies", "click Add to stock", "wait 0.5", "show",
                "fill Supplier invoice number = INV-77", "click Add to stock", "wait 1"));
            Assert.Contains("Supplier invoice number is required.", run.Output);
            using var store = JobsDemo.Open(home);
            var detail = store.Inventory.GetMedicine(dolo);
            Assert.Equal(40, detail.Batches.Single(b => b.BatchNo == "DX90").Qty);
            Assert.Equal(("INV-77", "NE Medico Agencies"), (detail.Movements.First().Reference, detail.Movements.First().SupplierName));
        }

        [Fact]
        public void AMedicineOnABillIsHiddenInsteadOfDeleted()
        {
            using var store = JobsDemo.Open(JobsDemo.Home());
            long dolo = store.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Id;
            Assert.False(store.Inventory.DeleteMedicine(dolo));
            Assert.False(store.Inventory.ListMedicines(true).Single(m => m.Id == dolo).IsActive);
        }

        [Fact]
        public void ARestockOfABatchOnFileAddsToItOnlyWithTheSameExpiry()
        {
            // The batch number is matched whatever its case.
            using var store = JobsDemo.Open(JobsDemo.Home());
            long dolo = store.Inventory.ListMedicines().Single(m => m.Name == "Dolo 650").Id;
            var batch = store.Inventory.GetMedicine(dolo).Batches.First(b => !b.Expired);
            RestockInput Again(string expiry) => new RestockInput
            {
                MedicineId = dolo, BatchNo = batch.BatchNo.ToLowerInvariant(), Expiry = expiry, Qty = "5", Mrp = "33.60",
            };
            var refused = Assert.Throws<AppException>(() => store.Inventory.Restock(Again("2031-01")));
            Assert.Equal("expiry", refused.Field);
            Assert.Equal(batch.Id, store.Inventory.Restock(Again(batch.ExpiryDate.Substring(0, 7))).BatchId);
            Assert.Equal(batch.Qty + 5, store.Inventory.GetMedicine(dolo).Batches.Single(b => b.Id == batch.Id).Qty);
        }
    }

    /// <summary>
    /// A demo store made in a new HOME before the player runs on it (the player's -demo then finds
    /// it set up and opens it as it is), and the login that starts every run.
    /// </summary>
    static class JobsDemo
    {
        static readonly object OpenerLock = new object();

        /// <summary>A new HOME holding the demo store, with <paramref name="prepare"/> run on it as its owner.
        /// The player seeds it, as -demo leaves the vendor cloud out of the demo's billing.</summary>
        public static string Home(Action<AppServices> prepare = null)
        {
            string home = PlayerRun.Run(null, "-demo", "wait 3").Home;
            if (prepare != null)
                using (var app = Open(home))
                    prepare(app);
            return home;
        }

        /// <summary>The store in that HOME, opened with its owner logged in.</summary>
        public static AppServices Open(string home)
        {
            var app = AppServices.Open(DataDirectory(home));
            app.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            return app;
        }

        /// <summary>The owner's login on the player, then the commands.</summary>
        public static string[] LoggedIn(params string[] commands)
        {
            return PlayerRun.DemoLogin(commands);
        }

        /// <summary>
        /// Puts a stand-in xdg-open first on the PATH the player inherits: what Desktop.Open hands
        /// to the system is written, one a line, to opened.txt in the run's HOME.
        /// </summary>
        public static void CatchDesktopOpen()
        {
            lock (OpenerLock)
            {
                string dir = Path.Combine(Path.GetTempPath(), "quavanex-test-xdg-open");
                string script = Path.Combine(dir, "xdg-open");
                if (!File.Exists(script))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"$HOME/opened.txt\"\n");
                    File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                if (!path.Split(Path.PathSeparator).Contains(dir))
                    Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            }
        }

        static string DataDirectory(string home) => Path.Combine(home, ".local", "share", "QuavaNex");
    }
}
