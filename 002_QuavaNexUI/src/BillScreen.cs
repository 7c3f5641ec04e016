/*
 * Builds the read-only view of one saved sale for the "/bills/:id" route. It loads the bill, store
 * profile, item lines, tax slabs, returns and counselling text once, as a single BillDetail, then
 * lays them out top to bottom: a header with actions, the invoice body, and an optional returns
 * card. Every section reads from that one detail, so the screen shows the bill as it stood when
 * the screen was built. Printing goes through Invoices.Print, which fetches the bill again by id.
 * Build calls Counselling to assemble the advice card and SumRow for each plain line of the totals
 * column.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace QuavaNex.UI
{
    /// <summary>
    /// A printable bill — row medicine-register columns, the supply state, the GST summary,
    /// the amount in words, and a counselling card with a QR code.
    /// </summary>
    [Route("/bills/:id")]
    public sealed class BillScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // A route without an id yields 0, and that value is passed to GetBill unchanged.
            long id = args.GetLong("id", 0);
            BillDetail detail = Services.Billing.GetBill(id);
            Bill bill = detail.Bill;
            StoreProfile store = detail.Store;

            view.Add(Ui.BackLink("Sales report", "/reports/sales"));

            // The subtitle always starts with the creation stamp. The biller is appended only when
            // BilledBy is non-empty, each part set off by a middle dot.
            string sub = Dates.PrettyStamp(bill.CreatedAt) + (bill.BilledBy.Length > 0 ? $"  ·  billed by {bill.BilledBy}" : "");
            // A non-null CorrectedAt is the only trigger here; the note is shown in parentheses
            // exactly as stored, even when it is empty.
            if (bill.CorrectedAt != null) sub += $"  ·  corrected {Dates.Pretty(bill.CorrectedAt)} ({bill.CorrectionNote})";

            Button returnItems = Ui.Button("Return items", () => BillTools.Return(detail), "secondary", "\uE72C");
            // The button is always added to the header, but it is disabled when
            // BillTools.AnythingLeft reports nothing left on this bill to return.
            returnItems.SetEnabled(BillTools.AnythingLeft(detail));

            // Buttons appear in the order given, and only Print uses the primary style. Print
            // receives the id, not this detail.
            view.Add(Ui.PageHeader($"Bill {bill.BillNo}", sub,
                returnItems,
                Ui.Button("Correct details", () => BillTools.Correct(detail), "secondary", "\uE70F"),
                Ui.Button("Customer",        () => Nav.Go($"/customers/{bill.CustomerId}"), "secondary", "\uE77B"),
                Ui.Button("WhatsApp", () => Share.OnWhatsApp(bill.CustomerMobile, WhatsApp.Bill(detail, store.StoreName)), "secondary", "\uE72A"),
                Ui.Button("New bill",        () => Nav.Go("/billing"), "secondary", "\uE710"),
                Ui.Button("Print",           () => Invoices.Print(id), "primary", "\uE749")));

            VisualElement invoice = Ui.El("invoice");

            VisualElement logoBox = Ui.El("invoice__logo");
            // The logo is requested only when the store profile says it has one. When no texture
            // results, the box gets the placeholder mark, the same as for a store without a logo.
            ImageData logo = store.HasLogo ? Services.Store.GetLogo() : null;
            Texture2D logoTexture = logo != null ? Ui.LoadTexture(logo.Bytes) : null;
            if (logoTexture != null)
                logoBox.Add(new Image { image = logoTexture, scaleMode = ScaleMode.ScaleToFit }.Cls("picker__image"));
            else logoBox.Add(Ui.Mark("picker__image", false));

            // The head has three parts: the logo box, the store block, and a right-aligned column
            // with the title, bill number and stamp. GSTIN and licence are always printed; the PCI
            // registration appears only when it is non-empty.
            invoice.Add(Ui.El("invoice__head",
                logoBox,
                Ui.El("grow",
                    Ui.Text(store.StoreName, "t-big"),
                    Ui.Text(store.Address, "t-muted t-wrap"),
                    Ui.Text($"GSTIN {store.GstNumber}  ·  D.L. No. {store.LicenceNumber}" +
                            (string.IsNullOrEmpty(store.PciRegNumber) ? "" : $"  ·  PCI Reg. {store.PciRegNumber}"),
                            "t-small t-muted t-wrap")),
                Ui.El(null,
                    Ui.Text("TAX INVOICE", "invoice__title"),
                    Ui.Text(bill.BillNo, "t-strong t-right"),
                    Ui.Text(Dates.PrettyStamp(bill.CreatedAt), "t-small t-muted t-right"))));

            // When any part of the bill is on credit (CreditPaise > 0), PaidText is shown instead
            // of the plain payment label.
            invoice.Add(Ui.El("kv kv--4",
                Ui.KeyValue("PATIENT / CUSTOMER", bill.CustomerName),
                Ui.KeyValue("MOBILE", bill.CustomerMobile),
                Ui.KeyValue("DOCTOR", bill.DoctorName),
                Ui.KeyValue("PAYMENT", bill.CreditPaise > 0 ? bill.PaidText : bill.PaymentLabel)));

            // A B2B invoice carries the buyer's GSTIN. The place of supply (the buyer's state)
            // decides CGST+SGST vs IGST.
            if (bill.BuyerGstin.Length > 0)
                invoice.Add(Ui.El("kv kv--4",
                    Ui.KeyValue("BUYER'S GSTIN", bill.BuyerGstin),
                    Ui.KeyValue("PLACE OF SUPPLY", "State " + bill.BuyerGstin.Substring(0, 2) +
                        (bill.Interstate ? " (another state: IGST)" : " (this state)")),
                    Ui.KeyValue("", ""),
                    Ui.KeyValue("", "")));

            // The patient's particulars for a prescription sale.
            if (bill.PatientAddress.Length > 0 || bill.PatientAge.Length > 0)
            {
                // Age and gender are joined with a comma only when both are present. Age "42" with
                // gender "F" gives "42 years, F"; gender alone gives just "F".
                string agenGender = bill.PatientAge.Length > 0 ? $"{bill.PatientAge} years" : "";
                if (bill.PatientGender.Length > 0)
                    agenGender += (agenGender.Length > 0 ? ", " : "") + bill.PatientGender;

                // The patient name falls back to the customer name when blank. The
                // prescription-copy cell stays empty unless a copy was kept.
                invoice.Add(Ui.El("kv kv--4",
                    Ui.KeyValue("PATIENT", bill.PatientName.Length > 0 ? bill.PatientName : bill.CustomerName),
                    Ui.KeyValue("PATIENT'S ADDRESS", bill.PatientAddress),
                    Ui.KeyValue("AGE / GENDER", agenGender),
                    Ui.KeyValue("PRESCRIPTION COPY", bill.PrescriptionCopyKept ? "Kept" : "")));
            }

            // This row appears when any one of the four listed fields is filled. The ID cell joins
            // type and number and then trims, so a missing part leaves no stray space.
            if (bill.DoctorAddress.Length > 0 || bill.DoctorRegNo.Length > 0 || bill.PrescriptionDate.Length > 0
                                              || bill.PatientIdType.Length > 0)
                invoice.Add(Ui.El("kv kv--4",
                    Ui.KeyValue("DOCTOR'S ADDRESS", bill.DoctorAddress),
                    Ui.KeyValue("DOCTOR'S REG. NO.", bill.DoctorRegNo),
                    Ui.KeyValue("PRESCRIPTION DATE", Dates.Pretty(bill.PrescriptionDate)),
                    Ui.KeyValue("PATIENT'S ID PROOF", (bill.PatientIdType + " " + bill.PatientIdNumber).Trim())));

            // Loose sales show the source pack as the second line of the medicine cell. A line
            // with quantity label "10" and ReturnedQty 3 shows "10 (3 back)". A zero discount
            // shows a dash rather than a zero amount.
            VisualElement rows = Ui.El("card card--flush");
            Table<BillItem> items = new();
            items
                .Two("MEDICINE", i => i.MedicineName, i => i.SoldLoose ? $"Loose, from {i.Pack}" : i.Pack, 2.4f, 0)
                .Text("HSN", i => i.HsnCode, 1, 64, false, "t-muted")
                .Text("BATCH", i => i.BatchNo)
                .Text("EXP", i => Dates.ExpiryLabel(i.ExpiryDate), 1, 60)
                .Text("QTY", i => i.QtyLabel + (i.ReturnedQty > 0 ? $" ({i.ReturnedQty} back)" : ""), 1, 116, numeric: true, "t-strong")
                .Text("MRP", i => Money.Format(i.UnitMrpPaise), 1, 84, numeric: true)
                .Text("DISC", i => i.DiscountPaise > 0 ? Money.Format(i.DiscountPaise) : "—", 1, 90, numeric: true, "t-muted")
                .Text("GST", i => Money.Percent(i.GstRateBp) + "%", 1, 56, numeric: true, "t-muted")
                .Text("AMOUNT", i => Money.Format(i.NetPaise), 1, 106, numeric: true, "t-strong");
            // An empty item list renders the "No items" placeholder instead of rows.
            rows.Add(items.Build(detail.Items, "\uE7BF", "No items", null, null));
            invoice.Add(rows);

            VisualElement left = Ui.El("grow");
            left.Add(Ui.Text("GST SUMMARY", "t-label"));
            // There is one line per tax slab. Interstate bills show the whole tax as IGST; all
            // other bills show the CGST and SGST split. This matches the place-of-supply text
            // above.
            foreach (TaxSlab slab in detail.TaxSummary)
                left.Add(Ui.Text($"GST {Money.Percent(slab.GstRateBp)}% on {Money.Format(slab.TaxablePaise)}" +
                                 (bill.Interstate
                                     ? $"  →  IGST {Money.Format(slab.IgstPaise)}"
                                     : $"  →  CGST {Money.Format(slab.CgstPaise)} + SGST {Money.Format(slab.SgstPaise)}"),
                    "t-small t-muted mt-s"));

            // The words are built from TotalPaise, so they match the rounded "Total paid" figure,
            // not the taxable value.
            left.Add(Ui.Text(BillingService.AmountInWords(bill.TotalPaise), "t-small t-strong mt t-wrap"));

            // The rows follow the order of the bill arithmetic, from gross to the rounded total.
            // The discount label mentions the bill-level percentage only when BillDiscountBp > 0.
            // The amount carries a minus sign only when it is non-zero; otherwise a formatted zero
            // is shown.
            VisualElement totals = Ui.El(null,
                SumRow("Gross (MRP)", Money.Format(bill.GrossPaise)),
                SumRow("Discount" + (bill.BillDiscountBp > 0 ? $" (incl. {Money.Percent(bill.BillDiscountBp)}% on bill)" : ""),
                    bill.DiscountPaise > 0 ? "− " + Money.Format(bill.DiscountPaise) : Money.Format(0)),
                SumRow("Taxable value", Money.Format(bill.TaxablePaise)),
                SumRow("GST (included)", Money.Format(bill.GstPaise)),
                SumRow("Round off", Money.Format(bill.RoundOffPaise)),
                Ui.El("totals__row totals__row--total",
                    Ui.Text("Total paid", "totals__label"),
                    Ui.Text(Money.Format(bill.TotalPaise), "totals__grand")));

            // The refund row is appended below the grand total, so "Total paid" still shows the
            // amount originally charged.
            if (bill.RefundedPaise > 0) totals.Add(SumRow("Refunded", "− " + Money.Format(bill.RefundedPaise)));
            // The totals column has a fixed width, and the left block holds the tax summary and
            // amount in words.
            totals.style.width = 320;

            invoice.Add(Ui.El("row-top", left, totals));

            // ---- Counselling + QR ----------------------------------------
            if (!string.IsNullOrEmpty(detail.CounsellingText)) invoice.Add(Counselling(detail));

            // The invoice element is added only after all its sections are in place. The returns
            // card is added outside it, as a sibling.
            view.Add(invoice);

            if (detail.Returns.Count > 0) view.Add(BillTools.ReturnsCard(detail));
        }

        /// <summary>
        /// Items without counselling are skipped, and only the first line per MedicineId is kept.
        /// For example, two batches of the same medicine produce a single row.
        /// </summary>
        private static VisualElement Counselling(BillDetail detail)
        {
            // Several medicines can come to one instruction — show each once.
            List<BillItem> distinct = new();
            foreach (BillItem item in detail.Items)
                if (item.HasCounselling && !distinct.Exists(i => i.MedicineId == item.MedicineId)) distinct.Add(item);

            Table<BillItem> table = new();
            table.Text("MEDICINE", i => i.MedicineName, 1.4f, 0, false, "t-strong")
                 .Text("WHEN", i => i.CounselWhen)
                 .Text("HOW OFTEN", i => i.CounselTimes)
                 .Text("HOW", i => i.CounselHow, 2.2f, 0, false, "t-wrap");

            // The QR code encodes the full counselling text at size 132. Zero flexShrink keeps it
            // from being squeezed by the table beside it.
            VisualElement qr = Ui.El(null,
                Ui.QrImage(detail.CounsellingText, 132),
                Ui.Text("Scan for these instructions", "t-small t-muted t-center mt-s"));
            qr.style.marginLeft = 16;
            qr.style.flexShrink = 0;

            VisualElement card = Ui.El("card mt");
            card.Add(Ui.Text("PATIENT COUNSELLING — HOW TO TAKE THE MEDICINES", "t-label mb"));
            // If the counselling text is set but no item has counselling, the table shows "No
            // counselling" while the QR code still appears.
            card.Add(Ui.El("row-top", Ui.El("grow", table.Build(distinct, "\uEB51", "No counselling", null, null)), qr));
            card.style.marginBottom = 0;
            return card;
        }

        /// <summary>
        /// Produces one label/value line of the totals column with the value in bold. The grand
        /// total uses its own classes instead.
        /// </summary>
        private static VisualElement SumRow(string label, string value)
            => Ui.El("totals__row", Ui.Text(label, "totals__label"), Ui.Text(value, "t-strong"));
    }
}
