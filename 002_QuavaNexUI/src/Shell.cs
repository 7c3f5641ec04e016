/*
 * Builds one shared frame around every page (a top bar with brand, tabs and two drop-downs, an
 * order bar, and a single scroll area) and keeps its elements in static fields. Mount builds the
 * frame only when it is missing or has been detached from App.ScreenHost, and reuses it otherwise.
 * Each Mount then clears the scroll area, lights the tab for the given key and returns a fresh
 * page element for the caller to fill. Refresh reloads store and user details. ShowOrders redraws
 * the Requests badge and the order bar from the counts passed to it.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// The store's working screen. The top bar holds the logo, the store name and today's date.
    /// Its tabs are Home, Inventory (a drop-down of stock pages and reports), Billing, Customers,
    /// Requests and Subscription, followed by the settings drop-down and log out. Below it are
    /// the order bar and the scrolling page area.
    /// </summary>
    public static class Shell
    {
        /// <summary>
        /// These fields are null until Build runs. A menu counts as open exactly when its display
        /// style is not None, and the click and key handlers read that state.
        /// </summary>
        static VisualElement root, menu, settingsMenu, settingsTab, inventoryTab, requestsTab;
        static ScrollView scroll;
        /// <summary>
        /// Build fills this map through Tab and clears it first, so a rebuild keeps no buttons from
        /// the old frame. A repeated key overwrites the earlier button.
        /// </summary>
        static readonly Dictionary<string, VisualElement> Tabs = new Dictionary<string, VisualElement>();
        static VisualElement logoBox, avatar;
        static Label storeName, dateLabel, badge;
        static VisualElement orderBar;
        static Label orderTitle, orderText, orderClock;
        static Button orderAccept, orderBill;
        /// <summary>
        /// Accept and Make bill act on this order, the one the bar shows, not on whatever is newest
        /// at the time of the click.
        /// </summary>
        static MedicineRequest orderShown;
        /// <summary>
        /// Mount cancels this, so a glide still under way cannot move the new page.
        /// </summary>
        static SmoothScroll glide;

        internal static VisualElement Mount(string navKey)
        {
            // A rebuild happens when there is no frame, or when something else has replaced the
            // host's children. Otherwise only the order count is refreshed, and the store name and
            // logo keep their earlier values.
            if (root == null || root.parent != App.ScreenHost) { App.ScreenHost.Clear(); Build(); App.ScreenHost.Add(root); Refresh(); }
            else RefreshBadge();
            CloseMenu();
            foreach (var t in Tabs) t.Value.EnableInClassList("nav__tab--on", t.Key == navKey);

            // The old page is removed and the offset reset, so a new page always opens at the top.
            scroll.Clear();
            if (glide != null) glide.Cancel();
            scroll.scrollOffset = Vector2.zero;
            var page = Ui.El("page page--enter");
            scroll.Add(page);
            // The footer is added after the page, so it sits below the content.
            scroll.Add(Ui.El("footer", Ui.Mark("footer__mark", false), Ui.Text("QuavaNex", "footer__name"), Ui.Text("Pharmacy store management · version 2.5.1", "footer__text")));
            // The page starts with the enter class and loses it 20 ms later, which lets a style
            // transition tied to that class play.
            page.schedule.Execute(() => page.RemoveFromClassList("page--enter")).StartingIn(20);
            return page;
        }

        internal static void Unmount()
        {
            root?.RemoveFromHierarchy();
            // With root null, the next Mount builds a new frame even if this one is attached
            // again.
            root = null;
        }

        public static void Refresh()
        {
            // Does nothing before the first Build or when no services exist.
            if (root == null || App.Services == null) return;
            App.Guard(() =>
            {
                var store = App.Services.Store.Get();
                storeName.text = store.StoreName;
                dateLabel.text = Dates.Pretty(App.Services.Today);
                logoBox.Clear();
                // Shows initials from the store name when there is no logo, or when its bytes do
                // not load into a texture.
                var logo = store.HasLogo ? App.Services.Store.GetLogo() : null;
                var tex = logo != null ? Ui.LoadTexture(logo.Bytes) : null;
                if (tex != null) logoBox.Add(new Image { image = tex, scaleMode = ScaleMode.ScaleAndCrop }.Cls("brand__logo-image"));
                else logoBox.Add(Ui.Text(Monogram(store.StoreName), "brand__monogram"));
                avatar.Clear();
                // With no signed-in user, the tooltip is empty and Monogram gets an empty name, so
                // the avatar shows S.
                avatar.tooltip = App.User != null ? App.User.Name : "";
                var bytes = App.User != null ? App.Services.Auth.GetPhoto() : null;
                var photo = bytes != null ? Ui.LoadTexture(bytes.Bytes) : null;
                if (photo != null) avatar.Add(new Image { image = photo, scaleMode = ScaleMode.ScaleAndCrop }.Cls("avatar__image"));
                else avatar.Add(Ui.Text(Monogram(App.User != null ? App.User.Name : ""), "avatar__initials"));
            });
            RefreshBadge();
        }

        static void RefreshBadge() { Orders.Refresh(); }

        /// <summary>
        /// Puts the pharmacist's current orders on the page: the count on the tab, and a bar at
        /// the top of every screen with the newest order and what to do about it - accept it, or
        /// make the bill. The time left is counted from the device clock.
        /// </summary>
        internal static void ShowOrders(RequestAttention attention)
        {
            // Ignored until Build has created the badge and the bar.
            if (root == null || badge == null || orderBar == null) return;
            // The Requests tab is shown or hidden again on every call, following Orders.Available.
            if (requestsTab != null) requestsTab.style.display = Orders.Available ? DisplayStyle.Flex : DisplayStyle.None;
            // The count adds pending and to-bill orders. For example, 80 + 25 = 105 shows as 99+,
            // and a null attention gives 0, which hides the badge.
            var count = attention == null ? 0 : attention.Pending + attention.ToBill;
            badge.text = count > 99 ? "99+" : count.ToString();
            badge.style.display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            var next = attention == null ? null : attention.Next;
            // This is set even when next is null, so the action buttons do nothing once the queue
            // is empty.
            orderShown = next;
            if (next == null) { orderBar.style.display = DisplayStyle.None; return; }

            // Any status other than exactly "pending" is treated as waiting for a bill.
            var pending = next.Status == "pending";
            var left = next.SecondsLeft(App.Services.Clock.Now);
            orderBar.style.display = DisplayStyle.Flex;
            orderBar.EnableInClassList("orderbar--bill", !pending);
            // Two minutes or less marks the bar urgent: 120 seconds left is urgent, 121 is not.
            orderBar.EnableInClassList("orderbar--urgent", left <= 120);
            // With count 3 the title ends with "2 more waiting". With count 1 nothing is added.
            orderTitle.text = (pending ? "New request from the app" : "Pending bill") + (count > 1 ? "  ·  " + (count - 1) + " more waiting" : "");
            orderText.text = next.CustomerName + "  ·  " + Fmt.Asked(next);
            orderClock.text = (pending ? "Accept within " : "Bill within ") + Fmt.Countdown(left);
            // Exactly one of the two action buttons shows, chosen by the status.
            orderAccept.style.display = pending ? DisplayStyle.Flex : DisplayStyle.None;
            orderBill.style.display = pending ? DisplayStyle.None : DisplayStyle.Flex;
        }

        static void AcceptShown()
        {
            // Covers a click that arrives after the bar has been cleared.
            if (orderShown == null) return;
            App.Services.Requests.Accept(orderShown.Id);
            Toast.Show("Accepted. Make the bill within " + 10 + " minutes.", "ok");
            // Asks for fresh order data after the accept.
            Orders.Refresh();
        }

        static void BillShown()
        {
            if (orderShown != null) BillingScreen.OpenRequest(orderShown.Id);
        }

        /// <summary>
        /// Takes the first character of each space-separated word that starts with a letter or
        /// digit, upper-cased, stopping at two. For example, "city medical store" gives CM, "&amp;
        /// co" gives C (the &amp; word is skipped), and a null or empty name gives S.
        /// </summary>
        static string Monogram(string name)
        {
            var letters = "";
            foreach (var word in (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (char.IsLetterOrDigit(word[0])) letters += char.ToUpperInvariant(word[0]);
                if (letters.Length == 2) break;
            }
            return letters.Length > 0 ? letters : "S";
        }

        static void Build()
        {
            // Every element is created new and stored in the static fields, replacing any from an
            // earlier frame.
            Tabs.Clear();
            root = Ui.El("shell");
            logoBox = Ui.El("brand__logo");
            storeName = Ui.Text("", "brand__name");
            dateLabel = Ui.Text("", "brand__date");
            var brand = Ui.El("brand", logoBox, Ui.El(null, storeName, dateLabel)).OnClick(() => Nav.Go("/dashboard"));

            // The badge is made before the Requests tab so it can be placed inside it. It stays
            // hidden until ShowOrders sets a count.
            badge = Ui.Text("", "nav__badge");
            badge.style.display = DisplayStyle.None;

            // The Inventory tab opens the drop-down instead of navigating. It is kept in a field
            // because menu placement and the outside-click test both need it.
            inventoryTab = Tab(NavKeys.Inventory, "Inventory", Icons.Box, ToggleMenu, true);
            requestsTab = Tab(NavKeys.Requests, "Requests", Icons.Mail, () => Nav.Go("/requests"), false, badge);
            var left = Ui.El("nav",
                Tab(NavKeys.Home, "Home", Icons.Home, () => Nav.Go("/dashboard")),
                inventoryTab,
                Tab(NavKeys.Billing, "Billing", Icons.Cart, () => Nav.Go("/billing")),
                Tab(NavKeys.Customers, "Customers", Icons.People, () => Nav.Go("/customers")),
                requestsTab,
                Tab(NavKeys.Subscription, "Subscription", Icons.Card, () => Nav.Go("/subscription")));

            avatar = Ui.El("avatar").OnClick(() => Nav.Go("/settings"));
            // settingsTab is kept for the same reasons: it anchors the settings menu and is tested
            // when a click lands outside a menu.
            var right = Ui.El("nav__right",
                avatar,
                settingsTab = Tab(NavKeys.Settings, "Settings", Icons.Settings, ToggleSettingsMenu, true),
                Tab("logout", "Log out", Icons.SignOut, ConfirmLogout));

            var top = Ui.El("topbar", brand, left, right);

            orderTitle = Ui.Text("", "orderbar__title");
            orderText = Ui.Text("", "orderbar__text");
            orderClock = Ui.Text("", "orderbar__clock");
            orderAccept = Ui.Button("Accept", AcceptShown, "primary", Icons.Check).Cls("btn--sm");
            orderBill = Ui.Button("Make bill", BillShown, "primary", Icons.Cart).Cls("btn--sm");
            orderBar = Ui.El("orderbar",
                Ui.Icon(Icons.Bell, "orderbar__bell"),
                Ui.El("orderbar__main", orderTitle, orderText),
                orderClock,
                Ui.Button("View requests", () => Nav.Go("/requests"), "secondary", null).Cls("btn--sm"),
                orderAccept, orderBill);
            // Hidden until ShowOrders has an order to show.
            orderBar.style.display = DisplayStyle.None;

            scroll = new ScrollView(ScrollViewMode.Vertical).Cls("content");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Scrolling is handed to the smooth-scroll helper attached to this view.
            glide = SmoothScroll.Attach(scroll);

            menu = Ui.El("menu",
                MenuItem("Medicines", Icons.List, "/inventory/medicines"),
                MenuItem("Purchase bills", Icons.Document, "/purchases"),
                MenuItem("Restock / intake", Icons.Add, "/inventory/restock"),
                MenuItem("Import from a file", Icons.Upload, "/inventory/import"),
                MenuItem("Stock to check", Icons.Check, "/inventory/opening-stock"),
                MenuItem("Suppliers", Icons.Shop, "/inventory/suppliers"),
                MenuItem("What you owe suppliers", Icons.Card, "/suppliers/dues"),
                Ui.El("menu__sep"),
                MenuItem("Inventory report", Icons.Document, "/reports/inventory"),
                MenuItem("Sales report", Icons.Chart, "/reports/sales"),
                MenuItem("GST working", Icons.Tag, "/reports/gst"),
                MenuItem("Profit", Icons.Chart, "/reports/profit"),
                MenuItem("Day's cash", Icons.Clock, "/reports/cash"),
                MenuItem("Low stock", Icons.Warning, "/reports/low-stock"),
                MenuItem("What to order", Icons.Cart, "/reports/procurement"),
                MenuItem("Stock expiry", Icons.Calendar, "/reports/expiry"),
                MenuItem("Schedule H1 / X register", Icons.Shield, "/reports/schedule-register"),
                Ui.El("menu__sep"),
                MenuItem("Inventory control (ABC, VED, FSN…)", Icons.Chart, "/reports/analysis"),
                MenuItem("Drug expenditure", Icons.Card, "/reports/expenditure")
                );
            // Hidden until ToggleMenu opens it.
            menu.style.display = DisplayStyle.None;

            // Left empty here. ToggleSettingsMenu fills it on each opening, so its entries follow
            // the current user.
            settingsMenu = Ui.El("menu menu--settings");
            settingsMenu.style.display = DisplayStyle.None;

            root.Add(top);
            root.Add(orderBar);
            root.Add(scroll);
            // The menus are added after the content so they draw above it. BringToFront on opening
            // also keeps them on top.
            root.Add(menu);
            root.Add(settingsMenu);

            // Clicking anywhere else closes the open menu, as a form's drop-down does.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Nothing is open, so there is nothing to close.
                if (menu.style.display == DisplayStyle.None && settingsMenu.style.display == DisplayStyle.None) return;
                var target = evt.target as VisualElement;
                // Presses inside a menu or on its own tab are left alone. If such a press closed
                // the menu first, the tab's click would toggle it straight back open.
                if (target != null && (menu.Contains(target) || inventoryTab.Contains(target) || target == inventoryTab || settingsMenu.Contains(target) || settingsTab.Contains(target) || target == settingsTab)) return;
                // Trickle-down registration runs this before the target's own handlers.
                CloseMenu();
            }, TrickleDown.TrickleDown);

            // Escape closes the open drop-down and moves the keyboard focus to the Inventory tab.
            root.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != KeyCode.Escape) return;
                if (menu.style.display != DisplayStyle.None || settingsMenu.style.display != DisplayStyle.None)
                {
                    CloseMenu();
                    inventoryTab.Focus();
                    // Stops propagation so the Escape that closed a menu is not handled again
                    // below.
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);
        }

        static VisualElement Tab(string key, string label, string icon, Action onClick, bool dropdown = false, VisualElement extra = null)
        {
            // Each tab is a focusable button. Its click handler is wrapped by App.Safe, and the
            // tab is registered in Tabs under its key, logout included.
            var tab = new Button { focusable = true }.Cls("nav__tab");
            tab.Add(Ui.Icon(icon, null));
            tab.Add(Ui.Text(label, "nav__label"));
            // Drop-down tabs get a chevron. The extra child is how the badge ends up inside the
            // Requests tab.
            if (dropdown) tab.Add(Ui.Icon(Icons.ChevronDown, "nav__chevron"));
            if (extra != null) tab.Add(extra);
            tab.clicked += App.Safe(onClick);
            Tabs[key] = tab;
            return tab;
        }

        static VisualElement MenuItem(string label, string icon, string url)
        {
            var item = new Button { focusable = true }.Cls("menu__item");
            item.Add(Ui.Icon(icon, null));
            item.Add(Ui.Text(label, null));
            // Closes any open menu before navigating, so the new page is not covered.
            item.clicked += App.Safe(() => { CloseMenu(); Nav.Go(url); });
            return item;
        }

        static IEnumerable<KeyValuePair<string, string>> SettingsSections()
        {
            // Display, Account and About always appear, and most other sections only for the
            // owner. Entries that need main also need local services. "Other computers" also shows
            // for a non-owner on a remote setup. For example, staff on a remote computer see
            // Display, Account, Other computers and About.
            var owner = App.User != null && App.User.IsOwner;
            var main = App.Services != null && !App.Services.IsRemote;
            yield return new KeyValuePair<string, string>("Display", Icons.Settings);
            if (owner) yield return new KeyValuePair<string, string>("Store profile", Icons.Shop);
            if (owner) yield return new KeyValuePair<string, string>("Logo and licence", Icons.Document);
            if (owner) yield return new KeyValuePair<string, string>("Store location", Icons.Pin);
            yield return new KeyValuePair<string, string>("Account", Icons.Person);
            if (owner) yield return new KeyValuePair<string, string>("If you forget your password", Icons.Lock);
            if (owner) yield return new KeyValuePair<string, string>("Staff logins", Icons.People);
            if (owner) yield return new KeyValuePair<string, string>("Backup and restore", Icons.Download);
            if (owner || (App.Services != null && App.Services.IsRemote)) yield return new KeyValuePair<string, string>("Other computers in this store", Icons.Forward);
            if (owner) yield return new KeyValuePair<string, string>("AI reading of pack photos", Icons.Photo);
            if (owner) yield return new KeyValuePair<string, string>("Medicine list for quick entry", Icons.List);
            if (owner) yield return new KeyValuePair<string, string>("HSN codes", Icons.Tag);
            if (owner) yield return new KeyValuePair<string, string>("Restock / intake form", Icons.Box);
            if (owner && main) yield return new KeyValuePair<string, string>("QuavaNex cloud", Icons.Forward);
            if (owner && main) yield return new KeyValuePair<string, string>("Software updates", Icons.Refresh);
            yield return new KeyValuePair<string, string>("About", Icons.Info);
            if (owner && main) yield return new KeyValuePair<string, string>("Erase this store", Icons.Delete);
        }

        static void ToggleSettingsMenu()
        {
            // If this menu is open the click closes it. Otherwise the Inventory menu is closed and
            // the list rebuilt.
            if (settingsMenu.style.display != DisplayStyle.None) { CloseMenu(); return; }
            CloseMenu();
            settingsMenu.Clear();
            settingsMenu.Add(MenuItem("All settings", Icons.Settings, "/settings"));
            settingsMenu.Add(Ui.El("menu__sep"));
            foreach (var section in SettingsSections())
                settingsMenu.Add(MenuItem(section.Key, section.Value, SettingsScreen.Link(section.Key)));
            settingsMenu.style.left = StyleKeyword.Null;
            // Right-aligned under the settings tab: with root's right edge at 1200 and the tab's
            // at 1100, right is 100. left is cleared so only right applies.
            settingsMenu.style.right = root.worldBound.xMax - settingsTab.worldBound.xMax;
            settingsMenu.style.display = DisplayStyle.Flex;
            settingsMenu.BringToFront();
            var first = settingsMenu.Q<Button>();
            // Focus is deferred 30 ms so it runs after the just-shown menu has been displayed.
            first?.schedule.Execute(first.Focus).StartingIn(30);
        }

        /// <summary>
        /// Opens the menu only when it is closed. It never closes it.
        /// </summary>
        internal static void ShowSettingsMenu() { if (settingsMenu != null && settingsMenu.style.display == DisplayStyle.None) ToggleSettingsMenu(); }

        static void ToggleMenu()
        {
            if (menu.style.display == DisplayStyle.None)
            {
                CloseMenu();
                // The menu's left edge lines up with the tab's left edge, relative to root: a tab
                // at 300 with root at 20 gives 280.
                menu.style.left = inventoryTab.worldBound.xMin - root.worldBound.xMin;
                menu.style.display = DisplayStyle.Flex;
                menu.BringToFront();
                var first = menu.Q<Button>();
                if (first != null) first.schedule.Execute(first.Focus).StartingIn(30);
            }
            else CloseMenu();
        }

        internal static void ShowInventoryMenu() { if (menu != null && menu.style.display == DisplayStyle.None) ToggleMenu(); }
        internal static ScrollView Content => scroll;
        /// <summary>
        /// Sets the vertical offset directly, bypassing the glide. It does nothing before Build.
        /// </summary>
        internal static void ScrollTo(float offset) { if (scroll != null) scroll.scrollOffset = new Vector2(0f, offset); }

        static void CloseMenu()
        {
            // Each menu is null-checked, so this can run before Build.
            if (menu != null) menu.style.display = DisplayStyle.None;
            if (settingsMenu != null) settingsMenu.style.display = DisplayStyle.None;
        }

        static void ConfirmLogout()
        {
            // After confirmation, the user is logged out, navigation history is cleared, and the
            // app goes to the welcome page.
            Dialog.Confirm("Log out?", "You will need your email ID and password to open the store again.", "Log out",
                () => { App.Services.Auth.Logout(); Nav.ClearHistory(); Nav.Go("/welcome"); },
                false);
        }
    }
}
