/*
 * Links this copy to its vendor's cloud without making any network call itself: each exchange is
 * built here as a CloudRequest, sent by the caller, and its answer or failure is handed back to a
 * Take…Answer, Failed or JoinFailed method. All state lives in the app's settings under the key
 * constants below, so every method reads and writes the same rows and the class holds nothing but
 * the app. Every successful answer passes through Take, which stores the licence, payment details,
 * payments, the server's day, any offered release and the latest notice. Status, Reminder and
 * PausedBecause read those settings back. RequireBillingOpen turns a pause into an exception at
 * the moment a bill is saved. The usual order is: JoinDue or ReportDue decides, the request is
 * built and sent, then the answer is taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaNex.Core
{
    /// <summary>One request the desktop has to make: where, as whom, and what to say.</summary>
    public sealed class CloudRequest
    {
        /// <summary>The full address to call.</summary>
        public string Url;
        /// <summary>What to send, as JSON.</summary>
        public string Body;
        /// <summary>Who is calling.</summary>
        public string Token;
    }

    /// <summary>One notice from the cloud to show on this copy.</summary>
    public sealed class CloudAd
    {
        /// <summary>
        /// Key is the notice's id and its update stamp joined by "@"; Take compares it with the
        /// stored one so that an unchanged notice is not handed out again.
        /// </summary>
        public string Key;
        public string Title;
        public string Body;
        public string LinkUrl;
        public string LinkLabel;
        /// <summary>Where its picture is to be fetched; empty when there is none.</summary>
        public string ImageUrl;
        /// <summary>yyyy-MM-dd; empty when there is no day on a side.</summary>
        public string StartsOn;
        public string EndsOn;
    }

    /// <summary>One payment the company has made, as the cloud has it.</summary>
    public sealed class SubscriptionPayment
    {
        /// <summary>
        /// Payments fills each field from the matching JSON key (paid_on, amount_paise, months,
        /// method, reference, until); the text fields start empty rather than null.
        /// </summary>
        public string PaidOn = "";
        /// <summary>
        /// The amount in paise, as the cloud sent it.
        /// </summary>
        public long AmountPaise;
        /// <summary>
        /// Read as a long and cast to int by Payments.
        /// </summary>
        public int Months;
        public string Method = "";
        public string Reference = "";
        public string Until = "";
    }

    /// <summary>What is to be brought to the owner's notice at the top of the Home screen.</summary>
    public sealed class SubscriptionReminder
    {
        public string Title;
        public string Text;
        /// <summary>red when the subscription has lapsed, yellow while it is only ending.</summary>
        public bool Danger;
    }

    /// <summary>What a computer that has joined the QuavaNex cloud knows about itself.</summary>
    public sealed class CloudStatus
    {
        /// <summary>Whether this computer has joined at all.</summary>
        public bool Connected;
        /// <summary>
        /// The cleaned address kept at enrolment, to which requests append their /api/v1 paths.
        /// </summary>
        public string Url = "";
        /// <summary>
        /// 0 when the setting is missing or will not parse.
        /// </summary>
        public long PharmacyId;
        /// <summary>As the cloud names it, such as trial or suspended; empty before the first answer.</summary>
        public string LicenceStatus = "";
        public string Plan = "";
        /// <summary>yyyy-MM-dd, or empty when the licence has no end date.</summary>
        public string ValidUntil = "";
        /// <summary>
        /// As the cloud last sent it; not recomputed locally, and 0 when unreadable.
        /// </summary>
        public int DaysLeft;
        public string Message = "";
        /// <summary>When we last reached the cloud; empty when we never have.</summary>
        public string LastReport;
        /// <summary>Why the last attempt failed; empty when it did not.</summary>
        public string Problem;

        /// <summary>How the cloud bills this copy; free when it is not charged.</summary>
        public string Billing = "";
        /// <summary>What the subscription costs a month, in paise.</summary>
        public long PricePaise;
        /// <summary>The days after the end date before new bills are paused, where the cloud says to pause.</summary>
        public int GraceDays;
        /// <summary>The UPI id the bill's QR is to be paid to.</summary>
        public string UpiId = "";
        /// <summary>Who that id is for, as the bank names it.</summary>
        public string Payee = "";
        /// <summary>A link the owner may pay the subscription through; empty when there is none to show.</summary>
        public string PayLink = "";
        /// <summary>What the cloud asks that should be typed as the payment's note.</summary>
        public string PayNote = "";
        /// <summary>Whether the cloud can take the money itself.</summary>
        public bool PayOnline;
        /// <summary>Whether the cloud would be taking it with its own test keys: a rehearsal, not a real payment.</summary>
        public bool PayOnlineTest;
        /// <summary>Why this copy may not take a bill now, and says so, or null.</summary>
        public string PausedBecause;
        /// <summary>Why the cloud last turned this copy away, or null.</summary>
        public string Refused;
    }

    /// <summary>Joins a computer to the QuavaNex cloud and carries back what the cloud is sent for.
    /// It makes no call itself: it builds the request and reads the answer, and whoever drives it
    /// does the sending - on the screen, in the background.</summary>
    public sealed class CloudLinkService
    {
        /// <summary>
        /// Internal, so only code in this assembly creates the service.
        /// </summary>
        internal CloudLinkService(AppServices app)
        {
            this.app = app;
        }

        /// <summary>
        /// Gives access to settings, clock, database, current user and role checks; all of this
        /// service's state is kept through it.
        /// </summary>
        private readonly AppServices app;

        /// <summary>
        /// Each constant names one settings row. Disconnect blanks most of the licence and payment
        /// rows but keeps the address, install id, first-use day, latest day, notice key and
        /// refusal rows.
        /// </summary>
        private const string UrlKey = "cloud_url";
        private const string TokenKey = "cloud_token";
        private const string IdKey = "cloud_pharmacy_id";
        private const string StatusKey = "cloud_licence_status";
        private const string PlanKey = "cloud_licence_plan";
        private const string UntilKey = "cloud_licence_until";
        private const string DaysKey = "cloud_licence_days_left";
        private const string MessageKey = "cloud_licence_message";
        private const string LastKey = "cloud_last_report";
        private const string ProblemKey = "cloud_problem";
        private const string AdKey = "cloud_ad_key";
        private const string BillingKey = "cloud_billing";
        private const string PriceKey = "cloud_price_paise";
        private const string GraceKey = "cloud_grace_days";
        private const string AfterGraceKey = "cloud_after_grace";
        private const string UpiKey = "cloud_pay_upi";
        private const string PayeeKey = "cloud_pay_payee";
        private const string PayLinkKey = "cloud_pay_link";
        private const string PayNoteKey = "cloud_pay_note";
        private const string OnlineKey = "cloud_pay_online";
        /// <summary>
        /// The latest day seen. LatestDay stores the local day when it is later, and Take stores
        /// the day taken from the cloud's server_time.
        /// </summary>
        private const string SeenDayKey = "cloud_latest_day";
        /// <summary>
        /// Stamped the first time PausedBecause runs on a copy without a key; the unconnected trial
        /// is counted from it.
        /// </summary>
        private const string FirstDayKey = "first_use_day";
        private const string InstallKey = "cloud_install_id";
        /// <summary>
        /// The payments array exactly as the cloud last sent it, kept as JSON text and parsed by
        /// Payments.
        /// </summary>
        private const string PaymentsKey = "cloud_payments";
        /// <summary>
        /// Non-empty after a 403 on joining. It stretches the join retry to a day and leads the
        /// pause sentence; only TakeJoinAnswer clears it.
        /// </summary>
        private const string RefusedKey = "cloud_refused";
        private const string RefusedAtKey = "cloud_refused_at";

        /// <summary>What this computer was last told about its link to the cloud.</summary>
        public CloudStatus Status()
        {
            // Built afresh from settings on every call. Numbers that will not parse become 0, and
            // empty LastReport, Problem and Refused become null. PayOnline holds for both "yes"
            // and "yes-test", PayOnlineTest only for the latter. Because this calls PausedBecause,
            // reading the status can also write the first-use day and the latest day.
            return new CloudStatus
            {
                Connected = app.Setting(TokenKey, "").Length > 0,
                Url = app.Setting(UrlKey, ""),
                PharmacyId = long.TryParse(app.Setting(IdKey, ""), out long id) ? id : 0,
                LicenceStatus = app.Setting(StatusKey, ""),
                Plan = app.Setting(PlanKey, ""),
                ValidUntil = app.Setting(UntilKey, ""),
                DaysLeft = int.TryParse(app.Setting(DaysKey, ""), out int days) ? days : 0,
                Message = app.Setting(MessageKey, ""),
                LastReport = Empty(app.Setting(LastKey, "")),
                Problem = Empty(app.Setting(ProblemKey, "")),
                Billing = app.Setting(BillingKey, ""),
                PricePaise = long.TryParse(app.Setting(PriceKey, ""), out long price) ? price : 0,
                GraceDays = int.TryParse(app.Setting(GraceKey, ""), out int grace) ? grace : 0,
                UpiId = app.Setting(UpiKey, ""),
                Payee = app.Setting(PayeeKey, ""),
                PayLink = app.Setting(PayLinkKey, ""),
                PayNote = app.Setting(PayNoteKey, ""),
                PayOnline = app.Setting(OnlineKey, "").StartsWith("yes", StringComparison.Ordinal),
                PayOnlineTest = app.Setting(OnlineKey, "") == "yes-test",
                PausedBecause = PausedBecause(),
                Refused = Empty(app.Setting(RefusedKey, "")),
            };
        }

        // --- Linking, which the company's copy does for us -----------------------------

        private const string TriedKey = "cloud_join_tried";

        /// <summary>The cloud a copy joins unless it is told otherwise.</summary>
        public const string BuiltInCloud = "https://cloud.example";

        /// <summary>How long a copy that has never joined may go on without doing so. The clock runs
        /// from the first time the copy checks whether it may bill.</summary>
        public const int UnconnectedTrialDays = 30;

        /// <summary>How often a copy that has not joined yet comes back to ask; after a refusal it
        /// waits a day instead.</summary>
        public const int JoinRetryMinutes = 10;

        /// <summary>A stable identity for this copy, kept in the settings: two computers never trade
        /// places even when their stores are named the same.</summary>
        public string InstallId()
        {
            // Any stored id shorter than 20 characters, including none, is replaced.
            string id = app.Setting(InstallKey, "");
            if (id.Length < 20)
            {
                // Two GUIDs in "N" form, 32 hex digits each, give a 64-character id, which is
                // stored so later calls return the same value.
                id = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                app.SetSetting(InstallKey, id);
            }
            return id;
        }

        /// <summary>Whether the build is to ask the cloud on its own: this copy is not its own company's,
        /// nobody has connected it by hand, and there is someone logged in to be answered as.</summary>
        public bool JoinDue()
        {
            // Never due on a remote seat, when no join address is set, once a key is held, or with
            // nobody logged in.
            if (app.IsRemote || CloudAddress.Length == 0 || app.Setting(TokenKey, "").Length > 0 || app.CurrentUser == null)
            {
                return false;
            }
            // The stamp JoinRequest writes when it builds a join; a missing or unparsable stamp
            // leaves the join due.
            string tried = app.Setting(TriedKey, "");
            if (tried.Length > 0 && DateTime.TryParseExact(tried, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when))
            {
                // Age in minutes. For example, a stamp at 10:00 read at 10:07 gives 7, under the
                // 10-minute wait, so it is not due. With a refusal recorded, the wait is 1440
                // minutes instead. A negative age falls through to due.
                double age = (app.Clock.Now - when).TotalMinutes;
                /* Stamped in the future is a clock that has been put back; ask again rather than wait. */
                if (age >= 0 && age < (app.Setting(RefusedKey, "").Length > 0 ? 24 * 60 : JoinRetryMinutes))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>What there is to put to the cloud so the copy is known by its store's name.</summary>
        public CloudRequest JoinRequest()
        {
            // Throws when nobody is logged in.
            app.RequireUser();
            if (CloudAddress.Length == 0)
            {
                throw new AppException("This copy of QuavaNex does not join the QuavaNex cloud.");
            }
            // Stamped before the request goes out, so a join that never returns still counts
            // toward the retry wait.
            app.SetSetting(TriedKey, app.Now);
            // A join carries no key: the body is the install id, the release and the store's
            // details.
            return new CloudRequest
            {
                Url = CloudAddress + "/api/v1/register",
                Body = Json.Write(Json.Obj("install_id", InstallId(), "app_version", AppVersion, "store", StoreJson())),
            };
        }

        /// <summary>Takes the answer to the join: the licence, the notice and the release. The answer
        /// is read as coming from the cloud this copy joins.</summary>
        public CloudAd TakeJoinAnswer(string json)
        {
            // The refusal is cleared before the answer is read. The answer is then taken as an
            // enrolment from CloudAddress, which throws when it holds no usable key.
            app.SetSetting(RefusedKey, "");
            return TakeEnrolAnswer(CloudAddress, json);
        }

        /// <summary>Records why a join was not answered: a refusal goes on staying on the screen until
        /// the cloud lets the copy join, anything else is only news.</summary>
        public void JoinFailed(string message, long httpStatus = 0)
        {
            // Only a 403 is kept as a refusal, with a default sentence when the cloud gave none;
            // other statuses only set the problem line.
            if (httpStatus == 403)
            {
                app.SetSetting(RefusedKey, string.IsNullOrEmpty(message)
                    ? "The QuavaNex owner has disconnected this computer." : message);
                app.SetSetting(RefusedAtKey, app.Now);
            }
            // Every failure, including a 403, replaces the problem text shown with the status.
            app.SetSetting(ProblemKey, string.IsNullOrEmpty(message)
                ? "The QuavaNex cloud could not be reached." : message);
        }

        /// <summary>What we were last told the company has paid; nothing until the cloud has said anything.</summary>
        public List<SubscriptionPayment> Payments()
        {
            // Returns an empty list when nothing is stored, the text will not parse or it is not
            // an array; items that are not objects are skipped.
            var payments = new List<SubscriptionPayment>();
            string json = app.Setting(PaymentsKey, "");
            if (json.Length == 0)
            {
                return payments;
            }
            List<object> list;
            // A parse failure is caught here, so a damaged stored value yields no payments rather
            // than an error.
            try { list = Json.Parse(json) as List<object>; }
            catch (AppException) { return payments; }
            if (list == null)
            {
                return payments;
            }
            foreach (object item in list)
            {
                if (!(item is Dictionary<string, object> row))
                {
                    continue;
                }
                payments.Add(new SubscriptionPayment
                {
                    PaidOn = Json.Text(row, "paid_on"),
                    AmountPaise = Json.Long(row, "amount_paise"),
                    Months = (int)Json.Long(row, "months"),
                    Method = Json.Text(row, "method"),
                    Reference = Json.Text(row, "reference"),
                    Until = Json.Text(row, "until"),
                });
            }
            return payments;
        }

        /// <summary>What there is to put to the cloud to ask whether a payment has been confirmed.</summary>
        public CloudRequest PayCheckRequest()
        {
            // Returns null when this computer holds no key, so the caller must check before
            // sending.
            string token = app.Setting(TokenKey, "");
            if (token.Length == 0)
            {
                return null;
            }
            return new CloudRequest { Url = app.Setting(UrlKey, "") + "/api/v1/pay/check", Token = token, Body = "{}" };
        }

        /// <summary>Takes the answer to that, and gives back the cloud's "paid" figure.</summary>
        public int TakePayCheckAnswer(string json)
        {
            // Parse throws on an unreadable answer before anything is stored. Otherwise Take
            // stores the whole answer and the "paid" number is cast to int.
            var answer = Parse(json);
            Take(answer);
            return (int)Json.Long(answer, "paid");
        }

        /// <summary>How many days before the end the Home screen starts to remind.</summary>
        public const int ReminderDays = 7;

        /// <summary>What the cloud was last told about the subscription that the Home screen is to say.</summary>
        public SubscriptionReminder Reminder()
        {
            // The checks run in order: a pause (unconnected trial or lapsed grace) wins, then
            // nothing is shown when unconnected or free, then a suspension, then a reminder by end
            // date.
            string paused = PausedBecause();
            if (paused != null)
            {
                return new SubscriptionReminder { Title = "New bills are paused", Text = paused, Danger = true };
            }
            if (app.Setting(TokenKey, "").Length == 0 || app.Setting(BillingKey, "") == "free")
            {
                return null;
            }
            string status = app.Setting(StatusKey, "");
            string until = app.Setting(UntilKey, "");
            // The renewal sentence is added only for a positive price, using Money.Format on the
            // paise.
            string pay = long.TryParse(app.Setting(PriceKey, ""), out long price) && price > 0
                ? " Renew it for " + Money.Format(price) + " a month." : "";
            if (status == "suspended")
            {
                return new SubscriptionReminder
                {
                    Title = "Subscription on hold",
                    Text = "Your QuavaNex subscription is on hold. Please contact the QuavaNex owner.",
                    Danger = true,
                };
            }
            // Anything other than a 10-character yyyy-MM-dd end date, or a free status, shows
            // nothing.
            if (until.Length != 10 || status == "free")
            {
                return null;
            }
            // The count runs from the latest day, not the raw clock. For example, three days
            // before the end date gives 3, which falls in the reminder window.
            int left = Dates.DaysBetween(LatestDay(), until);
            // Past the end date but not yet paused. The stop date (end date plus grace days) is
            // named only when the cloud said to pause after grace.
            if (left < 0)
            {
                int grace = int.TryParse(app.Setting(GraceKey, ""), out int g) ? g : 0;
                return new SubscriptionReminder
                {
                    Title = "Subscription ended",
                    Text = "Your QuavaNex subscription ended on " + Dates.Pretty(until) + "."
                        + (app.Setting(AfterGraceKey, "") == "pause"
                            ? " New bills stop after " + Dates.Pretty(Dates.AddDays(until, grace)) + " unless it is renewed." : "")
                        + pay,
                    Danger = true,
                };
            }
            // Worked through the sentence: 1 reads "(tomorrow).", 0 reads "(today).", and 2 to 7
            // read ", in N days." followed by the price note.
            if (left <= ReminderDays)
            {
                return new SubscriptionReminder
                {
                    Title = status == "trial" ? "Free trial ending" : "Subscription ending",
                    Text = (status == "trial" ? "Your free trial" : "Your QuavaNex subscription")
                        + " ends on " + Dates.Pretty(until)
                        + (left <= 1 ? left == 1 ? " (tomorrow)." : " (today)." : ", in " + left + " days.")
                        + pay,
                };
            }
            return null;
        }

        /// <summary>The sentence the copy is paused by - the owner's subscription has run out past what
        /// the cloud gives, or a copy that never joined has outrun its trial - or null while the
        /// company may bill.</summary>
        public string PausedBecause()
        {
            // No key means this copy was never licensed or has been forgotten, so the
            // unconnected-trial rules apply.
            if (app.Setting(TokenKey, "").Length == 0)
            {
                // When CloudRequired is off, a copy without a key is never paused.
                if (!CloudRequired)
                {
                    return null;
                }
                /* A copy the cloud has never licensed keeps working for a while; past that it is
                   paused until the cloud recognises it. */
                string first = app.Setting(FirstDayKey, "");
                // The first call, or a malformed stamp, stores today and allows billing.
                if (first.Length != 10)
                {
                    app.SetSetting(FirstDayKey, app.Today);
                    return null;
                }
                // Ordinal comparison works because both sides are yyyy-MM-dd. With first day D,
                // bills are allowed through D+30 inclusive and paused from D+31.
                if (string.CompareOrdinal(LatestDay(), Dates.AddDays(first, UnconnectedTrialDays)) <= 0)
                {
                    return null;
                }
                // A recorded refusal leads the sentence; otherwise the copy is told it never
                // reached the cloud.
                string refused = app.Setting(RefusedKey, "");
                return refused.Length > 0
                    ? refused + " New bills are paused. Your records, reports and backups are still open."
                    : "This copy of QuavaNex has been used for " + UnconnectedTrialDays +
                      " days without reaching the QuavaNex cloud, so new bills are paused. It joins"
                      + " by itself: check that this computer is on the internet. Your records,"
                      + " reports and backups are still open.";
            }
            // A connected copy is paused only when the cloud said "pause" after grace and billing
            // is not free.
            if (app.Setting(AfterGraceKey, "") != "pause" || app.Setting(BillingKey, "") == "free")
            {
                return null;
            }
            string status = app.Setting(StatusKey, "");
            if (status == "free")
            {
                return null;
            }
            // A suspension pauses regardless of any dates.
            if (status == "suspended")
            {
                return "Your QuavaNex subscription is on hold, so new bills are paused. Please"
                    + " contact the QuavaNex owner. Your records, reports, returns and backups are"
                    + " still open.";
            }
            string until = app.Setting(UntilKey, "");
            // Without a 10-character end date there is nothing to count grace from, so billing
            // stays open.
            if (until.Length != 10)
            {
                return null;
            }
            // An unreadable grace count is 0. With grace 5, bills are allowed through the fifth
            // day after the end date and paused from the sixth.
            int grace = int.TryParse(app.Setting(GraceKey, ""), out int g) ? g : 0;
            return string.CompareOrdinal(LatestDay(), Dates.AddDays(until, grace)) <= 0 ? null
                : "Your QuavaNex subscription ended on " + Dates.Pretty(until)
                    + ", so new bills are paused until it is renewed. Your records, reports, GST"
                    + " working, returns and backups are still open.";
        }

        /// <summary>Throws while the company may not bill. Made where a bill is written, on purpose:
        /// a draft or a saved bill must still open, so the owner finds out when they press Save.</summary>
        public void RequireBillingOpen()
        {
            // Re-checks the pause at each call, so a renewal taken in by Take opens billing on the
            // next save.
            string paused = PausedBecause();
            if (paused == null)
            {
                return;
            }
            // A copy without a key gets no suffix, the owner is pointed to Subscription, and other
            // users are told to ask the owner.
            string end = app.Setting(TokenKey, "").Length == 0 ? ""
                : app.CurrentUser != null && app.CurrentUser.IsOwner ? " Renew it under Subscription."
                : " Please ask the store's owner to renew it.";
            // Thrown with the Conflict kind, carrying the pause sentence plus the suffix.
            throw new AppException(paused + end, kind: ErrorKind.Conflict);
        }

        /// <summary>The latest day seen, by this computer's clock or the cloud's. The remembered day
        /// only ever moves forward, so winding the clock back does not win days.</summary>
        private string LatestDay()
        {
            // Compares yyyy-MM-dd strings ordinally. When today is not later than the remembered
            // day, the remembered day is returned; otherwise today is stored and returned.
            string day = app.Today;
            string remembered = app.Setting(SeenDayKey, "");
            if (string.CompareOrdinal(day, remembered) <= 0)
            {
                return remembered;
            }
            app.SetSetting(SeenDayKey, day);
            return day;
        }

        /// <summary>What there is to put to the cloud so the subscription is paid for the chosen months.</summary>
        public CloudRequest PayRequest(int months)
        {
            // Owner only, and only with a key, for one of four fixed month counts.
            app.RequireOwner();
            string token = app.Setting(TokenKey, "");
            if (token.Length == 0)
            {
                throw new AppException("Connect this store to the QuavaNex cloud first.");
            }
            // Any other count, including 0 or a negative, is refused before a request is built.
            if ((months == 1 || months == 3 || months == 6 || months == 12) == false)
            {
                throw new AppException("Pay for 1, 3, 6 or 12 months.");
            }
            return new CloudRequest
            {
                Url = app.Setting(UrlKey, "") + "/api/v1/pay",
                Token = token,
                Body = Json.Write(Json.Obj("months", months)),
            };
        }

        /// <summary>The payment page the cloud has started for this payment, checked to be an https
        /// address before anything is done with it. Throws where the cloud's answer is no such page.</summary>
        public static string PayPageIn(string json)
        {
            // An unreadable answer or a missing "url" becomes empty text, which then fails the
            // address check below.
            string url;
            try { url = Json.Text(Json.ParseObject(json), "url"); }
            catch (AppException) { url = ""; }
            // Only an absolute https address passes; anything else throws with the Invalid kind.
            // The result is the normalised AbsoluteUri.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri page) || page.Scheme != Uri.UriSchemeHttps)
            {
                throw new AppException("The cloud did not give a payment page.", kind: ErrorKind.Invalid);
            }
            return page.AbsoluteUri;
        }

        /// <summary>
        /// Turns null or empty text into null, so the status shows "none" uniformly.
        /// </summary>
        private static string Empty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>The cloud this copy joins on its own.</summary>
        public static string CloudAddress = "https://cloud.example";

        /// <summary>Whether a copy that never joins the cloud is paused once its trial is over.</summary>
        public static bool CloudRequired = true;

        /// <summary>The release in use, sent with every request.</summary>
        public static string AppVersion = "";

        /// <summary>An address with nothing but the scheme and the host: https, or http on this
        /// computer itself. The cloud is agreed to as a whole, never one page of it.</summary>
        public static string CleanAddress(string url)
        {
            // Surrounding spaces and trailing slashes are dropped first; the result must be an
            // absolute address.
            if (!Uri.TryCreate((url ?? "").Trim().TrimEnd('/'), UriKind.Absolute, out Uri address))
            {
                return null;
            }
            // https anywhere, or plain http only to a loopback host.
            bool door = address.Scheme == Uri.UriSchemeHttps
                || (address.Scheme == Uri.UriSchemeHttp && address.IsLoopback);
            // The path must be empty or "/". For example, an https address ending in /api has a
            // path of length 4 and is refused. An accepted address keeps only scheme, host and
            // port.
            return door && address.AbsolutePath.Length <= 1 ? address.GetLeftPart(UriPartial.Authority) : null;
        }

        /// <summary>What there is to put to the cloud so this computer is connected to it as this store.</summary>
        public CloudRequest EnrolRequest(string url, string code)
        {
            // Owner only, and never from a remote seat.
            app.RequireOwner();
            if (app.IsRemote)
            {
                throw new AppException("Connect from the store's main computer.", UrlKey, ErrorKind.Invalid);
            }
            string address = CleanAddress(url);
            if (address == null)
            {
                throw new AppException("Give the cloud's address as it was given to you, like "
                    + "https://cloud.example.", UrlKey, ErrorKind.Invalid);
            }
            // The code is required and capped at 40 characters; a bad code throws with the field
            // name "code".
            string checked_ = new Check("").Text("code", "Enrolment code", code, required: true, maxLength: 40);
            // Sent without a key, to the address the owner typed once it has been cleaned.
            return new CloudRequest
            {
                Url = address + "/api/v1/enrol",
                Body = Json.Write(Json.Obj("code", checked_,
                                           "app_version", AppVersion,
                                           "store", StoreJson())),
            };
        }

        /// <summary>Takes the answer to an enrolment and keeps the cloud's address and this computer's
        /// key. The address is the one that was asked: an answer is read as coming from there.</summary>
        public CloudAd TakeEnrolAnswer(string url, string json)
        {
            // A key shorter than 20 characters throws before anything is stored, so an earlier
            // link stays as it was.
            var answer = Parse(json);
            string token = Json.Text(answer, "token");
            if (token.Length < 20)
            {
                throw new AppException("The cloud did not accept this computer.", "code", ErrorKind.Invalid);
            }
            // The address is cleaned again before storing, so the kept value is always scheme and
            // host only.
            app.SetSetting(UrlKey, CleanAddress(url));
            app.SetSetting(TokenKey, token);
            // A missing pharmacy_id is stored as whatever Json.Long yields for it, written in
            // invariant form.
            app.SetSetting(IdKey, Json.Long(answer, "pharmacy_id").ToString(CultureInfo.InvariantCulture));
            // Take runs after the address is stored, so a release offer and a notice image in this
            // answer resolve against it.
            return Take(answer);
        }

        /// <summary>Forgets the cloud: this store runs on its own again. The owner only.</summary>
        public void Disconnect()
        {
            // Owner only.
            app.RequireOwner();
            // The address, install id, first-use day, latest day, notice key and refusal rows are
            // kept. With the key gone, PausedBecause falls back to the unconnected trial counted
            // from the kept first-use day, so a copy older than the trial is paused at once when
            // CloudRequired is on.
            foreach (string key in new[] { TokenKey, IdKey, StatusKey, PlanKey, UntilKey, DaysKey, MessageKey,
                                           LastKey, ProblemKey, BillingKey, PriceKey, GraceKey, AfterGraceKey,
                                           UpiKey, PayeeKey, PayLinkKey, PayNoteKey, OnlineKey, PaymentsKey })
            {
                app.SetSetting(key, "");
            }
        }

        /// <summary>Whether there is a report to send: connected, and the last one is at least six hours old.</summary>
        public bool ReportDue()
        {
            // Never due on a remote seat or without a key.
            if (app.IsRemote || app.Setting(TokenKey, "").Length == 0)
            {
                return false;
            }
            // Written only by TakeReportAnswer. A missing or unparsable stamp makes a report due,
            // and failures do not stamp it, so a failed report is retried at the next check.
            string last = app.Setting(LastKey, "");
            return last.Length == 0
                || !DateTime.TryParseExact(last, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out DateTime when)
                || (app.Clock.Now - when).TotalHours >= 6;
        }

        /// <summary>Builds the report from the local ledger - the last seven days and the month's top
        /// sellers.</summary>
        public CloudRequest ReportRequest()
        {
            // Returns null without a key or on a remote seat; a logged-in user is required in
            // every case.
            app.RequireUser();
            string token = app.Setting(TokenKey, "");
            if (token.Length == 0 || app.IsRemote)
            {
                return null;
            }
            var db = app.Db;
            string day = app.Today;
            var days = new List<object>();
            // back runs from 6 down to 0, giving seven days oldest first and ending today.
            for (int back = 7 - 1; back >= 0; back--)
            {
                string on = Dates.AddDays(day, -back);
                // Whole-day bounds as text for BETWEEN, which assumes created_at is stored as
                // yyyy-MM-dd HH:mm:ss.
                string from = on + " 00:00:00";
                string to = on + " 23:59:59";
                var row = db.QueryOne(
                    @"SELECT COUNT(*) AS bills, COALESCE(SUM(total_paise), 0) AS sales, COALESCE(SUM(gst_paise), 0) AS gst,
                             COALESCE(SUM(credit_paise), 0) AS credit
                        FROM bills WHERE created_at BETWEEN ? AND ?", from, to);
                /* The returns done in the day, so the cloud's counts agree with the shelf. */
                long refunds = db.ScalarLong(
                    "SELECT COALESCE(SUM(refund_paise), 0) FROM bill_returns WHERE created_at BETWEEN ? AND ?",
                    from, to);
                // Each day sends its bill count, sales, GST, credit and returns, all in paise.
                days.Add(Json.Obj("day", on, "bills", row.Long("bills"), "sales_paise", row.Long("sales"),
                    "gst_paise", row.Long("gst"), "returns_paise", refunds, "credit_paise", row.Long("credit")));
            }
            var top = new List<object>();
            // Loose sales are turned into packs. For example, 5 loose units of a 10-unit pack
            // count 0.5, and a pack of one counts each unit whole. The window starts 29 days
            // before today, so it covers 30 days including today, and only the top TopCount names
            // are sent.
            foreach (Row row in db.Query("SELECT i.medicine_name AS name,\n" +
                "                         SUM(CASE WHEN i.sold_loose = 1 AND i.units_per_pack > 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END) AS packs\n" +
                "                    FROM bill_items i JOIN bills b ON b.id = i.bill_id\n" +
                "                   WHERE b.created_at >= ?\n                   GROUP BY i.medicine_name ORDER BY packs DESC LIMIT " + TopCount,
                Dates.AddDays(day, -(TopDays - 1)) + " 00:00:00"))
            {
                // Packs are rounded to two places.
                top.Add(Json.Obj("name", row.Text("name"), "packs", Math.Round(row.Double("packs"), 2)));
            }
            // Only medicines marked active are counted.
            long products = db.ScalarLong("SELECT COUNT(*) FROM medicines WHERE is_active = 1");
            return new CloudRequest
            {
                Url = app.Setting(UrlKey, "") + "/api/v1/report",
                Token = token,
                Body = Json.Write(Json.Obj("app_version", AppVersion, "products", products, "store", StoreJson(),
                                           "days", days, "top", top)),
            };
        }

        /// <summary>The days of figures sent with each report.</summary>
        public const int ReportDays = 7;

        /// <summary>Days of the per-product ranking that is sent.</summary>
        public const int TopDays = 30;

        /// <summary>How many of the month's sellers the figures list.</summary>
        public const int TopCount = 20;

        /// <summary>Takes the answer to a report: records when it was taken, and takes the licence,
        /// the notice and the release when the cloud names one.</summary>
        public CloudAd TakeReportAnswer(string json)
        {
            // The stamp and the cleared problem are written before parsing, so an unreadable
            // answer still counts as a report taken and then throws.
            app.SetSetting(LastKey, app.Now);
            app.SetSetting(ProblemKey, "");
            return Take(Parse(json));
        }

        /// <summary>One refused or failed call: records how it failed. A 401 means the cloud no longer
        /// recognises this computer's key, so the key is forgotten.</summary>
        public void Failed(string message, long httpStatus = 0)
        {
            // The problem line is always replaced, with a default sentence when none was given.
            app.SetSetting(ProblemKey, string.IsNullOrEmpty(message) ? "The cloud could not be reached." : message);
            if (httpStatus == 401)
            {
                // Only the key is blanked. Connected then reads false, JoinDue can fire again, and
                // PausedBecause switches to the unconnected trial.
                app.SetSetting(TokenKey, "");
            }
        }

        // --- Answers ----------------------------------------------------------------------

        /// <summary>Takes the latest notice from the cloud.</summary>
        public void TakeAd(CloudAd ad, byte[] image)
        {
            // Every held notice is removed before this one is received.
            app.Ads.Clear();
            ImageData picture = null;
            if (image != null && image.Length > 0)
            {
                // A picture is attached only when DetectImageType recognises the bytes; otherwise
                // the notice goes up without one.
                string mime = Check.DetectImageType(image);
                if (mime != null)
                {
                    picture = new ImageData { Bytes = image, Mime = mime, FileName = "ad" };
                }
            }
            // Empty start and end days become null.
            app.Ads.Receive(new AdInput
            {
                Title = ad.Title,
                Body = ad.Body,
                LinkUrl = ad.LinkUrl,
                LinkLabel = ad.LinkLabel,
                Image = picture,
                StartsOn = string.IsNullOrEmpty(ad.StartsOn) ? null : ad.StartsOn,
                EndsOn = string.IsNullOrEmpty(ad.EndsOn) ? null : ad.EndsOn,
            });
            // The key is stored after the notice is received, so Take will not offer the same one
            // again.
            app.SetSetting(AdKey, ad.Key);
        }

        /// <summary>The part of every answer that is about this computer rather than the day's figures:
        /// its licence, its payments, the day to reckon to, a release offered through the cloud, and
        /// the notice to show.</summary>
        private CloudAd Take(Dictionary<string, object> answer)
        {
            // Without a licence object, every licence setting keeps its earlier value.
            var licence = Json.Object(answer, "licence");
            if (licence != null)
            {
                app.SetSetting(StatusKey, Json.Text(licence, "status"));
                app.SetSetting(PlanKey, Json.Text(licence, "plan"));
                app.SetSetting(UntilKey, Json.Text(licence, "valid_until"));
                app.SetSetting(DaysKey, Json.Long(licence, "days_left").ToString(CultureInfo.InvariantCulture));
                app.SetSetting(MessageKey, Json.Text(licence, "message"));
                app.SetSetting(BillingKey, Json.Text(licence, "billing"));
                app.SetSetting(PriceKey, Json.Long(licence, "price_paise").ToString(CultureInfo.InvariantCulture));
                app.SetSetting(GraceKey, Json.Long(licence, "grace_days").ToString(CultureInfo.InvariantCulture));
                app.SetSetting(AfterGraceKey, Json.Text(licence, "after_grace"));
                var pay = Json.Object(licence, "pay");
                // When the pay object is missing, the UPI id and payee are blanked.
                app.SetSetting(UpiKey, pay != null ? Json.Text(pay, "upi_id") : "");
                app.SetSetting(PayeeKey, pay != null ? Json.Text(pay, "payee") : "");
                /* Only an https link is kept: it is opened on the owner's computer. */
                string pageLink = pay != null ? Json.Text(pay, "link") : "";
                // The scheme check ignores case; any other link is stored as empty.
                app.SetSetting(PayLinkKey,
                    pageLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? pageLink : "");
                app.SetSetting(PayNoteKey, pay != null ? Json.Text(pay, "note") : "");
                // Stored as "yes-test" when online_test is set, "yes" when only online is set, and
                // empty otherwise.
                app.SetSetting(OnlineKey, pay != null && Json.Bool(pay, "online")
                    ? (Json.Bool(pay, "online_test") ? "yes-test" : "yes") : "");
            }
            /* Carried on every answer, settled or not, so a payment reversed later is not left
               believed. */
            if (answer.ContainsKey("payments") && answer["payments"] is List<object> paidSoFar)
            {
                // Replaced only when a payments array is present; an answer without one leaves the
                // stored list alone.
                app.SetSetting(PaymentsKey, Json.Write(paidSoFar));
            }
            // server_time is read as UTC; an unparsable or missing value leaves the latest day
            // untouched.
            if (DateTime.TryParseExact(Json.Text(answer, "server_time"), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTime now))
            {
                // The UTC time is moved forward 330 minutes and its day is stored as the latest
                // day.
                app.SetSetting(SeenDayKey, Dates.Day(now.AddMinutes(330)));
            }
            string addr = app.Setting(UrlKey, "");
            var release = Json.Object(answer, "release");
            /* The release is handed to the same checker a feed under the cloud's address would be. */
            if (release != null && addr.Length > 0)
            {
                // Offered only when an address is stored. The release is wrapped as a feed under
                // that address, and a failure to read it is ignored.
                try { app.Updates.Receive(UpdateService.FromFeed(addr + "/api/v1/release.json", Json.Write(release))); }
                catch (AppException) { /* an offer that will not read is simply not taken */ }
            }
            /* The cloud only shows the latest notice; once there is none, what we were last sent is
               taken down. */
            var ad = Json.Object(answer, "ad");
            // No notice clears the one shown, if there was one, and returns null.
            if (ad == null)
            {
                if (app.Setting(AdKey, "").Length > 0)
                {
                    app.Ads.Clear();
                    app.SetSetting(AdKey, "");
                }
                return null;
            }
            // An unchanged id and update stamp return null, so the caller fetches nothing.
            string key = Json.Text(ad, "id") + "@" + Json.Text(ad, "updated_at");
            if (key == app.Setting(AdKey, ""))
            {
                return null;
            }
            // A non-empty image path is appended to the stored address to form ImageUrl; the
            // caller fetches it and passes the bytes to TakeAd.
            string image = Json.Text(ad, "image_path");
            return new CloudAd
            {
                Key = key,
                Title = Json.Text(ad, "title"),
                Body = Json.Text(ad, "body"),
                LinkUrl = Json.Text(ad, "link_url"),
                LinkLabel = Json.Text(ad, "link_label"),
                ImageUrl = image.Length > 0 ? addr + image : "",
                StartsOn = Json.Text(ad, "starts_on"),
                EndsOn = Json.Text(ad, "ends_on"),
            };
        }

        /// <summary>The cloud's answer as an object; throws when it cannot be read.</summary>
        private static Dictionary<string, object> Parse(string json)
        {
            // Any parse failure becomes one fixed sentence with the Invalid kind.
            try { return Json.ParseObject(json); }
            catch (AppException) { throw new AppException("The cloud's answer could not be read.", kind: ErrorKind.Invalid); }
        }

        /// <summary>The sentence the cloud sent along with a non-success answer. Null when the text
        /// is not an answer at all or carries no sentence.</summary>
        public static string ErrorIn(string json)
        {
            // Empty or unreadable text gives null rather than throwing.
            try { string text = Json.Text(Json.ParseObject(json), "error"); return text.Length > 0 ? text : null; }
            catch (AppException) { return null; }
        }

        /// <summary>This computer's store, so the cloud hears the store's name and where it is.</summary>
        private Dictionary<string, object> StoreJson()
        {
            // Sent with joins, enrolments and reports, so the cloud always has the store's current
            // details and location.
            var profile = app.Store.Get();
            return Json.Obj("store_name", profile.StoreName, "gst_number", profile.GstNumber,
                "address", profile.Address, "licence_number", profile.LicenceNumber,
                "owner_name", profile.OwnerName, "owner_mobile", profile.OwnerMobile,
                "owner_email", profile.OwnerEmail, "latitude", profile.Latitude, "longitude", profile.Longitude);
        }
    }
}
