/*
 * Imports a product or stock list from a spreadsheet in two passes over the same rows held in
 * memory. A picked file is read into a table of rows, and Preview runs ImportTable with its second
 * argument true to show what would happen. The first look at each file sets its own default
 * options. Any change to a tick box previews again with the new options. The import button runs
 * ImportTable once more with false and the same options, then swaps the preview for the result.
 * The host element is the only part rebuilt; the header and file card built once in Build stay as
 * they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// Brings an existing item list into the computer instead of typing each product.
    /// The file is read into memory and previewed; nothing is saved until the user imports.
    /// </summary>
    [Route("/inventory/import")]
    public sealed class ImportScreen : Screen
    {
        /// <summary>
        /// Points at the screen now on show, so internal code can hand it rows through Load; set in
        /// Build and cleared in OnLeave.
        /// </summary>
        internal static ImportScreen Current;

        /// <summary>
        /// The shown name of the loaded file, used only in the card title.
        /// </summary>
        string fileName = "";
        /// <summary>
        /// The rows of the loaded file; every preview and the final import run on this same list,
        /// so the file is read only once.
        /// </summary>
        List<string[]> table;
        VisualElement host;

        /// <summary>
        /// The three import options passed to every ImportTable call, read through Options().
        /// </summary>
        bool onlyInStock;
        bool toMedicineList = true;
        bool openingStock = true;
        /// <summary>
        /// False until the defaults for the current file have been applied; Load resets it so each
        /// new file gets its own defaults.
        /// </summary>
        bool choicesMade;

        public override void Build(VisualElement view, RouteArgs args)
        {
            Current = this;
            view.Add(Ui.BackLink("Medicines", "/inventory/medicines"));
            view.Add(Ui.PageHeader("Import products from a file", "From Excel or CSV, including what Marg and other billing programs export.",
                Ui.Button("Download template", () => Export.Csv("Save the import template", "QuavaNex products template.csv",
                    InventoryService.ImportTemplateCsv()), style: "secondary", icon: "\uE896")));

            VisualElement choose = Ui.Card("1 · Choose the file");
            choose.Add(Ui.Text(
                "QuavaNex reads Excel files (.xls and .xlsx) and CSV files. One row must name the columns "
                + "and only the name is needed; Company, Salt, HSN code, GST, Pack, Schedule, Rack and the rest "
                + "are used when they are there. A file with Batch, Expiry, Quantity and MRP also adds that stock.",
                "t-muted t-wrap mb"));
            choose.Add(Ui.Text("MOVING FROM MARG OR ANOTHER PROGRAM", "t-label"));
            choose.Add(Ui.Text(
                "Export two reports from it to Excel and import them here, one after the other. "
                + "First the item list (item master): your products with their company, HSN code and GST. "
                + "Then the batch-wise stock report: the batch number, expiry, quantity and MRP of what is on your shelves. "
                + "Stock comes only from the second one, because a medicine cannot be sold without its batch number and expiry date.",
                "t-muted t-wrap mb"));
            // Declared before it is assigned so the click lambda can pass the button itself to
            // Ui.Busy; the variable is read only when clicked, after the assignment.
            Button browse = null;
            browse = Ui.Button("Choose an Excel or CSV file", () => Ui.Busy(browse, "Reading the file…", App.Safe(ChooseFile)),
                style: "primary", icon: "\uE898");
            choose.Add(Ui.Row(browse));
            view.Add(choose);

            // Empty container that Preview and Import clear and refill, so the header and file
            // card above it are kept.
            host = Ui.El(null);
            view.Add(host);
        }

        public override void OnLeave()
        {
            // Cleared only when it still points at this instance, so a newer screen that has
            // already set itself is left in place.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        void ChooseFile()
        {
            string path = FileDialogs.PickFilePath("Choose an Excel or CSV file", "Excel and CSV files",
                new[] { "xls", "xlsx", "csv", "txt" });
            // A null path means the dialog was closed without a choice, and nothing changes.
            if (path == null) return;
            FileInfo info = new FileInfo(path);
            // Checked before the whole file is read into memory: 64 * 1024 * 1024 = 67,108,864
            // bytes, and anything larger is refused with the message.
            if (info.Length > 64 * 1024 * 1024)
                throw new AppException("This file is larger than " + 64 + " MB. Split it into smaller files.");
            Load(Spreadsheet.Read(File.ReadAllBytes(path)), Path.GetFileName(path));
        }

        /// <summary>Loads a file given as CSV text.</summary>
        internal void Load(string text, string name)
        {
            Load(Csv.Parse(text), name);
        }

        /// <summary>
        /// Loads the first worksheet of a file, as read by Spreadsheet.Read or
        /// Csv.Parse: one row of cells per spreadsheet row, and shows the preview.
        /// </summary>
        internal void Load(List<string[]> rows, string name)
        {
            // Replacing the table and clearing choicesMade makes the next Preview work out fresh
            // defaults for this file.
            table = rows;
            fileName = name;
            choicesMade = false;
            Preview();
        }

        ImportOptions Options()
        {
            return new ImportOptions { OnlyInStock = onlyInStock, ToMedicineList = toMedicineList, OpeningStock = openingStock };
        }

        void Preview()
        {
            // First dry run, with whatever options are set; its counts decide the defaults below.
            ImportResult result = Services.Inventory.ImportTable(table, true, Options());

            // The first look at a file decides its own defaults: a large item list goes
            // into the medicine list, and one that carries stock brings its quantities in
            // as opening stock. Once the user has chosen, the tick boxes are kept.
            if (!choicesMade)
            {
                choicesMade = true;
                // Example: an item list of 150 rows with a stock column and 40 in stock gives
                // defaultList false (150 < 200) and defaultStock true. The fields start as true,
                // false and true, so the list option differs, the options are reset and the
                // preview runs again.
                bool defaultList = result.ItemList && result.Total >= 200;
                bool defaultStock = result.ItemList && result.HasStockColumn && result.InStock > 0;
                // The second dry run is needed only when a default differs; otherwise the first
                // result already matches the options.
                if (toMedicineList != defaultList || onlyInStock || openingStock != defaultStock)
                {
                    toMedicineList = defaultList;
                    onlyInStock = false;
                    openingStock = defaultStock;
                    result = Services.Inventory.ImportTable(table, true, Options());
                }
            }

            host.Clear();
            // Products that a real import would make or restock; medicine-list entries are counted
            // apart, in willAdd.
            int wouldAdd = result.Created + result.Restocked;

            VisualElement review = Ui.Card("2 · Check " + fileName);
            if (result.ItemList)
            {
                if (result.HasStockColumn || result.Total >= 200)
                {
                    // Which explanation is shown follows the opening-stock tick, so switching it
                    // off changes the text as well as the counts.
                    review.Add(Ui.Notice("info", openingStock && result.HasStockColumn && result.InStock > 0
                        ? "This is an item list: it has quantities and prices but no batch numbers or expiry dates. "
                          + "QuavaNex brings the stock in as opening stock. It is counted at once; before a product is sold for the first time "
                          + "you enter its batch number and expiry date from the pack. The bill asks for them, and Inventory › Stock to check lets you do it shelf by shelf."
                        : "This is an item list: it has no batch numbers or expiry dates. "
                          + "QuavaNex adds the products, with their company, HSN code and GST, but not their stock. "
                          + "Record each batch with Restock, or import a batch-wise stock report."));

                    if (result.HasStockColumn && result.InStock > 0)
                    {
                        Toggle stockBox = new Toggle();
                        stockBox.text = "Bring in the stock quantities too, as opening stock to be checked against the packs";
                        stockBox.value = openingStock;
                        stockBox.name = "import-opening-stock";
                        // Each tick box writes its field and previews again. That rebuilds the
                        // whole card, this box included, and because choicesMade is already true
                        // the user's ticks are kept.
                        stockBox.RegisterValueChangedCallback(evt => App.Guard(() => { openingStock = evt.newValue; Preview(); }));
                        review.Add(stockBox);

                        Toggle onlyStockBox = new Toggle();
                        onlyStockBox.text = "Leave out the " + (result.Total - result.InStock).ToString("N0")
                            + " items that have no stock: make products only of the " + result.InStock.ToString("N0") + " that do";
                        onlyStockBox.value = onlyInStock;
                        onlyStockBox.name = "import-only-in-stock";
                        onlyStockBox.RegisterValueChangedCallback(evt => App.Guard(() => { onlyInStock = evt.newValue; Preview(); }));
                        review.Add(onlyStockBox);
                    }

                    Toggle listBox = new Toggle();
                    listBox.text = "Put all " + result.Total.ToString("N0") + " items in the medicine list, "
                        + "so any of them can be added later by typing its first letters";
                    listBox.value = toMedicineList;
                    listBox.name = "import-to-medicine-list";
                    listBox.RegisterValueChangedCallback(evt => App.Guard(() => { toMedicineList = evt.newValue; Preview(); }));
                    review.Add(listBox.Cls("mb"));
                }
            }
            review.Add(Summary(result));
            if (result.Failed > 0)
                review.Add(Ui.Notice("warn", Fmt.Count(result.Failed, "row has", "rows have")
                    + " a problem and will be left out. Fix them in the file and import it again — rows already imported are skipped."));
            if (result.SaltsLeftOut > 0)
                review.Add(Ui.Text("For " + result.SaltsLeftOut.ToString("N0") + " items the composition is left empty: the file gives the same "
                                   + "composition to a great many different items, so it is the other program's default, not what they contain."
                                   , "t-small t-muted t-wrap mb"));
            if (result.ItemList && wouldAdd > 0)
                review.Add(Ui.Text("Check the schedule afterwards: products come in as OTC unless the file says otherwise, "
                                   + "so set H, H1 or X on the medicines that need a prescription.", "t-small t-muted t-wrap mb"));

            // Example: Created 0, Restocked 0, Listed 500 labels the button "Add to the medicine
            // list". With all three at 0 it reads "Import" and is disabled.
            int willAdd = wouldAdd + result.Listed;
            Button import = null;
            import = Ui.Button(
                wouldAdd > 0 ? "Import " + Fmt.Count(wouldAdd, "product") :
                    result.Listed > 0 ? "Add to the medicine list" : "Import",
                () => Ui.Busy(import, "Importing…", App.Safe(Import)), style: "primary", icon: "\uE73E");
            import.SetEnabled(willAdd > 0);
            review.Add(Ui.El("row gap mb", import,
                Ui.Text(willAdd > 0 ? "Nothing has been saved yet." : "There is nothing new to import in this file.", "t-small t-muted")));
            host.Add(review);
            host.Add(RowsCard(result, "What will happen to each row"));
        }

        void Import()
        {
            // The same options as the last preview, with false as the second argument, so the
            // saved result matches what was shown.
            ImportResult result = Services.Inventory.ImportTable(table, false, Options());
            host.Clear();

            VisualElement card = Ui.Card("Import finished");
            card.Add(Summary(result));
            if (result.OpeningStock > 0)
                card.Add(Ui.Notice("info", "The stock of " + result.OpeningStock.ToString("N0")
                    + " products is in. Before one of them is sold for the first time, enter its batch number and expiry date "
                    + "from the pack: the bill asks for them, or do it shelf by shelf from Stock to check."));
            else if (result.ItemList && result.Created > 0)
                card.Add(Ui.Notice("info", "The products are in your list with no stock yet. "
                    + "Use Restock for each batch as you check the shelves, or import a batch-wise stock report."));
            // A null middle element leaves out the stock-to-check button when no opening stock
            // came in. Reloading the route builds a fresh screen with empty state.
            card.Add(Ui.El("row gap",
                Ui.Button("See the medicines list", () => Nav.Go("/inventory/medicines"), "primary"),
                result.OpeningStock > 0 ? Ui.Button("Stock to check", () => Nav.Go("/inventory/opening-stock"), "secondary", icon: "\uE73E") : null,
                Ui.Button("Import another file", () => Nav.Reload(), "secondary")));
            host.Add(card);
            host.Add(RowsCard(result, "Result for each row"));
            // Example: Created 3, Restocked 2 and Listed 0 add ", stock added to 2 more" after the
            // product count; each part with a zero count is left out.
            Toast.Show(Fmt.Count(result.Created, "product") + " added" +
                       (result.Restocked > 0 ? ", stock added to " + result.Restocked.ToString("N0") + " more" : "") +
                       (result.Listed > 0 ? ", " + result.Listed.ToString("N0") + " in the medicine list" : "") + ".", "ok");
        }

        static VisualElement Summary(ImportResult result)
        {
            // The second and third figures depend on the kind of file: an item list shows opening
            // stock and medicine-list entries, a stock report shows restocked and skipped
            // products.
            VisualElement stats = Ui.El("stats", Ui.Stat("NEW PRODUCTS", result.Created.ToString("N0"), null, "ok", "\uE710"),
                result.ItemList
                    ? Ui.Stat("STOCK BROUGHT IN", result.OpeningStock.ToString("N0"),
                        result.OpeningStock > 0 ? result.OpeningUnits.ToString("N0") + " packs, batch details to enter" : "Products given stock", result.OpeningStock > 0 ? "ok" : null, "\uE7B8")
                    : Ui.Stat("STOCK ADDED", result.Restocked.ToString("N0"), "To products you already have", null, "\uE7B8"),
                result.ItemList ? Ui.Stat("IN THE MEDICINE LIST", result.Listed.ToString("N0"), "For quick entry later", null, "\uE8FD")
                                : Ui.Stat("ALREADY IN YOUR LIST", result.Skipped.ToString("N0"), "Skipped", null, "\uE73E"),
                Ui.Stat("ROWS WITH PROBLEMS", result.Failed.ToString("N0"), null, result.Failed > 0 ? "danger" : "ok", "\uE7BA"));
            return stats;
        }

        /// <summary>
        /// The rows shown after a preview and after an import. Problem rows float to
        /// the top; a large list is capped.
        /// </summary>
        static VisualElement RowsCard(ImportResult result, string title)
        {
            // A copy is sorted, so result.Rows keeps its own order.
            List<ImportRow> rows = new List<ImportRow>(result.Rows);
            rows.Sort((a, b) =>
            {
                int cmp = (a.Outcome == "error" ? 0 : 1).CompareTo(b.Outcome == "error" ? 0 : 1);
                return cmp != 0 ? cmp : a.Line.CompareTo(b.Line);
            });

            VisualElement card = Ui.Card(title, Ui.Badge(Fmt.Count(result.Total, "row"), null), "card--flush");
            // MaxRows caps the table at 300 rows; because problems are sorted first, they are
            // shown before the cap cuts anything off.
            card.Add(new Table<ImportRow> { MaxRows = 300 }
                .Text("LINE", r => r.Line.ToString(), 1, 64, false, "t-muted")
                .Text("PRODUCT", r => string.IsNullOrEmpty(r.Name) ? "(no name)" : r.Name, 2, 0, false, "t-strong")
                .Col("RESULT", r => OutcomeBadge(r.Outcome), 1, 130)
                .Text("DETAILS", r => r.Message, 3, 0, false, "t-muted")
                .Build(rows, "\uE8A5",
                       result.NotStocked > 0 ? "No products to add from this file" : "The file has no product rows"));
            return card;
        }

        static Label OutcomeBadge(string outcome)
        {
            // Any outcome other than the three named, "error" included, is shown as a problem.
            switch (outcome)
            {
                case "new":    return Ui.Badge("New product", "ok");
                case "stock":  return Ui.Badge("Stock added", "info");
                case "exists": return Ui.Badge("Already there", null);
                default:       return Ui.Badge("Problem", "danger");
            }
        }
    }
}
