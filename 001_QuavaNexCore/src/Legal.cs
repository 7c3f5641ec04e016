/*
 * The store's Privacy Policy and Terms of Use, version 2026-11 (the version AuthService records
 * when the owner accepts it at setup). The text says what this program really collects, keeps and
 * sends. It is held as heading and body pairs, paragraphs split by a blank line, for the UI's
 * policy box, and turned into a self-contained page (inline style only) for the browser link's
 * /legal and the desk's "Open in a new window".
 */
using System;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>
    /// The Privacy Policy (PART A) and Terms of Use (PART B).
    /// </summary>
    public static class Legal
    {
        /// <summary>The version AuthService records on acceptance.</summary>
        private const string Version = "2026-11";

        /// <summary>
        /// Sections as {heading, body}; headings starting "PART" open a part, and paragraphs in a
        /// body are split by a blank line.
        /// </summary>
        public static readonly string[][] PrivacySections =
        {
            new[] { @"PART A: PRIVACY POLICY",
                @"This Privacy Policy explains what QuavaNex, the pharmacy desk program, records about your store, your staff, your customers and your suppliers, where that information is kept, when any of it leaves the computer, and where it goes. It is written for the owner of the pharmacy who sets up the store in QuavaNex and accepts this policy on the registration screen.

In this policy, ""you"" means the pharmacy that uses QuavaNex and the people who use it on the pharmacy's behalf. ""We"" means the makers of QuavaNex, who provide the program, its updates and the QuavaNex cloud. The version of this policy is 2026-11, in force from 1 November 2026. QuavaNex records which version the owner accepted and when, and shows a notice on the home screen if a later version needs to be read." },
            new[] { @"1. Who is responsible for which information",
                @"Most of what QuavaNex holds is information about your customers, patients, doctors and suppliers that your pharmacy collects in the ordinary course of its business: bills, prescriptions, credit accounts and purchases. Your pharmacy decides what to collect and why, and is responsible for it under the law that applies to you, including the Digital Personal Data Protection Act, 2023, the Drugs and Cosmetics Act and Rules, and the GST law. QuavaNex is the tool in which you keep those records.

We are responsible for the small set of information that QuavaNex sends to the QuavaNex cloud, described in section 11, and for handling it as this policy says. We do not receive your bills, your customers' names or mobile numbers, or your prescriptions." },
            new[] { @"2. Where your information is kept",
                @"Everything you enter is kept in one database file, quavanex.db, in the QuavaNex data folder of the computer on which the store was registered (the main computer). On Windows that folder is QuavaNex inside your local application data folder. The folder also holds your automatic backups, the customer-app inbox, the updates folder, printed invoices and the files you export.

A few settings that belong to one computer rather than to the store are kept in a small file of their own outside the database: for example the address of the main computer on a second computer, the sharing code for other computers, and the key for AI reading of pack photos if you save one. Restoring a backup or erasing the store does not touch that file.

Removing QuavaNex with its uninstaller removes the program but deliberately leaves the data folder in place, so that uninstalling never destroys a pharmacy's records. If you want the records gone as well, use Erase this store in Settings first, or delete the data folder yourself." },
            new[] { @"3. The store and its owner",
                @"When you register the store, QuavaNex records the store's name, GST number, address, pharmacy council registration number and drug licence number, a photo of the drug licence, and optionally the store's logo and number of shelves. It records the owner's name, mobile number, e-mail address, an optional profile photo, and the time at which this policy was accepted.

If you choose to record the store's location, QuavaNex asks the computer's location service once and keeps the latitude, the longitude, the stated accuracy and the time they were recorded. It does not track location over time and never asks for it unless you press the button. You can change or clear the location in Settings.

Passwords are never stored. QuavaNex keeps a salted PBKDF2-SHA256 hash of each password, made with 120,000 iterations, from which the password cannot be read back. The owner's recovery key is kept the same way: only its hash is stored, and the key itself is shown once, for you to write down." },
            new[] { @"4. Staff logins",
                @"The owner can add staff logins. For each, QuavaNex keeps the name, the login ID, an optional mobile number, the password hash, whether the login is active, and when it was created. Each bill, payment, stock entry and other change records which login made it, so that the store's records show who did what.

Who is signed in is kept in memory only while the program runs; it is not written to the database. Signing out, changing a password or closing the program ends the session. After five wrong recovery-key attempts the recovery path is locked for fifteen minutes." },
            new[] { @"5. Customers and patients",
                @"A customer record is made when a bill names a customer. QuavaNex keeps the customer's name and mobile number, and optionally an address and notes that you add. It keeps the customer's bills, returns, credit dues and the payments received against them, so that a running account can be shown and dues can be collected. From the bills it works out which medicines a customer buys regularly and when a refill is likely to be due; this is calculated on your computer and is only shown to you.

A bill records the medicines sold with their batch numbers, expiry dates, prices, discounts and tax, the payment mode, the doctor's name when one is given, and any counselling instructions you add for the patient. If a customer gives a buyer's GST number for a business purchase, it is recorded on that bill." },
            new[] { @"6. Prescriptions and the Schedule H1 and X register",
                @"For medicines of Schedule H1 and Schedule X the law requires a pharmacy to keep a register. For those sales QuavaNex records the patient's name, address, age and gender, the prescribing doctor's name, address and registration number, the date of the prescription, whether a copy of the prescription was kept, and, where the prescription carries one, the type of identity document shown.

When an Aadhaar number is entered, QuavaNex keeps only its last four digits, masked as XXXX XXXX followed by those four digits. The full number is never stored or printed. The register can be viewed, printed and exported by you; it is not sent anywhere by QuavaNex." },
            new[] { @"7. Suppliers and purchases",
                @"For each supplier QuavaNex keeps the name, contact person, mobile number, e-mail address, GST number and address that you enter, together with the purchase bills, goods returned with their debit notes, and the payments you make. Purchase prices and margins stay on your computer: they are never part of anything QuavaNex sends out, including the customer-app listing." },
            new[] { @"8. Requests from the customer app",
                @"Customers may ask your store for medicines through the QuavaNex customer app. Such a request reaches your store as a small file placed in the inbox folder inside the data folder. QuavaNex reads each file and records the customer's name and mobile number, the medicine and quantity asked for, an optional address and note, and the order reference. A file that cannot be read is moved aside into a folder named rejected and is not imported.

You decide whether to accept, refuse or pass on each request; your answer and any note you write are kept with the request. Requests that are not answered in time are marked as timed out. QuavaNex itself does not send your answer back to the customer or to another pharmacy." },
            new[] { @"9. Backups, restore and erase",
                @"Once a day, when the home screen opens, QuavaNex copies the store's database into the backups folder inside the data folder and keeps the seven newest of these automatic copies. You can also save a backup to any place you choose. If you choose a folder outside the computer, such as a pen drive or a folder that a cloud drive service keeps in step, QuavaNex copies a backup there once a day and keeps the fourteen newest copies. A backup contains everything in the store, including customer and patient details, so keep such places as safe as the computer itself. Anything a cloud drive service does with the copies placed in its folder is governed by that service's own terms.

Before a backup is restored, and before the store is erased, QuavaNex keeps a copy of the store as it was, so that a mistake can be undone. Erasing asks for the owner's password and then removes the store's records from the computer; the safety copy stays in the backups folder until you delete it." },
            new[] { @"10. Other computers in the store and the browser link",
                @"If the owner turns on sharing, other computers in the same shop can work on the main computer's store over the local network. They must be given the sharing code, which is at least eight letters or digits long. The connection is encrypted with AES-256 and each message is checked with HMAC-SHA256, using keys derived from that code; the code itself is never sent. A second computer keeps no copy of the store: it reads and writes the main computer's records while it is connected.

If the owner turns on the browser link, phones and computers on the shop's own network can make bills, look up customers, scan barcodes and add stock in a web browser. The link only answers addresses on a private network, never the internet. A person must sign in with a QuavaNex login; a cookie keeps the browser signed in until it is signed out or has been idle for eight hours. After five wrong passwords from one address, that address must wait five minutes. The browser link uses the same records and the same rules as the desk." },
            new[] { @"11. The QuavaNex cloud",
                @"Each copy of QuavaNex joins the QuavaNex cloud so that its licence and subscription can be kept. To join, it sends an identifier made up at random for this copy, the version of QuavaNex, and the store's profile: the store name, GST number, address and drug licence number, the owner's name, mobile number and e-mail address, and the store's latitude and longitude if you recorded them.

Once joined, about every six hours it sends a short report: for each of the last seven days the number of bills and the totals of sales, GST, refunds and credit; the names of the twenty medicines sold most in the last thirty days with the number of packs sold; the number of products in stock; and the store's profile again, so that the cloud has current details. The report contains no customer, patient, doctor or supplier details, no bill contents, no purchase prices and no passwords.

The cloud answers with the state of your licence or subscription, the payments it has recorded, its own date and time, and sometimes a notice, an advert or news of a new version. QuavaNex keeps those answers in the store's settings so that the subscription screen can show them. We use what the cloud receives to run licences and subscriptions, to support you when you ask, and to understand how QuavaNex is used in aggregate. We do not sell it, and we do not share it with others except the companies that host the cloud for us, or where the law requires it." },
            new[] { @"12. Payments",
                @"When you pay for a subscription, QuavaNex asks the cloud for a payment page and opens it in your web browser. The payment itself is made on the payment company's page, under that company's terms and privacy policy; QuavaNex never sees or stores your card, bank or UPI details. While the page is open QuavaNex asks the cloud every few seconds whether the payment has arrived, for up to twenty minutes, and records the payment when the cloud confirms it." },
            new[] { @"13. Software updates",
                @"QuavaNex checks for a new version by reading a small file from the update address, which is the publisher's own unless the owner sets another in Settings; this request sends nothing about your store beyond what any web request carries. An update can also be placed in the updates folder. Before any installer is run, QuavaNex reads the whole file back and checks its SHA-256 fingerprint against the one announced for that version; an installer that does not match is refused and never run." },
            new[] { @"14. Reading pack photos",
                @"When you add a product from a photo of its pack, the photo is read on your own computer by a text recognition program, and the text is matched against the medicine list built into QuavaNex. Nothing leaves the computer for this.

If the owner saves a key for AI reading, the photo, reduced in size where needed, and the text already recognised from it are also sent over an encrypted connection to Anthropic, the company that provides the AI model, which returns what it reads on the pack. Photos of packs do not normally show anyone's personal details, but do not photograph prescriptions, bills or people for this purpose. What Anthropic does with what it receives is governed by its own terms and by your agreement with it for that key. The key is kept on that computer only, outside the store's database, and can be removed at any time; without it, nothing is sent." },
            new[] { @"15. WhatsApp messages",
                @"QuavaNex can prepare a WhatsApp message: a bill for a customer, a reminder of dues, a reminder that a refill is due, or an order list for a distributor. It does this by opening a WhatsApp link in your browser with the mobile number and the message filled in. Nothing is sent unless you press Send in WhatsApp yourself, and what WhatsApp does with the message is governed by its own terms." },
            new[] { @"16. Printing and saved files",
                @"To print an invoice or the Schedule register, QuavaNex writes the page as a file in the data folder and opens it in your web browser, from which you print. An invoice with counselling instructions carries a QR code of them so that the patient can read them on a phone; that code is made on your computer and contains only those instructions. Reports you export as CSV files are saved where you choose. These files stay on the computer until you delete them." },
            new[] { @"17. Adverts and notices",
                @"The home screen may show a notice or advert sent by the QuavaNex cloud, with a picture and a link. It is kept in the store's database until the next one replaces it. Opening its link is your choice; QuavaNex does not report to anyone whether a notice was seen or opened." },
            new[] { @"18. What QuavaNex does not do",
                @"QuavaNex does not send your customers' or patients' details, your bills, your purchase prices or your registers to us or to anyone else. It contains no advertising trackers and does not collect analytics about which screens you use. It does not use the camera, the microphone or the location service except when you press the button that asks for them. It does not send messages on your behalf." },
            new[] { @"19. How long information is kept",
                @"Records stay in the store until you delete them or erase the store, because a pharmacy has to keep its sales, purchase and Schedule records for the periods the law sets, and must decide those periods for itself. Automatic backups are kept as described in section 9. The cloud keeps what it receives for as long as your copy is linked to it and for as long afterwards as we need it for accounts, disputes and the law." },
            new[] { @"20. Security",
                @"The store's records are protected in the first place by the security of the computer they are on: use a Windows login with a password, keep the computer updated, and protect backups outside it. Within QuavaNex, every screen needs a login, most changes can be made only by the owner, passwords and recovery keys are stored only as hashes, traffic between computers in the shop is encrypted, and the browser link does not answer the internet. Connections to the QuavaNex cloud and to Anthropic use HTTPS. No system is perfectly secure; if you believe your records have been exposed, change the passwords and the sharing code and tell us." },
            new[] { @"21. Your choices and the rights of the people in your records",
                @"You can correct your store's and the owner's details in Settings at any time, turn sharing and the browser link off, remove the AI key, and set or clear the off-site folder. Customers, patients and suppliers whose details you keep may ask your pharmacy to see or correct them; the customer screen lets you correct a customer's name, address and notes. Where the law requires you to keep a record, such as a bill or a Schedule register entry, it may not be deleted on request, and QuavaNex does not allow a saved bill to be removed.

To ask about the information the QuavaNex cloud holds about your store, or to ask for it to be corrected or deleted when your copy is no longer linked, write to us through the contact details given with your subscription." },
            new[] { @"22. Children",
                @"QuavaNex is a tool for pharmacies and their staff, not for children. A pharmacy may record a child as a patient when it dispenses medicine for that child; the pharmacy is then responsible for doing so as the law requires, usually with the details of the parent or guardian who buys the medicine." },
            new[] { @"23. Changes to this policy",
                @"If QuavaNex begins to collect or send anything not described here, we will change this policy before it does, give the new version a new number, and ask the owner to read and accept it; until then the home screen shows a notice. Small corrections that do not change what is collected or sent may be made without a new acceptance." },
            new[] { @"PART B: TERMS OF USE",
                @"These Terms of Use are the agreement between your pharmacy and us about the use of QuavaNex. By registering the store and accepting them, the owner agrees to them on the pharmacy's behalf and confirms that they may do so." },
            new[] { @"1. Your licence to use QuavaNex",
                @"We grant your pharmacy a non-exclusive, non-transferable licence to install and use QuavaNex for the business of the registered store, on its main computer and on the other computers and browsers in the same shop that connect to it, for as long as your trial or subscription is in force. You may not copy, resell, rent or sublicense QuavaNex, nor try to get around its licence, trial or subscription checks, nor take it apart except where the law allows that despite this term. QuavaNex and everything in it remain ours or our licensors'." },
            new[] { @"2. Trial, subscription and paused billing",
                @"A new copy may be used free of charge for a trial period. A copy that has never reached the QuavaNex cloud may make bills for thirty days from its first use; after that, new bills are paused until it joins. Once joined, the cloud tells QuavaNex the state of your trial or subscription. When a trial or subscription ends and any grace period has passed, or if a subscription is suspended, making new bills is paused until it is renewed.

A pause only stops new bills. Your records, reports, GST working, returns, backups and exports stay open, so that you can always reach and take away your own data. The date QuavaNex uses for these checks never moves backwards, so changing the computer's clock does not extend a trial or a subscription. Prices, billing periods and the payment methods available are those shown on the subscription screen when you pay. Payments are not refundable except where the law requires or where we say otherwise in writing." },
            new[] { @"3. Your responsibilities as a pharmacy",
                @"You are responsible for running your pharmacy lawfully, and QuavaNex does not do that for you. In particular, you remain responsible for holding a valid drug licence and registration, dispensing prescription medicines only against a valid prescription, keeping the registers the Drugs and Cosmetics Rules require, charging the correct GST and filing your returns, and keeping your records for as long as the law requires.

QuavaNex helps with these tasks: it refuses to sell expired batches, asks for patient and doctor details for Schedule H1 and X medicines, keeps a register you can print, and prepares GST working and CSV files. These are aids, not a guarantee of compliance. Check what QuavaNex prepares before you rely on it, particularly GST figures before filing, and keep the rates, HSN codes and schedules of your products correct, because QuavaNex calculates from what you enter." },
            new[] { @"4. Information about medicines and counselling",
                @"The medicine list built into QuavaNex, the suggestions it makes while you type, the counselling instructions it offers, and anything read from a pack photo by text recognition or by AI are conveniences to save typing. They may be incomplete or wrong. They are not medical advice and do not replace the professional judgement of the pharmacist. Always check the name, strength, batch, expiry and price against the pack itself, and check counselling instructions before giving them to a patient." },
            new[] { @"5. Your data and backups",
                @"The records you keep in QuavaNex are yours. You may export them, back them up and take them away at any time, including while billing is paused. Because they are kept on your computer, their safety depends on you: keep backups outside the computer, check from time to time that a backup can be restored, and protect the computer and its Windows login. We are not responsible for records lost through the failure, theft or damage of your computer or storage, or through a backup that was not made." },
            new[] { @"6. Logins and access",
                @"You are responsible for who has a login to your store and for what is done with it. Give each person their own login, keep passwords and the recovery key private, deactivate the logins of people who leave, and keep the sharing code for other computers known only to those who need it. Turn the browser link on only on a network you trust." },
            new[] { @"7. Services of other companies",
                @"Some things QuavaNex offers rely on services of other companies: WhatsApp for messages, Anthropic for AI reading of pack photos, a payment company for subscription payments, and any cloud drive service whose folder you choose for off-site copies. Your use of those services is governed by their own terms, and we are not responsible for them or for their availability. You are responsible for any charges an AI key or other service incurs." },
            new[] { @"8. Updates",
                @"We may release new versions of QuavaNex to fix faults, keep up with changes in the law or add features. Updates are installed only after their fingerprint has been checked, and automatic installation can be turned off by the owner. Some updates may be needed for QuavaNex to keep working with the cloud or to keep its calculations in line with the law; we may stop supporting versions that are very old." },
            new[] { @"9. Acceptable use",
                @"Use QuavaNex only for the lawful business of your pharmacy. Do not use it to sell medicines without the licences and prescriptions the law requires, to keep false records, to send messages that customers have not agreed to receive, or to interfere with the QuavaNex cloud or other users of it. We may suspend a copy's link to the cloud if it is used in any of these ways." },
            new[] { @"10. No warranty",
                @"QuavaNex is provided as it is. We work to make it correct and reliable, but we do not promise that it will be free of faults, that it will always be available, or that it suits every purpose. To the extent the law allows, we exclude warranties that are not written in these terms." },
            new[] { @"11. Limitation of liability",
                @"To the extent the law allows, we are not liable for indirect or consequential loss, such as lost profits, lost business, penalties or the cost of rebuilding records, arising from the use of QuavaNex or from being unable to use it. Our total liability to your pharmacy for anything arising from QuavaNex in any twelve months is limited to the subscription fees you paid us in those twelve months. Nothing in these terms limits liability that the law does not allow to be limited." },
            new[] { @"12. Ending the agreement",
                @"You may stop using QuavaNex at any time; removing the program keeps your data folder, and your records stay readable by the version you have. We may end a subscription that is not paid, or a licence that is used against these terms, after telling you. When a subscription ends, the rules in section 2 apply and your data remains available to you." },
            new[] { @"13. Law and disputes",
                @"These terms are governed by the laws of India. Any dispute that cannot be settled by discussion will be decided by the courts that have jurisdiction over our registered office, unless the law gives you the right to go to another court." },
            new[] { @"14. Changes to these terms",
                @"We may change these terms. A change that affects your rights will be given a new version number, shown to the owner with a notice, and take effect when the owner accepts it or when the subscription is next renewed. The version you accepted applies until then." },
            new[] { @"15. Contact",
                @"Questions about this policy, these terms, your subscription or the information the QuavaNex cloud holds about your store can be sent to us through the contact details given on the subscription screen and with your invoice for the subscription. Questions from your customers about their own records are for your pharmacy to answer, and QuavaNex gives you the screens to look them up." },
        };

        /// <summary>
        /// The whole text as one page with inline style only: no scripts, no outside resources.
        /// storeName, when given, names the store the policy is for.
        /// </summary>
        public static string PrivacyHtml(string storeName = null)
        {
            // A null, empty or whitespace-only name falls back to "this pharmacy"; any other name
            // is trimmed first, so "  Sri Medicals " becomes "Sri Medicals". The result goes into
            // both the page title and the meta line, each time through TextUtil.Html.
            string store = string.IsNullOrWhiteSpace(storeName) ? "this pharmacy" : storeName.Trim();
            // The whole page is built in this one builder and returned as a string at the end;
            // nothing is written to disk here.
            StringBuilder html = new StringBuilder();
            // The head carries the charset, the viewport, a title naming the store and one inline
            // style block, with no script or outside resource added. The meta line takes its
            // version from the Version constant and a fixed in-force date. These are separate from
            // the section bodies, which state the version in their own words, so changing Version
            // alone leaves those sentences as they were.
            html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
                .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
                .Append("<title>Privacy Policy and Terms of Use - ").Append(TextUtil.Html(store)).Append("</title>\n")
                .Append("<style>body{font-family:Segoe UI,Arial,sans-serif;max-width:46em;margin:2em auto;padding:0 1em;line-height:1.55;color:#1d2733}")
                .Append("h1{font-size:1.5em}h2{font-size:1.25em;margin-top:2em;border-bottom:1px solid #ccd}h3{font-size:1.05em;margin-top:1.4em}")
                .Append(".meta{color:#5a6572;font-size:.9em}</style>\n</head>\n<body>\n")
                .Append("<h1>Privacy Policy and Terms of Use</h1>\n")
                .Append("<p class=\"meta\">For ").Append(TextUtil.Html(store))
                .Append(", using QuavaNex. Version ").Append(Version).Append(", in force from 1 November 2026.</p>\n");
            // Sections are written in array order, so the page follows PrivacySections exactly:
            // PART A, its numbered sections, then PART B and its own numbering.
            foreach (string[] section in PrivacySections)
            {
                // The check is ordinal and case-sensitive. "PART A: PRIVACY POLICY" and "PART B:
                // TERMS OF USE" become h2, and every numbered heading becomes h3. A heading
                // written as "Part C" would be styled as an ordinary section.
                bool part = section[0].StartsWith("PART", StringComparison.Ordinal);
                // Each heading passes through TextUtil.Html before it is placed between its h2 or
                // h3 tags, in the same way as the store name and the paragraphs.
                html.Append(part ? "<h2>" : "<h3>").Append(TextUtil.Html(section[0])).Append(part ? "</h2>\n" : "</h3>\n");
                // Paragraphs are split only at two consecutive LF characters, and a body without
                // such a pair becomes a single paragraph. RemoveEmptyEntries drops empty pieces,
                // so a body that starts or ends with a blank line adds no empty p element. Single
                // line breaks inside a paragraph stay in its text.
                foreach (string paragraph in section[1].Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                    html.Append("<p>").Append(TextUtil.Html(paragraph)).Append("</p>\n");
            }
            // Closing body and html ends the page. The returned text is complete and
            // self-contained, usable both by the browser link's /legal page and by the desk's
            // separate window.
            return html.Append("</body>\n</html>\n").ToString();
        }

        /// <summary>Words in the headings and bodies, counted at white space.</summary>
        public static int WordCount()
        {
            // The count covers the headings as well as the bodies, so "PART A: PRIVACY POLICY"
            // adds 4.
            int words = 0;
            // Every section is counted in order, and the two parts are not told apart.
            foreach (string[] section in PrivacySections)
            {
                // A null separator array splits at any white space, and RemoveEmptyEntries makes a
                // run of spaces or line breaks count as one gap. Anything between gaps is a word,
                // so "1. Who is responsible for which information" counts 7, with "1." counted as
                // a word.
                words += section[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
                // Paragraph breaks in a body are just white space here, so they add no words.
                // "a\n\nb" counts 2.
                words += section[1].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            }
            // This is the sum over all headings and bodies. It comes only from PrivacySections, so
            // the title, meta line and store name that PrivacyHtml adds are not counted.
            return words;
        }
    }
}
