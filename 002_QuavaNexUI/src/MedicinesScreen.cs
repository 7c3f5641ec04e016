/*
 * Lists every medicine and narrows the list in memory by a search string and a stock filter each
 * time either changes, without going back to the inventory service. Only the inactive toggle
 * reloads from the service, because it changes which medicines are returned. Build wires the
 * toolbar callbacks to the fields, then calls Load before Render, since Render reads the list Load
 * fills. The delete confirmation is shared, so the list and the detail screen each run their own
 * refresh after a delete.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using static QuavaNex.Core.Dates;
using static QuavaNex.Core.Money;
using static QuavaNex.Core.TextUtil;

namespace QuavaNex.UI
{
    /// <summary>The product list: search, stock filters and the inactive toggle.</summary>
    [Route("/inventory/medicines")]
    public sealed class MedicinesScreen : Screen
    {
        /// <summary>
        /// The last result of Load. Render filters it but never changes it, so the header's product
        /// and in-stock counts always cover the whole list.
        /// </summary>
        private List<Core.Medicine> all;
        private VisualElement tableHost;
        private string search = "";
        /// <summary>
        /// One of the segmented control's keys: all, ok, low, out or never. Any other value lets
        /// every medicine through.
        /// </summary>
        private string filter = "all";
        /// <summary>
        /// False at first, so inactive medicines stay out of the list until the toggle is turned
        /// on.
        /// </summary>
        private bool showInactive;

        public override void Build(VisualElement view, RouteArgs args)
        {
            view.Add(Ui.PageHeader("Medicines & products", "Everything you stock, with live counts and batch expiry.",
                Ui.Button("Import from a file", () => Nav.Go("/inventory/import"), "secondary", "\uE898"),
                Ui.Button("Add from photo", () => Nav.Go("/inventory/restock?photo=1"), "secondary", "\uE91B"),
                Ui.Button("Restock", () => Nav.Go("/inventory/restock"), "secondary", "\uE7B8"),
                Ui.Button("Add product", () => Nav.Go("/inventory/medicines/new"), "primary", "\uE710")));

            // One toolbar: search, status filters, and the inactive toggle.
            Ui.Search("Search by name, generic name or manufacturer",
                text => { search = text ?? ""; Render(); }, out VisualElement searchBox, 180);

            var inactive = new Toggle { text = "Show inactive" };
            // Reloads before rendering because inactive medicines are only fetched when asked for.
            // Search and filter changes skip Load and only render.
            inactive.RegisterValueChangedCallback(evt => { showInactive = evt.newValue; Load(); Render(); });

            view.Add(Ui.El("toolbar", searchBox,
                Ui.Segmented(new[] { "all", "ok", "low", "out", "never" }, new[] { "All", "In stock", "Low", "Out of stock", "Not stocked" },
                    filter, key => { filter = key; Render(); }),
                inactive));

            // Kept in a field so Render can clear and refill the table without rebuilding the
            // header or toolbar.
            tableHost = Ui.Card(null, null, "card--flush");
            view.Add(tableHost);
            // Load must come first: Render reads the list it fills.
            Load();
            Render();
        }

        private void Load()
        {
            all = Services.Inventory.ListMedicines(showInactive);
        }

        private void Render()
        {
            string today = Services.Today;

            // Trimmed and lower-cased once here. An empty query skips the text match entirely, so
            // every medicine that passes the filter is shown.
            string query = search.Trim().ToLowerInvariant();
            var shown = new List<Core.Medicine>();
            int inStock = 0;
            foreach (var medicine in all)
            {
                // Counted before any filter, so the header's in-stock figure is for all products,
                // not just the matches.
                if (medicine.InStock) inStock++;
                // A never-stocked medicine is kept out of In stock and Out of stock so that Not
                // stocked is where it appears; the Low filter does not exclude it.
                if (filter == "ok" && (medicine.Status != Core.StockStatus.Ok || medicine.NeverStocked)) continue;
                if (filter == "low" && medicine.Status != Core.StockStatus.Low) continue;
                if (filter == "out" && (medicine.Status != Core.StockStatus.Out || medicine.NeverStocked)) continue;
                if (filter == "never" && !medicine.NeverStocked) continue;
                // Matches when the query appears anywhere in name, generic name and manufacturer
                // joined by spaces, or when the barcode equals the whole query. For example "para"
                // matches a name containing "Paracetamol", but a barcode must be typed in full.
                // Joining with spaces lets a query span the end of one field and the start of the
                // next.
                if (query.Length > 0
                    && !(medicine.Name + " " + medicine.GenericName + " " + medicine.Manufacturer).ToLowerInvariant().Contains(query)
                    && !(medicine.Barcode.Length > 0 && medicine.Barcode.ToLowerInvariant() == query)) continue;
                shown.Add(medicine);
            }

            tableHost.Clear();
            // No header for an empty list, leaving only the table's empty-state message.
            if (all.Count > 0)
            {
                // With 420 products, 380 in stock and 12 matches this reads "420 products · 380 in
                // stock · 12 match". The note about the first 300 appears only when more than 300
                // pass; this method passes every match to the table.
                var header = Ui.El("card__header", Ui.Text(
                    all.Count.ToString("N0") + (all.Count == 1 ? " product" : " products")
                    + "  ·  " + inStock.ToString("N0") + " in stock"
                    + (shown.Count != all.Count ? "  ·  " + shown.Count.ToString("N0") + " match" : "")
                    + (shown.Count > 300
                        ? "  ·  the first 300 are shown: type a name to find any of them"
                        : ""), "t-small t-muted"));
                tableHost.Add(header);
            }

            // A row click opens that medicine's detail route by its id.
            var table = new Table<Core.Medicine>
            {
                RowClick = m => Nav.Go("/inventory/medicines/" + m.Id),
            };
            // The delete cell holds a button only for an owner, and is null otherwise. The
            // empty-state title, text and Restock button differ between having no medicines at all
            // and having none that match.
            tableHost.Add(table
                .Two("MEDICINE", m => m.Name + (m.IsActive ? "" : "  (inactive)"), m => m.GenericName, 2.6f)
                .Two("PACK", m => m.Pack.Length > 0 ? m.Pack : "—", m => m.Form, 1.4f)
                .Col("SCHEDULE", m => Fmt.ScheduleBadge(m.Schedule), 1f, 92)
                .Col("APP", m => m.ListOnline ? Ui.Badge("Listed", "primary") : Ui.Text("—", "t-muted"), 1f, 76)
                .Text("STOCK", m => Fmt.Stock(m.Stock, m.LooseStock), 1f, 92, numeric: true, cls: "t-strong")
                .Col("STATUS", m => Fmt.StockBadge(m), 1f, 116)
                .Col("NEXT EXPIRY", m =>
                    m.NextExpiry == null ? Ui.Text("—", "t-muted") : Fmt.ExpiryBadge(m.NextExpiry, today, 90), 1.3f)
                .Text("RACK", m => m.Rack.Length > 0 ? m.Rack : "—", 1f, 70, false, "t-muted")
                .Col("", m => App.User != null && App.User.IsOwner
                    ? Ui.Button(null, () => MedicineDelete.Ask(m, () => { Load(); Render(); }), "danger-ghost", "\uE74D")
                    : null, 1f, 44)
                .Build(shown, "\uE7B8",
                    all.Count == 0 ? "No medicines yet" : "No medicines match",
                    all.Count == 0
                        ? "Add your first medicine, or use Restock to add a medicine and its first batch together."
                        : "Try a different search or filter.",
                    all.Count == 0 ? Ui.Button("Restock / add stock", () => Nav.Go("/inventory/restock"), "primary") : null));
        }
    }

    /// <summary>One confirmation behind every place a medicine can be deleted from.</summary>
    internal static class MedicineDelete
    {
        /// <param name="done">The screen's own refresh: asked only when the delete went through.</param>
        public static void Ask(Core.Medicine medicine, Action done)
        {
            // Both outcomes are explained before the choice, because the service decides whether
            // the product is deleted or only hidden.
            Dialog.Confirm("Delete " + medicine.DisplayName + "?",
                "The product and its stock (" + Fmt.Stock(medicine.Stock, medicine.LooseStock)
                + " on the shelf now) are removed from QuavaNex. If it is on any bill or purchase bill, those records must be kept: it is then hidden from the lists and from billing instead, and you can bring it back by editing it.",
                "Delete", () => App.Guard(() =>
                {
                    // DeleteMedicine returns true when the record was removed and false when it
                    // was hidden instead. Both are shown as an ok toast.
                    Toast.Show(App.Services.Inventory.DeleteMedicine(medicine.Id)
                        ? medicine.DisplayName + " deleted."
                        : medicine.DisplayName + " is on bills, so it has been hidden instead of deleted.", "ok");
                    // Reached after either outcome. The list passes a reload and render; the
                    // detail screen passes a move back to the list.
                    done?.Invoke();
                }), danger: true);
        }
    }
}
