/*
 * The report screens as the owner of the demo store works them on the player: each report is
 * opened, its CSV saved through the file dialog to a typed path (or printed, or handed to
 * WhatsApp), and the file is checked against the same report read from the store the run left.
 * Counter logs the owner in and stands in for the system's browser, so what the program hands to
 * Desktop.Open can be read back.
 */
using System;
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    /// <summary>The demo store's owner at the desk, with a browser that only notes what it is given.</summary>
    static class Counter
    {
        static readonly object Once = new object();
        static bool browserReady;

        /// <summary>Starts the player on the demo store, logs the owner in and types the commands.</summary>
        public static PlayerRun Run(string home, params string[] commands)
        {
            FakeBrowser();
            return PlayerRun.Run(home, "-demo", PlayerRun.DemoLogin(commands));
        }

        /// <summary>The store the run left, with the owner signed in.</summary>
        public static AppServices Store(PlayerRun run)
        {
            var store = run.OpenStore();
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            return store;
        }

        /// <summary>What the program handed to the system's browser in this run, one a line.</summary>
        public static string Opened(PlayerRun run)
        {
            string file = Path.Combine(run.Home, "opened.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>A path for a file the run saves, in its own HOME.</summary>
        public static string SavePath(string home, string name) => Path.Combine(home, name);

        /// <summary>Puts an xdg-open first on the PATH the player inherits; it writes what it is
        /// asked to open into opened.txt under the run's HOME.</summary>
        static void FakeBrowser()
        {
            lock (Once)
            {
                if (browserReady) return;
                string dir = Path.Combine(Path.GetTempPath(), "quavanex-browser-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string script = Path.Combine(dir, "xdg-open");
                File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"$HOME/opened.txt\"\n");
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
                browserReady = true;
            }
        }
    }

    public class ReportJobsTests
    {
        [Fact]
        public void TheStockReportsCountWhatNeedsReorderingAndWriteOffExpiredStock()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "inventory.csv");
            var run = Counter.Run(home, "go /reports/inventory", "wait 1", "show", "click Export CSV", csv, "wait 1",
                "go /reports/low-stock", "wait 1", "show",
                "go /reports/expiry", "wait 1", "click Write off", "wait 1", "fill Reason = Expired", "key Return", "wait 1");
            using var store = Counter.Store(run);
            var low = store.Reports.LowStock();
            int running = low.Count(m => m.Status == StockStatus.Low), gone = low.Count - running;
            // Only the medicines still on the shelf at or under their level are counted as needing reordering.
            Assert.Contains(running + " need reordering", run.Output);
            Assert.Contains(low.Count + " medicines need reordering — " + gone + " already out of stock.", run.Output);
            Assert.Equal(store.Reports.InventoryCsv(store.Reports.Inventory()), File.ReadAllText(csv));
            // The first expired batch was written off, so one is left.
            Assert.Single(store.Reports.Expiry(90).Expired);
        }

        [Fact]
        public void TheSalesOfTheLastSevenDaysAreSaved()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "sales.csv");
            var run = Counter.Run(home, "go /reports/sales", "wait 1", "click Last 7 days", "wait 1", "click Export CSV", csv, "wait 1");
            using var store = Counter.Store(run);
            var week = store.Reports.Sales(Dates.AddDays(store.Today, -6), store.Today);
            Assert.True(week.Bills.Count > 4, run.Output);
            Assert.Equal(store.Reports.SalesCsv(week), File.ReadAllText(csv));
        }

        [Fact]
        public void WhatToOrderGoesToTheDistributorOnWhatsAppAndToAFile()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "order.csv");
            var run = Counter.Run(home, "go /reports/procurement", "wait 1", "click Send on WhatsApp", "wait 1",
                "fill Send = NE Medico Agencies", "click Open WhatsApp", "wait 1", "click Export CSV", csv, "wait 1");
            using var store = Counter.Store(run);
            var order = store.Reports.Procurement(30, 15);
            var supplier = store.Suppliers.List().Find(s => s.Name == "NE Medico Agencies");
            string link = Counter.Opened(run);
            // Only what that distributor delivered last goes to their number.
            Assert.StartsWith(WhatsApp.Link(supplier.Mobile, "Order from "), link);
            Assert.All(order.Lines, l => Assert.Equal(l.Supplier == supplier.Name, link.Contains(Uri.EscapeDataString(l.Name))));
            Assert.Equal(ReportService.ProcurementCsv(order), File.ReadAllText(csv));
        }

        [Fact]
        public void TheGstWorkingOfLastMonthIsSavedWithItsFigures()
        {
            string home = PlayerRun.NewHome();
            string whole = Counter.SavePath(home, "gst.csv"), hsn = Counter.SavePath(home, "hsn.csv");
            var run = Counter.Run(home, "go /reports/gst", "wait 1", "click Whole working", whole, "wait 1", "click HSN summary", hsn, "wait 1");
            using var store = Counter.Store(run);
            string to = Dates.AddDays(Dates.FirstOfMonth(store.Today), -1);
            var gst = store.Reports.Gst(Dates.FirstOfMonth(to), to);
            Assert.True(gst.OutputTax.Total > 0 && gst.Bills > 0, run.Output);
            Assert.Equal(ReportService.GstCsv(gst), File.ReadAllText(whole));
            Assert.Equal(ReportService.GstHsnCsv(gst), File.ReadAllText(hsn));
        }

        [Fact]
        public void TheScheduleRegisterIsSavedAndPrinted()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "register.csv");
            var run = Counter.Run(home, "go /reports/schedule-register", "wait 1", "click Export CSV", csv, "wait 1", "click Print", "wait 1");
            using var store = Counter.Store(run);
            var register = store.Reports.ScheduleRegister();
            Assert.NotEmpty(register.Entries);
            Assert.Equal(store.Reports.ScheduleRegisterCsv(register), File.ReadAllText(csv));
            string page = Counter.Opened(run).Trim();
            Assert.StartsWith(Path.Combine(run.DataDirectory, "exports", "Schedule register "), page);
            Assert.Contains(register.Entries[0].BillNo, File.ReadAllText(page));
        }

        [Fact]
        public void ADayIsClosedWithAReasonForAShortDrawerAndTheNextDayOpensWithWhatWasLeft()
        {
            string home = PlayerRun.NewHome();
            string yesterday = Dates.AddDays(Dates.Day(DateTime.Now), -1);
            var run = Counter.Run(home, "go /reports/cash?day=" + yesterday, "wait 1",
                "fill Cash counted in the drawer * = 100000", "fill Taken out to the bank or owner = 400", "click Close the day", "wait 1", "show",
                "fill Note = float was more", "click Close the day", "wait 1", "go /reports/cash", "wait 1", "show");
            using var store = Counter.Store(run);
            var closed = store.Reports.CashDay(yesterday).Closing;
            Assert.Contains("than expected. Say why, so it can be checked later.", run.Output);
            Assert.True(closed != null && closed.CountedPaise == 10000000 && closed.Note == "float was more", run.Output);
            Assert.Contains("Opening ₹99,600.00 (left at the last closing)", run.Output);
        }

        [Fact]
        public void ProfitAndDrugExpenditureAreSaved()
        {
            string home = PlayerRun.NewHome();
            string profit = Counter.SavePath(home, "profit.csv"), spent = Counter.SavePath(home, "spent.csv");
            var run = Counter.Run(home, "go /reports/profit", "wait 1", "click Export CSV", profit, "wait 1",
                "go /reports/expenditure", "wait 1", "click Export CSV", spent, "wait 1");
            using var store = Counter.Store(run);
            string today = store.Today, month = Dates.FirstOfMonth(today);
            var report = store.Reports.Profit(month, Dates.AddDays(Dates.FirstOfMonth(Dates.AddDays(month, 40)), -1));
            Assert.True(report.ProfitPaise > 0, run.Output);
            Assert.Equal(ReportService.ProfitCsv(report), File.ReadAllText(profit));
            int year = DateTime.Parse(today).Month >= 4 ? DateTime.Parse(today).Year : DateTime.Parse(today).Year - 1;
            var expenditure = store.Reports.Expenditure(year + "-04-01", (year + 1) + "-03-31");
            Assert.Equal(ReportService.ExpenditureCsv(expenditure), File.ReadAllText(spent));
        }

        [Fact]
        public void TheWorkedOutReorderLevelsArePutOnClassAMedicines()
        {
            string home = PlayerRun.NewHome();
            string csv = Counter.SavePath(home, "analysis.csv");
            var run = Counter.Run(home, "go /reports/analysis?method=eoq", "wait 1", "click Class A", "wait 1", "click Export CSV", csv, "wait 1");
            using var store = Counter.Store(run);
            var analysis = store.Reports.Analysis(365);
            var classA = analysis.Items.FindAll(i => i.Abc == "A" && i.ReorderLevel > 0);
            Assert.NotEmpty(classA);
            Assert.All(classA, i => Assert.Equal(i.ReorderLevel, i.CurrentReorderLevel));
            Assert.Contains(analysis.Items, i => i.Abc == "C" && i.ReorderLevel > 0 && i.ReorderLevel != i.CurrentReorderLevel);
            Assert.Equal(ReportService.AnalysisCsv(analysis), File.ReadAllText(csv));
        }
    }
}
