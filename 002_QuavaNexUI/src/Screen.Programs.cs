/*
 * Builds the subscription page from the cloud status. The page has a header with a manual check, a
 * plan card with notices and payment options, and, for the owner only, a table of past payments.
 * Opening the page starts a background check at most once a minute, and its callback reloads the
 * page so the fresh status replaces the one just drawn. Online payment disables its button while
 * CloudSync starts the payment, then shows a dialog telling the user to finish in the browser.
 * RemindIfDue is separate from the page: it shares only the per-run reminded flag and can send the
 * owner to this route.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using QuavaNex.Core;

namespace QuavaNex.UI
{
    // The store's QuavaNex subscription: its plan, how to pay for it and every payment
    // made. At start-up a due subscription is shown once per run, and an urgent one on
    // every start-up.
    [Route("/subscription")]
    public sealed class SubscriptionScreen : Screen
    {
        /// <summary>
        /// Set by the first reminder shown and never cleared, so it lasts for the whole process; it
        /// holds back only non-urgent reminders.
        /// </summary>
        static bool remindedThisTime;

        // Re-checked when the screen opens, so the page shows the subscription as it is
        // right now. A minute caps it.
        static DateTime lastRefresh = DateTime.MinValue;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // Status is read before the check below starts, so the page first shows the status
            // already held; a check's result appears only through the reload.
            var status = Services.Cloud.Status();
            bool owner = App.User != null && App.User.IsOwner;

            // The first open compares against DateTime.MinValue, so it always checks. lastRefresh
            // is set before the call, so the reload the callback triggers finds less than a minute
            // has passed and starts no further check, which keeps the page from reloading in a
            // loop.
            if (DateTime.UtcNow - lastRefresh > TimeSpan.FromMinutes(1))
            {
                lastRefresh = DateTime.UtcNow;
                // The reload is skipped on error, and when the user has moved to another route in
                // the meantime.
                CloudSync.CheckNow(err => { if (err == null && Nav.CurrentUrl == "/subscription") Nav.Reload(); });
            }

            // Declared before it is assigned so the click handler can refer to its own button.
            // Disabling it stops a second check starting while one runs; the callback re-enables
            // it and reloads whether or not the check failed.
            Button check = null;
            check = Ui.Button("Check now", () =>
            {
                check.SetEnabled(false);
                CloudSync.CheckNow(err =>
                {
                    check.SetEnabled(true);
                    Toast.Show(err ?? "Checked with the QuavaNex cloud.", err == null ? "ok" : "danger");
                    Nav.Reload();
                });
            }, "secondary", "\uE72C");

            view.Add(Ui.PageHeader("Subscription", "Your QuavaNex plan, how to pay for it, and every payment made.", check));

            // Without a cloud connection the page shows only the cloud settings section; the plan,
            // payment and history parts are never built.
            if (!status.Connected)
            {
                view.Add(SettingsSections.Cloud());
                return;
            }

            var plan = Ui.Card("Your plan");
            // A free account is never an "expired" one: it shows no end date and no price.
            bool free = status.Billing == "free" || status.LicenceStatus == "free";
            // An empty plan name falls back to "Monthly"; an empty end date or a zero price shows
            // a dash.
            plan.Add(Ui.El("kv kv--4",
                Ui.KeyValue("STATUS", StateName(status.LicenceStatus)),
                Ui.KeyValue("PLAN", free ? "Free" : status.Plan.Length > 0 ? status.Plan : "Monthly"),
                Ui.KeyValue("VALID UNTIL", free ? "No end" :
                    status.ValidUntil.Length > 0 ? Dates.Pretty(status.ValidUntil) : "—"),
                Ui.KeyValue("PRICE", free ? "No charge" :
                    status.PricePaise > 0 ? Money.Format(status.PricePaise) + " a month" : "—")));

            var reminder = Services.Cloud.Reminder();
            if (reminder != null)
                plan.Add(Ui.Notice(reminder.Danger ? "danger" : "warn", reminder.Text, null, "View"));
            if (CloudSync.WatchingPayment)
                plan.Add(Ui.Notice("info", "Waiting for your online payment. QuavaNex checks with Razorpay by itself every few seconds and tells you when it arrives.", null, "View"));
            // Free or unpriced plans get no way to pay.
            if (!free && status.PricePaise > 0)
                plan.Add(PayBox(status, owner));
            view.Add(plan);

            // Non-owners return here, before the payments are fetched at all.
            if (!owner)
            {
                // Payments belong to the store's QuavaNex account, not to a cashier.
                var history = Ui.Card("Payment history");
                history.Add(Ui.Text("Only the store's owner sees the payments.", "t-muted t-wrap"));
                view.Add(history);
                return;
            }

            var card = Ui.Card("Payment history", null, "card--flush");
            var payments = Services.Cloud.Payments();
            // Build also takes the empty-state message shown when payments has no rows.
            card.Add(new Table<SubscriptionPayment>()
                .Text("PAID ON", p => Dates.Pretty(p.PaidOn), 1.1f)
                .Text("AMOUNT", p => Money.Format(p.AmountPaise), 1, 0, true)
                .Text("FOR", p => Fmt.Count(p.Months, "month"), 0.9f)
                .Text("PAID BY", p => p.Method, 1)
                .Text("REFERENCE", p => p.Reference.Length > 0 ? p.Reference : "—", 1.4f)
                .Text("VALID UNTIL", p => Dates.Pretty(p.Until), 1.1f)
                .Build(payments, "\uE8C7", "No payments yet. They show here as soon as the QuavaNex owner receives them."));
            view.Add(card);
        }

        /// <summary>
        /// Any other value, null included, falls to the default, since a switch on a null string
        /// matches no case.
        /// </summary>
        internal static string StateName(string state)
        {
            switch (state)
            {
                case "active": return "Active";
                case "trial": return "Free trial";
                case "expired": return "Ended";
                case "suspended": return "On hold";
                case "free": return "Free";
                default: return "Not known yet";
            }
        }

        // How to pay for the next month. The owner can pay online straight from the
        // shop (Razorpay's page, opened in the browser); anyone can pay by UPI or through
        // the payment page.
        static VisualElement PayBox(CloudStatus status, bool owner)
        {
            var box = Ui.El("subscription mt");
            box.Add(Ui.Text("PAY", "t-label mb"));
            // The grace sentence is added only when GraceDays is positive.
            box.Add(Ui.Text("QuavaNex costs " + Money.Format(status.PricePaise) + " a month." +
                (status.GraceDays > 0 ? " If it is not renewed, bills go on for "
                    + Fmt.Count(status.GraceDays, "day") + " after it ends." : ""), "t-wrap"));

            if (status.PayOnline && owner)
            {
                var pay = Ui.El("row gap mt");
                // Each button charges the monthly price times its months. With PricePaise 49900,
                // the 3 button formats 149700 paise and reads "for 3 months", while 1 and 12 read
                // "for a month" and "for a year". Only the one-month button gets the primary
                // style.
                foreach (var months in new[] { 1, 3, 12 })
                {
                    int count = months;
                    // Null first so the handler can disable the button it belongs to until
                    // CloudSync answers. The callback re-enables it either way; on error it shows
                    // the toast and opens no dialog.
                    Button button = null;
                    button = Ui.Button("Pay " + Money.Format(status.PricePaise * count) + (count == 1 ? " for a month" :
                        count == 12 ? " for a year" : " for " + count + " months"), () =>
                    {
                        button.SetEnabled(false);
                        CloudSync.PayOnline(count, err =>
                        {
                            button.SetEnabled(true);
                            if (err != null) { Toast.Show(err, "danger"); return; }
                            PayingInBrowser();
                        });
                    }, count == 1 ? "primary" : "secondary", "\uE72A");
                    pay.Add(button);
                }
                box.Add(pay);
                box.Add(Ui.Text("Razorpay's page opens in your browser: pay there by UPI, card or net banking. " +
                    "QuavaNex confirms the payment by itself.", "t-small t-muted t-wrap mt"));
                if (status.PayOnlineTest)
                    box.Add(Ui.Text("Razorpay is in test mode: payments are pretend, and no money moves.", "t-small t-muted t-wrap"));
            }
            else if (status.PayOnline)
            {
                box.Add(Ui.Text("The store's owner can pay online here.", "t-small t-muted t-wrap mt"));
            }

            // The text starts "Or pay" whenever PayOnline is on, even for a non-owner who has no
            // pay buttons. The ID is copied into a local so the copy handler uses the value from
            // this build.
            if (status.UpiId.Length > 0)
            {
                string upi = status.UpiId;
                box.Add(Ui.El("row gap mt",
                    Ui.Text((status.PayOnline ? "Or pay" : "Pay") + " by UPI to " + upi +
                        (status.Payee.Length > 0 ? " (" + status.Payee + ")" : "") + ".", "t-wrap"),
                    Ui.Button("Copy UPI ID", () =>
                    {
                        GUIUtility.systemCopyBuffer = upi;
                        Toast.Show("UPI ID copied.", "ok");
                    }, "ghost", "\uE8A5").Cls("btn--sm")));
            }

            if (status.PayLink.Length > 0)
            {
                string link = status.PayLink;
                box.Add(Ui.Row(
                    Ui.Button("Open the payment page", () => QuavaNex.Platform.Desktop.Open(link), "ghost", "\uE72A")
                        .Cls("btn--sm")));
            }

            if (status.PayNote.Length > 0)
                box.Add(Ui.Text(status.PayNote, "t-small t-wrap mt"));

            return box;
        }

        static void PayingInBrowser()
        {
            // Null first so the Close handler can refer to the dialog that Dialog.Show returns.
            // Closing reloads the page, so the plan card is redrawn with the current status and
            // payment notice.
            VisualElement scrim = null;
            var body = Ui.El(null,
                Ui.Text("Razorpay's payment page is open in your browser. Pay there by UPI, card or net banking. " +
                    "QuavaNex checks by itself every few seconds and tells you as soon as the payment arrives. " +
                    "You can close this window.", "t-wrap mb"),
                Dialog.Actions(Ui.Button("Close", () => { Dialog.Close(scrim); Nav.Reload(); }, "secondary")));
            scrim = Dialog.Show("Pay in your browser", body, false);
        }

        // Called on start-up: a due subscription is shown once per run, an urgent one
        // every time.
        public static void RemindIfDue()
        {
            // Nothing is shown without services or a signed-in user, or when a non-empty tour
            // argument is present.
            if (App.Services == null || App.User == null
                || !string.IsNullOrEmpty(QuavaNex.Platform.AppPaths.GetArg("tour"))) return;
            var reminder = App.Services.Cloud.Reminder();
            // && binds tighter than ||, so this returns when there is no reminder, or when one was
            // already shown and this one is not urgent. Trace: a warning on the first call shows
            // and sets the flag, a second warning is skipped, and a danger reminder always shows.
            if (reminder == null || remindedThisTime && !reminder.Danger) return;
            remindedThisTime = true;
            // The owner gets Later, and Pay now, which closes the dialog and opens the
            // subscription route; anyone else gets only OK.
            bool owner = App.User.IsOwner;
            VisualElement scrim = null;
            var body = Ui.El(null,
                Ui.Notice(reminder.Danger ? "danger" : "warn", reminder.Text, null, "View"),
                Ui.Text(owner ? "Pay now to keep QuavaNex running without a break." :
                    "Please ask the store's owner to renew it.", "t-wrap mt mb"),
                owner ? Dialog.Actions(
                    Ui.Button("Later", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Pay now", () => { Dialog.Close(scrim); Nav.Go("/subscription"); }, "primary", "\uE8C7"))
                    : Dialog.Actions(Ui.Button("OK", () => Dialog.Close(scrim), "primary")));
            scrim = Dialog.Show(reminder.Title, body, false);
        }
    }
}
