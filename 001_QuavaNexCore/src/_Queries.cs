/*
 * Parses medicine fields, keeps HSN, GST and VED codes, deletes or hides medicines, and imports
 * product or stock tables. An import runs WithHeadings, then FindColumns and DoubtfulSalts, then
 * for each row ReadLine, which turns loose cells into an ImportLine, and ImportOne, which creates
 * the medicine, adds opening stock or calls Restock without the counter checks. The whole import
 * is one transaction, and a dry run throws PreviewOnly at its end so nothing is kept while the
 * counts still come back. ReadLine guesses form, pack, category and expiry from text, and leaves
 * the final checks to ParseMedicine and Restock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    public sealed partial class InventoryService
    {
        /// <summary>
        /// The prefix is put in front of every error key, so a medicine nested in a restock reports
        /// fields such as medicine.name.
        /// </summary>
        private static MedicineFields ParseMedicine(MedicineInput input, string prefix)
        {
            if (input == null) input = new MedicineInput();
            var check = new Check(prefix);
            // GST is parsed first, so a bad rate is reported before any other field.
            int gstRateBp = ParseGstRate(check, input.GstRate);
            string name = check.Text("name", "Medicine name", input.Name, true, 120);
            string generic = check.Text("generic_name", "Generic name", input.GenericName, false, 200);
            string manufacturer = check.Text("manufacturer", "Manufacturer", input.Manufacturer, false, 120);
            // Form, schedule and category must be one of their lists. Each call also carries the
            // value used when the field is left out.
            string form = check.Choice("form", "Form", input.Form, Forms, "Tablet");
            string pack = check.Text("pack", "Pack size", input.Pack, false, 60);
            // Up to 12 characters. Spaces are then removed and the digits must number 4, 6 or 8.
            // For example, "3004 90 99" becomes "30049099", while "3004.90" is refused here.
            string hsn = check.Text("hsn_code", "HSN code", input.HsnCode, false, 12);
            if (hsn.Length > 0)
            {
                string digits = hsn.Replace(" ", "");
                if ((digits.Length != 4 && digits.Length != 6 && digits.Length != 8) || !Regex.IsMatch(digits, @"^\d+$"))
                    throw check.Fail("hsn_code", "HSN code must be 4, 6 or 8 digits, like " + UsualHsn + ".");
                hsn = digits;
            }
            string schedule = check.Choice("schedule", "Schedule", input.Schedule, Schedules, "OTC");
            // The reorder level runs from 0 to 100,000, with 10 passed as the fallback.
            int reorder = check.Integer("reorder_level", "Reorder level", input.ReorderLevel, false, 10, 0, ImportMaxRows);
            string rack = check.Text("rack", "Rack / shelf", input.Rack, false, 30);
            string barcode = check.Text("barcode", "Barcode", input.Barcode, false, 40).Replace(" ", "");
            string ved = VedCode(check, input.Ved);
            string category = check.Choice("category", "Category", input.Category, Categories, "Medicine");
            // A blank count is guessed from form and pack. A given count must be from 1 to 1000.
            int unitsPerPack = string.IsNullOrWhiteSpace(input.UnitsPerPack)
                ? GuessUnitsPerPack(form, pack)
                : check.Integer("units_per_pack", "Number in one pack", input.UnitsPerPack, true, 1, 1, ImportRowsListed);
            return new MedicineFields
            {
                Name = name,
                GenericName = generic,
                Manufacturer = manufacturer,
                Form = form,
                Pack = pack,
                HsnCode = hsn,
                GstRateBp = gstRateBp,
                Schedule = schedule,
                ReorderLevel = reorder,
                Rack = rack,
                Barcode = barcode,
                Ved = ved,
                Category = category,
                ListOnline = input.ListOnline,
                UnitsPerPack = unitsPerPack,
            };
        }

        private static int ParseGstRate(Check check, string value)
        {
            // A blank rate means 5%.
            if (string.IsNullOrWhiteSpace(value)) return 500;
            decimal rate;
            // A trailing "%" is allowed. "18%" gives 1800. "12.5" gives 1250, which is not a
            // listed rate, so it is refused.
            if (decimal.TryParse(value.Trim().TrimEnd('%').Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                 CultureInfo.InvariantCulture, out rate))
            {
                decimal bp = rate * 100;
                // The range check keeps the cast to int from overflowing before the list lookup.
                if (bp == decimal.Truncate(bp) && Math.Abs(bp) <= 10000 && Array.IndexOf(GstRatesBp, (int)bp) >= 0)
                    return (int)bp;
            }
            throw check.Fail("gst_rate", "GST rate must be 0, 5, 12, 18, 28 or 40%.");
        }

        /// <summary>
        /// The owner's saved code, or UsualHsn when none is saved.
        /// </summary>
        public string DefaultHsn => app.Setting(DefaultHsnKey, "") is var v && v.Length > 0 ? v : UsualHsn;

        /// <summary>Set the HSN code a medicine with none of its own is taken to carry.</summary>
        public void SetDefaultHsn(string code)
        {
            app.RequireOwner();
            // The comparison accepts only plain digits, spaces aside. "30049" cleans to "3004" and
            // no longer matches, so it is refused, as is "3004.90".
            string digits = CleanHsn(code);
            if (digits.Length == 0 || digits != (code ?? "").Replace(" ", "").Trim())
                throw new AppException("HSN code must be 4, 6 or 8 digits, like " + UsualHsn + ".", "hsn_code");
            app.SetSetting(DefaultHsnKey, digits);
        }

        public List<KeyValuePair<string, int>> HsnCodesInUse()
        {
            var shown = new List<KeyValuePair<string, int>>();
            // The fifty codes used most often, with ties ordered by code.
            foreach (Row r in app.Db.Query(
                "SELECT hsn_code, COUNT(*) AS n FROM medicines GROUP BY hsn_code ORDER BY n DESC, hsn_code LIMIT 50"))
                shown.Add(new KeyValuePair<string, int>(r.Text("hsn_code"), r.Int("n")));
            return shown;
        }

        /// <summary>Change every medicine carrying one HSN code to another. Returns the number changed.</summary>
        public int ReplaceHsn(string from, string to)
        {
            app.RequireOwner();
            // The new code must pass the same check as SetDefaultHsn.
            string code = CleanHsn(to);
            if (code.Length == 0 || code != (to ?? "").Replace(" ", "").Trim())
                throw new AppException("HSN code must be 4, 6 or 8 digits, like " + UsualHsn + ".", "hsn_code");
            // The old code is only trimmed and matched exactly as stored. The return value is the
            // number of medicines changed.
            return app.Db.Execute("UPDATE medicines SET hsn_code = ? WHERE hsn_code = ?", code, (from ?? "").Trim());
        }

        public static string VedLabel(string ved) =>
            ved == "V" ? "Vital" : ved == "E" ? "Essential" : ved == "D" ? "Desirable" : "Not classed";

        private static string VedCode(Check check, string value)
        {
            string text = (value ?? "").Trim();
            // Blank text and "Not classed" both clear the class.
            if (text.Length == 0 || text.Equals("Not classed", StringComparison.OrdinalIgnoreCase)) return "";
            // Only the first letter counts, so "vital" gives "V" and "e" gives "E". Any other word
            // starting with V, E or D is taken the same way.
            string code = text.Substring(0, 1).ToUpperInvariant();
            if (Array.IndexOf(VedClasses, code) < 0) throw check.Fail("ved", "VED class must be Vital, Essential or Desirable.");
            return code;
        }

        /// <summary>Set or clear a medicine's VED class.</summary>
        public void SetVed(long medicineId, string ved)
        {
            app.RequireUser();
            string code = VedCode(new Check(""), ved);
            // Execute reports the rows it changed. Zero means no medicine has this id.
            if (app.Db.Execute("UPDATE medicines SET ved = ? WHERE id = ?", code, medicineId) == 0)
                throw AppException.NotFound("Medicine not found.");
        }

        public bool DeleteMedicine(long id)
        {
            // Only the owner may delete or hide a medicine.
            app.RequireOwner();
            Db db = app.Db;
            // The existence check comes first, so a missing id is reported as not found instead of
            // returning false or true.
            if (db.QueryOne("SELECT id FROM medicines WHERE id = ?", id) == null) throw AppException.NotFound("Medicine not found.");
            // A medicine on a bill or a purchase bill is hidden rather than deleted, so past documents
            // keep their item rows. One never used is removed outright.
            long lines = db.ScalarLong("SELECT COUNT(*) FROM bill_items WHERE medicine_id = ?", id)
                         + db.ScalarLong("SELECT COUNT(*) FROM purchase_items WHERE medicine_id = ?", id)
                         + db.ScalarLong("SELECT COUNT(*) FROM purchase_return_items WHERE medicine_id = ?", id);
            // Used on any bill or purchase document, the medicine is only hidden and the method
            // returns false.
            if (lines > 0)
            {
                db.Execute("UPDATE medicines SET is_active = 0 WHERE id = ?", id);
                return false;
            }
            // Movements go first, then batches, then the medicine, so no row is left pointing at
            // one already deleted. True means it is gone.
            db.InTransaction(() =>
            {
                db.Execute("DELETE FROM stock_movements WHERE batch_id IN (SELECT id FROM batches WHERE medicine_id = ?)", id);
                db.Execute("DELETE FROM batches WHERE medicine_id = ?", id);
                db.Execute("DELETE FROM medicines WHERE id = ?", id);
            });
            return true;
        }

        // COLUMN ALIASES ----------------------------------------------------------

        private static readonly Dictionary<string, string> ColumnAliases = new Dictionary<string, string>
        {
            {"name", "name"}, {"medicine", "name"}, {"medicinename", "name"}, {"product", "name"},
            {"productname", "name"}, {"item", "name"}, {"itemname", "name"}, {"brand", "name"},
            {"brandname", "name"}, {"description", "name"}, {"itemdescription", "name"}, {"particulars", "name"},
            {"genericname", "generic_name"}, {"generic", "generic_name"}, {"salt", "generic_name"},
            {"saltname", "generic_name"}, {"composition", "generic_name"}, {"content", "generic_name"},
            {"contents", "generic_name"}, {"molecule", "generic_name"},
            {"manufacturer", "manufacturer"}, {"company", "manufacturer"}, {"companyname", "manufacturer"},
            {"mfr", "manufacturer"}, {"mfg", "manufacturer"}, {"mfgby", "manufacturer"}, {"make", "manufacturer"},
            {"marketedby", "manufacturer"},
            {"form", "form"}, {"dosageform", "form"}, {"type", "form"},
            {"pack", "pack"}, {"packsize", "pack"}, {"packing", "pack"},
            {"hsncode", "hsn_code"}, {"hsn", "hsn_code"}, {"hsnsac", "hsn_code"}, {"hsnno", "hsn_code"},
            {"gstrate", "gst_rate"}, {"gst", "gst_rate"}, {"gst%", "gst_rate"}, {"gstper", "gst_rate"},
            {"igst", "gst_rate"}, {"igst%", "gst_rate"}, {"tax", "gst_rate"}, {"tax%", "gst_rate"}, {"taxper", "gst_rate"},
            {"schedule", "schedule"},
            {"reorderlevel", "reorder_level"}, {"reorder", "reorder_level"}, {"minstock", "reorder_level"}, {"minqty", "reorder_level"},
            {"unitsperpack", "units_per_pack"}, {"tabletsperstrip", "units_per_pack"}, {"tabsperstrip", "units_per_pack"},
            {"numberinpack", "units_per_pack"}, {"unitsinpack", "units_per_pack"},
            {"rack", "rack"}, {"shelf", "rack"}, {"rackno", "rack"}, {"location", "rack"},
            {"category", "category"}, {"listonline", "list_online"}, {"customerapp", "list_online"},
            {"online", "list_online"}, {"showincustomerapp", "list_online"}, {"listed", "list_online"},
            {"batchno", "batch_no"}, {"batch", "batch_no"}, {"batchnumber", "batch_no"}, {"bno", "batch_no"},
            {"batchname", "batch_no"}, {"lotno", "batch_no"},
            {"expiry", "expiry"}, {"exp", "expiry"}, {"expirydate", "expiry"}, {"expdate", "expiry"},
            {"expdt", "expiry"}, {"expiryon", "expiry"},
            {"qty", "qty"}, {"quantity", "qty"}, {ImportStock, "qty"}, {"clstock", "qty"},
            {"closingstock", "qty"}, {"clqty", "qty"}, {"closingqty", "qty"}, {"stockqty", "qty"},
            {"currentstock", "qty"}, {"balance", "qty"}, {"balqty", "qty"},
            {"mrp", "mrp"}, {"price", "mrp"},
            {"cost", "cost"}, {"costprice", "cost"}, {"purchaseprice", "cost"}, {"purchaserate", "cost"},
            {"prate", "cost"}, {"purrate", "cost"}, {"ptr", "cost"}, {"rate", "cost"},
        };

        // Headings that can also mean something else: they name a column only where no clearer
        // heading in the same row names it.
        private static readonly HashSet<string> WeakAliases = new HashSet<string>
        {
            "item", "product", "type", ImportStock, "balance", "price", "rate", "tax", "gst",
            "content", "contents", "description", "location", "make",
        };

        /// <summary>
        /// A name's first three letters are looked up here, and the index plus one is the month
        /// number.
        /// </summary>
        private static readonly string[] MonthNames =
        {
            "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec",
        };

        // "10'S" or "10*10" at the end of a name: a count of tablets
        private static readonly Regex CountAtEnd = new Regex(@"(\d+\s*['’`,]?\s*S|\d+\s*\*\s*\d+)\s*$", RegexOptions.IgnoreCase);

        // The columns of a Marg item export, which comes without a heading row.
        private static readonly string[] MargItemHeadings =
        {
            "ItemID", "Company", "ItemCode", "Name", "HSNCode", "LocalTax", "SGST", "CGST", "CentralTax", "IGST",
            "HsnName", "OldTax", "Rate", "AddLess", "P.Rate", "M.R.P.", "Stock", "Tax Diff.", "Category", "Salt",
        };

        /// <summary>
        /// Every heading maps through ColumnAliases once normalised. The second sample row has
        /// empty batch cells, so it imports as a product alone.
        /// </summary>
        public static string ImportTemplateCsv()
        {
            string[] headings =
            {
                "Name", "Generic name", "Manufacturer", "Form", "Pack", "Category", "Schedule", "GST rate", "HSN code",
                "Reorder level", "Rack", "Show in customer app", "Batch no", "Expiry", "Qty", "MRP", "Cost",
            };
            var rows = new List<IList<string>>
            {
                new[]
                {
                    "Paracip 500", "Paracetamol 500 mg", "Cipla", "Tablet", "Strip of 10", "Medicine", "OTC", "5", "3004",
                    "20", "A1", "Yes", "PC2411", "2027-12", "100", "11.50", "8.20",
                },
                new[]
                {
                    "Dettol Antiseptic Liquid", "Chloroxylenol 4.8%", "Reckitt", "Solution", "Bottle 125 ml", "Personal care",
                    "OTC", "18", "3808", "6", "F1", "Yes", "", "", "", "", "",
                },
            };
            return Csv.Write(headings, rows);
        }

        /// <summary>
        /// Parses CSV text and imports it with the default options.
        /// </summary>
        public ImportResult ImportCsv(string csv, bool dryRun) => ImportTable(Csv.Parse(csv), dryRun, null);

        /// <summary>Bring in a product list or a stock list. A dry run does the whole import and
        /// then rolls it back, so its result is a preview.</summary>
        public ImportResult ImportTable(List<string[]> table, bool dryRun, ImportOptions options = null)
        {
            app.RequireUser();
            if (options == null) options = new ImportOptions();
            // A null or empty table is refused before anything else is read.
            if (table == null || table.Count == 0) throw new AppException("The file is empty.", "file");
            // Heading names are added only when the file has no heading row of its own and reads
            // as the known item export.
            table = WithHeadings(table);
            int headerRow;
            Dictionary<string, int> columns = FindColumns(table, out headerRow);
            if (columns == null)
                throw new AppException("The first row must name the columns, and one of them must be \"Name\". Download the template to see the layout.", "file");
            // Rows after the heading are counted, blank ones included.
            int rows = table.Count - headerRow - 1;
            if (rows > ImportMaxRows)
                throw new AppException(string.Format("A file can hold at most {0} products. Split it into smaller files.", ImportMaxRows), "file");
            if (app.IsRemote && rows > ImportMaxRowsRemote)
                throw new AppException("Import a file this large on the store's main computer.", "file", ErrorKind.Forbidden);
            // Without a batch or expiry column, the file is read as a product list and no row
            // creates a batch.
            bool itemList = !columns.ContainsKey("batch_no") && !columns.ContainsKey("expiry");
            // With neither a form nor a pack column, the name has to carry both, and a form found
            // nowhere becomes Other.
            bool nameHoldsAll = !columns.ContainsKey("form") && !columns.ContainsKey("pack");
            // Skipping rows with no stock needs a product list that has a quantity column.
            bool onlyInStock = options.OnlyInStock && itemList && columns.ContainsKey("qty");
            // Opening stock needs a product list that has both a quantity and an MRP column.
            bool openingStock = options.OpeningStock && itemList && columns.ContainsKey("qty") && columns.ContainsKey("mrp");
            long userId = app.CurrentUser.Id;
            // Counted over the whole table before any row is imported.
            HashSet<string> doubtful = DoubtfulSalts(table, headerRow, columns);
            // Null unless the caller asked for the rows to feed the medicine list as well.
            List<CatalogueEntry> listed = options.ToMedicineList ? new List<CatalogueEntry>() : null;
            var result = new ImportResult { DryRun = dryRun, ItemList = itemList, HasStockColumn = columns.ContainsKey("qty") };
            try
            {
                app.Db.InTransaction(() =>
                {
                    for (int i = headerRow + 1; i < table.Count; i++)
                    {
                        string[] cells = table[i];
                        // Blank rows are skipped without being counted.
                        if (Array.TrueForAll(cells, string.IsNullOrWhiteSpace)) continue;
                        ImportLine line = ReadLine(cells, columns, doubtful, nameHoldsAll);
                        // A blank reorder level becomes 0 in a product list, instead of
                        // ParseMedicine's fallback of 10.
                        if (itemList && line.Medicine.ReorderLevel.Length == 0) line.Medicine.ReorderLevel = "0";
                        result.Total++;
                        if (line.SaltDropped) result.SaltsLeftOut++;
                        if (itemList && line.Stock > 0) result.InStock++;
                        // Only rows whose catalogue key has at least two characters go to the
                        // medicine list.
                        if (listed != null && CatalogueService.Key(line.Medicine.Name).Length >= 2)
                            listed.Add(line.ForMedicineList());
                        // Rows with no stock are counted as NotStocked and skipped. A row with no
                        // name still goes on to ImportOne, which reports it as an error.
                        if (onlyInStock && line.Stock <= 0 && line.Medicine.Name.Length > 0)
                        {
                            result.NotStocked++;
                            continue;
                        }
                        // i + 1 is the row's 1-based position in the file, heading rows included.
                        ImportRow row = ImportOne(line, i + 1, itemList, openingStock, userId);
                        if (row.OpeningUnits > 0)
                        {
                            result.OpeningStock++;
                            result.OpeningUnits += row.OpeningUnits;
                        }
                        switch (row.Outcome)
                        {
                            case ImportNew: result.Created++; break;
                            case ImportStock: result.Restocked++; break;
                            case ImportExists: result.Skipped++; break;
                            default: result.Failed++; break;
                        }
                        // The first 1000 results are listed. Errors keep being listed until the
                        // list holds 2000.
                        if (result.Rows.Count < ImportRowsListed || (row.Outcome == ImportError && result.Rows.Count < 2000))
                            result.Rows.Add(row);
                    }
                    // A dry run reports how many would be listed, without loading them.
                    if (listed != null) result.Listed = dryRun ? listed.Count : app.Catalogue.Load(listed);
                    // Thrown inside the transaction so nothing is committed. It is caught just
                    // outside, and the counted result is returned.
                    if (dryRun) throw new PreviewOnly();
                });
            }
            catch (PreviewOnly)
            {
            }
            return result;
        }

        /// <summary>The row naming the columns, among the first twenty, and where each column is.</summary>
        private static Dictionary<string, int> FindColumns(List<string[]> table, out int headerRow)
        {
            // Only the first twenty rows are searched for the heading row.
            for (int row = 0; row < table.Count && row < 20; row++)
            {
                var found = new Dictionary<string, int>();
                var weak = new List<KeyValuePair<string, int>>();
                string[] cells = table[row];
                for (int col = 0; col < cells.Length; col++)
                {
                    // Case, spaces and the characters . _ - / ( ) ' : are removed. "Batch No."
                    // becomes "batchno", "M.R.P." becomes "mrp" and "GST %" becomes "gst%".
                    string heading = Regex.Replace((cells[col] ?? "").ToLowerInvariant(), @"[\s._\-/()':]", "");
                    string column;
                    if (!ColumnAliases.TryGetValue(heading, out column)) continue;
                    // Weak headings are set aside. Among strong ones, the first column to name a
                    // field wins.
                    if (WeakAliases.Contains(heading)) weak.Add(new KeyValuePair<string, int>(column, col));
                    else if (!found.ContainsKey(column)) found[column] = col;
                }
                // A weak heading fills a field only when no strong one did. "Stock" next to
                // "Closing Stock" leaves qty on Closing Stock.
                foreach (KeyValuePair<string, int> pair in weak)
                    if (!found.ContainsKey(pair.Key)) found[pair.Key] = pair.Value;
                // The first row may name Name alone. A later row needs at least two fields, so a
                // title line is not mistaken for headings.
                if (found.ContainsKey("name") && (row == 0 || found.Count >= 2))
                {
                    headerRow = row;
                    return found;
                }
            }
            headerRow = 0;
            return null;
        }

        /// <summary>In a long file, the salts written against more products than any salt can be,
        /// which are left out rather than trusted.</summary>
        private static HashSet<string> DoubtfulSalts(List<string[]> table, int headerRow, Dictionary<string, int> columns)
        {
            var doubtful = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int col;
            // No salt is doubted without a salt column or in a table of fewer than 1000 rows
            // counted from the heading.
            if (!columns.TryGetValue("generic_name", out col) || table.Count - headerRow < 1000) return doubtful;
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = headerRow + 1; i < table.Count; i++)
            {
                // A short row counts as having no salt.
                string salt = col < table[i].Length ? table[i][col].Trim() : "";
                if (salt.Length == 0) continue;
                int seen;
                counts.TryGetValue(salt, out seen);
                counts[salt] = seen + 1;
            }
            // Salts are compared ignoring case. A salt written on 61 rows is dropped, while 60
            // rows keep it.
            foreach (KeyValuePair<string, int> pair in counts)
                if (pair.Value > DoubtfulSaltCount) doubtful.Add(pair.Key);
            return doubtful;
        }

        private static ImportLine ReadLine(string[] cells, Dictionary<string, int> columns, HashSet<string> doubtful, bool nameHoldsAll)
        {
            // An absent column or a short row gives "". Runs of whitespace become one space.
            Func<string, string> cell = key =>
            {
                int index;
                if (!columns.TryGetValue(key, out index) || index >= cells.Length) return "";
                return Regex.Replace(cells[index] ?? "", @"\s+", " ").Trim();
            };
            string name = cell("name");
            string generic = cell("generic_name");
            bool saltDropped = false;
            // A filler salt is cleared silently. A doubtful salt is cleared and counted as left
            // out.
            if (IsPlaceholder(generic))
            {
                generic = "";
            }
            else if (doubtful.Contains(generic))
            {
                generic = "";
                saltDropped = true;
            }
            string manufacturer = cell("manufacturer");
            if (IsPlaceholder(manufacturer)) manufacturer = "";

            string form = cell("form");
            // A known form keeps its listed spelling whatever the case in the file.
            int formIndex = Array.FindIndex(Forms, each => string.Equals(each, form, StringComparison.OrdinalIgnoreCase));
            if (formIndex >= 0)
            {
                form = Forms[formIndex];
            }
            else
            {
                // Whatever CatalogueService.FormOf finds in the form cell is tried first, then in
                // the name, then a trailing tablet count, and last Other when the name carries
                // everything.
                string guessed = CatalogueService.FormOf(form);
                if (guessed.Length == 0) guessed = CatalogueService.FormOf(name);
                if (guessed.Length == 0 && CountAtEnd.IsMatch(name)) guessed = "Tablet";
                if (guessed.Length == 0 && form.Length == 0 && nameHoldsAll) guessed = "Other";
                form = guessed.Length > 0 ? guessed : form;
            }

            string pack = cell("pack");
            // The pack is taken from the name. With no form, the tablet rules are used to read it.
            if (pack.Length == 0) pack = PackFromName(name, form.Length == 0 ? "Tablet" : form);
            string hsn = CleanHsn(cell("hsn_code"));

            string category = cell("category");
            int categoryIndex = Array.FindIndex(Categories, each => string.Equals(each, category, StringComparison.OrdinalIgnoreCase));
            // An unknown category is taken from the HSN chapter.
            category = categoryIndex >= 0 ? Categories[categoryIndex] : CategoryOfHsn(hsn);
            // The form is set to Device only when the form cell did not already hold a known form.
            if (formIndex < 0 && category == "Medical device") form = "Device";

            string schedule = cell("schedule");
            // A known schedule is kept as written. Other text is replaced only when
            // CatalogueService.ScheduleOf recognises it, and otherwise left for ParseMedicine to
            // refuse.
            if (IsPlaceholder(schedule) && Array.FindIndex(Schedules, each => string.Equals(each, schedule, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                schedule = "";
            }
            else if (Array.FindIndex(Schedules, each => string.Equals(each, schedule, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                string known = CatalogueService.ScheduleOf(schedule);
                if (known.Length > 0) schedule = known;
            }

            // gstRateBp stays -1 unless the text is a listed rate. The raw text still goes to
            // ParseMedicine, which decides.
            string gst = cell("gst_rate");
            int gstRateBp = -1;
            decimal rate;
            if (decimal.TryParse(gst.TrimEnd('%').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out rate))
            {
                decimal bp = rate * 100;
                if (bp == decimal.Truncate(bp) && Math.Abs(bp) <= 10000 && Array.IndexOf(GstRatesBp, (int)bp) >= 0)
                    gstRateBp = (int)bp;
            }

            string qtyText = cell("qty");
            decimal qty, mrp, cost;
            // A cell that does not parse leaves its number at 0.
            decimal.TryParse(qtyText, NumberStyles.Number, CultureInfo.InvariantCulture, out qty);
            decimal.TryParse(cell("mrp"), NumberStyles.Number, CultureInfo.InvariantCulture, out mrp);
            decimal.TryParse(cell("cost"), NumberStyles.Number, CultureInfo.InvariantCulture, out cost);

            return new ImportLine
            {
                Medicine = new MedicineInput
                {
                    Name = name.Length > 120 ? name.Substring(0, 120).Trim() : name,
                    GenericName = generic.Length > 200 ? generic.Substring(0, 200) : generic,
                    Manufacturer = manufacturer.Length > 120 ? manufacturer.Substring(0, 120) : manufacturer,
                    Form = form,
                    Pack = pack.Length > 60 ? pack.Substring(0, 60) : pack,
                    HsnCode = hsn,
                    UnitsPerPack = cell("units_per_pack"),
                    GstRate = gst,
                    Schedule = schedule,
                    ReorderLevel = cell("reorder_level"),
                    Rack = cell("rack"),
                    Category = category,
                    ListOnline = IsYes(cell("list_online")),
                },
                BatchNo = cell("batch_no"),
                Expiry = NormaliseExpiry(cell("expiry")),
                Qty = qtyText,
                Mrp = cell("mrp"),
                Cost = cell("cost"),
                Stock = qty > 0 ? (long)Math.Min(qty, 100000000m) : 0,
                MrpPaise = mrp > 0 && mrp < 10000000 ? (long)Math.Round(mrp * 100) : 0,
                CostPaise = cost > 0 && cost < 10000000 ? (long)Math.Round(cost * 100) : 0,
                SaltDropped = saltDropped,
                GstRateBp = gstRateBp,
            };
        }

        private ImportRow ImportOne(ImportLine line, int lineNumber, bool itemList, bool openingStock, long userId)
        {
            MedicineInput medicine = line.Medicine;
            var row = new ImportRow { Line = lineNumber, Name = medicine.Name };
            try
            {
                // Raised here so the row ends up in the catch below, like any other failed row.
                if (medicine.Name.Length == 0) throw new AppException("Name is required.", "name");
                // Only a file with batch columns can bring a batch, and only when at least one
                // batch cell is filled.
                bool hasBatch = !itemList &&
                                (line.BatchNo.Length > 0 || line.Expiry.Length > 0 || line.Qty.Length > 0 || line.Mrp.Length > 0);
                // a quantity of nothing or less brings in the product alone
                if (hasBatch && line.Qty.Length > 0 && line.Stock <= 0 && Regex.IsMatch(line.Qty, @"^-?[\d.,]+$"))
                    hasBatch = false;
                // A medicine matches only on exactly the same name and pack.
                Row existing = app.Db.QueryOne("SELECT id FROM medicines WHERE name = ? AND pack = ?", medicine.Name, medicine.Pack);
                if (!hasBatch)
                {
                    // An existing medicine is reused. A failed CreateMedicine throws AppException
                    // and becomes an error row.
                    long id = existing != null ? existing.Long("id") : CreateMedicine(medicine);
                    bool opened = openingStock && AddOpeningStock(id, line.Stock, line.MrpPaise, line.CostPaise, userId);
                    // The units reported use the same 1,000,000 cap AddOpeningStock applies.
                    if (opened) row.OpeningUnits = Math.Min(line.Stock, 1000000L);
                    if (existing != null)
                    {
                        row.Outcome = opened ? ImportStock : ImportExists;
                        row.Message = opened
                            ? line.Stock + " brought in as opening stock. Its batch number and expiry are entered before it is sold."
                            : "Already in your list — skipped.";
                        return row;
                    }
                    row.Outcome = ImportNew;
                    if (opened)
                        row.Message = "New product with " + line.Stock + " in stock. Its batch number and expiry are entered before it is sold.";
                    else if (itemList && line.Stock > 0)
                        row.Message = openingStock
                            ? "New product. Its stock (" + line.Stock + ") is not added: the file has no MRP for it."
                            : "New product. Its stock (" + line.Stock + ") is not added: record each batch with Restock.";
                    else
                        row.Message = "New product.";
                    return row;
                }
                // Batch rows go through Restock without the counter checks. With no match, the
                // medicine is created inside that same transaction.
                var input = new RestockInput
                {
                    MedicineId = existing != null ? existing.Long("id") : (long?)null,
                    NewMedicine = existing == null ? medicine : null,
                    BatchNo = line.BatchNo,
                    Expiry = line.Expiry,
                    Qty = line.Qty,
                    Mrp = line.Mrp,
                    Cost = line.Cost,
                    Note = "Imported from a file",
                };
                Restock(input, false);
                row.Outcome = existing == null ? ImportNew : ImportStock;
                row.Message = existing == null ? "New product with " + input.Qty + " in stock." : input.Qty + " added to existing stock.";
            }
            catch (AppException ex)
            {
                // Any AppException becomes an error row with its message, and the import goes on
                // with the next row.
                row.Outcome = ImportError;
                row.Message = ex.Message;
            }
            return row;
        }

        /// <summary>Whether a cell holds a filler such as "NA", "-" or "Others" rather than a value.</summary>
        internal static bool IsPlaceholder(string text)
        {
            // Fewer than two characters counts as filler.
            string value = (text ?? "").Trim().ToLowerInvariant();
            if (value.Length < 2) return true;
            // Punctuation alone, such as "---", or up to three characters in brackets, such as
            // "(na)", counts as filler.
            if (Regex.IsMatch(value, @"^[\W_]+$") || Regex.IsMatch(value, @"^\(.{0,3}\)$")) return true;
            // Dashes, asterisks and spaces are trimmed from both ends first, so "--NA--" matches
            // "na".
            switch (value.Trim('-', '*', ' '))
            {
                case "na":
                case "n/a":
                case "nil":
                case "none":
                case "null":
                case "xx":
                case "xxx":
                case "blank":
                case "default":
                case "general":
                case "other":
                case "others":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The pack size a product name ends with, such as "10'S" or "100 ML", or empty.</summary>
        public static string PackFromName(string name, string form)
        {
            string text = (name ?? "").Trim();
            bool tablets = form == "Tablet" || form == "Capsule";
            // "A*B" at the end gives B, so "10*15" is "Strip of 15" for tablets and "Pack of 15"
            // otherwise.
            Match match = Regex.Match(text, @"(?:^|[\s(])(\d{1,4})\s*\*\s*(\d{1,4})\s*\)?$");
            if (match.Success) return (tablets ? "Strip of " : "Pack of ") + match.Groups[2].Value;

            // Next it tries a count such as "10'S" at the end, then a name that mentions tablets
            // and ends with a count of them.
            match = Regex.Match(text, @"(?:^|[\s(])(\d{1,4})\s*['’`,]?\s*S\)?$", RegexOptions.IgnoreCase);
            if (!match.Success)
                match = Regex.Match(text,
                    @"\b(?:TAB|TABS|TABLET|CAP|CAPS|CAPSULE)\b.*\s(\d{1,4})\s*(?:TAB|TABS|TABLET|TABLETS|CAP|CAPS|CAPSULE|CAPSULES)$",
                    RegexOptions.IgnoreCase);
            if (match.Success)
            {
                int count = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                // Tablets up to 30 make a strip. "60'S" gives "Pack of 60".
                if (count >= 1) return (tablets && count <= 30 ? "Strip of " : "Pack of ") + count;
            }

            // A size at the end, possibly repeated, possibly followed by a number: "100 ML" gives
            // "Bottle 100 ml", and "Tube 15 g" is used for creams.
            match = Regex.Match(text,
                @"(?:^|\s)(\d{1,4}(?:\.\d{1,2})?)\s*(ML|LTR|L|GM|GMS|G|KG|MG)(?:\s+\1\s*\2)?(?:\s+\d{1,4}(?:\.\d+)?)?$",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string unit = match.Groups[2].Value.ToUpperInvariant();
                // A size in milligrams is a strength, not a pack.
                if (unit == "MG") return ""; // a strength, not a pack
                string size = match.Groups[1].Value + " " +
                              (unit == "ML" ? "ml" : unit == "L" || unit == "LTR" ? "l" : unit == "KG" ? "kg" : "g");
                bool liquid = unit == "ML" || unit == "L" || unit == "LTR";
                if (form == "Injection") return "Vial " + size;
                if (form == "Cream" || form == "Ointment" || form == "Gel") return "Tube " + size;
                return (liquid ? "Bottle " : "Pack ") + size;
            }

            // Counted pieces: "1 VIAL" gives "Vial", "10 SACHETS" gives "Pack of 10 sachets".
            match = Regex.Match(text, @"(?:^|\s)(\d{1,4})\s*(PC|PCS|PIC|PIECE|PIECES|VIAL|VIALS|AMP|AMPS|SACHET|SACHETS|KIT)$",
                                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string unit = match.Groups[2].Value.ToUpperInvariant();
                string count = match.Groups[1].Value;
                bool one = count == "1";
                if (unit.StartsWith("VIAL", StringComparison.Ordinal)) return one ? "Vial" : "Pack of " + count + " vials";
                if (unit.StartsWith("AMP", StringComparison.Ordinal)) return one ? "Ampoule" : "Pack of " + count + " ampoules";
                if (unit.StartsWith("SACHET", StringComparison.Ordinal)) return one ? "Sachet" : "Pack of " + count + " sachets";
                return one ? "1 piece" : "Pack of " + count;
            }
            return "";
        }

        /// <summary>An HSN code as digits, or empty if it is not one. A five- or seven-digit code
        /// loses its last digit.</summary>
        public static string CleanHsn(string text)
        {
            // Spaces, dots and hyphens are removed. "3004.90" gives "300490", "30049" gives "3004"
            // and "3004909" gives "300490".
            string digits = Regex.Replace(text ?? "", @"[\s.\-]", "");
            if (digits.Length < 4 || digits.Length > 8 || !Regex.IsMatch(digits, @"^\d+$")) return "";
            return digits.Length == 5 || digits.Length == 7 ? digits.Substring(0, digits.Length - 1) : digits;
        }

        private static string CategoryOfHsn(string hsn)
        {
            // A code shorter than four digits decides no category.
            if (hsn.Length < 4) return "";
            switch (hsn.Substring(0, 4))
            {
                case "3005":
                case "3006":
                case "4015":
                    return "Surgical & dressings";
                case "9018":
                case "9019":
                case "9020":
                case "9021":
                case "9025":
                    return "Medical device";
                case "0402":
                case "1702":
                case "1704":
                case "1806":
                case "1901":
                case "2106":
                case "2202":
                    return "Nutrition & supplements";
                case "3303":
                case "3304":
                case "3305":
                case "3306":
                case "3307":
                case "3401":
                case "9619":
                    return "Personal care";
                default:
                    // Other chapter-30 codes give "" so the usual category applies. Anything else
                    // falls under Other.
                    return hsn.StartsWith("30", StringComparison.Ordinal) ? "" : "Other";
            }
        }

        private static bool IsYes(string text)
        {
            // Anything other than these words is read as no.
            string value = text.Trim().ToLowerInvariant();
            return value == "yes" || value == "y" || value == "true" || value == "1" || value == "listed";
        }

        /// <summary>An expiry as <c>yyyy-MM</c> where it is written as a month and year or a full
        /// date; anything else is returned as it is.</summary>
        internal static string NormaliseExpiry(string text)
        {
            // Examples: "12/27" gives "2027-12", "Dec-2027" gives "2027-12", "2027-12-31" gives
            // "2027-12" and "31/12/2027" gives "2027-12".
            string value = (text ?? "").Trim();
            Match match = Regex.Match(value, @"^(\d{1,2})\s*[/\-.]\s*(\d{4}|\d{2})$");
            if (match.Success)
                return YearMonth(match.Groups[2].Value, int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)) ?? value;
            match = Regex.Match(value, @"^([A-Za-z]{3})[A-Za-z]*\.?\s*[/\-. ]?\s*(\d{4}|\d{2})$");
            if (match.Success)
            {
                // An unknown month name gives 0, YearMonth then returns null, and the text is kept
                // as it was.
                int month = Array.IndexOf(MonthNames, match.Groups[1].Value.ToLowerInvariant()) + 1;
                return YearMonth(match.Groups[2].Value, month) ?? value;
            }
            // A full year-first date keeps its year and month and drops the day and any time.
            match = Regex.Match(value, @"^(\d{4})-(\d{1,2})-\d{1,2}(?:[ T].*)?$");
            if (match.Success)
                return YearMonth(match.Groups[1].Value, int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)) ?? value;
            // A day-month-year date takes its middle part as the month.
            match = Regex.Match(value, @"^\d{1,2}\s*[/\-.]\s*(\d{1,2})\s*[/\-.]\s*(\d{4}|\d{2})$");
            if (match.Success)
                return YearMonth(match.Groups[2].Value, int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)) ?? value;
            return value;
        }

        private static string YearMonth(string yearText, int month)
        {
            // A two-digit year is taken as 20xx. A month outside 1 to 12 gives null.
            int year = int.Parse(yearText, CultureInfo.InvariantCulture);
            if (year < 100) year += 2000;
            if (month < 1 || month > 12) return null;
            return year.ToString("0000", CultureInfo.InvariantCulture) + "-" + month.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>The table with the Marg item headings put above it, where it has no heading
        /// row of its own and reads as that export.</summary>
        public static List<string[]> WithHeadings(List<string[]> table)
        {
            // An empty table is returned as it is.
            if (table == null || table.Count == 0) return table;
            int headerRow;
            // A table already carrying headings, or not shaped like the export, is left as it is.
            if (FindColumns(table, out headerRow) != null || !LooksLikeMargItems(table)) return table;
            var headed = new List<string[]>(table.Count + 1);
            headed.Add(MargItemHeadings);
            headed.AddRange(table);
            return headed;
        }

        private static bool LooksLikeMargItems(List<string[]> table)
        {
            int rows = 0;
            int matching = 0;
            // Looks at most at the first 60 non-blank rows with 17 or more cells.
            for (int i = 0; i < table.Count && rows < 60; i++)
            {
                string[] cells = table[i];
                if (cells.Length < 17 || Array.TrueForAll(cells, string.IsNullOrWhiteSpace)) continue;
                rows++;
                // Fixed positions must match: a numeric id, a name, tax flags in columns 5 and 8,
                // and numbers in 9, 15 and 16.
                if (IsNumber(cells[0]) && cells[3].Trim().Length > 0 && IsTaxFlag(cells[5]) && IsTaxFlag(cells[8])
                    && IsNumber(cells[9]) && IsNumber(cells[15]) && IsNumber(cells[16]))
                    matching++;
            }
            // At least three rows, nine in ten of them matching. 18 of 20 pass; 17 of 20 do not.
            return rows >= 3 && matching * 10 >= rows * 9;
        }

        private static bool IsTaxFlag(string cell)
        {
            string value = (cell ?? "").Trim().ToUpperInvariant();
            // Only these three letters count as tax flags, ignoring case.
            return value == "T" || value == "E" || value == "P";
        }

        private static bool IsNumber(string cell)
        {
            decimal value;
            // Thousands separators and a sign are accepted, as in "1,200".
            return decimal.TryParse((cell ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Private, so only ImportTable throws or catches it.
        /// </summary>
        private sealed class PreviewOnly : Exception
        {
        }

        /// <summary>
        /// One cleaned row. The text fields go to Restock as they are, and the number fields serve
        /// opening stock and counting.
        /// </summary>
        private sealed class ImportLine
        {
            public MedicineInput Medicine;
            public string BatchNo = "";
            public string Expiry = "";
            public string Qty = "";
            public string Mrp = "";
            public string Cost = "";
            public long Stock;
            public long MrpPaise;
            public long CostPaise;
            public bool SaltDropped;
            /// <summary>
            /// -1 means the file gave no listed GST rate.
            /// </summary>
            public int GstRateBp = -1;

            /// <summary>
            /// Form Other and unknown schedules are left empty in the medicine list.
            /// </summary>
            public CatalogueEntry ForMedicineList() => new CatalogueEntry
            {
                Name = Medicine.Name,
                GenericName = Medicine.GenericName,
                Manufacturer = Medicine.Manufacturer,
                Form = Medicine.Form == "Other" ? "" : Medicine.Form,
                Pack = Medicine.Pack,
                Schedule = Array.IndexOf(Schedules, Medicine.Schedule) >= 0 ? Medicine.Schedule : "",
                HsnCode = Medicine.HsnCode,
                GstRateBp = GstRateBp,
            };
        }
    }
}
