/*
 * A dialog records the batch number, expiry, quantity and MRP for one imported stock line and
 * sends them to the inventory's CheckBatch. A screen lists the lines still without those details,
 * filtered by a search, and opens the dialog from each row. Render is passed as the dialog's
 * completion callback, so the list redraws after a save, and also when the line turns out to be
 * already done. The count shown, the search results and the dialog's required hints are all read
 * fresh from the inventory service on every redraw.
 */
using UnityEngine.UIElements;
using QuavaNex.Core;

namespace QuavaNex.UI
{
    /// <summary>
    /// Fills in the batch number and expiry date on a stock line brought in from
    /// an earlier program, without entering the whole batch list a second time.
    /// </summary>
    internal static class BatchCheck
    {
        public static void Show(UncheckedBatch stock, System.Action onDone)
        {
            if (stock == null)
            {
                // Another window counted this batch in the meantime. Say so, and
                // let the list redraw rather than pretending nothing happened.
                Toast.Show("The batch details of this stock have already been entered.", "ok");
                onDone?.Invoke();
                return;
            }

            // Set to null here because the submit and Cancel closures refer to it before the
            // dialog exists. They read it only when they run, after it is assigned below.
            VisualElement scrim = null;
            var form = new Form();
            var quantity = stock.Batch.Qty;
            var business = App.Services.Inventory;
            // Which fields the business requires only changes the hint text in this dialog. The
            // fields themselves stay the same.
            var required = business.RestockRequired();
            var batchMandatory = required.Contains("batch_no");
            var expiryMandatory = required.Contains("expiry");

            void submit()
            {
                var input = new CheckBatchInput
                {
                    BatchNo = form.Get("batch_no"),
                    Expiry = form.Get("expiry"),
                    Qty = form.Get("qty"),
                    Mrp = form.Get("mrp")
                };
                // A false result leaves the dialog open with what was typed. It is closed, and the
                // list refreshed, only after a successful save.
                if (!form.Run(() => App.Services.Inventory.CheckBatch(stock.Batch.Id, input)))
                {
                    return;
                }
                Dialog.Close(scrim);
                // The batch is echoed trimmed and in upper case. A blank batch number gives "The
                // details are recorded for" instead.
                Toast.Show((input.BatchNo.Trim().Length > 0
                        ? "Batch " + input.BatchNo.Trim().ToUpperInvariant()
                        : "The details are")
                    + " recorded for " + stock.MedicineName + ".", "ok");
                onDone?.Invoke();
            }

            form.OnSubmit = submit;

            // The quantity is pluralised, so 1 reads "1 pack was" and 3 reads "3 packs were". The
            // qty field starts at the full quantity, so a shelf holding a single batch needs no
            // change.
            var body = Ui.El(null,
                Ui.Text(stock.MedicineName
                    + (stock.Pack.Length > 0 ? "  ·  " + stock.Pack : ""), "t-strong"),
                Ui.Text(quantity.ToString() + (quantity == 1 ? " pack was" : " packs were")
                    + " brought in from your earlier program without a batch number or an expiry date. "
                    + "Read them off the pack and enter them here; after that this stock can be sold.",
                    "dialog__message"),
                Ui.El("form-grid",
                    form.Text("batch_no", "Batch number", "",
                        batchMandatory ? "As printed on the pack" : "Optional", null, false, false, 0, null),
                    form.Month("expiry", "Expiry (month / year)", "",
                        expiryMandatory ? null : "Optional: leave as it is if there is none.", null, 12),
                    form.Text("qty", "Packs of this batch", quantity.ToString(), null,
                        quantity > 1 ? "If the shelf holds more than one batch, enter how many are of this one; the rest stay to be checked." : null,
                        false, false, 0, null),
                    form.Text("mrp", "MRP per pack (" + Money.Symbol.Trim() + ")", Money.Input(stock.Batch.MrpPaise), null,
                        "As brought in. Correct it if the pack says otherwise.", false, false, 0, null)),
                Dialog.Actions(
                    Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Save batch details", submit, "primary", "\uE73E")));

            // Enter submits from anywhere in the body. The focus is set only after Show, once the
            // form is inside the dialog.
            form.WireEnter(body);
            scrim = Dialog.Show("Batch number and expiry", body, closeOnScrim: true);
            form.Focus("batch_no");
        }
    }

    /// <summary>
    /// A screen for finding the stock brought in from an earlier program and
    /// giving it the batch number and expiry date its pack carries. The opening's
    /// quantity and rates are already there; only the identification is missing.
    /// </summary>
    [Route("/inventory/opening-stock")]
    public sealed class OpeningStockScreen : Screen
    {
        private VisualElement host;
        /// <summary>
        /// Kept between redraws so a refresh after saving keeps the current filter. It starts
        /// empty, which matches every product.
        /// </summary>
        private string search = "";

        public override void Build(VisualElement view, RouteArgs args)
        {
            view.Add(Ui.BackLink("Medicines", "/inventory/medicines"));
            view.Add(Ui.PageHeader("Stock to check",
                "Stock brought in from your earlier program has its quantity and MRP, but no batch number or expiry date yet.",
                Ui.Button("Import from a file", () => Nav.Go("/inventory/import"), "secondary", "\uE898")));

            var notice = Ui.Card();
            notice.Add(Ui.Text("Take one shelf at a time: find the product here, read the batch number and "
                               + "expiry off the pack, and press \"Enter batch details\". Until then the stock is "
                               + "counted in your reports but cannot be put on a bill; QuavaNex also asks for the "
                               + "details the first time such a product is billed. A pack you find expired is recorded "
                               + "as expired, ready to be written off.", "t-muted t-wrap"));
            view.Add(notice);

            // With the batch details optional, this stock can already be sold.
            if (!StockQueries.BatchDetailsRequired(Services.Db))
            {
                // This notice is informational only. The list and its buttons below are the same
                // either way.
                view.Add(Ui.Notice("info", "The owner has made the batch number and the expiry date optional, "
                                           + "so this stock can be sold as it is. You can still enter the details "
                                           + "here for the packs that have them.", null, "View"));
            }

            VisualElement box;
            // A null search text is stored as empty, and every change redraws the list.
            Ui.Search("Search by product name", text => { search = text ?? ""; Render(); }, out box, 180);
            view.Add(Ui.El("toolbar", box));

            host = Ui.Card(null, null, "card--flush");
            view.Add(host);
            Render();
        }

        private void Render()
        {
            // The remaining count ignores the search, while the list is filtered and capped at
            // 300. The header therefore always gives the overall total. The empty state tells "all
            // done" (nothing remaining) apart from "no match" (some remaining, but none fit the
            // search).
            host.Clear();
            var business = Services.Inventory;
            var remaining = business.UncheckedCount();
            var stock = business.UncheckedStock(search, 300);

            host.Add(Ui.El("card__header",
                Ui.Text(remaining == 0 ? "Nothing left to check" : Fmt.Count(remaining, "product") + " to check",
                    "card__title")));
            // MaxRows matches the 300 fetched. Each row's button hands Render to the dialog, so
            // the row disappears once its details are saved.
            host.Add(new Table<UncheckedBatch> { MaxRows = 300 }
                .Two("PRODUCT", s => s.MedicineName,
                    s => (s.Pack.Length > 0 ? s.Pack + "  ·  " : "") + s.Manufacturer, 2.4f)
                .Text("IN STOCK", s => s.Batch.Qty.ToString("N0"), 1f, 100f, true, "t-strong")
                .Text("MRP", s => Money.Format(s.Batch.MrpPaise), 1f, 110f, true)
                .Col("", s => Ui.Button("Enter batch details",
                            () => BatchCheck.Show(s, Render), "secondary", "\uE70F").Cls("btn--sm"),
                    1f, 210f, true)
                .Build(stock, "\uE73E",
                    remaining == 0 ? "All stock has its batch details" : "No product matches",
                    remaining == 0
                        ? "Every batch in stock has a batch number and an expiry date."
                        : "Try another name."));
        }
    }
}
