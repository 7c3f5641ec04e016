/*
 * Shows one medicine, read by the route id: its badges, headline figures, details, a table of its
 * batches and a table of its stock movements, all from a single GetMedicine result. Batch rows
 * lead to two dialogs, one for entering details of unchecked batches and one for writing stock
 * off. The write-off dialog sends the number and reason to the inventory service, closes only when
 * that succeeds, then reloads the route so every figure here is read again. History changes are
 * shown in packs, or wholly in loose units when a movement moved loose units.
 */
using UnityEngine.UIElements;
using static QuavaNex.Core.Dates;
using static QuavaNex.Core.Money;
using static QuavaNex.Core.TextUtil;

namespace QuavaNex.UI
{
    /// <summary>Batches, expiry dates and the full stock history of one medicine.</summary>
    [Route("/inventory/medicines/:id")]
    public sealed class MedicineDetailScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            long id = args.GetLong("id");
            var detail = Services.Inventory.GetMedicine(id);
            var m = detail.Medicine;
            // Read once and passed to every expiry badge, so all rows compare against the same
            // day.
            string today = Services.Today;

            view.Add(Ui.BackLink("Medicines", "/inventory/medicines"));
            // The subtitle puts the pack first, then the generic name, falling back to the form
            // when the generic name is empty: pack "10 tablets" and generic "Paracetamol" give "10
            // tablets · Paracetamol". Only an owner gets Delete, and after it the screen goes back
            // to the list rather than reloading this page.
            view.Add(Ui.PageHeader(m.Name,
                (m.Pack.Length > 0 ? m.Pack + " · " : "") + (m.GenericName.Length > 0 ? m.GenericName : m.Form),
                App.User != null && App.User.IsOwner ? Ui.Button("Delete", () => MedicineDelete.Ask(m, () => Nav.Go("/inventory/medicines")), "danger-ghost", "\uE74D") : null,
                Ui.Button("Edit", () => Nav.Go("/inventory/medicines/" + id + "/edit"), "secondary", "\uE70F"),
                Ui.Button("Restock", () => Nav.Go("/inventory/restock?medicine=" + id), "primary", "\uE710")));

            // The listing and inactive badges are null when they do not apply.
            view.Add(Ui.El("row gap mb",
                Fmt.StockBadge(m),
                Fmt.ScheduleBadge(m.Schedule),
                m.ListOnline ? Ui.Badge("Listed in customer app", "primary") : null,
                m.IsActive ? null : Ui.Badge("Inactive — hidden from billing", "warn")));

            // The IN STOCK subtitle shows the loose units when there are any, and the batch count
            // otherwise. Its colour is ok for Ok, warn for Low and danger for every other status.
            view.Add(Ui.El("stats",
                Ui.Stat("IN STOCK", m.Stock.ToString("N0"),
                    m.LooseStock > 0 ? "+ " + m.LooseStock + " loose " + Plural(m.LooseStock, m.UnitName) : Fmt.Count(m.BatchCount, "batch", "batches"),
                    m.Status == Core.StockStatus.Ok ? "ok" : m.Status == Core.StockStatus.Low ? "warn" : "danger", "\uE7B8"),
                Ui.Stat("REORDER LEVEL", m.ReorderLevel.ToString(), "Warn at or below this", icon: "\uE7BA"),
                Ui.Stat("STOCK VALUE (MRP)", Format(m.StockMrpPaise), "Cost " + Format(m.StockCostPaise), icon: "\uE8C7"),
                Ui.Stat("EXPIRED ON SHELF", m.ExpiredStock.ToString("N0"), m.ExpiredStock > 0 ? "Write these off" : "None",
                    m.ExpiredStock > 0 ? "danger" : "ok", "\uE787")));

            var info = Ui.Card("Details");
            info.Add(Ui.El("kv",
                Ui.KeyValue("GENERIC NAME / SALT", m.GenericName),
                Ui.KeyValue("MANUFACTURER", m.Manufacturer),
                Ui.KeyValue("FORM", m.Form),
                Ui.KeyValue("PACK SIZE", m.Pack),
                Ui.KeyValue("LOOSE SALE", m.SellsLoose
                    ? m.UnitsPerPack + " " + Plural(m.UnitsPerPack, m.UnitName) + " in one " + m.PackName : "Sold by the pack only"),
                Ui.KeyValue("HSN CODE", m.HsnCode),
                Ui.KeyValue("GST RATE", Percent(m.GstRateBp) + "%"),
                Ui.KeyValue("SCHEDULE", m.Schedule),
                Ui.KeyValue("RACK / SHELF", m.Rack),
                Ui.KeyValue("PRODUCT TYPE", m.Category),
                Ui.KeyValue("CUSTOMER APP", m.ListOnline ? "Listed" : "Not listed"),
                Ui.KeyValue("ADDED ON", Pretty(m.CreatedAt))));
            view.Add(info);

            var batches = Ui.Card("Batches", null, "card--flush");
            // An unchecked batch shows a button instead of its expiry; it opens BatchCheck with
            // all of this medicine's unchecked batches and reloads the route afterwards. Write off
            // is offered only while the batch has packs or loose units above zero, and an expired
            // batch gets the stronger danger style.
            batches.Add(new Table<Core.Batch>()
                .Text("BATCH NO", b => b.Label, 1.4f, cls: "t-strong")
                .Col("EXPIRY", b => b.Unchecked
                    ? Ui.Button("Enter batch details", () =>
                        BatchCheck.Show(Services.Inventory.UncheckedOf(id), Nav.Reload),
                        "secondary", "\uE70F").Cls("btn--sm")
                    : Fmt.ExpiryBadge(b.ExpiryDate, today, 90), 1.5f)
                .Text("QTY", b => Fmt.Stock(b.Qty, b.LooseQty), 1f, 92, numeric: true, cls: "t-strong")
                .Text("MRP", b => Format(b.MrpPaise), 1f, 110, numeric: true)
                .Text("COST", b => b.CostPaise > 0 ? Format(b.CostPaise) : "—", 1f, 110, numeric: true, cls: "t-muted")
                .Col("", b => b.Qty <= 0 && b.LooseQty <= 0
                    ? Ui.Text("Sold out", "t-muted t-small")
                    : Ui.Button("Write off", () => WriteOffDialog.Show(b.Id, b.Label, b.Qty, m.Name, b.LooseQty),
                        b.Expired ? "danger" : "danger-ghost").Cls("btn--sm"), 1f, 110, true)
                .Build(detail.Batches, "\uE7B8", "No batches yet", "Restock to add the first batch.",
                    Ui.Button("Restock", () => Nav.Go("/inventory/restock?medicine=" + id), "primary")));
            view.Add(batches);

            var moves = Ui.Card("Stock history", null, "card--flush");
            // In the last column a supplier name takes precedence over a note, and "—" shows when
            // both are empty.
            moves.Add(new Table<Core.StockMovement>()
                .Text("WHEN", s => PrettyStamp(s.CreatedAt), 1.6f, cls: "t-muted")
                .Col("TYPE", s => KindBadge(s.Kind), 1f, 104)
                .Text("BATCH", s => s.BatchNo)
                .Text("CHANGE", s => Change(s, m), 1f, 110, true, "t-strong")
                .Text("REFERENCE", s => string.IsNullOrEmpty(s.Reference) ? "—" : s.Reference, 1.3f)
                .Text("SUPPLIER / NOTE", s =>
                    !string.IsNullOrEmpty(s.SupplierName) ? s.SupplierName : string.IsNullOrEmpty(s.Note) ? "—" : s.Note, 1.6f, cls: "t-muted")
                .Build(detail.Movements, "\uE81C", "No stock movements yet"));
            view.Add(moves);
        }

        /// <summary>A delta in packs and the loose units that come with it, written out.</summary>
        private static string Change(Core.StockMovement movement, Core.Medicine medicine)
        {
            // With no loose part the pack change is shown as is, with "+" only when positive, so a
            // zero change reads "0".
            if (movement.LooseChange == 0) return (movement.QtyChange > 0 ? "+" : "") + movement.QtyChange;
            // Otherwise the change is turned wholly into units. With 10 units per pack, -1 pack
            // and +4 loose give -10 + 4 = -6, written as "-6" followed by the unit name made
            // plural for 6.
            int total = movement.QtyChange * medicine.UnitsPerPack + movement.LooseChange;
            return (total > 0 ? "+" : "") + total + " " + Plural(System.Math.Abs(total), medicine.UnitName);
        }

        private static Label KindBadge(string kind)
        {
            // Any kind other than restock or sale, unknown ones included, is shown as Write-off.
            return kind switch
            {
                "restock" => Ui.Badge("Restock", "ok"),
                "sale" => Ui.Badge("Sale", "info"),
                _ => Ui.Badge("Write-off", "danger"),
            };
        }
    }

    /// <summary>
    /// Remove a stated number of units from a batch: expired stock, breakage, and corrections found
    /// at the shelf rather than at the counter. Always leaves a stock movement.
    /// </summary>
    internal static class WriteOffDialog
    {
        /// <summary>
        /// Passes the batch's BatchNo as the label; the detail screen calls the other overload with
        /// the batch's Label.
        /// </summary>
        public static void Show(Core.Batch batch, string medicineName) => Show(batch.Id, batch.BatchNo, batch.Qty, medicineName, batch.LooseQty);

        public static void Show(long batchId, string batchNo, int qty, string medicineName, int loose = 0)
        {
            // Null until Dialog.Show returns. Submit and Cancel capture the variable, so when
            // clicked they close the dialog that was shown.
            VisualElement scrim = null;
            var form = new Form();
            void Submit()
            {
                int written = 0;
                // Returns early when form.Run reports failure, which keeps the dialog open. On
                // success written holds the number WriteOff returns.
                if (!form.Run(() => written = App.Services.Inventory.WriteOff(batchId,
                    new Core.WriteOffInput { Qty = form.Get("qty"), Note = form.Get("note") }))) return;
                Dialog.Close(scrim);
                // A result of zero means only loose units went, so the toast says "Loose stock"
                // instead of a count.
                Toast.Show((written > 0 ? Fmt.Units(written) : "Loose stock") + " written off from batch " + batchNo + ".", "ok");
                // Reloading rebuilds the detail screen, so the batch quantities and stock history
                // include the write-off.
                Nav.Reload();
            }

            form.OnSubmit = Submit;
            // The units field appears only while whole packs remain, prefilled with all of them.
            // Otherwise the text says every loose unit will be written off.
            var body = Ui.El(null,
                Ui.Text("Remove expired or damaged units of " + medicineName + " (batch " + batchNo + ") from stock. This is recorded in the stock history.", "dialog__message"),
                qty > 0
                    ? form.Text("qty", "Units to write off", qty.ToString(), hint: "The batch has " + Fmt.Units(qty)
                        + (loose > 0 ? " and " + loose + " loose. Writing off every unit removes the loose ones too." : "."))
                    : Ui.Text("Only " + loose + " loose are left in this batch. They will all be written off.", "t-wrap mb"),
                form.Text("note", "Reason", placeholder: "e.g. Expired, damaged strip"),
                Dialog.Actions(Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Write off", Submit, "danger")));
            // Enter inside the body runs the same Submit as the button.
            form.WireEnter(body);
            scrim = Dialog.Show("Write off stock", body);
            // Focus starts on the reason, since the units field is already filled.
            form.Focus("note");
        }
    }
}
