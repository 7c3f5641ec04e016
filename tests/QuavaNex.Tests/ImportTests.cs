/*
 * Importing products and stock from a file with the template's columns, through
 * Inventory.ImportTable on a new store: the rows become medicines with their batches, and a
 * row the store cannot take is reported instead of imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class ImportTests
    {
        /// <summary>A one-pixel PNG, for the licence photo a new store needs.</summary>
        internal static readonly byte[] Pixel = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        /// <summary>A new store in a folder of its own, signed in as its owner.</summary>
        internal static AppServices NewStore()
        {
            AppServices app = AppServices.Open(Path.Combine(Path.GetTempPath(), "quavanex-import-" + Guid.NewGuid().ToString("N")));
            app.Auth.Setup(new SetupInput
            {
                Name = "Anita Das", Mobile = "9876543210", Email = "owner@store.example", StoreName = "Das Medicos",
                GstNumber = "18AABCU9603R1ZM", Address = "12 GS Road, Guwahati", LicenceNumber = "KMP/20B-21B/2291",
                LicencePhoto = new ImageData { Bytes = Pixel, FileName = "licence.png" },
                Password = "owner-pass-1", ConfirmPassword = "owner-pass-1", AcceptPrivacy = true,
            });
            return app;
        }

        /// <summary>The template's heading row, then the given rows.</summary>
        internal static string TemplateCsv(params string[] rows)
        {
            string headings = InventoryService.ImportTemplateCsv().Split('\n')[0].TrimEnd('\r');
            return headings + "\n" + string.Join("\n", rows) + "\n";
        }

        /// <summary>Two products with a batch each, as a spreadsheet program writes them.</summary>
        internal static readonly string[][] TwoProducts =
        {
            new[] { "Zerodol SP", "Aceclofenac 100 mg + Paracetamol 325 mg + Serratiopeptidase 15 mg", "Ipca", "Tablet", "Strip of 10", "Medicine", "H", "12", "3004", "10", "B2", "No", "ZS2401", "2027-10", "40", "118.50", "84.00" },
            new[] { "Limcee 500", "Vitamin C 500 mg", "Abbott", "Tablet", "Strip of 15", "Medicine", "OTC", "12", "2936", "10", "C4", "Yes", "LC7710", "Aug-2027", "25", "26.00", "18.00" },
        };

        /// <summary>Each product in the store, its sellable batches and their quantities.</summary>
        internal static void AssertImported(AppServices app)
        {
            SearchResult zerodol = app.Inventory.Search("Zerodol SP").Single();
            Assert.Equal("Ipca", zerodol.Medicine.Manufacturer);
            Assert.Equal("H", zerodol.Medicine.Schedule);
            Assert.Equal("ZS2401", zerodol.SellableBatches.Single().BatchNo);
            Assert.Equal(40, zerodol.SellableBatches.Single().Qty);
            SearchResult limcee = app.Inventory.Search("Limcee 500").Single();
            Assert.Equal("LC7710", limcee.SellableBatches.Single().BatchNo);
            Assert.StartsWith("2027-08", limcee.SellableBatches.Single().ExpiryDate);
            Assert.Equal(25, limcee.SellableBatches.Single().Qty);
            Assert.Equal(2600, limcee.SellableBatches.Single().MrpPaise);
        }

        [Fact]
        public void ACsvWithTheTemplatesColumnsImportsMedicinesAndBatches()
        {
            using AppServices app = NewStore();
            List<string[]> table = Csv.Parse(TemplateCsv(TwoProducts.Select(row => string.Join(",", row)).ToArray()));

            ImportResult preview = app.Inventory.ImportTable(table, true);
            Assert.Equal(2, preview.Created);
            Assert.Empty(app.Inventory.Search("Zerodol SP"));

            ImportResult done = app.Inventory.ImportTable(table, false);
            Assert.Equal(2, done.Created);
            AssertImported(app);
        }

        [Fact]
        public void ARowWithAnUnknownScheduleIsReportedNotImported()
        {
            using AppServices app = NewStore();
            ImportResult done = app.Inventory.ImportTable(Csv.Parse(TemplateCsv(
                "Nixo 10,Nixolam 10 mg,Nix Labs,Tablet,Strip of 10,Medicine,K9,12,3004,10,A1,No,NX1,2027-01,10,50.00,30.00")), false);

            Assert.Equal(1, done.Failed);
            Assert.Equal(0, done.Created);
            Assert.Contains("schedule", done.Rows.Single().Message, StringComparison.OrdinalIgnoreCase);
            Assert.Empty(app.Inventory.Search("Nixo 10"));
        }
    }
}
