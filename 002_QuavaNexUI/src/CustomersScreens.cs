/*
 * Three counter screens share one pattern: each Build call fills the given view with headers,
 * cards and tables, and row clicks and buttons lead to other routes through Nav. The customer list
 * rebuilds its table from Services.Customers whenever the search text changes. The detail screen
 * reads one customer together with that customer's bills, medicines and requests, and saves edited
 * details through a Form before reloading the route. The requests screen keeps as instance state
 * the chosen list, the countdown labels on screen and the last Orders.Version it drew. A
 * one-second tick either redraws only the clocks or rebuilds the whole list when that version has
 * moved.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Everyone the pharmacy has billed, in one place.</summary>
    [Route("/customers")]
    public sealed class CustomersScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            view.Add(Ui.PageHeader("Customers",
                "Everyone you have billed, with their purchase history. Customers are added automatically when you bill them.",
                Ui.Button("Refill reminders", () => Nav.Go("/reports/refills"), "secondary", "\uEA8F"),
                Ui.Button("Customers' dues", () => Nav.Go("/reports/dues"), "secondary", "\uE8C7")));

            // The card is created once and kept, so every search only swaps what is inside it.
            var host = Ui.Card(null, null, "card--flush");

            // This delegate serves as the search callback and as the first load. It clears the
            // card and builds a new table each time. Text that is only whitespace counts as not
            // searching, so the empty state then offers a "New bill" button instead of a search
            // hint.
            Action<string> fill = text =>
            {
                var customers = Services.Customers.List(text);
                bool searching = !string.IsNullOrWhiteSpace(text);
                host.Clear();
                // Rows open the detail route by id. The OWES cell shows a warning badge only for a
                // positive due; a zero or negative due shows a dash.
                host.Add(new Table<Customer> { RowClick = c => Nav.Go("/customers/" + c.Id) }
                    .Text("NAME", c => c.Name, 2, 0, false, "t-strong")
                    .Text("MOBILE", c => c.Mobile, 1.2f)
                    .Text("BILLS", c => c.BillCount.ToString(), 1, 80, true)
                    .Text("TOTAL SPENT", c => Money.Format(c.TotalSpentPaise), 1, 140, true, "t-strong")
                    .Col("OWES", c => c.DuePaise > 0 ? Ui.Badge(Money.Format(c.DuePaise), "warn") : Ui.Text("—", "t-muted"), 1, 130)
                    .Text("LAST VISIT", c => c.LastVisit != null ? Dates.Pretty(c.LastVisit) : "—", 1, 140, false, "t-muted")
                    .Build(customers, "\uE716",
                        empty: searching ? "No customer matches" : "No customers yet",
                        hint: searching ? "Try a name or part of a mobile number." : "Make a bill and the customer is saved here.",
                        action: searching ? null : Ui.Button("New bill", () => Nav.Go("/billing"), "primary")));
            };

            // Ui.Search returns the text field itself, hands out through searchWrap the element
            // that goes in the toolbar, and calls fill as the text changes.
            var search = Ui.Search("Search by name or mobile number", fill, out var searchWrap);
            view.Add(Ui.El("toolbar", searchWrap));
            view.Add(host);
            // The list is filled once with empty text, so it shows before anything is typed.
            fill("");
            // Focus is queued on the field's scheduler 40 ms later, so it runs after Build has
            // returned and the field is in the view.
            search.schedule.Execute(search.Focus).StartingIn(40);
        }
    }

    [Route("/customers/:id")]
    public sealed class CustomerDetailScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The id comes from the ":id" part of the route.
            long id = args.GetLong("id");
            var detail = Services.Customers.Get(id);
            var c = detail.Customer;
            view.Add(Ui.BackLink("Customers", "/customers"));
            // The new-bill route carries the mobile number and name as arguments. Only the first
            // word of the name goes on the button.
            view.Add(Ui.PageHeader(c.Name, "Mobile " + c.Mobile,
                Ui.Button("New bill for " + FirstWord(c.Name), () => Nav.Go(RouteArgs.Build("/billing", "mobile", c.Mobile, "name", c.Name)), "primary", "\uE7BF")));

            // A positive DuePaise shows as OWES and a negative one as PAID AHEAD, both as absolute
            // amounts, so -5000 paise shows the same amount as 5000. A zero due passes null where
            // that stat would go.
            view.Add(Ui.El("stats",
                Ui.Stat("BILLS", c.BillCount.ToString(), icon: "\uE8A5"),
                Ui.Stat("TOTAL SPENT", Money.Format(c.TotalSpentPaise), tone: "ok", icon: "\uE8C7"),
                Ui.Stat("LAST VISIT", c.LastVisit != null ? Dates.Pretty(c.LastVisit) : "—", icon: "\uE823"),
                Ui.Stat("CUSTOMER SINCE", Dates.Pretty(c.CreatedAt), icon: "\uE77B"),
                c.DuePaise != 0
                    ? Ui.Stat(c.DuePaise > 0 ? "OWES" : "PAID AHEAD", Money.Format(Math.Abs(c.DuePaise)), tone: c.DuePaise > 0 ? "warn" : "ok", icon: "\uE8C7")
                    : null));

            // The customer's account card, if there is anything to show.
            var account = CustomerAccount.Card(c, Services.Store.Get().StoreName);
            if (account != null) view.Add(account);

            // Editable details.
            var form = new Form();
            var details = Ui.Card("Details");
            // The mobile number is a read-only Custom entry with no input, which is why the save
            // below never sends it.
            details.Add(Ui.El("form-grid",
                form.Text("name", "Name", c.Name),
                form.Custom("mobile", "Mobile number",
                    Ui.Text(c.Mobile, "t-strong"), "Fixed — bills are matched to this number."),
                form.Text("address", "Address", c.Address, wide: true),
                form.Text("notes", "Notes (allergies, regular medicines…)", c.Notes, wide: true)));
            details.Add(Ui.Row(Ui.Button("Save details", () =>
            {
                // Only name, address and notes are collected, so the mobile number bills are
                // matched on cannot change here.
                var input = new CustomerUpdateInput { Name = form.Get("name"), Address = form.Get("address"), Notes = form.Get("notes") };
                // form.Run performs the update. The toast and reload happen only when it returns
                // true; on false the screen stays as it is.
                if (form.Run(() => Services.Customers.Update(id, input)))
                {
                    Toast.Show("Customer details saved.", "ok");
                    // Reloading rebuilds the whole screen, so the header and button show the saved
                    // name.
                    Nav.Reload();
                }
            }, "secondary")));

            var medicines = Ui.Card("Medicines bought", null, "card--flush");
            // The unnamed column shows a schedule badge for every schedule other than "OTC" and an
            // empty text for OTC. Each row opens that medicine's inventory page.
            medicines.Add(new Table<CustomerMedicine> { RowClick = m => Nav.Go("/inventory/medicines/" + m.MedicineId) }
                .Two("MEDICINE", m => m.MedicineName, m => m.Pack, 2)
                .Col("", m => m.Schedule != "OTC" ? Fmt.ScheduleBadge(m.Schedule) : Ui.Text(""), 1, 76, false)
                .Text("QTY", m => m.Qty.ToString(), 1, 60, true, "t-strong")
                .Text("LAST", m => Dates.Pretty(m.LastBought), 1, 110, true, "t-muted")
                .Build(detail.Medicines, "\uE7B8", "No purchases yet"));
            view.Add(Ui.El("cols", details, medicines));

            // The card's badge is the number of bills in detail.Bills.
            var bills = Ui.Card("Bills", Ui.Badge(detail.Bills.Count.ToString()), "card--flush");
            bills.Add(new Table<Bill> { RowClick = b => Nav.Go("/bills/" + b.Id) }
                .Text("BILL NO", b => b.BillNo, 1.4f, 0, false, "t-strong")
                .Text("DATE", b => Dates.PrettyStamp(b.CreatedAt), 1.6f, 0, false, "t-muted")
                .Text("DOCTOR", b => string.IsNullOrEmpty(b.DoctorName) ? "—" : b.DoctorName, 1.4f)
                .Text("UNITS", b => b.Units.ToString(), 1, 70, true)
                .Col("PAID BY", b => Ui.Badge(b.PaymentLabel), 1, 90, false)
                .Text("TOTAL", b => Money.Format(b.TotalPaise), 1, 120, true, "t-strong")
                .Build(detail.Bills, "\uE7BF", "No bills yet"));
            view.Add(bills);

            // This card is added only when there is at least one request. Every row opens the same
            // all-requests list, not the single request.
            if (detail.Requests.Count > 0)
            {
                var requests = Ui.Card("Medicine requests", null, "card--flush");
                // A quantity above 1 is appended to the medicine text, so 3 of a medicine reads "…
                // × 3".
                requests.Add(new Table<MedicineRequest> { RowClick = r => Nav.Go("/requests?status=all") }
                    .Text("MEDICINE", r => r.MedicineText + (r.Qty > 1 ? "  × " + r.Qty : ""), 2, 0, false, "t-strong")
                    .Text("ASKED", r => Dates.Pretty(r.CreatedAt), 1, 120, false, "t-muted")
                    .Col("STATUS", r => Fmt.RequestBadge(r.Status), 1, 110, false)
                    .Text("REPLY", r => string.IsNullOrEmpty(r.ResponseNote) ? "—" : r.ResponseNote, 2, 0, false, "t-muted")
                    .Build(detail.Requests, "\uE715", "No requests"));
                view.Add(requests);
            }
        }

        /// <summary>
        /// This cuts at the first space only when the space is past index 0. "Ravi Kumar" gives
        /// "Ravi", and a name with no space, or one that starts with a space, comes back whole.
        /// </summary>
        private static string FirstWord(string name)
        {
            int space = name.IndexOf(' ');
            return space > 0 ? name.Substring(0, space) : name;
        }
    }

    /// <summary>
    /// Requests customers send from the app.
    ///
    /// Two clocks run on open rows: ACCEPT within ten minutes of a request arriving,
    /// BILL within ten minutes of acceptance. The countdowns are redrawn every second.
    /// </summary>
    [Route("/requests")]
    public sealed class RequestsScreen : Screen
    {
        /// <summary>
        /// These keys are in the same order as the four segment labels built in Render. A status
        /// query outside them falls back to "open".
        /// </summary>
        private static readonly string[] Lists = { "open", "billed", "closed", "all" };

        /// <summary>
        /// Both containers are created in Build and then emptied and refilled by every Render.
        /// </summary>
        private VisualElement host, filterHost;
        /// <summary>
        /// This pairs each clock label on screen with its request so Tick can update the text
        /// without rebuilding rows.
        /// </summary>
        private readonly List<KeyValuePair<Label, MedicineRequest>> clocks = new List<KeyValuePair<Label, MedicineRequest>>();
        private string status;
        /// <summary>
        /// This is the Orders.Version that the last Render drew from. Tick compares it with the
        /// current version.
        /// </summary>
        private int seenVersion;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // On a computer where requests are not available, a fixed notice is shown and Build
            // returns before the timer is scheduled, so Tick never runs there.
            if (!Services.Requests.AvailableHere)
            {
                view.Add(Ui.PageHeader("Requests from the app", "Handled on the store's main computer."));
                var notHere = Ui.Card(null, null, "card--flush");
                notHere.Add(Ui.Empty("\uEA8F", "Requests are answered on the main computer",
                    "This computer bills, restocks and looks things up. The bell rings on the store's main computer, and requests are accepted and billed there. The owner can change this on the main computer, in Settings › Other computers."));
                view.Add(notHere);
                return;
            }

            // For example, "?status=billed" opens the billed list, and "?status=xyz" is reset to
            // "open" on the next line.
            status = args.Get("status", "open");
            if (Array.IndexOf(Lists, status) < 0) status = "open";

            view.Add(Ui.PageHeader("Requests from the app",
                "Customers order in the QuavaNex app. Accept a request within 10 minutes, then make its bill within 10 minutes."));
            filterHost = Ui.El("toolbar");
            view.Add(filterHost);
            host = Ui.Card(null, null, "card--flush");
            view.Add(host);

            // The first Render must come before the timer starts, because Tick reads clocks and
            // seenVersion, which Render sets.
            Render();

            // Redraw the countdowns every second.
            view.schedule.Execute(Tick).Every(1000);
        }

        /// <summary>
        /// Runs every second. An AppException from Render or a clock update is swallowed, and the
        /// next tick tries again.
        /// </summary>
        private void Tick()
        {
            try
            {
                // Redraw everything when the requests changed; otherwise only the clocks.
                if (Orders.Version != seenVersion) { Render(); return; }
                // One timestamp is taken for all the clocks, so clocks ending at the same deadline
                // show the same value.
                var now = Services.Clock.Now;
                foreach (var pair in clocks) SetClock(pair.Key, pair.Value, now);
            }
            catch (AppException) { }
        }

        /// <summary>
        /// The version is recorded right after the list is fetched. Tick then rebuilds the screen
        /// only after a later change. Picking a segment sets status and calls Render again.
        /// </summary>
        private void Render()
        {
            var list = Services.Requests.List(status);
            seenVersion = Orders.Version;

            filterHost.Clear();
            // The "All" count is the sum of the other three, so 2 open, 5 billed and 1 closed give
            // "All (8)".
            filterHost.Add(Ui.Segmented(Lists,
                new[] { "To do (" + list.Open + ")", "Billed (" + list.Billed + ")", "Closed (" + list.Closed + ")",
                        "All (" + (list.Open + list.Billed + list.Closed) + ")" },
                status,
                key => { status = key; Render(); }));

            host.Clear();
            // The clocks are cleared together with the rows, so Tick never writes to labels that
            // are no longer shown.
            clocks.Clear();
            if (list.Requests.Count == 0)
            {
                bool open = status == "open";
                host.Add(Ui.Empty("\uEA8F",
                    open ? "No requests waiting" : "Nothing here",
                    open ? "When a customer orders from the QuavaNex app, the bell rings and the request appears here." : "No requests in this list."));
                return;
            }
            var now = Services.Clock.Now;
            foreach (var request in list.Requests) host.Add(Row(request, now));
        }

        /// <summary>
        /// Only a request with a DeadlineAt gets a clock label, and only that label is added to
        /// clocks for Tick.
        /// </summary>
        private VisualElement Row(MedicineRequest r, DateTime now)
        {
            var head = Ui.El("row-wrap gap",
                Ui.Text(Fmt.Asked(r), "request__medicine"),
                Fmt.RequestBadge(r.Status));
            if (r.DeadlineAt != null)
            {
                // Each open row has an absolute deadline: accept one while pending, bill one once accepted.
                var clock = Ui.Text("", "request__clock");
                SetClock(clock, r, now);
                clocks.Add(new KeyValuePair<Label, MedicineRequest>(clock, r));
                head.Add(clock);
            }

            var main = Ui.El("request__main", head,
                Ui.Text(r.CustomerName + " · " + r.Mobile + " · " + Dates.PrettyStamp(r.CreatedAt), "t-small t-muted mt-s"));
            if (!string.IsNullOrEmpty(r.Address))
                main.Add(Ui.Text("Address: " + r.Address, "t-small t-wrap mt-s"));
            if (!string.IsNullOrEmpty(r.Note))
                main.Add(Ui.Text("“" + r.Note + "”", "t-wrap mt-s"));

            // A pending request lists this store's matching medicines with their stock, or a
            // single badge when nothing matches. Other statuses show the response note instead, if
            // there is one.
            if (r.Status == "pending")
            {
                // Show what this store stocks, so it can be delivered or turned away.
                var hits = Ui.El("row-wrap gap mt-s");
                if (r.Matches.Count == 0) hits.Add(Ui.Badge("Not in your medicine list"));
                foreach (var m in r.Matches)
                {
                    // When Pack is empty, the label is just the medicine name.
                    string label = m.Name + (m.Pack.Length > 0 ? " · " + m.Pack : "");
                    hits.Add(m.Stock > 0
                        ? Ui.Badge(label + " — " + m.Stock + " in stock", "ok")
                        : Ui.Badge(label + " — out of stock", "danger"));
                }
                main.Add(hits);
            }
            else if (!string.IsNullOrEmpty(r.ResponseNote))
                main.Add(Ui.Text(r.ResponseNote, "t-small t-wrap mt-s"));

            var actions = Ui.El("request__actions");
            // Pending requests get reject, transfer and accept. Accepted ones get transfer and
            // make-bill. A billed request gets a view button only when it has a BillId, and every
            // other status gets no buttons.
            if (r.Status == "pending")
            {
                actions.Add(Ui.Button("Reject", () => Reject(r), "danger-ghost", "\uE711").Cls("btn--sm"));
                actions.Add(Ui.Button("Transfer", () => AskTransfer(r, Render), "secondary", "\uE72A").Cls("btn--sm"));
                actions.Add(Ui.Button("Accept", () => Accept(r), "primary", "\uE73E").Cls("btn--sm"));
            }
            else if (r.Status == "accepted")
            {
                actions.Add(Ui.Button("Transfer", () => AskTransfer(r, Render), "secondary", "\uE72A").Cls("btn--sm"));
                actions.Add(Ui.Button("Make bill", () => BillingScreen.OpenRequest(r.Id), "primary", "\uE7BF").Cls("btn--sm"));
            }
            else if (r.Status == "billed" && r.BillId != null)
                actions.Add(Ui.Button("View bill", () => Nav.Go("/bills/" + r.BillId.Value), "secondary", "\uE8A5").Cls("btn--sm"));

            return Ui.El("request", main, actions);
        }

        /// <summary>
        /// The pending clock counts to the moment acceptance ends, the accepted
        /// one to the moment billing ends; both turn urgent inside the last two
        /// minutes. The label says which clock it is.
        /// </summary>
        private static void SetClock(Label clock, MedicineRequest request, DateTime now)
        {
            // Any status other than "pending" reads "Bill within". Urgency starts at 120 seconds
            // left: 150 seconds is normal and 120 is urgent.
            int seconds = request.SecondsLeft(now);
            clock.text = (request.Status == "pending" ? "Accept within " : "Bill within ") + Fmt.Countdown(seconds);
            clock.EnableInClassList("request__clock--urgent", seconds <= 120);
        }

        /// <summary>
        /// Accepting asks for no confirmation. The shared orders are refreshed and the list is
        /// redrawn straight away.
        /// </summary>
        private void Accept(MedicineRequest request)
        {
            Services.Requests.Accept(request.Id);
            Toast.Show("Accepted. Make the bill within 10 minutes.", "ok");
            Orders.Refresh();
            Render();
        }

        private void Reject(MedicineRequest request)
        {
            // The rejection and the redraw run only in the callback, so nothing is sent unless the
            // prompt is confirmed. The optional note is passed on to the customer.
            Dialog.Prompt("Reject this request?",
                request.CustomerName + " asked for " + Fmt.Asked(request) + ".",
                "Note for the customer (optional)", "Reject request",
                note =>
                {
                    Services.Requests.Reject(request.Id, note);
                    Toast.Show("Request rejected.", "ok");
                    Orders.Refresh();
                    Render();
                });
        }

        /// <summary>
        /// Asks before passing a pending or accepted request on to another pharmacy.
        /// </summary>
        internal static void AskTransfer(MedicineRequest request, Action done)
        {
            // This is static and internal so other screens can offer the same transfer. The done
            // callback runs only after the transfer call, and a null done is allowed. Here the
            // prompt uses a single-line field.
            Dialog.Prompt("Transfer to another pharmacy?",
                "The request from " + request.CustomerName + " for " + Fmt.Asked(request) + " will be passed to the next nearest pharmacy using QuavaNex.",
                "Reason (optional)", "Transfer request",
                note =>
                {
                    Services.Requests.Transfer(request.Id, note);
                    Toast.Show("Request transferred to another pharmacy.", "ok");
                    Orders.Refresh();
                    done?.Invoke();
                },
                multiline: false);
        }
    }
}
