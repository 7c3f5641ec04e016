/*
 * Builds the plain-text WhatsApp messages for a bill, a distributor order, a refill prompt and a
 * payment-due reminder, and turns a mobile number plus a text into a wa.me link. The message
 * builders are independent of each other and only read the objects they are given. Money goes
 * through Money.Format and dates through Dates.Pretty, so amounts stay in paise and dates in their
 * stored form until printed. Link is the last step: it takes the finished text, clips it to
 * MaxText, escapes it and adds the number.
 */
using System;

namespace QuavaNex.Core
{
    /// <summary>
    /// WhatsApp is reached through wa.me links. A wa.me link opens in a browser, in desktop
    /// WhatsApp, or in the phone's WhatsApp app.
    /// </summary>
    public static class WhatsApp
    {
        /// <summary>Texts longer than this are clipped.</summary>
        public const int MaxText = 3500;

        /// <summary>A wa.me URL, or null when the mobile number is neither empty, 10 digits nor 91 + 10.</summary>
        public static string Link(string mobile, string text)
        {
            // Keeps only ASCII digits, so "+91 98765-43210" becomes "919876543210"; spaces,
            // dashes, brackets and the plus sign are dropped.
            System.Text.StringBuilder clean = new System.Text.StringBuilder();
            string raw = mobile ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c >= '0' && c <= '9') clean.Append(c);
            }
            string digits = clean.ToString();
            // A 12-digit number starting with 91 is taken as country code plus mobile, so
            // "919876543210" becomes "9876543210". An 11-digit number with a leading 0 is not
            // trimmed, so it returns null below.
            if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) digits = digits.Substring(2);
            if (digits.Length != 0 && digits.Length != 10) return null; // landlines cannot be reached
            text = text ?? "";
            // Clipping counts UTF-16 characters before escaping, so the finished URL can be
            // several times longer than MaxText.
            if (text.Length > MaxText) text = text.Substring(0, MaxText);
            // A 10-digit number is always sent with 91 in front; an empty number gives a link that
            // carries only the text and no recipient.
            return "https://wa.me/" + (digits.Length == 10 ? "91" + digits : "") + "?text=" + Uri.EscapeDataString(text);
        }

        /// <summary>The copy-able bill summary: items, quantities, net amounts and the header.</summary>
        public static string Bill(BillDetail detail, string storeName)
        {
            Bill bill = detail.Bill;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(storeName).Append('\n');
            sb.Append("Bill ").Append(bill.BillNo).Append(" · ").Append(Dates.Pretty(bill.CreatedAt)).Append('\n');
            sb.Append('\n');
            // Each item is one line, followed by an indented line of whichever counselling fields
            // are non-empty, joined by commas; an item with none of them gets no second line.
            foreach (BillItem item in detail.Items)
            {
                sb.Append(item.MedicineName).Append(" × ").Append(item.QtyLabel)
                  .Append(" — ").Append(Money.Format(item.NetPaise)).Append('\n');
                System.Collections.Generic.List<string> counsel = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(item.CounselWhen)) counsel.Add(item.CounselWhen);
                if (!string.IsNullOrEmpty(item.CounselTimes)) counsel.Add(item.CounselTimes);
                if (!string.IsNullOrEmpty(item.CounselHow)) counsel.Add(item.CounselHow);
                if (counsel.Count > 0) sb.Append("   ").Append(string.Join(", ", counsel)).Append('\n');
            }
            sb.Append('\n');
            sb.Append("Total: ").Append(Money.Format(bill.TotalPaise)).Append(" (").Append(bill.PaymentLabel).Append(")\n");
            // The credit line appears only when CreditPaise is above zero.
            if (bill.CreditPaise > 0) sb.Append("To be paid later: ").Append(Money.Format(bill.CreditPaise)).Append('\n');
            sb.Append("Thank you.");
            return sb.ToString();
        }

        /// <summary>What gets sent to a distributor: name, preferred pack, and suggested quantity.</summary>
        public static string Order(string storeName, System.Collections.Generic.IList<ProcurementLine> lines)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Order from ").Append(storeName).Append('\n').Append('\n');
            int shown = 0;
            foreach (ProcurementLine line in lines)
            {
                // Numbers count only the entries actually shown and use the invariant culture, so
                // quantities never get locale separators; the bracketed pack is left out when
                // empty, and Pack must not be null.
                string entry = (shown + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + line.Name + (line.Pack.Length > 0 ? " (" + line.Pack + ")" : "")
                               + " — " + line.Suggested.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
                // The first entry that would take the text past MaxText − 80 ends the list, and
                // later, shorter entries are not tried. For example, with 3,400 characters
                // written, a 30-character entry gives 3,430 > 3,420 and stops the loop.
                if (sb.Length + entry.Length > MaxText - 80) break; // leave room for the footer
                sb.Append(entry);
                shown++;
            }
            // Counts the lines that were not shown: with 120 lines and 95 shown, this writes "…
            // and 25 more".
            if (shown < lines.Count)
                sb.Append("… and ").Append((lines.Count - shown).ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" more. The full list follows as a file.\n");
            sb.Append('\n').Append("Please confirm what you can supply.");
            return sb.ToString();
        }

        /// <summary>
        /// A courteous prompt that something bought last time is probably running out.
        /// </summary>
        public static string Refill(string storeName, string customerName, System.Collections.Generic.IList<RefillRow> medicines)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Namaste ").Append(customerName).Append(",\n");
            sb.Append("this is ").Append(storeName).Append(". Going by your last purchase, ");
            // One medicine gets a single sentence. Any other count, including zero, takes the list
            // form, which for an empty list prints the heading with no rows.
            if (medicines.Count == 1)
                sb.Append(medicines[0].MedicineName).Append(" may be finishing around ").Append(Dates.Pretty(medicines[0].RunsOutOn)).Append(".\n");
            else
            {
                sb.Append("these may be finishing soon:\n");
                foreach (RefillRow row in medicines) sb.Append("- ").Append(row.MedicineName).Append(" (around ").Append(Dates.Pretty(row.RunsOutOn)).Append(")\n");
            }
            sb.Append("Shall we keep it ready for you? Please carry your prescription.");
            return sb.ToString();
        }

        /// <summary>A polite reminder of what is still due.</summary>
        public static string Due(string storeName, string customerName, long duePaise, string asOfDay)
        {
            return "Namaste " + customerName + ",\nthis is " + storeName + ". As of " + Dates.Pretty(asOfDay)
                   + ", " + Money.Format(duePaise) + " is pending on your account. You can pay at the shop by cash, UPI or card. Thank you.";
        }
    }
}
