/*
 * Customer medicine requests arrive through Receive, either directly or from JSON files that
 * ReceiveFiles reads out of a folder. They then move through the pending, accepted, rejected,
 * transferred, expired and billed statuses held in the medicine_requests table. Nothing runs on a
 * timer: every read and every decision first calls ExpireOverdue, so requests that sat too long
 * are closed on the next touch. Reading and deciding need a signed-in user on the main computer,
 * unless the owner has opened requests to other computers; receiving needs no user. EnsureBillable
 * and MarkBilled are the internal hooks for billing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaNex.Core
{
    // Transport-neutral.  The service doesn't know whether JSON files, HTTP or
    // anything else put the request where it is.
    public sealed class RequestService
    {
        public const string InboxFolder = "inbox", RejectedFolder = "rejected";
        /// <summary>
        /// Both windows are in minutes: a pending request lapses 10 minutes after created_at, and
        /// an accepted one 10 minutes after accepted_at. ExpireOverdue and Load both read these, so
        /// changing one moves both the sweep and the shown deadline.
        /// </summary>
        public const int AcceptMinutes = 10, BillMinutes = 10;
        /// <summary>
        /// The filter words List accepts, besides "all" and a single status name.
        /// </summary>
        public const string Open = "open", Closed = "closed";
        // A file the other computer has written but not finished is how these
        // arrive, so one that fails is only set aside after this long.
        internal static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(2);
        private const string OtherComputersKey = "requests_on_other_computers";
        private const string MainOnlyMessage =
            "Requests from the customer app are handled on the store's main computer.";

        private readonly AppServices app;
        internal RequestService(AppServices app) { this.app = app; }

        #region Receiving — usable without signing in

        /// <summary>
        /// Returns how many files produced a new request; zero when the folder is missing or cannot
        /// be listed.
        /// </summary>
        public int ReceiveFiles(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return 0;
            string[] files;
            try { files = Directory.GetFiles(directory, "*.json"); }
            catch (IOException) { return 0; }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);   // a repeatable order

            int imported = 0;
            foreach (var file in files)
            {
                try
                {
                    var input = FromJson(File.ReadAllText(file));
                    // Captures the highest id before this file is stored. Receive returns the
                    // existing id for a repeated order reference, and that id can never exceed
                    // this value, so only a fresh insert is counted.
                    long newest = app.Db.ScalarLong(
                        "SELECT COALESCE(MAX(id), 0) FROM medicine_requests");
                    if (Receive(input) > newest) imported++;   // not an old one landing again
                    // The file is deleted for both new and repeated requests, since either way its
                    // content is already in the table.
                    File.Delete(file);
                }
                catch (AppException e)
                {
                    // A validation failure on a file written less than SettleTime ago leaves it in
                    // place, as it may be half written. A file last written 1 second ago is
                    // retried on the next call; one 3 seconds old is moved aside.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= SettleTime)
                        SetAside(directory, file, e.Message);
                }
                catch (IOException) { }   // still being written, or locked — try again
                catch (UnauthorizedAccessException) { }
            }
            return imported;
        }

        // The customer app sends the shop's own field names.  Read here, not
        // leaked into the domain type.
        public static RequestInput FromJson(string json)
        {
            // Each domain field takes the first non-blank value among its accepted keys, so input
            // carrying both "mobile" and "phone" uses "mobile" unless it is blank. Missing fields
            // come back as empty strings, and validation is left to Receive.
            var values = FlatJson.Parse(json);
            return new RequestInput
            {
                ExternalId = First(values, "id", "order_id", "request_id"),
                CustomerName = First(values, "customer_name", "name"),
                Mobile = First(values, "mobile", "phone"),
                MedicineText = First(values, "medicine", "medicine_text", "product"),
                Qty = First(values, "qty", "quantity"),
                Note = First(values, "note"),
                Address = First(values, "address"),
            };
        }

        /// <summary>
        /// Tries the keys in the order given and skips missing or whitespace-only values; with
        /// {"mobile": " ", "phone": "x"} and keys mobile, phone it returns "x". Never returns null.
        /// </summary>
        private static string First(Dictionary<string, string> values, params string[] keys)
        {
            foreach (var key in keys)
            {
                string value;
                if (values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Moves the file into a rejected subfolder beside it and writes the reason to a .txt file
        /// with the same base name. The move comes before the note, so a failure in between leaves
        /// a moved file with no note.
        /// </summary>
        internal static void SetAside(string directory, string file, string reason)
        {
            try
            {
                string rejected = Path.Combine(directory, RejectedFolder);
                Directory.CreateDirectory(rejected);
                string target = Path.Combine(rejected, Path.GetFileName(file));
                // File.Move refuses an existing target, so an earlier reject with the same name is
                // removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(file, target);
                File.WriteAllText(Path.ChangeExtension(target, ".txt"), reason + Environment.NewLine);
            }
            catch (IOException) { }           // the main file stays where it is, for another pass
            catch (UnauthorizedAccessException) { }
        }

        #endregion

        /// <summary>
        /// Off unless the setting holds exactly "1"; a missing or any other value means main
        /// computer only.
        /// </summary>
        public bool OnOtherComputers
        { get { return app.Setting(OtherComputersKey) == "1"; } }

        /// <summary>
        /// Always true on the main computer; elsewhere, true only when the owner has switched it
        /// on.
        /// </summary>
        public bool AvailableHere { get { return !app.IsRemote || OnOtherComputers; } }

        public void SetOnOtherComputers(bool allowed)
        {
            app.RequireOwner();
            // Even the owner may only change this from the main computer.
            if (app.IsRemote)
                throw new AppException("Change this on the store's main computer.",
                                       kind: ErrorKind.Forbidden);
            app.SetSetting(OtherComputersKey, allowed ? "1" : "0");
        }

        /// <summary>
        /// Guard for every read or decision: a signed-in user, on a computer where requests are
        /// allowed.
        /// </summary>
        private void RequireHere()
        {
            app.RequireUser();
            if (!AvailableHere) throw new AppException(MainOnlyMessage, kind: ErrorKind.Forbidden);
        }

        public RequestList List(string status = Open)
        {
            RequireHere();
            ExpireOverdue();

            // Blank means open; otherwise the value is trimmed and lower-cased, so " Pending "
            // selects status 'pending'. Anything other than open, closed, all or a known status
            // fails validation on the status field.
            string wanted = string.IsNullOrWhiteSpace(status) ? Open : status.Trim().ToLowerInvariant();
            string where;
            string order = "id DESC";
            if (wanted == "all") where = "1 = 1";
            else if (wanted == Open)
            {
                where = "status IN ('pending', 'accepted')";   // only things somebody could still act on
                // Open requests are listed oldest first: accepted ones by when they were accepted,
                // pending ones by when they arrived, ties broken by id. Every other filter shows
                // the newest first.
                order = "COALESCE(accepted_at, created_at), id";
            }
            else if (wanted == Closed) where = "status IN ('rejected', 'transferred', 'expired')";
            else if (Array.IndexOf(RequestStatuses.Values, wanted) >= 0) where = "status = '" + wanted + "'";
            else throw new AppException("Unknown request status.", "status");

            var list = new RequestList();
            string today = app.Today;
            // Capped at 300 rows; the per-status counts below cover every request, regardless of
            // this cap or the filter.
            foreach (var row in app.Db.Query(
                "SELECT * FROM medicine_requests WHERE " + where + " ORDER BY " + order + " LIMIT 300"))
            {
                var request = Load(row);
                if (request.Status == "pending")   // only undecided requests get stock suggestions
                    request.Matches = StockMatches(request.MedicineText, today);
                list.Requests.Add(request);
            }

            foreach (var row in app.Db.Query(
                "SELECT status, COUNT(*) AS n FROM medicine_requests GROUP BY status"))
            {
                int n = row.Int("n");
                // Any status not named here is not counted, and a status with no rows keeps its
                // count at zero.
                switch (row.Text("status"))
                {
                    case "pending": list.Pending = n; break;
                    case "accepted": list.Accepted = n; break;
                    case "billed": list.Billed = n; break;
                    case "rejected": list.Rejected = n; break;
                    case "transferred": list.Transferred = n; break;
                    case "expired": list.Expired = n; break;
                }
            }
            return list;
        }

        // Status: 404 when the row is gone
        public MedicineRequest Get(long id)
        {
            // Expiring first means a request that lapsed a moment ago is returned as expired, not
            // pending.
            RequireHere();
            ExpireOverdue();
            return Find(id);
        }

        public RequestAttention Attention()
        {
            app.RequireUser();
            // Where requests are not available, empty counts come back instead of an error, so any
            // computer can poll this.
            if (!AvailableHere) return new RequestAttention();
            ExpireOverdue();
            var attention = new RequestAttention
            {
                Pending = (int)app.Db.ScalarLong("SELECT COUNT(*) FROM medicine_requests WHERE status = 'pending'"),
                ToBill = (int)app.Db.ScalarLong("SELECT COUNT(*) FROM medicine_requests WHERE status = 'accepted'"),
                LatestId = app.Db.ScalarLong("SELECT COALESCE(MAX(id), 0) FROM medicine_requests"),
            };
            // The open requests, walked for the nearest deadline.
            foreach (var row in app.Db.Query(
                "SELECT * FROM medicine_requests WHERE status IN ('pending', 'accepted')"))
            {
                var request = Load(row);
                if (request.DeadlineAt == null) continue;
                // Deadline stamps are compared as ordinal strings, keeping the request whose
                // deadline sorts first. A request with no deadline, such as an accepted one
                // lacking accepted_at, is skipped.
                if (attention.Next == null || string.CompareOrdinal(request.DeadlineAt, attention.Next.DeadlineAt) < 0)
                    attention.Next = request;
            }
            return attention;
        }

        // A request already received under the same order reference returns the existing id.
        public long Receive(RequestInput input)
        {
            // A null input becomes an empty one, so the required-field checks report what is
            // missing instead of failing on null.
            input = input ?? new RequestInput();
            var check = new Check("");
            string name = check.Text("customer_name", "Customer name", input.CustomerName, true, 120);
            string mobile = check.Mobile("mobile", "Mobile number", input.Mobile, true);
            string medicine = check.Text("medicine_text", "Medicine", input.MedicineText, true, 200);
            // Quantity is optional and bounded here by 1 and 10000.
            int qty = check.Integer("qty", "Quantity", input.Qty, false, 1, 1, 10000);
            string note = check.Text("note", "Note", input.Note, false, 500);
            string address = check.Text("address", "Address", input.Address, false, 300);
            string externalId = check.Text("external_id", "Order reference", input.ExternalId, false, 80);

            return app.Db.InTransaction(() =>
            {
                // The lookup and the insert share one transaction, so an order reference repeated
                // in that window still yields a single row. Without a reference no lookup is made,
                // and every call inserts.
                if (externalId.Length > 0)
                {
                    var existing = app.Db.QueryOne(
                        "SELECT id FROM medicine_requests WHERE external_id = ?", externalId);
                    if (existing != null) return existing.Long("id");
                }
                // Returns the new row id; an empty reference is stored as NULL rather than as an
                // empty string.
                return app.Db.Insert(
                    @"INSERT INTO medicine_requests (customer_name, mobile, medicine_text, qty, note, address, external_id, created_at)
                      VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                    name, mobile, medicine, qty, note, address,
                    externalId.Length > 0 ? externalId : null, app.Now);
            });
        }

        /// <summary>
        /// Only a pending request can be accepted; accepting records accepted_at, which starts the
        /// billing window.
        /// </summary>
        public void Accept(long id) { RequireHere(); Change(id, "accepted", "", "pending"); }

        public void Reject(long id, string note)
        { RequireHere(); Change(id, "rejected", note, "pending"); }

        /// <summary>
        /// Transfer is the only decision still allowed after acceptance; reject, like accept, needs
        /// the request to be pending.
        /// </summary>
        public void Transfer(long id, string note)
        { RequireHere(); Change(id, "transferred", note, "pending", "accepted"); }

        // Billing guard
        public MedicineRequest ForBilling(long id)
        {
            // Does the same check as EnsureBillable, but for a signed-in user on an allowed
            // computer, and returns the whole request. A pending request fails with a prompt to
            // accept it first.
            RequireHere();
            ExpireOverdue();
            var request = Find(id);
            if (request.Status != "accepted") throw AppException.Conflict(NotOpenMessage(request.Status), "request");
            return request;
        }

        // Lazy sweep instead of a background scheduler.
        public int ExpireOverdue()
        {
            // One clock reading serves both sweeps and both cut-offs, so pending and accepted
            // requests are judged against the same moment.
            var now = app.Clock.Now;
            string stamp = Dates.Stamp(now);
            // With created_at at 10:00, a pending request expires on any call at 10:10 or later,
            // because the cut-off is now minus 10 minutes and the test is <=.
            int pending = app.Db.Execute(
                @"UPDATE medicine_requests SET status = 'expired', responded_at = ?, response_note = ?
                   WHERE status = 'pending' AND created_at <= ?",
                stamp, "Not accepted within " + AcceptMinutes + " minutes. Passed to another pharmacy.",
                Dates.Stamp(now.AddMinutes(-AcceptMinutes)));
            // An accepted row without accepted_at is never expired by this sweep.
            int billing = app.Db.Execute(
                @"UPDATE medicine_requests SET status = 'expired', responded_at = ?, response_note = ?
                   WHERE status = 'accepted' AND accepted_at IS NOT NULL AND accepted_at <= ?",
                stamp, "Not billed within " + BillMinutes + " minutes. Passed to another pharmacy.",
                Dates.Stamp(now.AddMinutes(-BillMinutes)));
            // Returns the total number of rows expired by both sweeps.
            return pending + billing;
        }

        // The billing hook: expire first (a request can lapse while the cashier
        // is typing), then refuse anything but an accepted request.
        internal void EnsureBillable(long id)
        {
            ExpireOverdue();
            // Unlike ForBilling, this needs no signed-in user and works on any computer, and it
            // returns nothing on success.
            var row = app.Db.QueryOne("SELECT status FROM medicine_requests WHERE id = ?", id);
            if (row == null) throw AppException.NotFound("Request not found.");
            if (row.Text("status") != "accepted") throw AppException.Conflict(NotOpenMessage(row.Text("status")), "request");
        }

        // Called inside the same transaction as the bill it produced
        internal void MarkBilled(long id, long billId, string now)
        {
            // Sets billed without looking at the current status; the status guard lives in
            // EnsureBillable.
            app.Db.Execute("UPDATE medicine_requests SET status = 'billed', bill_id = ?, responded_at = ? WHERE id = ?",
                           billId, now, id);
        }

        #region Internals

        private void Change(long id, string newStatus, string note, params string[] allowedFrom)
        {
            // The note is validated before the transaction opens, so a note over 500 characters
            // fails without touching the row.
            string responseNote = new Check("").Text("response_note", "Note", note, false, 500);
            app.Db.InTransaction(() =>
            {
                // Expiring inside the same transaction means a request that lapsed after the
                // screen was drawn is seen as expired and refused with that message.
                ExpireOverdue();
                var row = app.Db.QueryOne("SELECT status FROM medicine_requests WHERE id = ?", id);
                if (row == null) throw AppException.NotFound("Request not found.");
                string current = row.Text("status");
                // allowedFrom lists the only statuses the move may start from; trying to accept an
                // already accepted request reports that it was already accepted.
                if (Array.IndexOf(allowedFrom, current) < 0) throw AppException.Conflict(NotOpenMessage(current));
                string now = app.Now;
                // Acceptance keeps any earlier response note and stamps accepted_at; every other
                // move writes the note instead.
                if (newStatus == "accepted")
                    app.Db.Execute("UPDATE medicine_requests SET status = ?, accepted_at = ?, responded_at = ? WHERE id = ?",
                                   newStatus, now, now, id);
                else
                    app.Db.Execute("UPDATE medicine_requests SET status = ?, response_note = ?, responded_at = ? WHERE id = ?",
                                   newStatus, responseNote, now, id);
            });
        }

        private static string NotOpenMessage(string status)
        {
            // The default covers rejected and transferred: 'rejected' gives "This request was
            // already rejected."
            switch (status)
            {
                case "expired": return "This request ran out of time and was passed to another pharmacy.";
                case "pending": return "Accept this request before billing it.";
                case "accepted": return "This request was already accepted.";
                case "billed": return "This request was already billed.";
                default: return "This request was already " + status + ".";
            }
        }

        private MedicineRequest Find(long id)
        {
            var row = app.Db.QueryOne("SELECT * FROM medicine_requests WHERE id = ?", id);
            if (row == null) throw AppException.NotFound("Request not found.");
            return Load(row);
        }

        /// <summary>
        /// Deadlines are derived, not stored: created_at plus AcceptMinutes while pending,
        /// accepted_at plus BillMinutes once accepted, and null for every other status.
        /// </summary>
        private static MedicineRequest Load(Row row)
        {
            var request = MedicineRequest.FromRow(row);
            if (request.Status == "pending")
                request.DeadlineAt = Dates.Stamp(Dates.ParseStamp(request.CreatedAt).AddMinutes(AcceptMinutes));
            else if (request.Status == "accepted" && request.AcceptedAt != null)
                request.DeadlineAt = Dates.Stamp(Dates.ParseStamp(request.AcceptedAt).AddMinutes(BillMinutes));
            return request;
        }

        // Stock suggestions for a request nobody has decided on yet.
        private List<StockMatch> StockMatches(string medicineText, string today)
        {
            var found = new List<StockMatch>();
            // Splitting with an empty separator array splits on whitespace, and only the first
            // word is searched. So "paracetamol 500" looks up names starting with "paracetamol".
            string[] terms = (medicineText ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0) return found;
            // Stock counts only batches not yet expired as of today; the LEFT JOIN keeps medicines
            // with no batches, at stock zero. Up to three active medicines are returned, most
            // stock first, then by name.
            foreach (var row in app.Db.Query(
                @"SELECT m.id, m.name, m.pack,
                         COALESCE(SUM(CASE WHEN b.expiry_date >= ? THEN b.qty END), 0) AS stock
                    FROM medicines m LEFT JOIN batches b ON b.medicine_id = m.id
                   WHERE m.is_active = 1 AND m.name LIKE ? ESCAPE '\'
                   GROUP BY m.id ORDER BY stock DESC, m.name LIMIT 3",
                today, TextUtil.StartsWith(terms[0])))
            {
                found.Add(new StockMatch { MedicineId = row.Long("id"), Name = row.Text("name"),
                                           Pack = row.Text("pack"), Stock = row.Int("stock") });
            }
            return found;
        }
        #endregion
    }

    /// <summary>
    /// Summary for a badge or banner: how many requests wait to be accepted and to be billed, the
    /// highest request id, and the open request with the earliest deadline.
    /// </summary>
    public sealed class RequestAttention
    {
        public int Pending;
        public int ToBill;
        public long LatestId;
        public MedicineRequest Next;   // the one about to run out
    }
}
