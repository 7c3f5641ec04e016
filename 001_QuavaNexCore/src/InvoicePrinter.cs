/*
 * Turns one bill's details into a complete HTML tax invoice page, with both stylesheets inlined
 * and a script that opens the print dialog once the page has loaded. Html replaces any missing
 * part of the detail with an empty default, then calls the section writers in page order, and each
 * writer appends markup to one shared StringBuilder. Every value taken from the bill or store
 * passes through E before it is written. The fixed stylesheet, the brand mark SVG and the QR code
 * SVG are appended as they are. Money arrives as whole paise and rates as basis points, and Money,
 * Dates and AmountWords turn them into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>
    /// A printable GST tax invoice for a bill, as one self-contained HTML page that
    /// prints itself once it has loaded.
    /// </summary>
    internal static class InvoicePrinter
    {
        /// <summary>
        /// Everything about how the page is laid out, on paper and on screen.
        /// </summary>
        private const string Style =
            // ---- on paper ----------------------------------------------------------------
            "\n" +
            "@page { size: A4 portrait; margin: 12mm; }\n" +
            "* { box-sizing: border-box; }\n" +
            "html, body { margin: 0; padding: 0; }\n" +
            "body {\n" +
            "  font-family: 'Segoe UI', 'Noto Sans', Roboto, 'Helvetica Neue', Arial, sans-serif;\n" +
            "  font-size: 10.5pt; line-height: 1.4; color: #1c2a2b; background: #e9efee;\n" +
            "  -webkit-print-color-adjust: exact; print-color-adjust: exact;\n" +
            "}\n" +
            ".sheet {\n" +
            "  max-width: 190mm; margin: 10mm auto; padding: 10mm 11mm 9mm; background: #fff;\n" +
            "  border-top: 5px solid #0f766e; border-radius: 3px; box-shadow: 0 4px 18px rgba(15, 50, 48, .14);\n" +
            "}\n" +
            ".top { display: flex; justify-content: space-between; align-items: flex-start; gap: 8mm;\n" +
            "  padding-bottom: 4mm; border-bottom: 1.5px solid #0f766e; }\n" +
            ".brand { display: flex; gap: 4mm; align-items: flex-start; min-width: 0; }\n" +
            ".logo { width: 20mm; height: 20mm; object-fit: contain; flex: none; }\n" +
            ".store { font-size: 17pt; font-weight: 700; color: #0f5f59; line-height: 1.15; letter-spacing: .2px; }\n" +
            ".address { margin-top: 1mm; color: #3d4f50; white-space: pre-line; }\n" +
            ".ids { margin-top: 1.5mm; display: flex; flex-wrap: wrap; gap: .6mm 5mm; font-size: 8.8pt; color: #3d4f50; }\n" +
            ".ids b { color: #1c2a2b; font-weight: 600; }\n" +
            ".doc { text-align: right; flex: none; }\n" +
            ".doc-title { display: inline-block; font-size: 12.5pt; font-weight: 700; letter-spacing: 2.5px;\n" +
            "  color: #fff; background: #0f766e; padding: 1.2mm 3.5mm; border-radius: 2px; }\n" +
            ".doc-sub { font-size: 7.8pt; color: #5d6f70; margin-top: .8mm; letter-spacing: .3px; }\n" +
            // margin-left:auto settles the table against the right edge of the header block.
            ".meta { margin-top: 2.5mm; margin-left: auto; border-collapse: collapse; font-size: 9.5pt; }\n" +
            ".meta th { text-align: left; font-weight: 400; color: #5d6f70; padding: .3mm 3mm .3mm 0; white-space: nowrap; }\n" +
            ".meta td { text-align: right; font-weight: 600; padding: .3mm 0; white-space: nowrap; }\n" +
            ".parties { display: flex; gap: 3mm; margin: 4mm 0; }\n" +
            ".party { flex: 1 1 0; background: #f2f7f6; border: 1px solid #d7e5e3; border-radius: 3px; padding: 2mm 3mm; min-width: 0; }\n" +
            ".label { font-size: 7.6pt; text-transform: uppercase; letter-spacing: .8px; color: #5d6f70; }\n" +
            ".value { font-size: 11pt; font-weight: 600; overflow-wrap: anywhere; }\n" +
            ".sub { font-size: 9pt; color: #3d4f50; }\n" +
            "table.items { width: 100%; border-collapse: collapse; font-size: 9.3pt; }\n" +
            ".items thead th { background: #0f766e; color: #fff; font-weight: 600; font-size: 8.4pt; text-transform: uppercase;\n" +
            "  letter-spacing: .4px; padding: 1.6mm 1.5mm; text-align: left; white-space: nowrap; }\n" +
            ".items td { padding: 1.5mm 1.5mm; border-bottom: 1px solid #e1eae9; vertical-align: top; }\n" +
            ".items tbody tr:nth-child(even) td { background: #f7fbfa; }\n" +
            ".items tfoot td { border-bottom: 0; border-top: 1.5px solid #0f766e; font-weight: 600; padding-top: 1.8mm; }\n" +
            ".items .n, .items .num { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }\n" +
            ".items .n { color: #5d6f70; width: 1%; }\n" +
            ".items .code { white-space: nowrap; }\n" +
            ".med { font-weight: 600; }\n" +
            ".pack { font-size: 8.3pt; color: #5d6f70; }\n" +
            // amber = dispensing attention, without reading as an error
            ".sch { display: inline-block; margin-left: 1.5mm; padding: 0 1.2mm; border: 1px solid #b4481f; border-radius: 2px;\n" +
            "  color: #b4481f; font-size: 7.2pt; font-weight: 700; vertical-align: 1px; }\n" +
            ".summary { display: flex; gap: 6mm; align-items: flex-start; margin-top: 4mm; page-break-inside: avoid; break-inside: avoid; }\n" +
            ".summary-left { flex: 1 1 auto; min-width: 0; }\n" +
            "table.gst { width: 100%; border-collapse: collapse; font-size: 8.6pt; }\n" +
            ".gst caption { text-align: left; font-size: 7.6pt; text-transform: uppercase; letter-spacing: .8px; color: #5d6f70; padding-bottom: 1mm; }\n" +
            ".gst th { background: #e3efed; font-weight: 600; padding: 1mm 1.5mm; text-align: right; white-space: nowrap; }\n" +
            ".gst td { padding: .9mm 1.5mm; text-align: right; border-bottom: 1px solid #e1eae9; white-space: nowrap; font-variant-numeric: tabular-nums; }\n" +
            ".gst th:first-child, .gst td:first-child { text-align: left; }\n" +
            ".gst tfoot td { font-weight: 600; border-bottom: 0; }\n" +
            ".words { margin-top: 3mm; padding: 2mm 3mm; border-left: 3px solid #0f766e; background: #f2f7f6; font-size: 9.3pt; }\n" +
            ".words .text { font-weight: 600; }\n" +
            "table.totals { flex: none; width: 70mm; border-collapse: collapse; font-size: 9.8pt; }\n" +
            ".totals th { text-align: left; font-weight: 400; color: #3d4f50; padding: .9mm 0; }\n" +
            ".totals td { text-align: right; padding: .9mm 0; white-space: nowrap; font-variant-numeric: tabular-nums; }\n" +
            ".totals tr.grand th, .totals tr.grand td { font-size: 13pt; font-weight: 700; color: #0f5f59;\n" +
            "  border-top: 1.5px solid #0f766e; padding-top: 1.8mm; }\n" +
            ".paid { font-size: 8.6pt; color: #5d6f70; text-align: right; }\n" +
            ".foot { display: flex; justify-content: space-between; align-items: flex-end; gap: 8mm; margin-top: 7mm;\n" +
            "  padding-top: 3mm; border-top: 1px dashed #b9cbc9; page-break-inside: avoid; break-inside: avoid; }\n" +
            ".wish { font-size: 13pt; font-weight: 600; color: #0f766e; }\n" +
            ".powered { display: flex; align-items: center; justify-content: center; gap: 1.5mm; margin-top: 5mm;\n" +
            "  font-size: 7.6pt; color: #7a8a89; }\n" +
            ".note { font-size: 8.2pt; color: #5d6f70; margin-top: .8mm; }\n" +
            ".sign { text-align: center; min-width: 55mm; font-size: 8.8pt; color: #3d4f50; }\n" +
            ".sign .line { border-top: 1px solid #1c2a2b; margin: 12mm 0 1mm; }\n" +
            ".sign .for { font-weight: 600; color: #1c2a2b; }\n" +
            // In print: no screen chrome, and keep rows together.
            "@media print {\n" +
            "  body { background: #fff; }\n" +
            "  .sheet { margin: 0; max-width: none; padding: 0; border-top: 0; border-radius: 0; box-shadow: none; }\n" +
            "  .items thead { display: table-header-group; }\n" +
            "  .items tr { page-break-inside: avoid; break-inside: avoid; }\n" +
            "}\n" +
            // ---- on screen, on a phone ---------------------------------------------------
            // Below 150mm of page the sheet is scaled down and its side-by-side blocks are
            // wrapped or stacked to fit. Print is a different path and untouched.
            "@media (max-width: 150mm) {\n" +
            "  body { font-size: 8.8pt; }\n" +
            "  .sheet { padding: 5mm; }\n" +
            "  .top { gap: 4mm; }\n" +
            "  .logo { width: 14mm; height: 14mm; }\n" +
            "  .store { font-size: 13.5pt; }\n" +
            "  .ids { font-size: 7.6pt; }\n" +
            "  .doc-title { font-size: 10pt; letter-spacing: 1.5px; }\n" +
            "  .meta { font-size: 8.2pt; }\n" +
            "  .parties { flex-wrap: wrap; gap: 2mm; }\n" +
            // two to a row, with the odd one out filling its own line rather than stranding
            // a half-width card
            "  .party { flex-basis: 40%; }\n" +
            "  table.items { font-size: 7.8pt; }\n" +
            "  .items thead th { font-size: 7pt; padding: 1.2mm .8mm; }\n" +
            "  .items td { padding: 1.1mm .8mm; }\n" +
            "  .summary { flex-direction: column-reverse; gap: 3mm; }\n" +
            "  table.totals { width: 100%; font-size: 8.8pt; }\n" +
            "  .totals tr.grand th, .totals tr.grand td { font-size: 11pt; }\n" +
            "  .sign { min-width: 40mm; }\n" +
            "}\n";

        /// <summary>
        /// Styling for the counselling block and its QR code.
        /// </summary>
        private const string ExtraStyle =
            "\n" +
            ".counsel { display: flex; gap: 5mm; align-items: flex-start; margin-top: 5mm; padding: 3mm 4mm; border: 0.3mm solid #cfdcda; border-radius: 2mm; page-break-inside: avoid; }\n" +
            ".counsel .grow { flex: 1 1 auto; }\n" +
            ".counsel h3 { margin: 0 0 1.5mm; font-size: 10pt; color: #0a625a; }\n" +
            ".counsel table { width: 100%; border-collapse: collapse; font-size: 8.6pt; }\n" +
            ".counsel th { text-align: left; font-size: 7.4pt; text-transform: uppercase; letter-spacing: .04em; color: #5b6c6a; padding: 1mm 1.5mm; border-bottom: 0.2mm solid #cfdcda; }\n" +
            ".counsel td { padding: 1.2mm 1.5mm; border-bottom: 0.2mm solid #e6eceb; vertical-align: top; }\n" +
            ".counsel .qr { flex: 0 0 34mm; text-align: center; font-size: 7pt; line-height: 1.25; color: #5b6c6a; }\n" +
            ".counsel .qr svg { display: block; margin: 0 auto 1mm; }\n";

        /// <summary>A 12px version of the brand mark, drawn as inline SVG.</summary>
        private const string SymbolSvg =
            "<svg viewBox=\"0 0 100 100\" width=\"12\" height=\"12\" aria-hidden=\"true\">" +
            "<rect x=\"4\" y=\"4\" width=\"92\" height=\"92\" rx=\"20\" fill=\"#0d7a6f\"/>" +
            "<rect x=\"40\" y=\"21\" width=\"20\" height=\"58\" rx=\"3\" fill=\"#fff\"/>" +
            "<rect x=\"21\" y=\"40\" width=\"58\" height=\"20\" rx=\"3\" fill=\"#fff\"/>" +
            "<circle cx=\"76\" cy=\"76\" r=\"9\" fill=\"#f5b041\"/>" +
            "</svg>";

        /// <summary>
        /// Always returns a whole page, never null. A null detail, bill, item list or store is
        /// swapped for an empty object here, so the section writers below never receive null for
        /// any of these four. logoDataUri is passed straight through, and AppendHeader decides
        /// whether to use it.
        /// </summary>
        public static string Html(BillDetail detail, string logoDataUri)
        {
            Bill bill = detail == null || detail.Bill == null ? new Bill() : detail.Bill;
            List<BillItem> items = detail != null && detail.Items != null
                ? detail.Items
                : new List<BillItem>();
            // The stored tax summary is used as given unless it is null, or empty while the bill
            // has items. In those cases the slabs are rebuilt from the items. With no items and an
            // empty stored summary, the empty list is kept, so the GST table shows only its header
            // and Total row.
            List<TaxSlab> slabs = detail == null || detail.TaxSummary == null
                                  || (detail.TaxSummary.Count == 0 && items.Count > 0)
                ? BillingService.TaxSlabs(items)
                : detail.TaxSummary;
            StoreProfile store = detail != null && detail.Store != null
                ? detail.Store
                : new StoreProfile();
            // A blank store name becomes "Pharmacy". The trimmed result is reused in the page
            // title, the header and the signature line.
            string storeName = string.IsNullOrWhiteSpace(store.StoreName)
                ? "Pharmacy" : store.StoreName.Trim();

            // The buffer is sized up front to cut down on regrowth. It still grows if a long bill
            // needs more room.
            StringBuilder html = new StringBuilder(16 * 1024);
            // The title joins the bill number and store name, both escaped. Both stylesheets are
            // inlined and the logo is a data URI, so the page loads no outside files.
            html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n")
                .Append("<meta charset=\"utf-8\">\n")
                .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
                .Append("<title>Tax Invoice ")
                .Append(E(bill.BillNo))
                .Append(" · ")
                .Append(E(storeName))
                .Append("</title>\n")
                .Append("<style>").Append(Style).Append(ExtraStyle).Append("</style>\n")
                .Append("</head>\n<body>\n<div class=\"sheet\">\n");

            // Every writer appends to the same builder, so this call order is the order on the
            // sheet. The counselling panel comes after the totals and before the signature footer.
            AppendHeader(html, bill, store, storeName, logoDataUri);
            AppendParties(html, bill);
            AppendItems(html, items);
            AppendSummary(html, bill, slabs);
            AppendCounselling(html, detail, items);
            AppendFooter(html, storeName);

            // onload fires only after the whole page, including the embedded logo image, has
            // loaded. Printing therefore starts on a finished page.
            html.Append("</div>\n")
                .Append("<script>window.onload = function () { window.print(); };</script>\n")
                .Append("</body>\n</html>\n");
            return html.ToString();
        }

        // ---------------------------------------------------------------- sections

        private static void AppendHeader(StringBuilder html, Bill bill, StoreProfile store,
                                         string storeName, string logoDataUri)
        {
            // The header is a flex row. The store's brand block sits on the left, and the TAX
            // INVOICE block with its meta table is pushed to the right.
            html.Append("<header class=\"top\">\n")
                .Append("<div class=\"brand\">\n");
            // Anything that is not a base64 PNG or JPEG data URI is dropped, and the header then
            // shows the store name without a logo.
            if (IsImageDataUri(logoDataUri))
            {
                // The same trimmed value that passed the check is escaped and used as the image
                // source. The empty alt keeps screen readers from announcing the logo.
                html.Append("<img class=\"logo\" src=\"")
                    .Append(E(logoDataUri.Trim()))
                    .Append("\" alt=\"\">\n");
            }
            html.Append("<div>\n<div class=\"store\">")
                .Append(E(storeName))
                .Append("</div>\n");
            // The address is written only when it is not blank. The pre-line rule on .address
            // keeps the line breaks stored in the address.
            if (!string.IsNullOrWhiteSpace(store.Address))
            {
                html.Append("<div class=\"address\">")
                    .Append(E(store.Address.Trim()))
                    .Append("</div>\n");
            }
            // AppendId writes nothing for a blank value, so this row can end up empty when the
            // store has none of these numbers.
            html.Append("<div class=\"ids\">");
            AppendId(html, "GSTIN", store.GstNumber);
            AppendId(html, "D.L. No.", store.LicenceNumber);
            if (!string.IsNullOrWhiteSpace(store.PciRegNumber))
            {
                AppendId(html, "PCI Reg. No.", store.PciRegNumber);
            }
            AppendId(html, "Phone", store.OwnerMobile);
            AppendId(html, "Email", store.OwnerEmail);
            html.Append("</div>\n</div>\n</div>\n");

            // The title and "Original for recipient" are fixed text and do not depend on the bill.
            html.Append("<div class=\"doc\">\n")
                .Append("<div class=\"doc-title\">TAX INVOICE</div>\n")
                .Append("<div class=\"doc-sub\">Original for recipient</div>\n")
                .Append("<table class=\"meta\">\n");
            // Unlike the ID row, the meta rows are always present: Or puts a dash in the cell when
            // the value is blank.
            AppendMeta(html, "Bill No.", bill.BillNo);
            AppendMeta(html, "Date", Dates.PrettyStamp(bill.CreatedAt));
            AppendMeta(html, "Payment", bill.PaymentLabel);
            html.Append("</table>\n</div>\n</header>\n");
        }

        /// <summary>
        /// Writes three equal-width cards: the billed party, the prescriber and the payment. The
        /// phone layout wraps them two to a row, and the third card takes its own line.
        /// </summary>
        private static void AppendParties(StringBuilder html, Bill bill)
        {
            html.Append("<section class=\"parties\">\n");

            // Bill to
            String who = string.IsNullOrWhiteSpace(bill.PatientName)
                ? bill.CustomerName : bill.PatientName;
            // The patient name is preferred and the customer name is the fallback. The card is
            // headed "Buyer" when a buyer GSTIN is present, and "Patient" otherwise.
            html.Append("<div class=\"party\"><div class=\"label\">")
                .Append(bill.BuyerGstin.Length > 0 ? "Buyer" : "Patient")
                .Append("</div><div class=\"value\">")
                .Append(E(Or(who)))
                .Append("</div><div class=\"sub\">Mobile: ")
                .Append(E(Or(bill.CustomerMobile)))
                .Append("</div>");
            if (bill.BuyerGstin.Length > 0)
            {
                // The place of supply is taken as the first two characters of the buyer GSTIN. For
                // a GSTIN starting "27", the line reads "Place of supply: state 27".
                html.Append("<div class=\"sub\">GSTIN: ").Append(E(bill.BuyerGstin)).Append(
                    " · Place of supply: state ").Append(E(bill.BuyerGstin.Substring(0, 2)))
                    .Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(bill.PatientAge)
                || !string.IsNullOrWhiteSpace(bill.PatientGender))
            {
                // This builds one line from age and gender. Age "34" with gender "F" gives "34
                // years, F". Gender alone gives "F", and age alone gives "34 years". The comma
                // appears only when both parts are non-empty.
                var ageText = string.IsNullOrWhiteSpace(bill.PatientAge)
                              ? "" : bill.PatientAge.Trim() + " years";
                var gender = (bill.PatientGender == null) ? "" : bill.PatientGender.Trim();
                html.Append("<div class=\"sub\">").Append(E(ageText +
                    (ageText.Length > 0 && gender.Length > 0 ? ", " : "") + gender))
                    .Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(bill.PatientAddress))
            {
                html.Append("<div class=\"sub\">").Append(E(bill.PatientAddress.Trim()))
                    .Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(bill.PatientIdType))
            {
                // The line is shown whenever the ID type is non-blank. The number is joined after
                // a single space, even if the number is empty.
                html.Append("<div class=\"sub\">ID: ").Append(E(bill.PatientIdType + " " +
                    bill.PatientIdNumber)).Append("</div>");
            }
            // This is a fixed note. It is driven only by the flag, and no copy of the prescription
            // is attached.
            if (bill.PrescriptionCopyKept)
            {
                html.Append("<div class=\"sub\">Prescription copy kept</div>");
            }
            html.Append("</div>\n");

            // Prescriber
            html.Append("<div class=\"party\"><div class=\"label\">Prescribed by</div>")
                .Append("<div class=\"value\">").Append(E(Or(bill.DoctorName))).Append("</div>");
            // The prescriber name always shows, as a dash when it is blank. The registration
            // number, address and prescription date each add a line only when present.
            if (!string.IsNullOrWhiteSpace(bill.DoctorRegNo))
            {
                html.Append("<div class=\"sub\">Reg. No. ")
                    .Append(E(bill.DoctorRegNo.Trim())).Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(bill.DoctorAddress))
            {
                html.Append("<div class=\"sub\">").Append(E(bill.DoctorAddress.Trim()))
                    .Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(bill.PrescriptionDate))
            {
                // The stored prescription date text is reformatted by Dates.Pretty before it is
                // escaped.
                html.Append("<div class=\"sub\">Prescription dated ")
                    .Append(E(Dates.Pretty(bill.PrescriptionDate))).Append("</div>");
            }
            // The payment card repeats the payment label and the bill total, so it matches the
            // TOTAL row further down.
            html.Append("</div>\n");

            // Payment
            html.Append("<div class=\"party\"><div class=\"label\">Payment mode</div>")
                .Append("<div class=\"value\">").Append(E(Or(bill.PaymentLabel))).Append("</div>")
                .Append("<div class=\"sub\">Amount ")
                .Append(E(Money.Format(bill.TotalPaise))).Append("</div></div>\n");

            html.Append("</section>\n");
        }

        /// <summary>
        /// Writes the ten-column medicine table, one row per item in list order, numbered from 1.
        /// While writing the rows it also totals quantity and net amount for the footer.
        /// </summary>
        private static void AppendItems(StringBuilder html, List<BillItem> items)
        {
            html.Append("<table class=\"items\">\n<thead><tr>")
                .Append("<th class=\"n\">#</th><th>Medicine</th><th>HSN</th><th>Batch</th><th>Exp.</th>")
                .Append("<th class=\"num\">Qty</th><th class=\"num\">MRP</th><th class=\"num\">Disc %</th>")
                .Append("<th class=\"num\">GST %</th><th class=\"num\">Amount</th>")
                .Append("</tr></thead>\n<tbody>\n");

            // units adds up the raw Qty of every line. amount adds up the net paise of every line
            // in a long, so a large bill does not overflow.
            int units = 0;
            long amount = 0;
            for (int i = 0; i < items.Count; i++)
            {
                BillItem it = items[i];
                units += it.Qty;
                amount += it.NetPaise;

                // Row numbers use the invariant culture, so they never pick up local digit
                // grouping.
                html.Append("<tr><td class=\"n\">")
                    .Append((i + 1).ToString(CultureInfo.InvariantCulture))
                    .Append("</td><td><span class=\"med\">")
                    .Append(E(it.MedicineName))
                    .Append("</span>");
                // Any schedule other than empty or "OTC" gets an amber "Sch." badge after the
                // name. The badge is styled to draw attention without looking like an error.
                if (!string.IsNullOrEmpty(it.Schedule) && it.Schedule != "OTC")
                {
                    html.Append("<span class=\"sch\">Sch. ").Append(E(it.Schedule))
                        .Append("</span>");
                }
                // A loose sale names the pack it was cut from, or "a pack" when the pack is blank,
                // together with that pack's MRP. Otherwise the pack text is shown only when there
                // is some.
                if (it.SoldLoose)
                {
                    html.Append("<div class=\"pack\">Loose, from ")
                        .Append(E(string.IsNullOrWhiteSpace(it.Pack) ? "a pack" : it.Pack))
                        .Append(" (MRP ").Append(E(Money.Format(it.MrpPaise))).Append(")</div>");
                }
                else if (!string.IsNullOrWhiteSpace(it.Pack))
                {
                    html.Append("<div class=\"pack\">").Append(E(it.Pack)).Append("</div>");
                }
                // This line appears only when a positive selling price is below the unit MRP. A
                // zero price, or one at or above MRP, adds nothing.
                if (it.PricePaise > 0 && it.PricePaise < it.UnitMrpPaise)
                {
                    html.Append("<div class=\"pack\">Sold at ")
                        .Append(E(Money.Format(it.PricePaise))).Append(" each</div>");
                }
                // The Qty cell shows QtyLabel text, while the footer total is built from the
                // numeric Qty. The MRP column is the unit MRP, not the pack MRP used in the loose
                // note.
                html.Append("</td><td class=\"code\">").Append(E(it.HsnCode))
                    .Append("</td><td class=\"code\">").Append(E(it.BatchNo))
                    .Append("</td><td class=\"code\">").Append(E(Dates.ExpiryLabel(it.ExpiryDate)))
                    .Append("</td><td class=\"num\">").Append(E(it.QtyLabel))
                    .Append("</td><td class=\"num\">").Append(E(Money.Format(it.UnitMrpPaise)))
                    .Append("</td><td class=\"num\">").Append(E(Money.Percent(it.DiscountBp)))
                    .Append("</td><td class=\"num\">").Append(E(Money.Percent(it.GstRateBp)))
                    .Append("</td><td class=\"num\">").Append(E(Money.Format(it.NetPaise)))
                    .Append("</td></tr>\n");
            }

            // The footer has to add up to the ten header columns: 1 empty cell, 4 spanned for the
            // line count, 1 for units, 3 spanned and empty, and 1 for the amount, giving 1+4+1+3+1
            // = 10. With 3 items it reads "3" followed by TextUtil.Plural's word for a count of 3.
            html.Append("</tbody>\n<tfoot><tr><td></td><td colspan=\"4\">")
                .Append(items.Count.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(TextUtil.Plural(items.Count, "line", null))
                .Append("</td><td class=\"num\">")
                .Append(units.ToString(CultureInfo.InvariantCulture))
                .Append("</td><td colspan=\"3\"></td><td class=\"num\">")
                .Append(E(Money.Format(amount)))
                .Append("</td></tr></tfoot>\n</table>\n");
        }

        /// <summary>
        /// The left side holds the GST table and the amount in words, and the totals table sits on
        /// the right. The phone layout stacks them with column-reverse, which puts the totals on
        /// top.
        /// </summary>
        private static void AppendSummary(StringBuilder html, Bill bill, List<TaxSlab> slabs)
        {
            html.Append("<section class=\"summary\">\n<div class=\"summary-left\">\n");

            // An interstate bill shows one IGST tax column. Any other bill splits each slab into
            // CGST and SGST columns, each marked with half the rate.
            if (bill.Interstate)
            {
                html.Append("<table class=\"gst\">\n<caption>GST summary (prices include GST)</caption>\n")
                    .Append("<thead><tr><th>GST rate</th><th>Taxable value</th><th>IGST</th></tr></thead>\n<tbody>\n");
                // The Total row is summed from the slabs shown above it, not taken from the bill.
                // The table therefore always adds up to its own rows.
                long taxable = 0, tax = 0;
                foreach (TaxSlab s in slabs)
                {
                    taxable += s.TaxablePaise;
                    tax += s.GstPaise;
                    // Money.Percent formats the basis-point rate, and the percent sign is added
                    // here.
                    html.Append("<tr><td>").Append(E(Money.Percent(s.GstRateBp)))
                        .Append("%</td><td>").Append(E(Money.Format(s.TaxablePaise))).Append("</td><td>")
                        .Append(E(Money.Format(s.GstPaise))).Append("</td></tr>\n");
                }
                html.Append("</tbody>\n<tfoot><tr><td>Total</td><td>")
                    .Append(E(Money.Format(taxable))).Append("</td><td>")
                    .Append(E(Money.Format(tax))).Append("</td></tr></tfoot>\n</table>\n");
            }
            else
            {
                html.Append("<table class=\"gst\">\n<caption>GST summary (prices include GST)</caption>\n")
                    .Append("<thead><tr><th>GST rate</th><th>Taxable value</th><th>CGST</th>")
                    .Append("<th>SGST</th><th>Total GST</th></tr></thead>\n<tbody>\n");
                // There are four running sums, one for each numeric column of the intrastate
                // table, all in paise.
                long taxable = 0, cgst = 0, sgst = 0, tax = 0;
                foreach (TaxSlab s in slabs)
                {
                    taxable += s.TaxablePaise;
                    cgst += s.CgstPaise;
                    sgst += s.SgstPaise;
                    tax += s.GstPaise;
                    // The half rate is worked out once per slab and printed beside both the CGST
                    // and SGST amounts.
                    string half = HalfRate(s.GstRateBp);
                    html.Append("<tr><td>").Append(E(Money.Percent(s.GstRateBp)))
                        .Append("%</td><td>").Append(E(Money.Format(s.TaxablePaise))).Append("</td><td>")
                        .Append(E(Money.Format(s.CgstPaise))).Append(" <span class=\"pack\">@")
                        .Append(E(half)).Append("%</span></td><td>")
                        .Append(E(Money.Format(s.SgstPaise))).Append(" <span class=\"pack\">@")
                        .Append(E(half)).Append("%</span></td><td>")
                        .Append(E(Money.Format(s.GstPaise))).Append("</td></tr>\n");
                }
                html.Append("</tbody>\n<tfoot><tr><td>Total</td><td>")
                    .Append(E(Money.Format(taxable))).Append("</td><td>")
                    .Append(E(Money.Format(cgst))).Append("</td><td>")
                    .Append(E(Money.Format(sgst))).Append("</td><td>")
                    .Append(E(Money.Format(tax))).Append("</td></tr></tfoot>\n</table>\n");
            }

            // The words are built from the same TotalPaise as the TOTAL row and the payment card.
            html.Append("<div class=\"words\"><div class=\"label\">Amount in words</div>")
                .Append("<div class=\"text\">")
                .Append(E(AmountWords.Rupees(bill.TotalPaise))).Append("</div></div>\n");

            html.Append("</div>\n");

            // The totals come from the bill's stored amounts, not from the item or slab sums. The
            // gross, discount, taxable, GST and round-off rows are printed as stored.
            html.Append("<table class=\"totals\">\n");
            AppendTotal(html, "Gross amount (MRP)", Money.Format(bill.GrossPaise));
            // The bill-level discount rate is named in the label only when it is above zero. The
            // amount shown is still the whole discount.
            string discountLabel = bill.BillDiscountBp > 0
                ? "Discount (incl. " + Money.Percent(bill.BillDiscountBp) + "% on bill)"
                : "Discount";
            // A non-zero discount gets a leading minus sign. Zero is shown plainly, so the row
            // never reads "-0".
            AppendTotal(html, discountLabel,
                bill.DiscountPaise == 0 ? Money.Format(0) : "-" + Money.Format(bill.DiscountPaise));
            AppendTotal(html, "Taxable value", Money.Format(bill.TaxablePaise));
            AppendTotal(html, "GST", Money.Format(bill.GstPaise));
            // Only a positive round-off gets a "+". Zero and negative values are printed just as
            // Money.Format returns them.
            AppendTotal(html, "Round-off",
                (bill.RoundOffPaise > 0 ? "+" : "") + Money.Format(bill.RoundOffPaise));
            // The grand row carries the total. PaidText then follows in a full-width row aligned
            // under it.
            html.Append("<tr class=\"grand\"><th>TOTAL</th><td>")
                .Append(E(Money.Format(bill.TotalPaise))).Append("</td></tr>\n")
                .Append("<tr><td colspan=\"2\" class=\"paid\">")
                .Append(E(bill.PaidText)).Append("</td></tr>\n")
                .Append("</table>\n</section>\n");
        }

        /// <summary>
        /// Counselling panel: a table of the how-to-take instructions for each medicine and,
        /// beside it, a QR code carrying the counselling text so the patient can read it on
        /// their phone. Nothing is written when no item has counselling.
        /// </summary>
        private static void AppendCounselling(StringBuilder html, BillDetail detail, List<BillItem> items)
        {
            // gather unique medicines that have any counselling line
            HashSet<long> seen = new HashSet<long>();
            // The rows go into their own builder first. If no item has counselling, nothing at all
            // reaches the page.
            StringBuilder rows = new StringBuilder();
            foreach (BillItem it in items)
            {
                if (!it.HasCounselling) continue;
                // HashSet.Add returns false for a medicine already seen. A medicine billed on
                // several lines gets one row, taken from its first line with counselling.
                if (!seen.Add(it.MedicineId)) continue;
                rows.Append("<tr><td><b>").Append(E(it.MedicineName)).Append("</b></td>")
                    .Append("<td>").Append(E(it.CounselWhen)).Append("</td>")
                    .Append("<td>").Append(E(it.CounselTimes)).Append("</td>")
                    .Append("<td>").Append(E(it.CounselHow)).Append("</td></tr>\n");
            }
            // With no rows, the method returns before the QR code is encoded.
            if (rows.Length == 0) return;

            // Counselling text stored on the detail wins. Otherwise
            // BillingService.CounsellingSummary builds the text from the detail.
            string text = (detail != null && !string.IsNullOrEmpty(detail.CounsellingText))
                ? detail.CounsellingText
                : BillingService.CounsellingSummary(detail);

            // The rows were already escaped when they were built. The QR SVG is appended
            // unescaped, since it is markup.
            html.Append("<section class=\"counsel\">\n<div class=\"grow\">\n")
                .Append("<h3>How to take your medicines</h3>\n")
                .Append("<table>\n<thead><tr><th>Medicine</th><th>When</th>")
                .Append("<th>How often</th><th>How</th></tr></thead>\n<tbody>\n")
                .Append(rows)
                .Append("</tbody>\n</table>\n</div>\n")
                .Append("<div class=\"qr\">")
                .Append(QrCode.Encode(text, -1).ToSvg(30, 4))
                .Append("<div>Scan to read these instructions on your phone</div>")
                .Append("</div>\n</section>\n");
        }

        /// <summary>
        /// Writes the closing wish, the notes and the signature block, with the store name under
        /// the line. After that comes a small branded line below the footer, still inside the
        /// sheet.
        /// </summary>
        private static void AppendFooter(StringBuilder html, string storeName)
        {
            html.Append("<footer class=\"foot\">\n<div>\n")
                .Append("<div class=\"wish\">Get well soon</div>\n")
                .Append("<div class=\"note\">Please check your medicines, dose and expiry before leaving the counter.</div>\n")
                .Append("<div class=\"note\">This is a computer-generated invoice.</div>\n")
                .Append("</div>\n")
                .Append("<div class=\"sign\"><div class=\"line\"></div>Pharmacist's signature")
                .Append("<div class=\"for\">For ").Append(E(storeName)).Append("</div></div>\n")
                .Append("</footer>\n")
                .Append("<div class=\"powered\">")
                .Append(SymbolSvg)
                .Append("Billed with QuavaNex</div>\n");
        }

        /// <summary>
        /// One identification number in the header, as "Label: <b>value</b>", or nothing at all
        /// when the value is blank.
        /// </summary>
        private static void AppendId(StringBuilder html, string label, string value)
        {
            // A blank value produces no span at all, so no empty label is left in the header.
            if (string.IsNullOrWhiteSpace(value)) return;
            // The label and the trimmed value are each escaped, and the value is shown in bold.
            html.Append("<span>").Append(E(label)).Append(": <b>")
                .Append(E(value.Trim())).Append("</b></span>");
        }

        private static void AppendMeta(StringBuilder html, string label, string value)
        {
            // A blank value is shown as a dash, so every meta row keeps both its cells.
            html.Append("<tr><th>").Append(E(label)).Append("</th><td>").Append(E(Or(value)))
                .Append("</td></tr>\n");
        }

        private static void AppendTotal(StringBuilder html, string label, string value)
        {
            // The value is escaped here as well, even though callers pass text formatted by Money.
            html.Append("<tr><th>").Append(E(label)).Append("</th><td>")
                .Append(E(value)).Append("</td></tr>\n");
        }

        /// <summary>Half of the GST rate: 12% splits into 6% CGST plus 6% SGST.</summary>
        private static string HalfRate(int gstRateBp)
        {
            // Basis points divided by 200 give half the rate in percent. For example, 1200 gives
            // 6, 500 gives 2.5 and 1800 gives 9. The format allows at most two decimals and drops
            // trailing zeros, and the invariant culture keeps the decimal point a dot.
            return (gstRateBp / 200m).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for an embeddable logo <em>image</em>: only base64 PNG and JPEG
        /// <c>data:</c> URIs are accepted.
        /// </summary>
        private static bool IsImageDataUri(string uri)
        {
            // Null, empty and all-whitespace input is rejected before any prefix test.
            if (string.IsNullOrWhiteSpace(uri)) return false;
            string lower = uri.Trim();
            // The prefix test ignores case, so "DATA:IMAGE/PNG;BASE64," passes too. Only base64
            // PNG, JPEG and JPG data URIs pass, and anything else, such as an SVG data URI or a
            // web address, returns false.
            return lower.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
                   || lower.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
                   || lower.StartsWith("data:image/jpg;base64,", StringComparison.OrdinalIgnoreCase);
        }

        private static string Or(string value)
        {
            // Blank text becomes an em dash, and anything else is trimmed.
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        }

        private static string E(string text)
        {
            // All bill and store text reaches the page through this one call to TextUtil.Html.
            return TextUtil.Html(text);
        }
    }
}
