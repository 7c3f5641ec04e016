/*
 * Reads customer cards, credit dues and a running account from the bills, bill_returns,
 * customer_payments and medicine_requests tables, and writes only payments and edits to name,
 * address and notes. Every public method calls RequireUser before touching the database. Most
 * reads share CustomerStatsSql, with a WHERE fragment dropped into {0}, so one set of card totals
 * and one definition of due serves single lookups, lists and the dues screen. RecordPayment checks
 * the due and inserts the payment inside one transaction, and Ledger rebuilds the balance entry by
 * entry from the same three sources that due is computed from.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core;

/// <summary>
/// Customers: they exist because a bill or a walk-in enquiry named them, so
/// reads work for anyone who is signed in, and the only writes are correcting
/// a customer's details and taking money off a credit bill. Mobile is the key
/// and never changes afterwards.
/// </summary>
public sealed class CustomerService
{
    /// <summary>Card totals for one or all customers. Every bill is counted
    /// here: activity means a customer rang, not that a sale was kept.</summary>
    private const string CustomerStatsSql = @"
SELECT c.*, COUNT(b.id) AS bill_count, COALESCE(SUM(b.total_paise), 0) AS total_spent_paise,
       MAX(b.created_at) AS last_visit,
       (COALESCE((SELECT SUM(cb.credit_paise) FROM bills cb WHERE cb.customer_id = c.id), 0)
        - COALESCE((SELECT SUM(cr.refund_paise) FROM bill_returns cr JOIN bills rb ON rb.id = cr.bill_id
                     WHERE rb.customer_id = c.id AND cr.refund_mode = 'credit'), 0)
        - COALESCE((SELECT SUM(cp.amount_paise) FROM customer_payments cp WHERE cp.customer_id = c.id), 0)) AS due_paise,
       (SELECT MAX(cp.created_at) FROM customer_payments cp WHERE cp.customer_id = c.id) AS last_payment
  FROM customers c
  LEFT JOIN bills b ON b.customer_id = c.id
 WHERE {0}
 GROUP BY c.id";

    /// <summary>
    /// Supplies the signed-in check, the database and the clock (Now) that stamps payments and
    /// edits.
    /// </summary>
    readonly AppServices app;

    /// <summary>Their running tab: what they have had on credit, less what
    /// they have brought back and less what they have paid.</summary>
    public long Due(long customerId)
    {
        app.RequireUser();
        // Because due_paise comes from the shared stats query, this is the same figure the lists
        // show. It is built from correlated subqueries rather than from the joined bills rows,
        // since summing over that LEFT JOIN would repeat each payment once per bill.
        Row balance = app.Db.QueryOne(string.Format(CustomerStatsSql, "c.id = ?"), customerId)
            ?? throw AppException.NotFound("Customer not found.");
        return balance.Long("due_paise");
    }

    /// <summary>Everyone who owes a rupee, largest debt first, for the counter
    /// "who owes you" screen. The cap is there because a chemist with a
    /// thousand tabs has a list the screen lets you search rather than a
    /// different problem.</summary>
    public List<Customer> WithDues()
    {
        app.RequireUser();
        List<Customer> owing = new();
        // HAVING filters on the computed alias, and "<> 0" also keeps customers whose due is
        // negative, so they land at the end after every positive debt.
        foreach (Row row in app.Db.Query(
            string.Format(CustomerStatsSql, "1 = 1") + " HAVING due_paise <> 0 ORDER BY due_paise DESC, c.name LIMIT 1000"))
            owing.Add(Customer.FromRow(row));
        return owing;
    }

    /// <summary>Money handed over against what is owed. Paying more than is
    /// owed is refused rather than quietly made credit: what they put on the
    /// counter is cash on the drawer, and how much of it is ours is clear
    /// before they put it down rather than something reconciled afterwards.</summary>
    public long RecordPayment(long customerId, CustomerPaymentInput input)
    {
        // The input is validated before any transaction opens, so a bad amount, mode or note never
        // reaches the database.
        UserInfo user = app.RequireUser();
        input ??= new CustomerPaymentInput();
        Check check = new("");
        long amount = check.Money("amount", "Amount", input.Amount, true, false);
        string mode = check.Choice("mode", "Paid by", input.Mode, PaymentModes.All, "cash");
        string note = check.Text("note", "Note", input.Note, false, 200);

        return app.Db.InTransaction(() =>
        {
            // Due is read inside the same transaction as the insert, so the limit being checked is
            // the one the payment is written against. For example, with 15000 paise owed, 20000 is
            // refused and 15000 brings the due to zero.
            long due = Due(customerId);
            // Owing nothing is reported as a conflict, while asking to pay more than is owed is
            // reported as invalid input.
            if (due <= 0)
                throw check.Fail("amount", "This customer owes nothing.", ErrorKind.Conflict);
            if (amount > due)
                throw check.Fail("amount", $"This customer owes {Money.Format(due)}. Enter that or less.", ErrorKind.Invalid);
            return app.Db.Insert(
                "INSERT INTO customer_payments (customer_id, amount_paise, mode, note, user_id, created_at) " +
                "VALUES (?, ?, ?, ?, ?, ?)",
                customerId, amount, mode, note, user.Id, app.Now);
        });
    }

    /// <summary>Their running account, oldest first, with what is owed after
    /// each entry. A bill with nothing owed on it is left out, so the book
    /// shows only money that actually moved.</summary>
    public List<LedgerEntry> Ledger(long customerId)
    {
        app.RequireUser();
        Db db = app.Db;
        // Checking that the customer exists first means an unknown id raises NotFound instead of
        // returning an empty book.
        if (db.QueryOne("SELECT id FROM customers WHERE id = ?", customerId) == null)
            throw AppException.NotFound("Customer not found.");
        List<LedgerEntry> entries = new();
        foreach (Row bill in db.Query(
            "SELECT id, bill_no, total_paise, credit_paise, payment_mode, created_at FROM bills " +
            "WHERE customer_id = ? AND credit_paise > 0", customerId))
        {
            // This is the part of the bill settled at the counter. A total of 50000 with 30000 on
            // credit gives onTap 20000, so the note reads "Bill of …, … paid by cash". When the
            // whole bill went on credit, onTap is 0 and the note stays empty.
            long onTap = bill.Long("total_paise") - bill.Long("credit_paise");
            entries.Add(new LedgerEntry
            {
                At = bill.Text("created_at"), Kind = "bill", Reference = bill.Text("bill_no"),
                Note = onTap > 0 ? $"Bill of {Money.Format(bill.Long("total_paise"))}, " +
                    $"{Money.Format(onTap)} paid by {PaymentModes.Label(bill.Text("payment_mode")).ToLowerInvariant()}" : "",
                OwedPaise = bill.Long("credit_paise"), BillId = bill.Long("id"),
            });
        }
        // Only returns refunded to credit reduce what is owed. They count as paid, matching the
        // subtraction in CustomerStatsSql.
        foreach (Row refund in db.Query(
            "SELECT r.return_no, r.refund_paise, r.created_at, r.bill_id, b.bill_no " +
            "FROM bill_returns r JOIN bills b ON b.id = r.bill_id " +
            "WHERE b.customer_id = ? AND r.refund_mode = 'credit' AND r.refund_paise > 0", customerId))
        {
            entries.Add(new LedgerEntry
            {
                At = refund.Text("created_at"), Kind = "return", Reference = refund.Text("return_no"),
                Note = "Return against " + refund.Text("bill_no"), PaidPaise = refund.Long("refund_paise"),
                BillId = refund.Long("bill_id"),
            });
        }
        // For payments, Reference holds the label of the payment mode, because a payment has no
        // document number.
        foreach (Row paid in db.Query(
            "SELECT amount_paise, mode, note, created_at FROM customer_payments WHERE customer_id = ?", customerId))
        {
            entries.Add(new LedgerEntry
            {
                At = paid.Text("created_at"), Kind = "payment", Reference = PaymentModes.Label(paid.Text("mode")),
                Note = paid.Text("note"), PaidPaise = paid.Long("amount_paise"),
            });
        }
        // Same instant means the bill before the payment against it, or the
        // running total briefly shows more once they have paid than when they bought.
        entries.Sort((a, b) =>
        {
            // Ordering is by the text of created_at, so it follows time only while those strings
            // have a fixed, sortable form.
            int byTime = string.CompareOrdinal(a.At, b.At);
            return byTime != 0 ? byTime : b.OwedPaise.CompareTo(a.OwedPaise);
        });
        // Example: a bill on credit for 500 and then a payment of 200 give balances of 500 and
        // then 300. The last balance is the running due.
        long balance = 0;
        foreach (LedgerEntry entry in entries)
        {
            balance += entry.OwedPaise - entry.PaidPaise;
            entry.BalancePaise = balance;
        }
        return entries;
    }

    internal CustomerService(AppServices app) => this.app = app;

    /// <summary>Everyone the store has met, most recent first.</summary>
    public List<Customer> List(string? search = null)
    {
        app.RequireUser();
        // A null or blank search lists everyone with no filter.
        string query = (search ?? "").Trim();
        string where = "1 = 1";
        object[] args = Array.Empty<object>();
        if (query.Length > 0)
        {
            where = "(c.name LIKE ?1 ESCAPE '\\' OR c.mobile LIKE ?1 ESCAPE '\\')";
            args = new object[] { TextUtil.Contains(query) };
        }
        List<Customer> customers = new();
        foreach (Row row in app.Db.Query(
            string.Format(CustomerStatsSql, where) + " ORDER BY last_visit DESC NULLS LAST, c.name LIMIT 500", args))
            customers.Add(Customer.FromRow(row));
        return customers;
    }

    /// <summary>One customer by mobile, or null if no bill or request has
    /// named that number. The counter calls this as the mobile is typed;
    /// null means the screen starts a new card instead of failing.</summary>
    public Customer? Lookup(string mobile)
    {
        app.RequireUser();
        Check check = new("");
        // The value returned by Check.Mobile is what gets matched, not the raw typed text.
        string digits = check.Mobile("mobile", "Mobile number", mobile, true);
        Row? row = app.Db.QueryOne(string.Format(CustomerStatsSql, "c.mobile = ?"), digits);
        return row == null ? null : Customer.FromRow(row);
    }

    /// <summary>The card: identity, every bill, what they keep asking for,
    /// and the requests taken against their number.</summary>
    public CustomerDetail Get(long id)
    {
        app.RequireUser();
        Row? row = app.Db.QueryOne(string.Format(CustomerStatsSql, "c.id = ?"), id);
        if (row == null) throw AppException.NotFound("Customer not found.");
        CustomerDetail detail = new() { Customer = Customer.FromRow(row) };
        // Only the newest 200 bills by id are loaded. units adds up the item quantities on each
        // bill.
        foreach (Row bill in app.Db.Query(
            "SELECT id, bill_no, doctor_name, payment_mode, total_paise, credit_paise, created_at, " +
            "(SELECT COALESCE(SUM(qty), 0) FROM bill_items WHERE bill_id = bills.id) AS units " +
            "FROM bills WHERE customer_id = ? ORDER BY id DESC LIMIT 200", id))
            detail.Bills.Add(Bill.FromRow(bill));
        // What they keep buying, read off the bills themselves: the table
        // learns from every sale it is typed in without anyone filing it.
        // Loose units come out as whole packs, rounded up.
        foreach (Row item in app.Db.Query(
            "SELECT i.medicine_id, i.medicine_name, i.pack, i.schedule, " +
            "CAST(ROUND(SUM(CASE WHEN i.sold_loose = 1 THEN i.qty * 1.0 / i.units_per_pack ELSE i.qty END) + 0.4999) AS INTEGER) AS qty, " +
            "COUNT(DISTINCT i.bill_id) AS times, MAX(b.created_at) AS last_bought " +
            "FROM bill_items i JOIN bills b ON b.id = i.bill_id " +
            "WHERE b.customer_id = ? " +
            "GROUP BY i.medicine_id ORDER BY last_bought DESC, i.medicine_name", id))
            detail.Medicines.Add(CustomerMedicine.FromRow(item));
        // By number rather than customer_id: a request taken before this
        // card existed still belongs to whoever now owns the number.
        foreach (Row request in app.Db.Query(
            "SELECT * FROM medicine_requests WHERE mobile = ? ORDER BY id DESC LIMIT 50", detail.Customer.Mobile))
            detail.Requests.Add(MedicineRequest.FromRow(request));
        return detail;
    }

    /// <summary>
    /// Edits only name, address and notes, and leaves the mobile untouched. The existence check
    /// comes before validation, so an unknown id reports NotFound even when the input is also
    /// invalid. A name is required and is limited to 120 characters, and each update stamps
    /// updated_at.
    /// </summary>
    public void Update(long id, CustomerUpdateInput input)
    {
        app.RequireUser();
        if (app.Db.QueryOne("SELECT id FROM customers WHERE id = ?", id) == null)
            throw AppException.NotFound("Customer not found.");
        input ??= new CustomerUpdateInput();
        Check check = new("");
        string name = check.Text("name", "Name", input.Name, true, 120);
        string address = check.Text("address", "Address", input.Address, false, 500);
        string notes = check.Text("notes", "Notes", input.Notes, false, 1000);
        app.Db.Execute("UPDATE customers SET name = ?, address = ?, notes = ?, updated_at = ? WHERE id = ?",
            name, address, notes, app.Now, id);
    }
}
