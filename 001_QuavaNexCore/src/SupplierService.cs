using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaNex.Core
{
    // -----------------------------------------------------------------------
    //  Who sells for the shop.
    //
    //  One supplier's page answers, in shopkeeper English: what he has brought,
    //  what was paid straight back, what was paid off, and what is still
    //  owed. He is the one place that last one lives, so he has the one
    //  table of money, the way a customer has bills and receipts.
    // -----------------------------------------------------------------------
    public sealed class SupplierService
    {
        private const string SupplierSql = "SELECT s.*, COUNT(sm.id) AS deliveries, MAX(sm.created_at) AS last_delivery"
                                         + " FROM suppliers s"
                                         + " LEFT JOIN stock_movements sm ON sm.supplier_id = s.id AND sm.kind = 'restock'"
                                         + " WHERE s.id = ? GROUP BY s.id";

        private readonly AppServices app;

        internal SupplierService(AppServices app)
        {
            this.app = app;
        }

        public Supplier Get(long id)
        {
            app.RequireUser();
            Row row = app.Db.QueryOne(SupplierSql, id);
            if (row == null) throw AppException.NotFound("Supplier not found.");
            return Supplier.FromRow(row);
        }

        // -----------------------------------------------------------------
        //  Amount paid to the supplier — straight off the bill it is for, or
        //  against the shop on account when it is not for one bill.
        //
        //  One payment can do both: bills are paid oldest first until the
        //  amount runs out, and whatever is left is kept on account for the
        //  next bill rather than lost.
        // -----------------------------------------------------------------
        public SupplierDue Due(long supplierId)
        {
            return Due(Get(supplierId));
        }

        private SupplierDue Due(Supplier supplier)
        {
            Db db = app.Db;
            string today = app.Today;
            SupplierDue due = new SupplierDue {Supplier = supplier};

            // Paid off the part of a bill, from any payment against that one
            // bill.
            Dictionary<long, long> paidToward = new Dictionary<long, long>();
            foreach (Row row in db.Query("SELECT purchase_id, SUM(amount_paise) AS paid"
                                       + " FROM supplier_payments WHERE supplier_id = ? AND purchase_id IS NOT NULL"
                                       + " GROUP BY purchase_id", supplier.Id))
                paidToward[row.Long("purchase_id")] = row.Long("paid");

            // Paid off without naming which one, and what goods went straight
            // back: both reduce what is owed overall, and each is worked
            // through bill by bill, oldest first.
            long wallet = db.ScalarLong("SELECT COALESCE(SUM(amount_paise), 0) FROM supplier_payments"
                                      + " WHERE supplier_id = ? AND purchase_id IS NULL", supplier.Id)
                        + db.ScalarLong("SELECT COALESCE(SUM(total_paise), 0) FROM purchase_returns"
                                      + " WHERE supplier_id = ?", supplier.Id);

            due.LastPayment = db.ScalarString("SELECT MAX(created_at) FROM supplier_payments"
                                            + " WHERE supplier_id = ?", supplier.Id);

            long everything = 0;
            foreach (Row row in db.Query("SELECT id, invoice_no, invoice_date, total_paise"
                                       + " FROM purchases WHERE supplier_id = ? ORDER BY invoice_date, id",
                                         supplier.Id))
            {
                long total = row.Long("total_paise");
                everything += total;

                long paid;
                paidToward.TryGetValue(row.Long("id"), out paid);
                // Never account for more than the bill itself, however the
                // amount was entered — a payment against a bill can be
                // partly against another one and has no business unbalancing
                // this one.
                long accountedFor = Math.Min(total, paid);
                // What this bill did not need is kept on account.
                wallet += paid - accountedFor;

                // The unkept amount buys down the oldest bill left open,
                // whichever kind of payment overpaid it.
                long kept = Math.Min(total - accountedFor, wallet);
                accountedFor += kept;
                wallet -= kept;

                if (accountedFor >= total) continue;

                string dueDate = Dates.AddDays(row.Text("invoice_date"), supplier.CreditDays);
                SupplierBill bill = new SupplierBill
                {
                    PurchaseId = row.Long("id"),
                    InvoiceNo = row.Text("invoice_no"),
                    InvoiceDate = row.Text("invoice_date"),
                    DueDate = dueDate,
                    TotalPaise = total,
                    UnpaidPaise = total - accountedFor,
                    Overdue = string.CompareOrdinal(dueDate, today) < 0,
                };
                due.Unpaid.Add(bill);
                if (bill.Overdue) due.OverduePaise += bill.UnpaidPaise;
                if (due.NextDue == null || string.CompareOrdinal(dueDate, due.NextDue) < 0)
                    due.NextDue = dueDate;
            }

            // Anything left compares the supplier's whole bill against
            // everything paid in, so a bill once paid off in full is not
            // looked at again and a bill that was never reached is reported
            // as a whole, not as pieces nobody can match up with anything.
            long alreadyPaid = db.ScalarLong("SELECT COALESCE(SUM(amount_paise), 0) FROM supplier_payments"
                                              + " WHERE supplier_id = ?", supplier.Id)
                             + db.ScalarLong("SELECT COALESCE(SUM(total_paise), 0) FROM purchase_returns"
                                              + " WHERE supplier_id = ?", supplier.Id);
            due.OwedPaise = everything - alreadyPaid;
            return due;
        }

        // Every supplier with anything owed, for the cash book to watch.
        public List<SupplierDue> WithDues()
        {
            app.RequireUser();
            List<SupplierDue> all = new List<SupplierDue>();
            foreach (Supplier supplier in List())
            {
                SupplierDue due = Due(supplier);
                if (due.OwedPaise != 0) all.Add(due);
            }
            all.Sort((a, b) =>
            {
                int comparison = b.OverduePaise.CompareTo(a.OverduePaise);
                if (comparison != 0) return comparison;
                comparison = string.CompareOrdinal(a.NextDue ?? "9999", b.NextDue ?? "9999");
                return comparison != 0 ? comparison : b.OwedPaise.CompareTo(a.OwedPaise);
            });
            return all;
        }

        // -----------------------------------------------------------------
        //  The money itself, straight to the supplier.
        //
        //  Refused when there is nothing owed behind it, and refused when it
        //  is more than is owed, so a keying slip is caught here and not in
        //  the owner's reports.
        // -----------------------------------------------------------------
        public long RecordPayment(long supplierId, SupplierPaymentInput input)
        {
            UserInfo user = app.RequireUser();
            input = input ?? new SupplierPaymentInput();

            Check check = new Check("");
            long amount = check.Money("amount", "Amount", input.Amount, true, false);
            string mode = check.Choice("mode", "Paid by",
                                       (input.Mode ?? "").Trim().ToLowerInvariant(),
                                       SupplierPaymentModes.All, "cash");
            string reference = check.Text("reference", "Cheque number or reference", input.Reference, false, 60);
            string note = check.Text("note", "Note", input.Note, false, 200);

            return app.Db.InTransaction(() =>
            {
                SupplierDue due = Due(supplierId);
                if (due.OwedPaise <= 0)
                    throw check.Fail("amount", "Nothing is owed to " + due.Supplier.Name + ".",
                                     ErrorKind.Conflict);
                if (amount > due.OwedPaise)
                    throw check.Fail("amount", due.Supplier.Name + " is owed " + Money.Format(due.OwedPaise)
                                               + ". Enter that or less.", ErrorKind.Invalid);

                return app.Db.Insert("INSERT INTO supplier_payments (supplier_id, amount_paise, mode, reference, note,"
                                   + " user_id, created_at) VALUES (?, ?, ?, ?, ?, ?, ?)",
                                     supplierId, amount, mode, reference, note, user.Id, app.Now);
            });
        }

        // -----------------------------------------------------------------
        //  One supplier's own page: every bill, every return and every
        //  payment against him in one time order, with what is
        //  outstanding after each line.
        // -----------------------------------------------------------------
        public List<LedgerEntry> Ledger(long supplierId)
        {
            app.RequireUser();
            Get(supplierId);
            Db db = app.Db;

            List<LedgerEntry> entries = new List<LedgerEntry>();
            foreach (Row row in db.Query("SELECT id, invoice_no, invoice_date, total_paise, created_at"
                                       + " FROM purchases WHERE supplier_id = ?", supplierId))
                entries.Add(new LedgerEntry
                {
                    At = row.Text("invoice_date") + " 00:00:00",   // on its day
                    Kind = "bill",
                    Reference = row.Text("invoice_no"),
                    OwedPaise = row.Long("total_paise"),
                    BillId = row.Long("id"),
                });

            foreach (Row row in db.Query("SELECT id, return_no, reason, total_paise, created_at"
                                       + " FROM purchase_returns WHERE supplier_id = ?", supplierId))
                entries.Add(new LedgerEntry
                {
                    At = row.Text("created_at"), Kind = "return", Reference = row.Text("return_no"),
                    Note = row.Text("reason"), PaidPaise = row.Long("total_paise"), BillId = row.Long("id"),
                });

            foreach (Row row in db.Query("SELECT amount_paise, mode, reference, note, created_at"
                                       + " FROM supplier_payments WHERE supplier_id = ?", supplierId))
            {
                string number = row.Text("reference");
                entries.Add(new LedgerEntry
                {
                    At = row.Text("created_at"), Kind = "payment",
                    Reference = SupplierPaymentModes.Label(row.Text("mode"))
                                + (number.Length > 0 ? " " + number : ""),
                    Note = row.Text("note"),
                    PaidPaise = row.Long("amount_paise"),
                });
            }

            // A bill and what pays it can fall on the same moment; the bill
            // is put first so the running total reads the way it happened.
            entries.Sort((a, b) =>
            {
                int comparison = string.CompareOrdinal(a.At, b.At);
                return comparison != 0 ? comparison : b.OwedPaise.CompareTo(a.OwedPaise);
            });

            long balance = 0;
            foreach (LedgerEntry entry in entries)
            {
                balance += entry.OwedPaise - entry.PaidPaise;
                entry.BalancePaise = balance;
            }
            return entries;
        }

        // The companies the shopkeeper buys from, alphabetical.
        public List<Supplier> List()
        {
            app.RequireUser();
            List<Supplier> suppliers = new List<Supplier>();
            foreach (Row row in app.Db.Query("SELECT s.*, COUNT(sm.id) AS deliveries, MAX(sm.created_at) AS last_delivery"
                                           + " FROM suppliers s"
                                           + " LEFT JOIN stock_movements sm ON sm.supplier_id = s.id AND sm.kind = 'restock'"
                                           + " GROUP BY s.id ORDER BY s.name", new object[] {}))
                suppliers.Add(Supplier.FromRow(row));
            return suppliers;
        }

        public long Create(SupplierInput input)
        {
            app.RequireUser();
            SupplierInput data = Parse(input);

            return app.Db.Insert("INSERT INTO suppliers (name, contact_person, mobile, email, gst_number,"
                               + " address, credit_days, created_at)"
                               + " VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                                 data.Name, data.ContactPerson, data.Mobile, data.Email, data.GstNumber,
                                 data.Address, data.CreditDays, app.Now);
        }

        public void Update(long id, SupplierInput input)
        {
            app.RequireUser();
            if (app.Db.QueryOne("SELECT id FROM suppliers WHERE id = ?", id) == null)
                throw AppException.NotFound("Supplier not found.");
            SupplierInput data = Parse(input);

            app.Db.Execute("UPDATE suppliers SET name = ?, contact_person = ?, mobile = ?, email = ?, gst_number = ?, address = ?,"
                         + " credit_days = ?"
                         + " WHERE id = ?",
                           data.Name, data.ContactPerson, data.Mobile, data.Email, data.GstNumber,
                           data.Address, data.CreditDays, id);
        }

        private static SupplierInput Parse(SupplierInput input)
        {
            input = input ?? new SupplierInput();
            Check check = new Check("");
            return new SupplierInput
            {
                Name = check.Text("name", "Supplier name", input.Name, true, 120),
                ContactPerson = check.Text("contact_person", "Contact person", input.ContactPerson, false, 120),
                Mobile = check.Mobile("mobile", "Mobile number", input.Mobile, false),
                Email = check.Email("email", "Email ID", input.Email, false),
                GstNumber = check.Gstin("gst_number", "GST number", input.GstNumber, false),
                Address = check.Text("address", "Address", input.Address, false, 500),
                CreditDays = check.Integer("credit_days", "Days given to pay", input.CreditDays, false,
                                           0, 0, 365).ToString(CultureInfo.InvariantCulture),
            };
        }
    }
}
