/*
 * Draws the stock-control report screen: it reads the method and period from the route, fetches
 * one analysis report for that period, and shows a header, a toolbar, four stat tiles and then the
 * cards for the chosen method. Every choice in the toolbar navigates to the same route with new
 * query values, and saving settings or applying levels reloads it, so the page is always drawn
 * from a freshly built report rather than updated in place. The fields set in Build are shared
 * state that the per-method builders read, and they add their cards to the host element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    // The standard methods of managing a pharmacy's stock: ABC (value), VED (how critical), the
    // two combined, FSN (how fast), HML (price of a pack), and EOQ with safety stock and the reorder level.
    [Route("/reports/analysis")]
    public sealed class AnalysisScreen : Screen
    {
        /// <summary>
        /// Parallel to PeriodLabels: the same index gives a period's day count and its label, and
        /// only these day counts are accepted from the route.
        /// </summary>
        static readonly int[] PeriodDays = { 90, 180, 365, 730 };
        static readonly string[] PeriodLabels = { "Last 90 days", "Last 6 months", "Last 1 year", "Last 2 years" };
        /// <summary>
        /// Parallel to MethodLabels; the keys are the route's method values and the cases of the
        /// switch in Build.
        /// </summary>
        static readonly string[] MethodKeys = { "abc", "ved", "abcved", "fsn", "hml", "eoq" };
        static readonly string[] MethodLabels = { "ABC", "VED", "ABC-VED", "FSN", "HML", "EOQ & reorder" };

        /// <summary>
        /// Set at the start of Build and read by every method builder, so Build must run before any
        /// of them.
        /// </summary>
        InventoryAnalysis report;
        /// <summary>
        /// The container the method builders add cards to; created in Build after the stat tiles,
        /// so their cards always appear below them.
        /// </summary>
        VisualElement host;
        string method;
        int days;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // An unknown or missing method falls back to "abc", so a bad link still shows a page.
            method = Array.IndexOf(MethodKeys, args.Get("method", "abc")) >= 0 ? args.Get("method", "abc") : "abc";
            // Only a listed period is kept: days=200 gives 365, and so does a missing value.
            days = Array.IndexOf(PeriodDays, (int)args.GetLong("days", 365)) >= 0 ? (int)args.GetLong("days", 365) : 365;
            // One report for the whole page; the header export, stats and every method's tables
            // all read this same object.
            report = Services.Reports.Analysis(days);

            view.Add(Ui.PageHeader("Inventory control",
                "The standard methods of managing a pharmacy's stock, worked out from your own sales and purchase prices.",
                Ui.Button("Drug expenditure", () => Nav.Go("/reports/expenditure"), "secondary", "\uE8C7"),
                Ui.Button("Export CSV", () => Export.Csv("Save the inventory analysis", "Inventory analysis " + Services.Today + ".csv",
                    ReportService.AnalysisCsv(report)), "secondary", "\uE896")));

            // Two questions every method needs an answer to first: what period and over what.
            var period = new DropdownField(new List<string>(PeriodLabels), Array.IndexOf(PeriodDays, days));
            period.name = "analysis-period";
            period.AddToClassList("toolbar__choice--wide");
            // Keeps the current method and swaps the period; Math.Max turns an index of -1 (no
            // selection) into 0, which means 90 days.
            period.RegisterValueChangedCallback(evt => Nav.Go("/reports/analysis?method=" + method + "&days="
                + PeriodDays[Math.Max(0, period.index)]));
            // The method switch keeps the current period, so the two choices are independent in
            // the URL.
            view.Add(Ui.El("toolbar", Ui.Text("Sales of", "t-muted"), period, Ui.Segmented(MethodKeys, MethodLabels, method,
                key => Nav.Go("/reports/analysis?method=" + key + "&days=" + days))));

            view.Add(Ui.El("stats",
                Ui.Stat("PRODUCTS LOOKED AT", report.Items.Count.ToString("N0"), "Sold in the period or on the shelf", null, "\uE7B8"),
                Ui.Stat("COST OF A YEAR'S SALES", Money.Format(report.AnnualValuePaise), "At the last purchase prices", null, "\uE8C7"),
                Ui.Stat("NO PURCHASE PRICE", report.WithoutCost.ToString("N0"), "Left out of ABC and HML",
                    report.WithoutCost > 0 ? "warn" : "ok", "\uE7BA"),
                Ui.Stat("TO ORDER NOW", report.OrderNow.ToString("N0"), report.Overstocked + " overstocked",
                    report.OrderNow > 0 ? "warn" : "ok", "\uE7BF")));

            host = Ui.El(null);
            view.Add(host);
            // Any method not listed here, "abc" included, draws the ABC view.
            switch (method)
            {
                case "ved": Ved(); break;
                case "abcved": AbcVed(); break;
                case "fsn": Fsn(); break;
                case "hml": Hml(); break;
                case "eoq": Eoq(); break;
                default: Abc(); break;
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the machine's culture: 12.345
        /// gives "12.3%".
        /// </summary>
        static string Pct(double value) { return value.ToString("0.0", CultureInfo.InvariantCulture) + "%"; }

        /// <summary>
        /// Adds a titled card of wrapped text to host; it depends on host being set in Build.
        /// </summary>
        void Explain(string title, string text)
        {
            var card = Ui.Card(title);
            card.Add(Ui.Text(text, "t-wrap"));
            host.Add(card);
        }

        // The class-by-class summary: how many products, their share, and their share of the yearly money.
        void Summary(string title, List<ClassShare> shares, bool withValue = true)
        {
            var card = Ui.Card(title, null, "card--flush");
            var table = new Table<ClassShare>()
                .Text("CLASS", s => s.Class, 1, 80, false, "t-strong")
                .Text("", s => s.Label, 2)
                .Text("PRODUCTS", s => s.Items.ToString("N0"), 1, 110, true)
                .Text("% OF PRODUCTS", s => Pct(s.ItemShare), 1, 140, true, "t-muted");
            // The value columns are added only on request; FSN passes false and shows counts
            // alone.
            if (withValue)
            {
                table = table.Text("VALUE A YEAR", s => Money.Format(s.ValuePaise), 1, 150, true)
                             .Text("% OF VALUE", s => Pct(s.ValueShare), 1, 120, true, "t-strong");
            }
            card.Add(table.Build(shares, "\uE9D2", "Nothing to class yet", "Sales with purchase prices are needed."));
            host.Add(card);
        }

        /// <summary>
        /// Colours a class letter: the classes needing the most attention are danger, the middle
        /// ones warn, and any other value, such as C, D, L, N or III, is primary. An empty class
        /// shows a muted dash instead of a badge.
        /// </summary>
        static Label Badge(string klass)
        {
            switch (klass)
            {
                case "A": case "F": case "H": case "I": case "V": return Ui.Badge(klass, "danger");
                case "II": case "B": case "E": case "M": case "S": return Ui.Badge(klass, "warn");
                case "": return Ui.Text("\u2014", "t-muted");
                default: return Ui.Badge(klass, "primary");
            }
        }

        /// <summary>
        /// The shared base for every product table: a row click opens the product, and the first
        /// column shows name over pack and maker, with the separator only when a maker is set.
        /// Callers chain their own columns onto it.
        /// </summary>
        Table<AnalysisItem> Items()
        {
            var table = new Table<AnalysisItem>();
            table.RowClick = item => Nav.Go("/inventory/medicines/" + item.MedicineId);
            table.MaxRows = 300; // the screen is built in one pass; the costliest products are the ones that matter
            return table
                .Two("PRODUCT", i => i.Name, i => i.Pack + (i.Manufacturer.Length > 0 ? " \u00b7 " + i.Manufacturer : ""), 2.4f);
        }

        void ItemsCard(string title, Table<AnalysisItem> table, List<AnalysisItem> rows, string emptyTitle)
        {
            var card = Ui.Card(title, null, "card--flush");
            card.Add(table.Build(rows, "\uE7B8", emptyTitle));
            host.Add(card);
        }

        void Abc()
        {
            Explain("ABC analysis \u2014 where the money goes", "Each product's yearly cost to the shop (packs sold in a year \u00d7 purchase price) is ranked, highest first."
                + " Class A is the few products that make up the first 70% of the money, B the next 20%, C the many that make up the last 10%."
                + " Watch A items closely: order them often in small quantities, check their stock daily and bargain on their price. C items can be"
                + " ordered in larger lots with simple rules. Products with no purchase price recorded are left out; enter purchase bills to include them.");
            Summary("ABC classes", report.Abc);
            // Only products that received an ABC class are listed; the empty-title text covers the
            // case where none did.
            var rows = report.Items.FindAll(i => i.Abc.Length > 0);
            ItemsCard("Products by yearly value", Items()
                .Col("ABC", i => Badge(i.Abc), 1, 60, false)
                .Text("PACKS A YEAR", i => i.AnnualPacks.ToString("0", CultureInfo.InvariantCulture), 1, 120, true)
                .Text("PRICE", i => Money.Format(i.UnitCostPaise), 1, 100, true, "t-muted")
                .Text("VALUE A YEAR", i => Money.Format(i.AnnualValuePaise), 1, 140, true, "t-strong")
                .Text("IN STOCK", i => i.Stock.ToString("N0"), 1, 90, true), rows, "No product with sales and a purchase price");
        }

        void Ved()
        {
            Explain("VED analysis \u2014 how critical each product is", "Vital: patients suffer at once if it runs out (for example insulin, anti-epileptics, emergency drugs)"
                + " \u2014 never let these run out. Essential: important, a short gap can be managed. Desirable: can wait. This is the pharmacist's judgement: class each product below"
                + " (or in its Edit page). Start with the costliest, which are listed first. " + report.NotClassedVed.ToString("N0") + " of the products looked at are not classed yet.");
            Summary("VED classes", report.Ved);
            // Every product, costliest first, so they can be classed; the ones that matter most for stock are on top.
            var rows = new List<AnalysisItem>(report.Items);
            // A copy is cut so the report's own list stays whole; the first 150 are the costliest
            // only because the report's list is ordered that way.
            if (rows.Count > 150) rows = rows.GetRange(0, 150);
            ItemsCard("Class the products (the costliest 150)", Items()
                .Col("ABC", i => Badge(i.Abc), 1, 60, false)
                .Text("VALUE A YEAR", i => Money.Format(i.AnnualValuePaise), 1, 130, true, "t-muted")
                .Col("VED", i =>
                {
                    // The current class is matched through its label; a label not in VedChoices
                    // gives -1, which Math.Max turns into "Not classed".
                    var pick = new DropdownField(new List<string>(VedChoices), Math.Max(0, Array.IndexOf(VedChoices, InventoryService.VedLabel(i.Ved)))) { name = "ved-" + i.MedicineId };
                    pick.AddToClassList("line-drop");
                    // The class is saved first; if SetVed throws, the lines after it do not run,
                    // so the item keeps its old class and no success toast is shown.
                    pick.RegisterValueChangedCallback(evt => App.Guard(() =>
                    {
                        Services.Inventory.SetVed(i.MedicineId, evt.newValue);
                        // Keeps the in-memory item in step with the saved value by taking the
                        // first letter: "Vital" gives "V", "Essential" "E", "Desirable" "D", and
                        // "Not classed" gives the empty string. The summary card above is not
                        // redrawn.
                        i.Ved = evt.newValue == "Not classed" ? "" : evt.newValue.Substring(0, 1);
                        Toast.Show(i.Name + ": " + evt.newValue.ToLowerInvariant() + ".", "ok");
                    }));
                    return pick;
                }, 1, 170, false), rows, "No products to class");
        }

        /// <summary>
        /// The first entry is the fallback index 0, and the other entries must start with the
        /// letters the matrix uses (V, E, D).
        /// </summary>
        static readonly string[] VedChoices = { "Not classed", "Vital", "Essential", "Desirable" };

        void AbcVed()
        {
            Explain("ABC-VED matrix \u2014 what needs the closest watch", "Combining cost (ABC) and how critical a product is (VED) gives three categories. Category I (AV, AE, AD,"
                + " BV, CV): the costly or the vital \u2014 keep the tightest control and never let the vital run out. Category II (BE, CE, BD): usual care."
                + " Category III (CD): cheap and not critical \u2014 the least attention. Only products with both an ABC and a VED class appear here; class"
                + " products under VED first.");
            var card = Ui.Card("The matrix (products · value a year)");
            card.Add(Ui.El("abcved abcved__head", Ui.Text("", "abcved__corner"), Ui.Text("VITAL", "abcved__col"), Ui.Text("ESSENTIAL", "abcved__col"),
                Ui.Text("DESIRABLE", "abcved__col")));
            // Builds a 3×3 grid, row by ABC class and column by VED class; each cell is looked up
            // by the joined key, such as "BV", and its category label, lowercased, picks the
            // cell's style, such as "abcved__cell--i".
            foreach (var klass in new[] { "A", "B", "C" })
            {
                var line = Ui.El("abcved", Ui.Text("Class " + klass, "abcved__row"));
                foreach (var ved in new[] { "V", "E", "D" })
                {
                    var cell = report.Matrix[klass + ved];
                    line.Add(Ui.El("abcved__cell abcved__cell--" + cell.Label.ToLowerInvariant(),
                        Ui.Text(klass + ved + "  \u00b7  category " + cell.Label, "t-small t-muted"),
                        Ui.Text(Fmt.Count(cell.Items, "product"), "t-strong"),
                        Ui.Text(Money.Format(cell.ValuePaise), "t-small")));
                }
                card.Add(line);
            }
            host.Add(card);
            Summary("Categories", report.Categories);
            // Only products with a category are listed, which, as the text above says, needs both
            // an ABC and a VED class.
            var withBoth = report.Items.FindAll(i => i.Category.Length > 0);
            // Within one category the costliest come first; between categories the shorter label
            // wins, so "I" comes before "II" and "II" before "III".
            withBoth.Sort((x, y) => string.CompareOrdinal(x.Category, y.Category) == 0
                ? y.AnnualValuePaise.CompareTo(x.AnnualValuePaise) : x.Category.Length.CompareTo(y.Category.Length));
            // LASTS shows a dash for a negative days-of-stock and otherwise the whole days,
            // rounded down: 12.8 shows "12 d".
            ItemsCard("Products by category", Items()
                .Col("CATEGORY", i => Badge(i.Category), 1, 100, false)
                .Text("ABC · VED", i => i.Abc + i.Ved, 1, 100)
                .Text("VALUE A YEAR", i => Money.Format(i.AnnualValuePaise), 1, 140, true)
                .Text("IN STOCK", i => i.Stock.ToString("N0"), 1, 90, true)
                .Text("LASTS", i => i.DaysOfStock < 0 ? "\u2014" : Math.Floor(i.DaysOfStock) + " d", 1, 80, true, "t-muted"),
                withBoth, "Class products under VED to see them here");
        }

        void Fsn()
        {
            Explain("FSN analysis \u2014 how fast each product moves", "Fast-moving: the products that together make up 70% of the packs sold \u2014 keep them always in stock,"
                + " near the counter. Slow-moving: the rest that sold \u2014 order smaller lots. Non-moving: on the shelf but not sold at all in the period \u2014"
                + " money locked up and at risk of expiry: send them back to the supplier, offer them to other pharmacies, or stop ordering them.");
            // FSN is about movement, not money, so the summary leaves out the value columns.
            Summary("FSN classes", report.Fsn, false);
            var rows = new List<AnalysisItem>(report.Items);
            rows.Sort((x, y) =>
            {
                // The position in "NSF" ranks non-moving first, then slow, then fast. An empty
                // class also gets 0 and sorts with N, and any other value gets -1 and sorts before
                // all of them; within a class, the most stock comes first.
                var order = "NSF".IndexOf(x.Fsn, StringComparison.Ordinal).CompareTo("NSF".IndexOf(y.Fsn, StringComparison.Ordinal));
                return order != 0 ? order : y.Stock.CompareTo(x.Stock);
            });
            ItemsCard("Non-moving first", Items()
                .Col("FSN", i => Badge(i.Fsn), 1, 60, false)
                .Text("SOLD", i => i.Packs.ToString("0.#", CultureInfo.InvariantCulture), 1, 80, true)
                .Text("IN STOCK", i => i.Stock.ToString("N0"), 1, 90, true, "t-strong")
                .Text("LASTS", i => i.DaysOfStock < 0 ? "\u2014" : Math.Floor(i.DaysOfStock) + " d", 1, 90, true, "t-muted")
                .Text("LAST SOLD", i => i.LastSold != null ? Dates.Pretty(i.LastSold) : "Not in the period", 1, 150, false, "t-muted"), rows, "No products");
        }

        void Hml()
        {
            Explain("HML analysis \u2014 by the price of a pack", "High: the dearest 10% of products by the price of one pack \u2014 keep them under lock, count them often"
                + " and order only what is needed. Medium: the next 20%. Low: the rest. Read it with ABC: a high-price product that sells little can still be class C,"
                + " and a cheap one that sells a lot can be class A.");
            Summary("HML classes", report.Hml);
            var rows = report.Items.FindAll(i => i.Hml.Length > 0);
            // The dearest pack first, matching the order in which H, M and L are described.
            rows.Sort((x, y) => y.UnitCostPaise.CompareTo(x.UnitCostPaise));
            ItemsCard("Products by price", Items()
                .Col("HML", i => Badge(i.Hml), 1, 60, false)
                .Text("PRICE OF A PACK", i => Money.Format(i.UnitCostPaise), 1, 150, true, "t-strong")
                .Col("ABC", i => Badge(i.Abc), 1, 60, false)
                .Text("IN STOCK", i => i.Stock.ToString("N0"), 1, 90, true), rows, "No product has a purchase price");
        }

        void Eoq()
        {
            // The saved settings prefill the form, so saving without edits writes back the same
            // numbers.
            var settings = report.Settings;
            Explain("EOQ, safety stock and reorder level \u2014 how much and when to order", "Economic order quantity (EOQ) = \u221a(2 \u00d7 packs a year \u00d7 cost of one order \u00f7 cost of keeping one pack a year):"
                + " the order size at which ordering and holding cost least together. Safety stock = z \u00d7 day-to-day variation \u00d7 \u221alead time, for the service level chosen."
                + " Reorder level = packs a day \u00d7 lead time + safety stock: order when stock falls to it. Most to hold = reorder level + EOQ."
                + " The numbers below are used; change them to suit your shop.");

            var form = new Form();
            var card = Ui.Card("The numbers used");
            card.Add(Ui.El("form-grid",
                form.Text("ordering_cost", "Cost of placing one order (\u20b9)", Money.Input(settings.OrderingCostPaise), null, "Time, phone, travel, delivery.", false, false, 0, "third"),
                form.Text("holding_pct", "Cost of keeping stock a year (%)", settings.HoldingPercent.ToString(CultureInfo.InvariantCulture), null, "Interest, space, expiry losses.", false, false, 0, "third"),
                form.Text("lead_days", "Days for an order to arrive", settings.LeadTimeDays.ToString(CultureInfo.InvariantCulture), null, null, false, false, 0, "third"),
                form.Select("service_level", "Service level", new[] { "90%", "95%", "99%" }, settings.ServiceLevel + "%",
                    "How often stock should last until the next delivery.", "third")));
            // The settings service receives the raw form strings; only when form.Run reports
            // success does the page reload and recompute the levels with the new numbers.
            var save = Ui.Button("Save and work out again", () =>
            {
                if (form.Run(() => Services.Reports.SetAnalysisSettings(form.Get("ordering_cost"), form.Get("holding_pct"), form.Get("lead_days"), form.Get("service_level"))))
                {
                    Toast.Show("Saved.", "ok");
                    Nav.Reload();
                }
            }, "secondary");
            // Only the owner can save; with no user signed in the button is disabled too.
            save.SetEnabled(App.User != null && App.User.IsOwner);
            card.Add(Ui.Row(save));
            host.Add(card);

            var set = Ui.Card("Use the worked-out reorder levels");
            set.Add(Ui.Text("Put these reorder levels on the products, so Low stock and What to order follow them. Start with class A.", "t-wrap mb"));
            var actions = Ui.El("row gap");
            // Each choice pairs the class set passed to the service with its button label; the
            // local copy gives each button's lambda its own key.
            foreach (var choice in new[] { ("A", "Class A"), ("AB", "Classes A and B"), ("ABC", "All classes") })
            {
                var chosen = choice.Item1;
                var button = Ui.Button(choice.Item2, () => App.Guard(() =>
                {
                    // The levels are worked out over the period on screen, and the returned count
                    // is shown, then the page reloads so the REORDER AT column shows the new
                    // current levels.
                    Toast.Show(Fmt.Count(Services.Reports.ApplyReorderLevels(chosen, days), "reorder level") + " changed.", "ok");
                    Nav.Reload();
                }), "secondary").Cls("btn--sm");
                // The same owner-only rule as for saving the settings.
                button.SetEnabled(App.User != null && App.User.IsOwner);
                actions.Add(button);
            }
            set.Add(actions);
            host.Add(set);

            // Products with no positive reorder level are left out, which is why the empty text
            // speaks of nothing sold.
            var rows = report.Items.FindAll(i => i.ReorderLevel > 0);
            rows.Sort((x, y) =>
            {
                // false sorts before true, so the result is negated to put "Order now" rows first;
                // ties go to the highest yearly value.
                var order = (x.Action == "Order now").CompareTo(y.Action == "Order now");
                return order != 0 ? -order : y.AnnualValuePaise.CompareTo(x.AnnualValuePaise);
            });
            // REORDER AT shows the current level in brackets only when it differs, such as "40
            // (now 25)". The last column gives "Order now" a danger badge, any other action a warn
            // badge, and no badge when there is no action.
            ItemsCard("Order quantities and levels", Items()
                .Col("ABC", i => Badge(i.Abc), 1, 56, false)
                .Text("IN STOCK", i => i.Stock.ToString("N0"), 1, 84, true, "t-strong")
                .Text("PER DAY", i => i.DailyMean.ToString("0.##", CultureInfo.InvariantCulture), 1, 76, true, "t-muted")
                .Text("EOQ", i => i.Eoq.ToString("N0"), 1, 70, true)
                .Text("SAFETY", i => i.SafetyStock.ToString("N0"), 1, 76, true, "t-muted")
                .Text("REORDER AT", i => i.ReorderLevel + (i.CurrentReorderLevel != i.ReorderLevel ? " (now " + i.CurrentReorderLevel + ")" : ""), 1, 130, true)
                .Text("MOST", i => i.MaxStock.ToString("N0"), 1, 70, true, "t-muted")
                .Col("", i => i.Action.Length > 0 ? Ui.Badge(i.Action, i.Action == "Order now" ? "danger" : "warn") : null, 1, 120, true), rows, "Nothing sold in the period");
        }
    }
}
