/*
 * Keeps one SQLite table of medicines drawn from two sources, told apart by a source column: rows
 * built from the embedded pipe-separated list, and rows loaded from a pharmacy's tabular export.
 * Every row is stored with a search key of lower-case letters and digits made by Key, and both
 * Search and Match look rows up through that key, so spacing, case and punctuation never matter.
 * Import maps export headings to fields through normalised aliases, cleans each cell, works out
 * form, pack and GST rate, and writes every row through Insert. Load sends already-parsed entries
 * through the same Insert. EnsureStarter must run at startup, and it runs again after
 * RemoveLoaded, which first clears the stored version so the built-in rows are rebuilt at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    /// <summary>
    /// The medicine knowledge base.
    ///
    /// Two sources live in one table:
    ///  - Starter — a few hundred Indian medicines shipped inside the
    ///    program, added when created, so every install starts with
    ///    usable suggestions instead of an empty list. Small on purpose.
    ///  - Imported — a full medicine master the pharmacy provides, loaded
    ///    from a CSV or spreadsheet export. Often tens of thousands of
    ///    rows. A new import replaces the previous one wholesale.
    ///
    /// Suggestions are plain name recall, never brains: the cashier types
    /// "dol", gets "Dolo 650 — Paracetamol 650 mg (OTC)", picks it, and the
    /// bill has a real name, dose, pack and schedule. The suggestion order
    /// puts loaded medicines ahead of the starter list, so a loaded file
    /// wins over a built-in row of the same name. Nothing is prescribed,
    /// advised or corrected.
    /// </summary>
    public sealed class CatalogueService
    {
        /// <summary>
        /// Counts data rows only, not the heading row. Import refuses a larger file before writing
        /// anything, so a file of 300001 data rows loads nothing at all.
        /// </summary>
        public const int ImportMaxRows = 300000;
        /// <summary>
        /// Default row cap for Search; whatever a caller passes is clamped there to between 1 and
        /// 50.
        /// </summary>
        public const int SearchLimit = 8;

        /// <summary>
        /// Name of the setting that remembers which StarterVersion the built-in rows were last
        /// built from; an empty value forces a rebuild.
        /// </summary>
        private const string StarterKey = "catalogue_starter";
        /// <summary>
        /// Tag for rows written by EnsureStarter. Only rows with this tag are deleted and rebuilt
        /// on a version change, and Stats counts them as BuiltIn.
        /// </summary>
        private const string Starter = "starter";
        /// <summary>
        /// Tag that Insert puts on every row it writes, whether the row comes from Import or from
        /// Load. Search and Match rank by the literal 'imported' in their SQL, so changing this
        /// value alone would stop loaded rows from winning ties.
        /// </summary>
        private const string Imported = "imported";

        // What a stock line needs, so suggestions feed the bill unchanged.
        private const string Columns =
            "id, name, generic_name, manufacturer, form, pack, schedule, source, hsn_code, gst_rate_bp";

        // The databases these files come from draw the columns differently.
        // Matching the common names means a pharmacy's own export rarely needs
        // tidying first, and when it does the tidier keeps these names.
        // Normalised keys — see Import.
        private static readonly Dictionary<string, string> ColumnAliases = new Dictionary<string, string>
        {
            {"name", "name"}, {"medicine", "name"}, {"medicinename", "name"},
            {"product", "name"}, {"productname", "name"}, {"item", "name"}, {"itemname", "name"}, {"brand", "name"}, {"brandname", "name"}, {"drugname", "name"},
            {"genericname", "generic"}, {"generic", "generic"}, {"salt", "generic"}, {"composition", "generic"},
            {"saltcomposition", "generic"}, {"shortcomposition", "generic"}, {"shortcomposition1", "generic"}, {"shortcomposition2", "generic2"},
            {"manufacturer", "manufacturer"}, {"manufacturername", "manufacturer"}, {"company", "manufacturer"},
            {"mfr", "manufacturer"}, {"mfg", "manufacturer"}, {"make", "manufacturer"}, {"marketedby", "manufacturer"},
            {"form", "form"}, {"dosageform", "form"}, {"type", "form"},
            {"pack", "pack"}, {"packsize", "pack"}, {"packing", "pack"}, {"packsizelabel", "pack"},
            {"schedule", "schedule"},
            {"hsncode", "hsn"}, {"hsn", "hsn"}, {"hsnsac", "hsn"},
            {"gstrate", "gst"}, {"gst", "gst"}, {"gst%", "gst"}, {"igst", "gst"},
        };

        // The first form in this list that any word matches wins.
        private static readonly string[][] FormWords = new[]
        {
            new[] {"Suspension", "suspension", "susp"}, new[] {"Injection", "injection", "inj", "vial", "ampoule", "amp", "pfs", "cartridge"},
            new[] {"Ointment", "ointment", "oint", "ointmen"}, new[] {"Inhaler", "inhaler", "rotacap", "respule"},
            new[] {"Capsule", "capsule", "cap", "caps"}, new[] {"Tablet", "tablet", "tab", "tabs"},
            new[] {"Syrup", "syrup", "syp", "linctus", "liq", "expectorant", "elixir"}, new[] {"Cream", "cream"}, new[] {"Drops", "drops", "drop"},
            new[] {"Powder", "powder", "sachet", "granules"}, new[] {"Solution", "solution", "lotion", "liquid"}, new[] {"Gel", "gel"},
        };

        /// <summary>
        /// Gives access to the database, the settings, the owner check and the remote flag; every
        /// query here goes through app.Db.
        /// </summary>
        readonly AppServices app;

        internal CatalogueService(AppServices app)
        {
            this.app = app;
        }

        /// Rebuilds the starter rows whenever StarterVersion changes, and
        /// leaves them alone otherwise. Loaded rows are never touched.
        internal void EnsureStarter()
        {
            // A stored value equal to StarterVersion means the rows already match this build. Any
            // other value, including the empty default on a first run or after RemoveLoaded, falls
            // through to a full rebuild.
            if (app.Setting(StarterKey, "") == StarterVersion) return;
            // The delete, the re-insert and the version write all run inside one InTransaction
            // call, so the setting is recorded together with the rows it describes.
            app.Db.InTransaction(delegate
            {
                // Only starter rows are cleared, so imported rows stay. A starter line that has
                // been renamed or removed disappears instead of lingering.
                app.Db.Execute("DELETE FROM catalogue WHERE source = ?", Starter);
                // StarterRows is a verbatim string that starts and ends with a line break, so the
                // first and last pieces of this split are blank and are dropped by the length
                // check below.
                foreach (string line in StarterRows.Split('\n'))
                {
                    // Trimming before the split drops the indentation and any carriage return. The
                    // fields are then brand, generic, maker, form, pack and schedule; a line such
                    // as 'Name|Salt 5 mg|Maker|Tablet||H' gives six fields with an empty pack.
                    string[] f = line.Trim().Split('|');
                    // Fewer than six fields, or an empty first field, marks a blank or broken
                    // line, which is skipped rather than stored half filled.
                    if (f.Length < 6 || f[0].Length == 0) continue;
                    // OR IGNORE makes SQLite skip a line that breaks a table constraint instead of
                    // aborting the whole rebuild. Starter rows are given no HSN code or GST rate,
                    // so those columns take whatever the table supplies.
                    app.Db.Execute(
                        @"INSERT OR IGNORE INTO catalogue (name, generic_name, manufacturer, form, pack, schedule, source, search_key)
                          VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                        f[0], f[1], f[2], f[3], f[4], f[5], Starter, Key(f[0]));
                }
                // Written last, so if an insert throws first the setting keeps its old value and
                // the next call tries the rebuild again.
                app.SetSetting(StarterKey, StarterVersion);
            });
        }

        /// <summary>
        /// Two COUNT queries, one per source tag; a row carrying any other tag is counted in
        /// neither figure.
        /// </summary>
        public CatalogueStats Stats()
        {
            CatalogueStats s = new CatalogueStats();
            s.BuiltIn = (int)app.Db.ScalarLong("SELECT COUNT(*) FROM catalogue WHERE source = ?", Starter);
            s.Loaded = (int)app.Db.ScalarLong("SELECT COUNT(*) FROM catalogue WHERE source = ?", Imported);
            return s;
        }

        /// <summary>
        /// Returns at most limit suggestions for what has been typed so far, best first. An input
        /// that keys to fewer than two characters returns an empty list without touching the
        /// database.
        /// </summary>
        public List<CatalogueEntry> Search(string query, int limit = SearchLimit)
        {
            List<CatalogueEntry> found = new List<CatalogueEntry>();
            // Null becomes empty, so a null query simply yields no suggestions.
            string q = (query ?? "").Trim();
            // The key drops spaces and punctuation, so 'Pan-40', 'pan 40' and 'PAN40' all become
            // 'pan40' and meet the stored search_key in the same way.
            string key = Key(q);
            // A single character would match a large slice of the table, so at least two letters
            // or digits are needed; 'a-' keys to 'a' and is refused.
            if (key.Length < 2) return found;

            // ?1 is built from the key by TextUtil.StartsWith and tested against search_key. ?2 is
            // built from the trimmed raw text by TextUtil.Contains and tested against name and
            // generic_name, all with backslash as the LIKE escape. The ORDER BY repeats those
            // tests as booleans: key hits come first, then name hits, then imported before
            // starter, then alphabetical by name and pack. The limit is clamped, so 0 becomes 1
            // and 200 becomes 50.
            foreach (Row r in app.Db.Query(
                @"SELECT " + Columns + @" FROM catalogue
                  WHERE search_key LIKE ?1 ESCAPE '\' OR name LIKE ?2 ESCAPE '\' OR generic_name LIKE ?2 ESCAPE '\'
                  ORDER BY search_key LIKE ?1 ESCAPE '\' DESC, name LIKE ?2 ESCAPE '\' DESC, source = 'imported' DESC, name, pack
                  LIMIT " + Math.Max(1, Math.Min(limit, 50)),
                TextUtil.StartsWith(key), TextUtil.Contains(q)))
            {
                // Each row carries exactly the Columns list, the same shape that Match passes to
                // CatalogueEntry.FromRow.
                found.Add(CatalogueEntry.FromRow(r));
            }
            return found;
        }

        /// What the bill line's name would have picked from this search key.
        ///
        /// Exact first, then a prefix: a medicine held as "Dolo 650" still
        /// matches the line the cashier typed as "Dolo 650 Tablet".
        ///
        /// After that, the master usually spells the same medicine slightly
        /// differently — a vowel long or short, doubled letters, a joined
        /// length — so the closest listing gets a second chance. It must
        /// start alike and be the same length give or take one or two
        /// letters, and a tie that several different names share is left
        /// empty.
        public CatalogueEntry Match(string name)
        {
            // Spacing and punctuation are ignored from here on: 'Amlodipine-5 Tab.' is looked up
            // as 'amlodipine5tab'.
            string key = Key(name);
            // Too short to tell one medicine from another.
            if (key.Length < 3) return null;

            // Exact key hit. When both sources hold the same key the imported row wins, and the
            // lowest id breaks any further tie, so repeated calls give the same answer.
            Row r = app.Db.QueryOne("SELECT " + Columns + " FROM catalogue WHERE search_key = ? ORDER BY source = 'imported' DESC, id LIMIT 1", key);
            // Only this branch sets Exact; prefix and near-spelling answers come back with Exact
            // left at its default.
            if (r != null) { CatalogueEntry e = CatalogueEntry.FromRow(r); e.Exact = true; return e; }

            // Keys of three or four characters may only match exactly. The prefix and
            // edit-distance steps both need at least five characters, so a short typed name cannot
            // drift onto an unrelated one.
            if (key.Length < 5) return null;
            // Finds stored keys that are a leading part of the typed key, because substr(?1, 1,
            // length(search_key)) cuts the typed key to each row's own length. A typed
            // 'metformin500sr' would match a stored 'metformin500' (12 characters) and a stored
            // 'metformin' (9); the longest is taken, then imported, then the lowest id. Stored
            // keys under five characters are excluded, so a short brand cannot swallow long lines.
            r = app.Db.QueryOne(
               @"SELECT " + Columns + @" FROM catalogue
                  WHERE length(search_key) >= 5 AND substr(?1, 1, length(search_key)) = search_key
                  ORDER BY length(search_key) DESC, source = 'imported' DESC, id LIMIT 1", key);
            // Exact stays unset, so the caller can tell a prefix answer from an exact one.
            if (r != null) return CatalogueEntry.FromRow(r);

            // The closest listing within one or two edits; a tie between
            // different names is no answer at all.
            int allowed = key.Length >= 9 ? 2 : 1;
            // Stays null until some candidate lies within the allowance, and is returned as null
            // when none does.
            CatalogueEntry best = null;
            // Starts one past the allowance, so the first candidate within range always becomes
            // best.
            int bestDistance = allowed + 1;
            // Set when a second, differently named row reaches the current best distance, and
            // cleared whenever a strictly closer row appears.
            bool tied = false;
            // Narrows the candidates in SQL before any edit distance is computed: the length must
            // be within the allowance of the key's length, and either the first character or the
            // second and third characters must match. For 'amlodipin5' (10 characters, so allowed
            // is 2), stored keys of 8 to 12 characters that start with 'a' or carry 'ml' second
            // and third are read. SQL substr is 1-based, so substr(search_key, 2, 2) lines up with
            // key.Substring(1, 2), which stays in range because the key has at least five
            // characters here.
            foreach (Row c in app.Db.Query(
               @"SELECT " + Columns + @", search_key FROM catalogue
                  WHERE length(search_key) BETWEEN ?1 AND ?2 AND (substr(search_key, 1, 1) = ?3 OR substr(search_key, 2, 2) = ?4)",
                key.Length - allowed, key.Length + allowed, key.Substring(0, 1), key.Substring(1, 2)))
            {
                // search_key is the extra column added after Columns. Distance stops early and
                // reports allowed + 1 when a row is clearly too far away.
                int distance = Distance(key, c.Text("search_key"), allowed);
                // Rows beyond the allowance never touch best or tied.
                if (distance > allowed) continue;
                CatalogueEntry entry = CatalogueEntry.FromRow(c);
                // A strictly closer row replaces the best and wipes any earlier tie. For
                // 'amlodipin5', a stored 'amlodipine5' is one insertion away and becomes best with
                // distance 1.
                if (distance < bestDistance) { best = entry; bestDistance = distance; tied = false; continue; }
                // An equal distance counts as a tie only when the name differs ignoring case, so
                // starter and imported copies of one name still give an answer. A row farther than
                // the best fails both tests and changes nothing.
                if (distance == bestDistance && best != null && !string.Equals(best.Name, entry.Name, StringComparison.OrdinalIgnoreCase)) tied = true;
            }
            // An unresolved tie returns null instead of choosing between two names. Otherwise this
            // is the single closest row, or null if no row came within range.
            return tied ? null : best;
        }

        /// Load a medicine master from a CSV or spreadsheet export, replacing
        /// any previous load.
        public CatalogueImportResult Import(string csv)
        {
            // Csv.Parse turns the text into rows of cells; every check and every write happens in
            // the table overload.
            return Import(Csv.Parse(csv));
        }

        public CatalogueImportResult Import(List<string[]> table)
        {
            // The owner and main-computer checks come first, before any part of the table is read.
            app.RequireOwner();
            if (app.IsRemote)
                throw new AppException("Load the medicine list on the store's main computer.", "file", ErrorKind.Forbidden);
            // A null or empty table is refused with an Invalid error tied to the 'file' field.
            if (table == null || table.Count == 0)
                throw new AppException("The file is empty.", "file", ErrorKind.Invalid);

            // A file without column names gets them from
            // InventoryService.WithHeadings.
            table = InventoryService.WithHeadings(table);

            // Which columns carry what, whatever the export called them.
            // Anything unrecognised is ignored.
            Dictionary<string, int> columns = new Dictionary<string, int>();
            // After WithHeadings the first row is taken as headings. Each heading is lower-cased
            // and stripped to letters and digits before the alias lookup, so 'Pack Size Label'
            // becomes 'packsizelabel' and maps to pack, and 'Short Composition 1' maps to generic.
            string[] header = table[0];
            for (int c = 0; c < header.Length; c++)
            {
                string column;
                // When two headings map to the same field the leftmost keeps it, so a file with
                // 'Brand' followed by 'Product Name' reads names from Brand. Headings with no
                // alias are never read.
                if (ColumnAliases.TryGetValue(Regex.Replace(header[c].ToLowerInvariant(), "[^a-z0-9]", ""), out column) && !columns.ContainsKey(column)) columns[column] = c;
            }
            // Name is the only required field; every other field simply comes back empty from Cell
            // when its column is absent.
            if (!columns.ContainsKey("name"))
                throw new AppException("The first row must name the columns, and one of them must be \"Name\" (or Brand, Product, Item).", "file", ErrorKind.Invalid);
            // Counts the rows after the heading, and is checked before the transaction begins, so
            // an oversized file writes nothing.
            if (table.Count - 1 > ImportMaxRows)
                throw new AppException("A list can hold at most " + ImportMaxRows + " medicines. Split the file into smaller files.", "file", ErrorKind.Invalid);

            // Loaded and Skipped are filled in inside the transaction and returned once it
            // finishes.
            CatalogueImportResult result = new CatalogueImportResult();
            // Every row of one file is inserted inside a single InTransaction call.
            app.Db.InTransaction(delegate
            {
                // Row 0 holds the headings, so the data starts at 1.
                for (int row = 1; row < table.Count; row++)
                {
                    string[] cells = table[row];
                    // Whitespace is collapsed first, then the name is cut to 120 characters.
                    string name = Cell(cells, columns, "name", 120);
                    // A name with fewer than two letters or digits cannot be searched, so a row
                    // whose name is '-' or '7' is counted as Skipped.
                    if (Key(name).Length < 2)
                    {
                        // A row whose cells are all blank is passed over without being counted as
                        // skipped.
                        if (Array.TrueForAll(cells, delegate(string cell) { return string.IsNullOrWhiteSpace(cell); })) continue;
                        result.Skipped++;
                        continue;
                    }
                    string generic = Cell(cells, columns, "generic", 200);
                    // A split molecule ("Ibuprofen" + "Paracetamol") is one
                    // composition, not two.
                    string salt = Cell(cells, columns, "generic2", 200);
                    // Joins the second composition column with ' + ', so 'Ibuprofen (400mg)' and
                    // 'Paracetamol (325mg)' become 'Ibuprofen (400mg) + Paracetamol (325mg)'. When
                    // only the second column has text, it stands alone.
                    if (salt.Length > 0) generic = (generic.Length > 0 ? generic + " + " : "") + salt;
                    // Each part was already capped at 200 characters, so the join can reach 403;
                    // it is cut back to 200 here.
                    if (generic.Length > 200) generic = generic.Substring(0, 200);
                    // Pack is capped at 60 characters.
                    string pack = Cell(cells, columns, "pack", 60);
                    // Form falls back from the form column to the pack text and then to the name,
                    // taking the first that FormOf recognises. An empty form with the pack 'strip
                    // of 10 tablets' gives Tablet.
                    string form = FormOf(Cell(cells, columns, "form", 40));
                    if (form.Length == 0) form = FormOf(pack);
                    if (form.Length == 0) form = FormOf(name);
                    string manufacturer = Cell(cells, columns, "manufacturer", 120);
                    // Values that InventoryService.IsPlaceholder flags are blanked for both
                    // generic and manufacturer, so they never show as a composition or a maker.
                    if (InventoryService.IsPlaceholder(generic)) generic = "";
                    if (InventoryService.IsPlaceholder(manufacturer)) manufacturer = "";
                    // No pack size at all — the bill defaults a quantity's
                    // unit from it, so ask the name.
                    if (pack.Length == 0) pack = InventoryService.PackFromName(name, form.Length == 0 ? "Tablet" : form);

                    // -1 means no recognised GST rate, and it is stored as it is.
                    int rate = -1;
                    // "5", "5%" and "18%" — whatever the export put alongside.
                    decimal percent;
                    // Strips a trailing percent sign, parses with the invariant culture and turns
                    // percent into basis points, so '18%' gives 18 and then 1800. The rate is kept
                    // only if InventoryService.GstRatesBp lists it; otherwise rate stays -1. The
                    // cast to int truncates, so '5.005' becomes 500.
                    if (decimal.TryParse(Cell(cells, columns, "gst", 10).TrimEnd('%').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out percent) && Array.IndexOf(InventoryService.GstRatesBp, (int)(percent * 100m)) >= 0) rate = (int)(percent * 100m);

                    // ScheduleOf reduces the schedule text to H, H1, X, OTC or empty, and the HSN
                    // cell (up to 12 characters) passes through InventoryService.CleanHsn.
                    Insert(new CatalogueEntry
                    {
                        Name = name, GenericName = generic, Manufacturer = manufacturer, Form = form, Pack = pack,
                        Schedule = ScheduleOf(Cell(cells, columns, "schedule", 30)),
                        HsnCode = InventoryService.CleanHsn(Cell(cells, columns, "hsn", 12)), GstRateBp = rate
                    });
                    // Counted only after Insert returns, so Loaded equals the rows actually
                    // written by this call.
                    result.Loaded++;
                }
            });
            return result;
        }

        /// Put parsed rows in. The caller owns the transaction and the
        /// count.
        internal int Load(List<CatalogueEntry> entries)
        {
            // Counts only the entries passed to Insert. Names with fewer than two key characters
            // are dropped without being counted, unlike Import, which reports them as Skipped.
            int loaded = 0;
            foreach (CatalogueEntry entry in entries)
            {
                if (Key(entry.Name).Length < 2) continue;
                Insert(entry);
                loaded++;
            }
            return loaded;
        }

        /// <summary>
        /// The single write path for loaded rows: source is always Imported and search_key is
        /// always Key(Name), so no caller can set either. Null text fields become empty strings,
        /// and GstRateBp is stored unchanged. INSERT OR REPLACE makes SQLite replace a row that
        /// clashes with a table constraint instead of failing the batch.
        /// </summary>
        private void Insert(CatalogueEntry entry)
        {
            app.Db.Execute(
                @"INSERT OR REPLACE INTO catalogue (name, generic_name, manufacturer, form, pack, schedule, source, search_key, hsn_code, gst_rate_bp)
                  VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                entry.Name, entry.GenericName ?? "", entry.Manufacturer ?? "", entry.Form ?? "", entry.Pack ?? "", entry.Schedule ?? "", Imported, Key(entry.Name), entry.HsnCode ?? "", entry.GstRateBp);
        }

        /// Remove the loaded medicine list, for example before loading a
        /// different list. The starter rows are never removed.
        public int RemoveLoaded()
        {
            // The same owner and main-computer checks as Import, except that this Forbidden error
            // names no field.
            app.RequireOwner();
            if (app.IsRemote)
                throw new AppException("Change the medicine list on the store's main computer.", null, ErrorKind.Forbidden);
            // Execute returns the number of rows deleted, which becomes the method's result.
            int removed = app.Db.Execute("DELETE FROM catalogue WHERE source = ?", Imported);
            // Rebuild the starter rows now rather than at the next start.
            app.SetSetting(StarterKey, "");
            // This rebuilds only because the setting was emptied first; without that step
            // EnsureStarter would return at once, since the stored version would still match.
            EnsureStarter();
            return removed;
        }

        /// Lower-case ASCII letters and digits only; everything else is
        /// dropped.
        public static string Key(string name)
        {
            // Keeps only a-z and 0-9 after invariant lower-casing, so letters outside ASCII,
            // spaces and punctuation all vanish. 'Metformin 500 mg SR' becomes 'metformin500mgsr',
            // while a null or all-punctuation name gives an empty key.
            StringBuilder key = new StringBuilder();
            string text = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) key.Append(c);
            }
            return key.ToString();
        }

        public static string FormOf(string text)
        {
            // Splits on every run of non-letters, so digits and spaces both separate words: '10
            // Tabs' gives the words '' and 'tabs'.
            string[] words = Regex.Split((text ?? "").ToLowerInvariant(), "[^a-z]+");
            // Groups are tried in FormWords order, and the first group with any matching word wins
            // wherever that word sits in the text. So 'cap tab' gives Capsule, because Capsule is
            // listed before Tablet.
            foreach (string[] names in FormWords)
            {
                // Index 0 holds the form to return, and the words start at 1. A word also matches
                // with a trailing s, so 'tablets' and 'vials' count.
                for (int i = 1; i < names.Length; i++)
                    foreach (string word in words)
                        if (word == names[i] || word == names[i] + "s") return names[0];
            }
            // Empty when no word matches, which lets Import fall through to its next source for a
            // form.
            return "";
        }

        public static string ScheduleOf(string text)
        {
            // Keys the text, then removes 'schedule' before 'sch', so 'Schedule H1' becomes 'h1'
            // and 'Sch. X' becomes 'x'. The longer word must go first, or removing 'sch' would
            // leave 'edule' behind. Anything outside the four cases, such as 'Rx' or 'G', returns
            // empty.
            switch (Key(text).Replace("schedule", "").Replace("sch", "").ToUpperInvariant())
            {
                case "H": return "H";
                case "H1": return "H1";
                case "X": return "X";
                case "OTC": return "OTC";
                default: return "";
            }
        }

        /// <summary>
        /// Returns the field's cell text with every run of whitespace, line breaks included,
        /// collapsed to one space and then trimmed. An unmapped field, a row shorter than the
        /// mapped index, or a null cell all give empty.
        /// </summary>
        private static string Cell(string[] cells, Dictionary<string, int> columns, string column, int max)
        {
            int index;
            if (!columns.TryGetValue(column, out index) || index >= cells.Length) return "";
            string text = Regex.Replace(cells[index] ?? "", @"\s+", " ").Trim();
            if (text.Length <= max) return text;
            // Text longer than max is cut to max characters and trimmed again, so a cut that lands
            // just after a space leaves no trailing blank.
            return (text.Substring(0, max)).Trim();
        }

        /// <summary>
        /// Edit distance between a and b, where an insertion, a deletion or a substitution each
        /// costs one. It is built row by row with two arrays of b.Length + 1 cells, and answers max
        /// + 1 as soon as the result must exceed max.
        /// </summary>
        private static int Distance(string a, string b, int max)
        {
            // Strings whose lengths differ by more than max need at least that many insertions, so
            // no table is built for them.
            if (Math.Abs(a.Length - b.Length) > max) return max + 1;
            int[] previous = new int[b.Length + 1], current = new int[b.Length + 1];
            // First row: turning the empty start of a into the first j characters of b costs j.
            for (int j = 0; j <= b.Length; j++) previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                int lowest = current[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Takes the cheapest of an insertion, a deletion, or a match or substitution.
                    // For 'amlodipin5' against 'amlodipine5', the cost stays 0 along the shared
                    // 'amlodipin' and the last cell ends at 1.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    lowest = Math.Min(lowest, current[j]);
                }
                // Once every cell in a row exceeds max, later rows can only stay equal or grow, so
                // the work stops and max + 1 is reported.
                if (lowest > max) return max + 1;
                // Swaps the arrays instead of allocating new ones; after the swap the finished row
                // sits in previous.
                int[] swap = previous; previous = current; current = swap;
            }
            // The final distance can still exceed max even when every row's minimum stayed within
            // it, so callers compare the result against their allowance.
            return previous[b.Length];
        }

        // The shipped starter list: brand, salt + strength, company, form,
        // pack, schedule — pipe separated, one medicine per line.
        //
        // Schedule is the drug schedule field (H, H1, X, OTC); blank where
        // it depends on the exact pack or protocol. A suggestion is recall,
        // not advice: the owner fixes every line, including anything this
        // list gets wrong.
        //
        // Bump StarterVersion whenever this changes.
        private const string StarterVersion = "2026-10-b";
        /// <summary>
        /// Starter data read by EnsureStarter, one medicine per line with six pipe-separated
        /// fields. A line with an empty pack or schedule keeps the empty field, so the count stays
        /// at six.
        /// </summary>
        private const string StarterRows = @"
Dolo 650|Paracetamol 650 mg|Micro Labs|Tablet|Strip of 15|OTC
Dolo 500|Paracetamol 500 mg|Micro Labs|Tablet|Strip of 15|OTC
Crocin Advance|Paracetamol 500 mg|GSK|Tablet|Strip of 15|OTC
Crocin 650|Paracetamol 650 mg|GSK|Tablet|Strip of 15|OTC
Calpol 500|Paracetamol 500 mg|GSK|Tablet|Strip of 15|OTC
Calpol 650|Paracetamol 650 mg|GSK|Tablet|Strip of 15|OTC
Paracip 500|Paracetamol 500 mg|Cipla|Tablet|Strip of 10|OTC
Combiflam|Ibuprofen 400 mg + Paracetamol 325 mg|Sanofi|Tablet|Strip of 20|
Brufen 400|Ibuprofen 400 mg|Abbott|Tablet|Strip of 15|H
Voveran 50|Diclofenac Sodium 50 mg|Novartis|Tablet|Strip of 10|H
Voveran SR 100|Diclofenac Sodium 100 mg SR|Novartis|Tablet|Strip of 10|H
Zerodol P|Aceclofenac 100 mg + Paracetamol 325 mg|Ipca|Tablet|Strip of 10|H
Zerodol SP|Aceclofenac 100 mg + Paracetamol 325 mg + Serratiopeptidase 15 mg|Ipca|Tablet|Strip of 10|H
Hifenac P|Aceclofenac 100 mg + Paracetamol 325 mg|Intas|Tablet|Strip of 10|H
Nise|Nimesulide 100 mg|Dr. Reddy's|Tablet||H
Sumo|Nimesulide 100 mg + Paracetamol 325 mg|Alkem|Tablet||H
Ultracet|Tramadol 37.5 mg + Paracetamol 325 mg|Janssen|Tablet|Strip of 15|H1
Meftal Spas|Mefenamic Acid 250 mg + Dicyclomine 10 mg|Blue Cross|Tablet|Strip of 10|H
Meftal 500|Mefenamic Acid 500 mg|Blue Cross|Tablet|Strip of 10|H
Cyclopam|Dicyclomine 20 mg + Paracetamol 325 mg|Indoco|Tablet|Strip of 10|H
Drotin DS|Drotaverine 80 mg|Walter Bushnell|Tablet||H
Azee 500|Azithromycin 500 mg|Cipla|Tablet|Strip of 5|H
Azee 250|Azithromycin 250 mg|Cipla|Tablet||H
Azithral 500|Azithromycin 500 mg|Alembic|Tablet|Strip of 5|H
Augmentin 625 Duo|Amoxycillin 500 mg + Clavulanic Acid 125 mg|GSK|Tablet|Strip of 10|H
Augmentin 1000 Duo|Amoxycillin 875 mg + Clavulanic Acid 125 mg|GSK|Tablet|Strip of 10|H
Clavam 625|Amoxycillin 500 mg + Clavulanic Acid 125 mg|Alkem|Tablet|Strip of 10|H
Moxikind CV 625|Amoxycillin 500 mg + Clavulanic Acid 125 mg|Mankind|Tablet|Strip of 10|H
Mox 500|Amoxycillin 500 mg|Sun Pharma|Capsule|Strip of 15|H
Novamox 500|Amoxycillin 500 mg|Cipla|Capsule|Strip of 15|H
Taxim-O 200|Cefixime 200 mg|Alkem|Tablet|Strip of 10|H1
Zifi 200|Cefixime 200 mg|FDC|Tablet|Strip of 10|H1
Cefix 200|Cefixime 200 mg|Cipla|Tablet|Strip of 10|H1
Cepodem 200|Cefpodoxime 200 mg|Sun Pharma|Tablet|Strip of 10|H1
Monocef 1 g|Ceftriaxone 1 g|Aristo|Injection|Vial|H1
Ciplox 500|Ciprofloxacin 500 mg|Cipla|Tablet|Strip of 10|H
Cifran 500|Ciprofloxacin 500 mg|Sun Pharma|Tablet|Strip of 10|H
Oflox 200|Ofloxacin 200 mg|Cipla|Tablet|Strip of 10|H
Zenflox 200|Ofloxacin 200 mg|Mankind|Tablet|Strip of 10|H
O2|Ofloxacin 200 mg + Ornidazole 500 mg|Medley|Tablet|Strip of 10|H
Levoflox 500|Levofloxacin 500 mg|Cipla|Tablet||H1
Flagyl 400|Metronidazole 400 mg|Abbott|Tablet|Strip of 15|H
Metrogyl 400|Metronidazole 400 mg|J.B. Chemicals|Tablet|Strip of 15|H
Norflox TZ|Norfloxacin 400 mg + Tinidazole 600 mg|Cipla|Tablet|Strip of 10|H
Septran DS|Sulfamethoxazole 800 mg + Trimethoprim 160 mg|Abbott|Tablet|Strip of 10|H
Doxy-1 L-DR Forte|Doxycycline 100 mg + Lactic Acid Bacillus|USV|Capsule|Strip of 10|H
Pan 40|Pantoprazole 40 mg|Alkem|Tablet|Strip of 15|H
Pan-D|Pantoprazole 40 mg + Domperidone 30 mg SR|Alkem|Capsule|Strip of 15|H
Pantocid 40|Pantoprazole 40 mg|Sun Pharma|Tablet|Strip of 15|H
Pantocid DSR|Pantoprazole 40 mg + Domperidone 30 mg SR|Sun Pharma|Capsule|Strip of 15|H
Omez 20|Omeprazole 20 mg|Dr. Reddy's|Capsule|Strip of 20|H
Omez D|Omeprazole 20 mg + Domperidone 10 mg|Dr. Reddy's|Capsule|Strip of 15|H
Razo 20|Rabeprazole 20 mg|Dr. Reddy's|Tablet|Strip of 15|H
Razo D|Rabeprazole 20 mg + Domperidone 30 mg SR|Dr. Reddy's|Capsule|Strip of 15|H
Rablet 20|Rabeprazole 20 mg|Lupin|Tablet|Strip of 15|H
Nexpro 40|Esomeprazole 40 mg|Torrent|Tablet|Strip of 15|H
Rantac 150|Ranitidine 150 mg|J.B. Chemicals|Tablet|Strip of 30|H
Aciloc 150|Ranitidine 150 mg|Cadila|Tablet|Strip of 30|H
Digene Gel Mint|Magnesium Hydroxide + Aluminium Hydroxide + Simethicone|Abbott|Syrup|Bottle 200 ml|OTC
Gelusil MPS|Aluminium Hydroxide + Magnesium Hydroxide + Simethicone|Pfizer|Syrup|Bottle 200 ml|OTC
Eno Lemon|Fruit salt antacid|Haleon|Powder|Sachet 5 g|OTC
Domstal|Domperidone 10 mg|Torrent|Tablet|Strip of 10|H
Emeset 4|Ondansetron 4 mg|Cipla|Tablet|Strip of 10|H
Ondem 4|Ondansetron 4 mg|Alkem|Tablet|Strip of 10|H
Perinorm|Metoclopramide 10 mg|Ipca|Tablet|Strip of 10|H
Cremaffin|Liquid Paraffin + Milk of Magnesia|Abbott|Syrup|Bottle 225 ml|OTC
Dulcoflex 5|Bisacodyl 5 mg|Sanofi|Tablet|Strip of 10|OTC
Electral Powder|Oral Rehydration Salts|FDC|Powder|Sachet 21.8 g|OTC
Econorm|Saccharomyces boulardii 250 mg|Dr. Reddy's|Powder|Sachet 1 g|
Sporlac DS|Lactic Acid Bacillus|Sanzyme|Tablet|Strip of 10|
Allegra 120|Fexofenadine 120 mg|Sanofi|Tablet|Strip of 10|H
Allegra 180|Fexofenadine 180 mg|Sanofi|Tablet|Strip of 10|H
Cetzine|Cetirizine 10 mg|GSK|Tablet|Strip of 10|
Okacet|Cetirizine 10 mg|Cipla|Tablet|Strip of 10|
Levocet|Levocetirizine 5 mg|Hetero|Tablet|Strip of 10|H
Xyzal|Levocetirizine 5 mg|Dr. Reddy's|Tablet|Strip of 10|H
Montair LC|Montelukast 10 mg + Levocetirizine 5 mg|Cipla|Tablet|Strip of 15|H
Montek LC|Montelukast 10 mg + Levocetirizine 5 mg|Sun Pharma|Tablet|Strip of 10|H
Avil 25|Pheniramine Maleate 25 mg|Sanofi|Tablet|Strip of 15|
Sinarest|Paracetamol + Chlorpheniramine + Phenylephrine|Centaur|Tablet|Strip of 10|
Cheston Cold|Cetirizine + Paracetamol + Phenylephrine|Cipla|Tablet|Strip of 10|
Benadryl Cough Formula|Diphenhydramine + Ammonium Chloride + Sodium Citrate|Kenvue|Syrup|Bottle 150 ml|
Ascoril LS|Ambroxol + Levosalbutamol + Guaiphenesin|Glenmark|Syrup|Bottle 100 ml|H
Grilinctus|Dextromethorphan + Chlorpheniramine + Guaiphenesin + Ammonium Chloride|Franco-Indian|Syrup|Bottle 100 ml|
Asthalin Inhaler|Salbutamol 100 mcg|Cipla|Inhaler|200 doses|H
Asthalin 4|Salbutamol 4 mg|Cipla|Tablet|Strip of 30|H
Foracort 200 Inhaler|Formoterol 6 mcg + Budesonide 200 mcg|Cipla|Inhaler|120 doses|H
Seroflo 250 Inhaler|Salmeterol 25 mcg + Fluticasone 250 mcg|Cipla|Inhaler|120 doses|H
Budecort 200 Inhaler|Budesonide 200 mcg|Cipla|Inhaler|200 doses|H
Deriphyllin Retard 150|Etofylline + Theophylline|Zydus|Tablet|Strip of 30|H
Otrivin Adult|Xylometazoline 0.1%|Haleon|Drops|Bottle 10 ml|
Glycomet 500|Metformin 500 mg|USV|Tablet|Strip of 20|H
Glycomet 500 SR|Metformin 500 mg SR|USV|Tablet|Strip of 20|H
Glycomet GP 1|Glimepiride 1 mg + Metformin 500 mg SR|USV|Tablet|Strip of 15|H
Glycomet GP 2|Glimepiride 2 mg + Metformin 500 mg SR|USV|Tablet|Strip of 15|H
Gluconorm G1|Glimepiride 1 mg + Metformin 500 mg|Lupin|Tablet|Strip of 15|H
Amaryl 1|Glimepiride 1 mg|Sanofi|Tablet|Strip of 30|H
Amaryl 2|Glimepiride 2 mg|Sanofi|Tablet|Strip of 30|H
Janumet 50/500|Sitagliptin 50 mg + Metformin 500 mg|MSD|Tablet|Strip of 15|H
Januvia 100|Sitagliptin 100 mg|MSD|Tablet|Strip of 7|H
Galvus Met 50/500|Vildagliptin 50 mg + Metformin 500 mg|Novartis|Tablet|Strip of 15|H
Jardiance 10|Empagliflozin 10 mg|Boehringer Ingelheim|Tablet|Strip of 10|H
Forxiga 10|Dapagliflozin 10 mg|AstraZeneca|Tablet|Strip of 14|H
Human Mixtard 30/70|Biphasic Isophane Insulin 40 IU/ml|Novo Nordisk|Injection|Vial 10 ml|H
Lantus|Insulin Glargine 100 IU/ml|Sanofi|Injection|Cartridge 3 ml|H
Telma 40|Telmisartan 40 mg|Glenmark|Tablet|Strip of 30|H
Telma H|Telmisartan 40 mg + Hydrochlorothiazide 12.5 mg|Glenmark|Tablet|Strip of 15|H
Telma AM|Telmisartan 40 mg + Amlodipine 5 mg|Glenmark|Tablet|Strip of 15|H
Amlong 5|Amlodipine 5 mg|Micro Labs|Tablet|Strip of 15|H
Amlokind 5|Amlodipine 5 mg|Mankind|Tablet||H
Stamlo 5|Amlodipine 5 mg|Dr. Reddy's|Tablet|Strip of 30|H
Losar 50|Losartan 50 mg|Torrent|Tablet|Strip of 15|H
Losar H|Losartan 50 mg + Hydrochlorothiazide 12.5 mg|Torrent|Tablet|Strip of 15|H
Olmezest 20|Olmesartan 20 mg|Sun Pharma|Tablet|Strip of 10|H
Concor 5|Bisoprolol 5 mg|Merck|Tablet|Strip of 10|H
Met XL 25|Metoprolol Succinate 25 mg ER|Ajanta|Tablet||H
Metolar XR 25|Metoprolol Succinate 25 mg ER|Cipla|Capsule|Strip of 15|H
Atorva 10|Atorvastatin 10 mg|Zydus|Tablet|Strip of 15|H
Atorva 20|Atorvastatin 20 mg|Zydus|Tablet|Strip of 15|H
Lipicure 10|Atorvastatin 10 mg|Intas|Tablet|Strip of 15|H
Rosuvas 10|Rosuvastatin 10 mg|Sun Pharma|Tablet|Strip of 15|H
Rozavel 10|Rosuvastatin 10 mg|Sun Pharma|Tablet|Strip of 15|H
Ecosprin 75|Aspirin 75 mg|USV|Tablet|Strip of 14|H
Ecosprin 150|Aspirin 150 mg|USV|Tablet|Strip of 14|H
Ecosprin AV 75|Aspirin 75 mg + Atorvastatin 10 mg|USV|Capsule|Strip of 15|H
Clopilet 75|Clopidogrel 75 mg|Sun Pharma|Tablet|Strip of 15|H
Deplatt A 75|Aspirin 75 mg + Clopidogrel 75 mg|Torrent|Tablet|Strip of 15|H
Sorbitrate 5|Isosorbide Dinitrate 5 mg|Abbott|Tablet|Strip of 50|H
Lasix 40|Furosemide 40 mg|Sanofi|Tablet|Strip of 15|H
Dytor 10|Torsemide 10 mg|Cipla|Tablet|Strip of 15|H
Aldactone 25|Spironolactone 25 mg|RPG Life Sciences|Tablet|Strip of 15|H
Thyronorm 25 mcg|Levothyroxine 25 mcg|Abbott|Tablet|Bottle of 120|H
Thyronorm 50 mcg|Levothyroxine 50 mcg|Abbott|Tablet|Bottle of 120|H
Thyronorm 100 mcg|Levothyroxine 100 mcg|Abbott|Tablet|Bottle of 120|H
Eltroxin 50 mcg|Levothyroxine 50 mcg|GSK|Tablet||H
Wysolone 10|Prednisolone 10 mg|Pfizer|Tablet|Strip of 15|H
Omnacortil 10|Prednisolone 10 mg|Macleods|Tablet|Strip of 10|H
Defcort 6|Deflazacort 6 mg|Macleods|Tablet|Strip of 10|H
Medrol 4|Methylprednisolone 4 mg|Pfizer|Tablet|Strip of 10|H
Betnesol|Betamethasone 0.5 mg|GSK|Tablet|Strip of 20|H
Shelcal 500|Calcium 500 mg + Vitamin D3 250 IU|Torrent|Tablet|Strip of 15|OTC
Uprise D3 60K|Cholecalciferol 60000 IU|Alkem|Capsule|Strip of 4|
Calcirol Sachet|Cholecalciferol 60000 IU|Cadila|Powder|Sachet 1 g|
Becosules|Vitamin B-Complex + Vitamin C|Pfizer|Capsule|Strip of 20|OTC
Becosules Z|Vitamin B-Complex + Vitamin C + Zinc|Pfizer|Capsule|Strip of 20|OTC
Neurobion Forte|Vitamin B1 + B6 + B12 with other B vitamins|P&G Health|Tablet|Strip of 30|OTC
Zincovit|Multivitamin + Multimineral + Zinc|Apex|Tablet|Strip of 15|OTC
Supradyn Daily|Multivitamin + Multimineral|Bayer|Tablet|Strip of 15|OTC
Limcee 500|Vitamin C 500 mg chewable|Abbott|Tablet|Strip of 15|OTC
Evion 400|Vitamin E 400 mg|P&G Health|Capsule||OTC
Folvite 5|Folic Acid 5 mg|Pfizer|Tablet|Strip of 45|
Livogen|Ferrous Fumarate + Folic Acid|P&G Health|Tablet|Strip of 15|
Orofer XT|Ferrous Ascorbate 100 mg + Folic Acid 1.5 mg|Emcure|Tablet|Strip of 10|
Dexorange|Ferric Ammonium Citrate + Folic Acid + Vitamin B12|Franco-Indian|Syrup|Bottle 200 ml|
Revital H|Multivitamin + Multimineral + Ginseng|Sun Pharma|Capsule|Bottle of 30|OTC
Methycobal 500|Methylcobalamin 500 mcg|Wockhardt|Tablet|Strip of 10|
Alprax 0.25|Alprazolam 0.25 mg|Torrent|Tablet|Strip of 15|H1
Alprax 0.5|Alprazolam 0.5 mg|Torrent|Tablet|Strip of 15|H1
Restyl 0.25|Alprazolam 0.25 mg|Cipla|Tablet|Strip of 15|H1
Zolfresh 10|Zolpidem 10 mg|Abbott|Tablet||H1
Lonazep 0.5|Clonazepam 0.5 mg|Sun Pharma|Tablet|Strip of 15|H
Rivotril 0.5|Clonazepam 0.5 mg|Abbott|Tablet|Strip of 10|H
Nexito 10|Escitalopram 10 mg|Sun Pharma|Tablet|Strip of 10|H
Gabapin 300|Gabapentin 300 mg|Intas|Capsule|Strip of 15|H
Vertin 16|Betahistine 16 mg|Abbott|Tablet|Strip of 15|H
Sibelium 10|Flunarizine 10 mg|Janssen|Tablet|Strip of 10|H
Addwize 10|Methylphenidate 10 mg|Sun Pharma|Tablet|Strip of 10|X
Betadine 10% Ointment|Povidone Iodine 10%|Win-Medicare|Ointment|Tube 20 g|OTC
Betnovate-N|Betamethasone 0.1% + Neomycin 0.5%|GSK|Cream|Tube 20 g|H
Betnovate-C|Betamethasone 0.1% + Clioquinol 3%|GSK|Cream|Tube 30 g|H
Candid Cream|Clotrimazole 1%|Glenmark|Cream|Tube 20 g|
Candid-B|Clotrimazole 1% + Beclometasone 0.025%|Glenmark|Cream|Tube 20 g|H
Soframycin|Framycetin 1%|Sanofi|Cream|Tube 30 g|
T-Bact|Mupirocin 2%|GSK|Ointment|Tube 5 g|H
Diprobate-G Plus|Betamethasone Dipropionate 0.05% + Gentamicin 0.1% + Zinc Sulphate 0.5%||Cream|Tube 30 g|H
Volini Gel|Diclofenac + Methyl Salicylate + Menthol + Linseed Oil|Sun Pharma|Gel|Tube 30 g|OTC
Moov|Pain relief ointment|Reckitt|Ointment|Tube 15 g|OTC
Burnol|Aminacrine + Cetrimide|Dr. Morepen|Cream|Tube 20 g|OTC
Refresh Tears|Carboxymethylcellulose 0.5%|Allergan|Drops|Bottle 10 ml|
Ciplox Eye/Ear Drops|Ciprofloxacin 0.3%|Cipla|Drops|Bottle 10 ml|H
Meprate 10|Medroxyprogesterone 10 mg|Serum Institute|Tablet|Strip of 10|H
Duphaston 10|Dydrogesterone 10 mg|Abbott|Tablet|Strip of 10|H
Susten 200|Progesterone 200 mg|Sun Pharma|Capsule|Strip of 10|H
Unwanted 72|Levonorgestrel 1.5 mg|Mankind|Tablet|Strip of 1|
i-Pill|Levonorgestrel 1.5 mg|Piramal|Tablet|Strip of 1|
Zentel 400|Albendazole 400 mg|GSK|Tablet|Strip of 1|
Bandy Plus|Albendazole 400 mg + Ivermectin 6 mg|Mankind|Tablet|Strip of 1|H
Lariago 250|Chloroquine 250 mg|Ipca|Tablet|Strip of 10|H
Liv 52|Herbal liver formula|Himalaya|Tablet|Bottle of 100|OTC
Cystone|Herbal formula|Himalaya|Tablet|Bottle of 60|OTC
Azithral 250|Azithromycin 250 mg|Alembic|Tablet||H
Ceftum 500|Cefuroxime 500 mg|GSK|Tablet||
Zocef 500|Cefuroxime 500 mg|Alkem|Tablet||
Cefakind 500|Cefuroxime 500 mg|Mankind|Tablet||
Mahacef 200|Cefixime 200 mg|Mankind|Tablet|Strip of 10|H1
Gudcef 200|Cefpodoxime 200 mg|Mankind|Tablet|Strip of 10|H1
Almox 500|Amoxycillin 500 mg|Alkem|Capsule||H
Althrocin 500|Erythromycin 500 mg|Alembic|Tablet||H
Claribid 500|Clarithromycin 500 mg|Abbott|Tablet||H
Levomac 500|Levofloxacin 500 mg|Macleods|Tablet||H1
Zanocin 200|Ofloxacin 200 mg|Sun Pharma|Tablet||H
Martifur 100|Nitrofurantoin 100 mg|Walter Bushnell|Tablet||H
Fluka 150|Fluconazole 150 mg|Cipla|Tablet||H
Forcan 150|Fluconazole 150 mg|Cipla|Tablet||H
Zocon 150|Fluconazole 150 mg|FDC|Tablet||H
Candiforce 100|Itraconazole 100 mg|Mankind|Capsule||H
Itaspor 100|Itraconazole 100 mg|Intas|Capsule||H
Acivir 400 DT|Acyclovir 400 mg|Cipla|Tablet||H
Ivecop 12|Ivermectin 12 mg|Menarini|Tablet||H
Lumerax 80|Artemether 80 mg + Lumefantrine 480 mg|Ipca|Tablet||H
Pantop 40|Pantoprazole 40 mg|Aristo|Tablet|Strip of 15|H
Pantop-D|Pantoprazole 40 mg + Domperidone 30 mg SR|Aristo|Capsule||H
Nexpro RD 40|Esomeprazole 40 mg + Domperidone 30 mg SR|Torrent|Capsule||H
Sompraz 40|Esomeprazole 40 mg|Sun Pharma|Tablet||H
Rabekind 20|Rabeprazole 20 mg|Mankind|Tablet||H
Veloz 20|Rabeprazole 20 mg|Torrent|Tablet||H
Veloz D|Rabeprazole 20 mg + Domperidone 30 mg SR|Torrent|Capsule||H
Cyra D|Rabeprazole 20 mg + Domperidone 30 mg SR|Systopic|Capsule||H
Ocid 20|Omeprazole 20 mg|Zydus|Capsule||H
Sucrafil|Sucralfate 1 g per 10 ml|Fourrts|Suspension||
Mucaine Gel|Oxetacaine + Aluminium Hydroxide + Magnesium Hydroxide|Pfizer|Suspension||
Unienzyme|Fungal Diastase + Papain + Activated Charcoal|Unichem|Tablet||
Aristozyme|Fungal Diastase + Pepsin|Aristo|Syrup||
Vomikind MD 4|Ondansetron 4 mg|Mankind|Tablet||H
Zofer 4|Ondansetron 4 mg|Sun Pharma|Tablet||H
Imodium|Loperamide 2 mg|Janssen|Capsule||
Eldoper|Loperamide 2 mg|Micro Labs|Capsule||
Enterogermina|Bacillus clausii spores|Sanofi|Suspension||
Vizylac|Lactic Acid Bacillus|Unichem|Capsule||
Bifilac|Probiotic (Lactobacillus and others)|Tablets India|Capsule||
Duphalac|Lactulose 10 g per 15 ml|Abbott|Syrup||
Looz|Lactulose 10 g per 15 ml|Intas|Syrup||
Softovac|Ispaghula + Senna + Liquorice|Lupin|Powder||OTC
Udiliv 300|Ursodeoxycholic Acid 300 mg|Abbott|Tablet||H
Pacimol 650|Paracetamol 650 mg|Ipca|Tablet||
Crocin Pain Relief|Paracetamol 650 mg + Caffeine 50 mg|GSK|Tablet||
Ibugesic Plus|Ibuprofen 400 mg + Paracetamol 325 mg|Cipla|Tablet||
Flexon|Ibuprofen 400 mg + Paracetamol 325 mg|Aristo|Tablet||
Dynapar|Diclofenac 50 mg + Paracetamol 325 mg|Troikaa|Tablet||H
Enzoflam|Diclofenac 50 mg + Paracetamol 325 mg + Serratiopeptidase 15 mg|Alkem|Tablet||H
Aceclo Plus|Aceclofenac 100 mg + Paracetamol 325 mg|Aristo|Tablet||H
Etoshine 90|Etoricoxib 90 mg|Sun Pharma|Tablet||H
Nucoxia 90|Etoricoxib 90 mg|Zydus|Tablet||H
Naprosyn 500|Naproxen 500 mg|RPG Life Sciences|Tablet||H
Naxdom 500|Naproxen 500 mg + Domperidone 10 mg|Sun Pharma|Tablet||H
Ketorol DT|Ketorolac 10 mg|Dr. Reddy's|Tablet||H
Lyrica 75|Pregabalin 75 mg|Pfizer|Capsule||H
Disprin|Aspirin 350 mg|Reckitt|Tablet|Strip of 10|OTC
Saridon|Propyphenazone + Paracetamol + Caffeine|Piramal|Tablet||OTC
Alerid|Cetirizine 10 mg|Cipla|Tablet|Strip of 10|
Teczine|Levocetirizine 5 mg|Sun Pharma|Tablet|Strip of 10|H
Telekast-L|Montelukast 10 mg + Levocetirizine 5 mg|Lupin|Tablet||H
Alex|Dextromethorphan + Chlorpheniramine + Phenylephrine|Glenmark|Syrup||
Mucolite|Ambroxol 30 mg|Dr. Reddy's|Tablet||
Ambrodil-S|Ambroxol + Salbutamol|Aristo|Syrup||H
Levolin Inhaler|Levosalbutamol 50 mcg|Cipla|Inhaler||H
Duolin Inhaler|Levosalbutamol 50 mcg + Ipratropium 20 mcg|Cipla|Inhaler||H
Aerocort Inhaler|Levosalbutamol 50 mcg + Beclometasone 50 mcg|Cipla|Inhaler||H
Tiova Inhaler|Tiotropium 9 mcg|Cipla|Inhaler||H
Nasivion|Oxymetazoline 0.05%|P&G Health|Drops||
Vicks Action 500 Advanced|Paracetamol + Phenylephrine + Caffeine|P&G Health|Tablet||
Telmikind 40|Telmisartan 40 mg|Mankind|Tablet||H
Telmikind AM|Telmisartan 40 mg + Amlodipine 5 mg|Mankind|Tablet||H
Telvas 40|Telmisartan 40 mg|Aristo|Tablet||H
Tazloc 40|Telmisartan 40 mg|USV|Tablet||H
Cresar 40|Telmisartan 40 mg|Cipla|Tablet||H
Amlopres 5|Amlodipine 5 mg|Cipla|Tablet||H
Amlovas 5|Amlodipine 5 mg|Macleods|Tablet||H
Cilacar 10|Cilnidipine 10 mg|J.B. Chemicals|Tablet||H
Nicardia Retard 20|Nifedipine 20 mg SR|J.B. Chemicals|Tablet||H
Repace 50|Losartan 50 mg|Sun Pharma|Tablet||H
Cardace 5|Ramipril 5 mg|Sanofi|Tablet||H
Envas 5|Enalapril 5 mg|Cadila|Tablet||H
Aten 50|Atenolol 50 mg|Zydus|Tablet|Strip of 14|H
Betaloc 50|Metoprolol Tartrate 50 mg|AstraZeneca|Tablet||H
Prolomet XL 50|Metoprolol Succinate 50 mg ER|Sun Pharma|Tablet||H
Nebicard 5|Nebivolol 5 mg|Torrent|Tablet||H
Ciplar 40|Propranolol 40 mg|Cipla|Tablet||H
Storvas 10|Atorvastatin 10 mg|Sun Pharma|Tablet||H
Tonact 10|Atorvastatin 10 mg|Lupin|Tablet||H
Atorlip 10|Atorvastatin 10 mg|Cipla|Tablet||H
Crestor 10|Rosuvastatin 10 mg|AstraZeneca|Tablet||H
Roseday 10|Rosuvastatin 10 mg|USV|Tablet||H
Clopitab 75|Clopidogrel 75 mg|Lupin|Tablet||H
Plavix 75|Clopidogrel 75 mg|Sanofi|Tablet||H
Lanoxin 0.25|Digoxin 0.25 mg|GSK|Tablet||H
Acitrom 2|Acenocoumarol 2 mg|Abbott|Tablet||H
Warf 5|Warfarin 5 mg|Cipla|Tablet||H
Glyciphage 500|Metformin 500 mg|Franco-Indian|Tablet||H
Cetapin XR 500|Metformin 500 mg XR|Sanofi|Tablet||H
Glimisave M1|Glimepiride 1 mg + Metformin 500 mg SR|Eris|Tablet||H
Zoryl M1|Glimepiride 1 mg + Metformin 500 mg SR|Intas|Tablet||H
Reclide 80|Gliclazide 80 mg|Dr. Reddy's|Tablet||H
Glizid 80|Gliclazide 80 mg|Panacea Biotec|Tablet||H
Daonil 5|Glibenclamide 5 mg|Sanofi|Tablet||H
Volibo 0.3|Voglibose 0.3 mg|Sun Pharma|Tablet||H
Trajenta 5|Linagliptin 5 mg|Boehringer Ingelheim|Tablet||H
Ziten 20|Teneligliptin 20 mg|Glenmark|Tablet||H
Istamet 50/500|Sitagliptin 50 mg + Metformin 500 mg|Sun Pharma|Tablet||H
Galvus 50|Vildagliptin 50 mg|Novartis|Tablet||H
Oxra 10|Dapagliflozin 10 mg|Sun Pharma|Tablet||H
Actrapid|Human Insulin (soluble) 40 IU/ml|Novo Nordisk|Injection|Vial 10 ml|H
Huminsulin 30/70|Biphasic Isophane Insulin 40 IU/ml|Eli Lilly|Injection|Vial 10 ml|H
NovoMix 30|Biphasic Insulin Aspart 100 IU/ml|Novo Nordisk|Injection||H
Basalog|Insulin Glargine 100 IU/ml|Biocon|Injection||H
Zapiz 0.5|Clonazepam 0.5 mg|Intas|Tablet||H
Clonotril 0.5|Clonazepam 0.5 mg|Torrent|Tablet||H
Trika 0.25|Alprazolam 0.25 mg|Unichem|Tablet||H1
Anxit 0.25|Alprazolam 0.25 mg|Micro Labs|Tablet||H1
Stalopam 10|Escitalopram 10 mg|Lupin|Tablet||H
Zosert 50|Sertraline 50 mg|Sun Pharma|Tablet||H
Daxid 50|Sertraline 50 mg|Pfizer|Tablet||H
Fludac 20|Fluoxetine 20 mg|Cadila|Capsule||H
Tryptomer 10|Amitriptyline 10 mg|Wockhardt|Tablet||H
Oleanz 5|Olanzapine 5 mg|Sun Pharma|Tablet||H
Qutipin 25|Quetiapine 25 mg|Sun Pharma|Tablet||H
Sizodon 2|Risperidone 2 mg|Sun Pharma|Tablet||H
Levipil 500|Levetiracetam 500 mg|Sun Pharma|Tablet||H
Eptoin 100|Phenytoin 100 mg|Abbott|Tablet||H
Tegrital 200|Carbamazepine 200 mg|Novartis|Tablet||H
Valparin Chrono 500|Sodium Valproate + Valproic Acid 500 mg CR|Sanofi|Tablet||H
Encorate Chrono 500|Sodium Valproate + Valproic Acid 500 mg CR|Sun Pharma|Tablet||H
Stugeron 25|Cinnarizine 25 mg|Janssen|Tablet||H
Thyrox 50|Levothyroxine 50 mcg|Macleods|Tablet||H
Neo-Mercazole 5|Carbimazole 5 mg|Abbott|Tablet||H
Dexona 0.5|Dexamethasone 0.5 mg|Zydus|Tablet||H
Regestrone 5|Norethisterone 5 mg|Torrent|Tablet||H
Primolut-N|Norethisterone 5 mg|Zydus|Tablet||H
Ovral L|Levonorgestrel 0.15 mg + Ethinylestradiol 0.03 mg|Pfizer|Tablet||H
Autrin|Ferrous Fumarate + Folic Acid + Vitamin B12|Pfizer|Capsule||
Calcimax 500|Calcium + Vitamin D3 + Minerals|Meyer|Tablet||
CCM|Calcium Citrate Malate + Vitamin D3 + Folic Acid|Corona Remedies|Tablet||
Gemcal|Calcitriol + Calcium Carbonate + Zinc|Alkem|Capsule||
D-Rise 60K|Cholecalciferol 60000 IU|USV|Capsule|Strip of 4|
Nurokind-OD|Methylcobalamin 1500 mcg|Mankind|Tablet||
A to Z NS|Multivitamin + Multimineral|Alkem|Tablet|Strip of 15|OTC
Cobadex CZS|Vitamin B-Complex + Zinc + Chromium + Selenium|GSK|Tablet||OTC
Becadexamin|Multivitamin + Multimineral|GSK|Capsule||OTC
Zincovit Syrup|Multivitamin + Zinc|Apex|Syrup|Bottle 200 ml|OTC
Tenovate|Clobetasol 0.05%|GSK|Cream||H
Fourderm|Clobetasol + Miconazole + Neomycin + Chlorhexidine|Cipla|Cream||H
Panderm Plus|Clobetasol + Ofloxacin + Miconazole + Zinc Sulphate|Macleods|Cream||H
Lulifin|Luliconazole 1%|Sun Pharma|Cream||H
Nizral Cream|Ketoconazole 2%|Janssen|Cream||H
Sebifin Cream|Terbinafine 1%|Sun Pharma|Cream||
Silverex|Silver Sulfadiazine 1%|Sun Pharma|Cream||
Permite|Permethrin 5%|Galpha|Cream||
Lacto Calamine|Calamine lotion|Piramal|Solution||OTC
Voveran Emulgel|Diclofenac Diethylamine 1.16%|Novartis|Gel||OTC
Omnigel|Diclofenac + Methyl Salicylate + Menthol + Linseed Oil|Cipla|Gel|Tube 30 g|OTC
Iodex|Pain balm|GSK|Ointment||OTC
Vicks VapoRub|Menthol + Camphor + Eucalyptus Oil|P&G Health|Ointment||OTC
Zandu Balm|Pain balm|Emami|Ointment||OTC
Boroline|Antiseptic cream|G.D. Pharmaceuticals|Cream||OTC
Dettol Antiseptic Liquid|Chloroxylenol 4.8%|Reckitt|Solution||OTC
Savlon Antiseptic Liquid|Chlorhexidine + Cetrimide|ITC|Solution||OTC
Moxicip Eye Drops|Moxifloxacin 0.5%|Cipla|Drops||H
Vigamox|Moxifloxacin 0.5%|Alcon|Drops||H
Itone|Herbal eye drops|Dey's Medical|Drops||OTC
Colicaid Drops|Simethicone + Dill Oil + Fennel Oil|Meyer|Drops||
Strepsils|Antiseptic lozenges|Reckitt|Tablet||OTC
Pudin Hara|Mint oil|Dabur|Capsule||OTC
Glucon-D|Glucose powder|Zydus Wellness|Powder||OTC
Calpol 250 Suspension|Paracetamol 250 mg per 5 ml|GSK|Suspension|Bottle 60 ml|
Crocin 240 DS Suspension|Paracetamol 240 mg per 5 ml|GSK|Suspension|Bottle 60 ml|
Ibugesic Plus Suspension|Ibuprofen 100 mg + Paracetamol 162.5 mg per 5 ml|Cipla|Suspension|Bottle 60 ml|
Meftal-P Suspension|Mefenamic Acid 100 mg per 5 ml|Blue Cross|Suspension|Bottle 60 ml|H
Augmentin Duo Suspension|Amoxycillin 200 mg + Clavulanic Acid 28.5 mg per 5 ml|GSK|Suspension|Bottle 30 ml|H
Azee 200 Dry Syrup|Azithromycin 200 mg per 5 ml|Cipla|Suspension|Bottle 15 ml|H
Taxim-O Dry Syrup|Cefixime 50 mg per 5 ml|Alkem|Suspension|Bottle 30 ml|H1
Zentel Suspension|Albendazole 200 mg per 5 ml|GSK|Suspension|Bottle 10 ml|
";
    }
}
