/*
 * Builds the pharmacy home screen from one dashboard snapshot and the store profile. It appends
 * the parts in top-to-bottom order: a hero with the greeting, sales figures and a week chart; the
 * stat tiles; notices beside an ad box; expiring batches beside low stock; then recent bills,
 * shown beside pending app requests when this install serves them. The snapshot's `today` string
 * feeds the hero, the week chart and the expiry badges, so all date work matches the day the
 * figures were computed for. Each build also triggers a backup, update and sync checks, and a
 * delayed subscription reminder.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Home screen: store snapshot, stock alerts, expiry and pending app requests.</summary>
    [Route("/dashboard")]
    public sealed class DashboardScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The backup runs before any data is read or any element is added to the view.
            App.DailyBackup();

            Dashboard data = Services.Reports.Dashboard();
            StoreProfile store = Services.Store.Get();
            // The day comes from the snapshot rather than the clock. This keeps the subtitle, the
            // chart range and the expiry badges consistent with the counts shown.
            string today = data.Today;

            view.Add(Hero(data, store, today));

            int low = data.LowStockCount;
            // Read once and used for both the extra stat tile and the final row layout, so the two
            // always agree.
            bool serveApp = Services.Requests.AvailableHere;
            VisualElement stats = Ui.El("stats",
                Ui.Stat("IN STOCK", data.Inventory.Units.ToString("N0"), Fmt.Count(data.Inventory.Medicines, "medicine"), null,
                    "\uE7B8", "/reports/inventory"),
                Ui.Stat("LOW STOCK", low.ToString(), low == 0 ? "All stocked" : "Need reordering", low == 0 ? "ok" : "warn",
                    "\uE7BA", "/reports/low-stock"),
                Ui.Stat("NEAR EXPIRY", data.ExpiringCount.ToString(), "Within " + data.NearExpiryDays + " days",
                    data.ExpiringCount == 0 ? "ok" : "warn", "\uE787", "/reports/expiry"));

            if (serveApp)
            {
                // The tile sums both queues. For example, 2 pending plus 3 to bill shows 5 with "3
                // waiting for a bill". The subtitle falls back to "Waiting to be accepted" only
                // when nothing is waiting for a bill, and the tile is unstyled when the sum is
                // zero.
                stats.Add(Ui.Stat("APP REQUESTS", (data.PendingCount + data.ToBillCount).ToString(),
                    data.ToBillCount > 0 ? data.ToBillCount + " waiting for a bill" : "Waiting to be accepted",
                    data.PendingCount + data.ToBillCount == 0 ? null : "info",
                    "\uEA8F", "/requests"));
            }

            view.Add(stats);

            // The update result is kept because it adds one entry to the notice count and list
            // below.
            UpdateNotice update = Updater.Check();
            Updater.AutoCheck();
            CloudSync.ReportIfDue();
            // Delayed, so the popup never delays loading the Dashboard.
            App.Later(SubscriptionScreen.RemindIfDue, 400L);

            // An available update counts as one extra notice. For example, 2 snapshot notices plus
            // an update gives a badge of 3. The "All clear" row appears only when both are absent.
            int noticeCount = data.Notices.Count + (update != null ? 1 : 0);
            VisualElement notices = Ui.Card("Notifications", noticeCount > 0 ? Ui.Badge(noticeCount.ToString(), "primary") : null, "card--notices");
            if (update != null)
            {
                // Added before the snapshot notices, so the update message always heads the list.
                notices.Add(Ui.Notice("info", "QuavaNex " + update.Version + " is available. Install it from Settings.", "/settings", "Update"));
            }
            if (noticeCount == 0)
            {
                notices.Add(Ui.Notice("ok", "All clear. Nothing needs your attention right now.", null, "View"));
            }

            foreach (Notice notice in data.Notices)
            {
                notices.Add(Ui.Notice(notice.Level, notice.Text, notice.Route, "View"));
            }

            view.Add(Ui.El("cols", notices.Cls("cols__wide"), AdBox().Cls("cols__narrow")));

            VisualElement expiryCard = Ui.Card("Near-expiry drugs", Ui.Button("View all", delegate { Nav.Go("/reports/expiry"); }, "ghost").Cls("btn--sm"), "card--flush");
            // Two gives a column with a main and a secondary line, and the float is its width
            // weight. Build takes the rows plus the empty-state icon, title and text. Expiry
            // badges use the same `today` and `NearExpiryDays` as the NEAR EXPIRY tile.
            expiryCard.Add(new Table<ExpiringBatch>
            {
                RowClick = b => Nav.Go("/inventory/medicines/" + b.MedicineId),
            }.Two("MEDICINE", b => b.MedicineName, b => "Batch " + b.BatchNo, 2.2f)
             .Col("EXPIRY", b => Fmt.ExpiryBadge(b.ExpiryDate, today, data.NearExpiryDays), 1.6f, 0f, shrink: false)
             .Text("QTY", b => Fmt.Stock(b.Qty, b.LooseQty), 1f, 76f, true)
             .Build(data.Expiring, "\uE73E", "Nothing expiring soon", "No batch expires within " + data.NearExpiryDays + " days."));

            VisualElement lowStockCard = Ui.Card("Inventory tracking — low stock", Ui.Button("View all", delegate { Nav.Go("/reports/low-stock"); }, "ghost").Cls("btn--sm"), "card--flush");
            // Clicking a row opens the medicine. The Restock button instead passes the medicine id
            // as a query parameter to the restock screen.
            lowStockCard.Add(new Table<Medicine>
            {
                RowClick = m => Nav.Go("/inventory/medicines/" + m.Id),
            }.Two("MEDICINE", m => m.Name, m => m.Pack, 2.2f)
             .Text("STOCK", m => m.Stock + " / " + m.ReorderLevel, 1f, 84f, true)
             .Col("", m => Fmt.StockBadge(m), 1f, 110f, shrink: false)
             .Col("", m => Ui.Button("Restock", delegate { Nav.Go("/inventory/restock?medicine=" + m.Id); }, "secondary").Cls("btn--sm"), 1f, 92f, shrink: true)
             .Build(data.LowStock, "\uE73E", "Stock levels are healthy", "No medicine is at or below its reorder level."));

            view.Add(Ui.El("cols", expiryCard, lowStockCard));

            VisualElement billsCard = Ui.Card("Recent bills", Ui.Button("Sales report", delegate { Nav.Go("/reports/sales"); }, "ghost").Cls("btn--sm"), "card--flush");
            // Totals are held in paise and formatted by Money.Format. When there are no bills, the
            // empty state also offers a button to the billing screen.
            billsCard.Add(new Table<Bill>
            {
                RowClick = b => Nav.Go("/bills/" + b.Id),
            }.Two("BILL", b => b.BillNo, b => Dates.PrettyStamp(b.CreatedAt), 2)
             .Text("CUSTOMER", b => b.CustomerName, 1.6f, 0f, false)
             .Col("PAID BY", b => Ui.Badge(b.PaymentLabel), 1f, 84f, shrink: false)
             .Text("TOTAL", b => Money.Format(b.TotalPaise), 1f, 110f, true, "t-strong")
             .Build(data.RecentBills, "\uE7BF", "No bills yet", "Bills you make will appear here.",
                Ui.Button("Make the first bill", delegate { Nav.Go("/billing"); }, "secondary")));

            VisualElement requestsCard = Ui.Card("New requests from the app", Ui.Button("Open requests", delegate { Nav.Go("/requests"); }, "ghost").Cls("btn--sm"), "card--flush");
            // Every row opens the general requests list, not a single request. The quantity suffix
            // is shown only for quantities above 1.
            requestsCard.Add(new Table<MedicineRequest>
            {
                RowClick = r => Nav.Go("/requests"),
            }.Two("MEDICINE", r => r.MedicineText + (r.Qty > 1 ? "  × " + r.Qty : ""), r => r.CustomerName + " · " + r.Mobile, 2)
             .Text("ASKED", r => Dates.PrettyStamp(r.CreatedAt), 1f, 170f, true, "t-muted")
             .Build(data.PendingRequests, "\uEA8F", "No requests waiting", "When a customer orders from the QuavaNex app, the bell rings and the request appears here."));

            // Without app requests, the bills card takes the whole row instead of sharing it.
            view.Add(serveApp ? Ui.El("cols", billsCard, requestsCard) : billsCard);
        }

        private static VisualElement Hero(Dashboard data, StoreProfile store, string today)
        {
            // The hero is a gradient panel. It holds the greeting, the store name with the weekday
            // and date of `today`, quick-action buttons, and a clickable sales block.
            VisualElement hero = Ui.Gradient(Ui.El("hero"), new Color32(19, 150, 136, 255), new Color32(9, 88, 81, 255));
            hero.Add(Ui.Ghost("hero__ghost"));

            hero.Add(Ui.El("hero__main",
                Ui.Text(Greeting() + ", " + FirstName(App.User.Name), "hero__title"),
                Ui.Text(store.StoreName + " · " + Dates.ParseDay(today).DayOfWeek + ", " + Dates.Pretty(today), "hero__subtitle"),
                Ui.El("hero__actions",
                    Ui.Button("New bill (F2)", delegate { Nav.Go("/billing"); }, "light", "\uE7BF"),
                    Ui.Button("Restock", delegate { Nav.Go("/inventory/restock"); }, "glass", "\uE710"),
                    Ui.Button("Add product", delegate { Nav.Go("/inventory/medicines/new"); }, "glass", "\uE7B8"))));

            VisualElement sales = Ui.El("hero__sales",
                Ui.El("hero__figures",
                    Figure("TODAY'S SALES", Money.Format(data.SalesToday.TotalPaise), Fmt.Count(data.SalesToday.Bills, "bill")),
                    Figure("THIS MONTH", Money.Format(data.SalesMonth.TotalPaise), Fmt.Count(data.SalesMonth.Bills, "bill"))),
                WeekChart(today));
            // The whole sales block, chart included, navigates to the sales report.
            sales.OnClick(delegate { Nav.Go("/reports/sales"); });
            hero.Add(sales);
            return hero;
        }

        private static VisualElement Figure(string label, string value, string hint)
        {
            return Ui.El("hero__figure", Ui.Text(label, "hero__label"), Ui.Text(value, "hero__value"), Ui.Text(hint, "hero__hint"));
        }

        /// <summary>
        /// Asks for a separate sales report covering today and the six days before it. It indexes
        /// that report's days by date string and draws one bar per day, scaled against the best
        /// day. Days missing from the report count as zero.
        /// </summary>
        private static VisualElement WeekChart(string today)
        {
            SalesReport last7 = Services.Reports.Sales(Dates.AddDays(today, -6), today);

            Dictionary<string, DaySales> byDay = new Dictionary<string, DaySales>();
            long max = 0;
            foreach (DaySales d in last7.ByDay)
            {
                byDay[d.Day] = d;
                max = Math.Max(max, d.TotalPaise);
            }

            VisualElement bars = Ui.El("week__bars");
            for (int i = 6; i >= 0; i--)
            {
                string day = Dates.AddDays(today, -i);
                long amount = byDay.TryGetValue(day, out DaySales d) ? d.TotalPaise : 0L;
                // Height is a percentage of the best day. For example, with a best day of 50000
                // and an amount of 12500, the bar is 25%. A 3% floor keeps a visible stub for
                // empty days, and every bar is 3% when the week has no sales.
                float height = max > 0 ? Mathf.Max(3f, 100f * amount / max) : 3f;

                VisualElement bar = Ui.El(i == 0 ? "week__bar week__bar--today" : "week__bar");
                // Each bar starts at zero height, and the target is applied later by the
                // scheduler. The oldest day (i = 6) starts at 40 ms and each later day adds 25 ms,
                // so today's bar starts at 190 ms.
                bar.style.height = Length.Percent(0f);
                // Bars grow up from the baseline, one after the other.
                bar.schedule.Execute(delegate { bar.style.height = Length.Percent(height); }).StartingIn(40 + (6 - i) * 25);

                // Zero days show a dash instead of an amount. Day labels are the first three
                // letters of the DayOfWeek name, such as "Mon", and the last column is labelled
                // "Today".
                bars.Add(Ui.El("week__col",
                    Ui.Text(amount > 0 ? Fmt.Compact(amount) : "–", "week__value"),
                    Ui.El("week__track", bar),
                    Ui.Text(i == 0 ? "Today" : Dates.ParseDay(day).DayOfWeek.ToString().Substring(0, 3), "week__day")));
            }

            return Ui.El("week",
                Ui.Text("LAST 7 DAYS · " + Money.Format(last7.Summary.TotalPaise), "hero__label"),
                bars);
        }

        /// <summary>The sponsored ad box.</summary>
        private static VisualElement AdBox()
        {
            // With no current ad, a fixed placeholder card is returned and no image lookup
            // happens.
            Ad ad = Services.Ads.Current();

            if (ad == null)
            {
                return Ui.El("card ad ad--empty",
                    Ui.Text("FROM QUAVANEX", "ad__label"),
                    Ui.Text("Announcements and offers", "ad__title"),
                    Ui.Text("News and offers from QuavaNex will appear in this box.", "ad__body"));
            }

            VisualElement box = Ui.El("card ad", Ui.Text("SPONSORED · FROM QUAVANEX", "ad__label"));

            // The image is fetched only when the ad says it has one. If fetching or loading it
            // yields null, the image element is skipped and the text still shows.
            ImageData pic = ad.HasImage ? Services.Ads.GetImage(ad.Id) : null;
            Texture2D texture = pic != null ? Ui.LoadTexture(pic.Bytes) : null;
            if (texture != null)
            {
                box.Add(new Image { image = texture, scaleMode = ScaleMode.ScaleAndCrop }.Cls("ad__image"));
            }

            box.Add(Ui.Text(ad.Title, "ad__title"));
            if (!string.IsNullOrEmpty(ad.Body))
            {
                box.Add(Ui.Text(ad.Body, "ad__body"));
            }

            if (!string.IsNullOrEmpty(ad.LinkUrl))
            {
                // The button appears only when a link exists. Its label falls back to "Learn more"
                // when the ad gives none.
                box.Add(Ui.Row(Ui.Button(string.IsNullOrEmpty(ad.LinkLabel) ? "Learn more" : ad.LinkLabel,
                    delegate { Desktop.Open(ad.LinkUrl); }, "secondary").Cls("btn--sm")));
            }

            return box;
        }

        private static string Greeting()
        {
            // Uses the service clock, not the snapshot day. Hours 0–11 give morning, 12–16
            // afternoon, and 17 onward evening.
            int hour = Services.Clock.Now.Hour;
            return hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening";
        }

        private static string FirstName(string name)
        {
            // A null name becomes empty and surrounding spaces are trimmed. For example, " Store
            // Owner " gives "Store". A name with no space is returned whole, and an empty name
            // returns an empty string.
            string value = (name ?? "").Trim();
            int space = value.IndexOf(' ');
            return space > 0 ? value.Substring(0, space) : value;
        }
    }
}
