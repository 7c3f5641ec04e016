/*
 * Carries every exchange with the cloud. Enrolling, joining, reporting, starting a payment and
 * checking on it each get a CloudRequest from CloudLinkService, send it through Post, and hand the
 * answer back to that service. Post and FetchAd both use Watch, which polls the request from the
 * panel's scheduler. After a successful enrol, join or report, the ad is fetched and updates are
 * checked. The shared busy flag stops the scheduled report while any Post is in flight.
 */
using System;
using System.Text;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace QuavaNex.UI
{
    /// <summary>The desktop's side of the QuavaNex cloud link: enrolment, joining and
    /// reports over UnityWebRequest while the panel keeps drawing, acting on the answer on
    /// the main thread, fetching the ad image, and the online payment.</summary>
    public static class CloudSync
    {
        /// <summary>
        /// This property needs App.Services to be open. ReportIfDue and the payment watch check for
        /// that first.
        /// </summary>
        static CloudLinkService Cloud => App.Services.Cloud;

        /// <summary>A tour must never call the cloud, unless it says so with `tourCloud`.</summary>
        static bool Allowed => string.IsNullOrEmpty(Platform.AppPaths.GetArg("tour"))
                            || !string.IsNullOrEmpty(Platform.AppPaths.GetArg("tourCloud"));

        /// <summary>Enrols this store with the cloud at the given address with its code.
        /// Calls back with null on success, or an error for the shell to show.</summary>
        public static void Enrol(string url, string code, Action<string> done)
        {
            CloudLinkService.AppVersion = App.Version;
            Post(Cloud.EnrolRequest(url, code), (status, body, error) =>
            {
                // The cloud's own error text comes first, then the connection error from Watch,
                // then a generic line.
                if (status != 200) { done(CloudLinkService.ErrorIn(body) ?? error
                             ?? "The cloud could not be reached."); return; }
                try
                {
                    // The answer is taken first, so an AppException it raises skips both the ad
                    // fetch and the update check.
                    FetchAd(Cloud.TakeEnrolAnswer(url, body));
                    Updater.Check();
                    done(null);
                }
                catch (AppException ex) { done(ex.Message); }
            });
        }

        /// <summary>Set while a request is in flight; the scheduled report waits for it.</summary>
        static bool busy;

        /// <summary>Joins the cloud or reports to it when either is due.</summary>
        public static void ReportIfDue()
        {
            // Joining comes before reporting, so a report is sent only when no join is due.
            // Nothing is sent without open services and a current user, in a tour without
            // tourCloud, or while busy.
            if (App.Services == null || App.User == null || !Allowed || busy) return;
            if (Cloud.JoinDue()) { JoinNow(null); return; }
            if (Cloud.ReportDue()) ReportNow(null);
        }

        /// <summary>Settings' "Check now": a store not yet known to the cloud joins on the spot;
        /// one already known reports again. Calls back with null or an error line.</summary>
        public static void CheckNow(Action<string> done)
        {
            if (!Cloud.Status().Connected) { JoinNow(done); return; }
            ReportNow(done);
        }

        /// <summary>A store not yet known to the cloud joins it. Calls back with null or an
        /// error line.</summary>
        public static void JoinNow(Action<string> done)
        {
            CloudLinkService.AppVersion = App.Version;
            CloudRequest call;
            // If building the join request throws, the call ends with that message and nothing is
            // sent.
            try { call = Cloud.JoinRequest(); }
            catch (AppException error) { done?.Invoke(error.Message); return; }
            Post(call, (status, body, error) =>
            {
                if (status != 200)
                {
                    var why = CloudLinkService.ErrorIn(body) ?? error
                            ?? "The QuavaNex cloud could not be reached.";
                    // JoinFailed runs inside Guard, so a fault while recording the failure still
                    // lets done be called.
                    App.Guard(() => Cloud.JoinFailed(why, status));
                    done?.Invoke(why);
                    return;
                }
                try
                {
                    FetchAd(Cloud.TakeJoinAnswer(body));
                    Updater.Check();
                    done?.Invoke(null);
                    // The dashboard reads the new status when it is drawn.
                    if (done == null && Nav.CurrentUrl == "/dashboard") Nav.Reload();
                }
                catch (AppException ex) { Cloud.JoinFailed(ex.Message); done?.Invoke(ex.Message); }
            });
        }

        public static void ReportNow(Action<string> done)
        {
            CloudLinkService.AppVersion = App.Version;
            var call = Cloud.ReportRequest();
            // A null request means there is no link to report on. The call returns at once and
            // leaves busy as it was.
            if (call == null) { done?.Invoke("This store is not connected to the QuavaNex cloud."); return; }
            Post(call, (status, body, error) =>
            {
                if (status != 200)
                {
                    var why = CloudLinkService.ErrorIn(body) ?? error
                            ?? "The cloud could not be reached.";
                    App.Guard(() => Cloud.Failed(why, status));
                    done?.Invoke(why);
                    return;
                }
                try
                {
                    FetchAd(Cloud.TakeReportAnswer(body));
                    Updater.Check();
                    done?.Invoke(null);
                }
                catch (AppException ex) { Cloud.Failed(ex.Message); done?.Invoke(ex.Message); }
            });
        }

        /// <summary>The payment page last opened.</summary>
        public static string LastPayPage;

        /// <summary>
        /// This is the running watch's schedule item, or null when no watch runs.
        /// </summary>
        static IVisualElementScheduledItem paymentWatch;
        static DateTime watchUntil;

        /// <summary>The online payment: opens the cloud's payment page for a number of months
        /// in the browser and watches for the payment. Calls back with null, or an error line.</summary>
        public static void PayOnline(int months, Action<string> done)
        {
            Post(Cloud.PayRequest(months), (status, body, error) =>
            {
                if (status != 200)
                {
                    done(CloudLinkService.ErrorIn(body) ?? error
                      ?? "The cloud could not be reached.");
                    return;
                }
                try
                {
                    LastPayPage = CloudLinkService.PayPageIn(body);
                    // A tour still records LastPayPage and starts the watch, but it opens no
                    // browser.
                    if (string.IsNullOrEmpty(Platform.AppPaths.GetArg("tour")))   // no external windows in the tour
                        Desktop.Open(LastPayPage);
                    WatchPayment();
                    done(null);
                }
                catch (AppException ex) { done(ex.Message); }
            });
        }

        /// <summary>True while the cloud is asked whether the payment has arrived: every six
        /// seconds, for twenty minutes after the payment page was opened. When it has, the
        /// watch stops and the shop is told.</summary>
        public static bool WatchingPayment { get; private set; }

        public static void WatchPayment()
        {
            // Every call moves the deadline to 20 minutes from now. If a watch is already running,
            // it keeps going with the new deadline instead of starting a second one.
            watchUntil = DateTime.UtcNow.AddMinutes(20);
            if (WatchingPayment) return;
            WatchingPayment = true;
            bool asking = false;
            // The first check comes 4 seconds after the page opens, then one every 6 seconds.
            // asking belongs to this watch and skips a tick while an earlier check is still
            // waiting for its answer.
            paymentWatch = App.Root.schedule.Execute(() =>
            {
                if (asking) return;   // one question at a time
                var call = App.Services != null ? Cloud.PayCheckRequest() : null;
                // The watch ends quietly when services close, when no check request can be built,
                // or when the deadline passes. At one check every 6 seconds, 20 minutes allows
                // about 200 checks.
                if (call == null || DateTime.UtcNow > watchUntil)
                { StopWatching(); return; }
                asking = true;
                Post(call, (status, body, error) =>
                {
                    asking = false;
                    // A failed check is not reported. asking is already false, so the next tick
                    // asks again.
                    if (status != 200) return;   // the next check asks again
                    int paid = 0;
                    // A parse error is shown by Guard and leaves paid at 0, so the watch carries
                    // on.
                    App.Guard(() => paid = Cloud.TakePayCheckAnswer(body));
                    if (paid > 0)
                    {
                        StopWatching();
                        PaymentArrived();
                    }
                });
            }).StartingIn(4000).Every(6000);
        }

        static void StopWatching()
        {
            WatchingPayment = false;
            // Pause stops the scheduled item, and clearing the reference lets the next
            // WatchPayment create a fresh one.
            paymentWatch?.Pause();
            paymentWatch = null;
        }

        /// <summary>The shop's confirmation: a toast and a box with the day the subscription
        /// now runs to. OK closes it and reloads the page.</summary>
        static void PaymentArrived()
        {
            var status = Cloud.Status();
            // Without a valid-until date, both the toast and the box leave out the renewal
            // sentence.
            string to = status.ValidUntil.Length > 0 ? Dates.Pretty(status.ValidUntil) : "";
            Toast.Show("Payment received."
                + (to.Length > 0 ? " QuavaNex is renewed until " + to + "." : ""), "ok");
            // scrim is assigned after Dialog.Show returns. The OK handler reads it only when
            // clicked, by which time it holds the dialog.
            VisualElement scrim = null;
            var body = Ui.El(null,
                Ui.Notice("ok", "Thank you. Razorpay confirmed your payment to the QuavaNex owner."
                    + (to.Length > 0 ? " Your subscription now runs until " + to + "." : ""),
                    null, "View"),
                Dialog.Actions(Ui.Button("OK", () => { Dialog.Close(scrim); Nav.Reload(); }, "primary")));
            scrim = Dialog.Show("Payment received", body);
        }

        static void FetchAd(CloudAd ad)
        {
            if (ad == null) return;                                  // no image of the day
            if (string.IsNullOrEmpty(ad.ImageUrl))                   // the wordmark
            { App.Guard(() => Cloud.TakeAd(ad, null)); return; }
            // The image is fetched without Post, so busy is not touched. A failed or non-200 fetch
            // still calls TakeAd, with null bytes.
            var web = UnityWebRequest.Get(ad.ImageUrl);
            web.timeout = 30;
            Watch(web, (status, bytes, error) => App.Guard(() =>
                Cloud.TakeAd(ad, status == 200 ? bytes : null)));
        }

        static void Post(CloudRequest call, Action<long, string, string> done)
        {
            // busy covers every Post, including payment checks, so a scheduled report waits for
            // them too. It is cleared in the callback before done runs.
            busy = true;
            var web = new UnityWebRequest(call.Url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(call.Body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30
            };
            web.SetRequestHeader("content-type", "application/json");
            if (!string.IsNullOrEmpty(call.Token))
                web.SetRequestHeader("authorization", "Bearer " + call.Token);
            Watch(web, (status, bytes, error) =>
            {
                busy = false;
                // A missing body becomes an empty string, so callers never receive null.
                done(status, bytes != null ? Encoding.UTF8.GetString(bytes) : "", error);
            });
        }

        /// <summary>Polled from the panel's schedule so the answer always lands on the main
        /// thread.</summary>
        static void Watch(UnityWebRequest request, Action<long, byte[], string> done)
        {
            var op = request.SendWebRequest();
            IVisualElementScheduledItem watch = null;
            // The item polls every 150 ms. Once the request is done it pauses itself first, so
            // done runs only once.
            watch = App.Root.schedule.Execute(() =>
            {
                if (!op.isDone) return;
                watch.Pause();
                // responseCode is 0 when no response arrived. The status and the bytes are read
                // before Dispose.
                long status = request.responseCode;
                var bytes = request.downloadHandler != null
                    ? request.downloadHandler.data : null;
                // Only a connection failure produces an error line. An HTTP error status comes
                // back through status and body, with error left null.
                string error = request.result == UnityWebRequest.Result.ConnectionError
                    ? "The cloud could not be reached: " + request.error : null;
                request.Dispose();
                done(status, bytes, error);
            }).Every(150);
        }
    }
}
