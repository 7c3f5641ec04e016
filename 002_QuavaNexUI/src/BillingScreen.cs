/*
 * Runs the counter billing page around one static draft bill, which outlives the page because the
 * field is static. Every path that starts, finishes or abandons a bill replaces it with a new
 * Draft. Typing in the search box lists inventory matches. Enter either looks up a scanned barcode
 * or adds the highlighted in-stock match, and AddToCart merges a repeat medicine into its existing
 * line. RenderCart rebuilds the cart rows and keeps each row's widgets by medicine id. Recompute
 * then fills those widgets and the totals from BillingService.Preview. Save turns form and draft
 * into a BillInput for CreateBill, and TickRequest counts down bills opened from a customer
 * request.
 */
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine.UIElements;
using KeyCode = UnityEngine.KeyCode;

namespace QuavaNex.UI
{
    /// <summary>Counter billing: a search row that doubles as barcode scanner input, editable cart, payment.</summary>
    [global::QuavaNex.UI.Route("/billing")]
    public sealed class BillingScreen : Screen
    {
        /// <summary>
        /// The bill in progress: the customer request it came from, the cart lines, and payment and
        /// patient answers. Payment starts as "cash", and Save treats "credit" specially.
        /// </summary>
        sealed class Draft
        {
            /// <summary>True once the prescription copy box is ticked.</summary>
            public bool PrescriptionCopy ;
            /// <summary>
            /// Null for a counter bill; set only by StartFromRequest. TickRequest, TransferRequest
            /// and Save's RequestId all read it.
            /// </summary>
            public MedicineRequest Request ;
            public readonly List<CartLine> Cart = new List<CartLine>();
            public string Mobile = "" ;
            public string Name = "" ;
            public string Doctor = "" ;
            public string BuyerGstin = "" ;
            public string BillDiscount = "" ;
            public string Payment = "cash";
            public string PaidNow = "" ;
            public string PaidNowBy = "cash";
            public string PatientName = "" ;
            public string PatientAddress = "" ;
            public string PatientAge = "" ;
            public string DoctorAddress = "" ;
            public string DoctorRegNo = "" ;
            public string PrescriptionDate = "";
            public string PatientIdNumber = "";
        }

        /// <summary>
        /// Static, so every instance of the screen and every reload shares one draft. Reassigning
        /// it is how a bill is cleared.
        /// </summary>
        static Draft draft = new Draft();
        static readonly string[] GenderChoices = { "Choose…", "Male", "Female", "Other" };
        /// <summary>Open this bill for a customer request. A bill already on the counter is never carried into
        /// it, or the pharmacy would be saving one bill's customer and doctor under another's prescribed
        /// medicine; they are asked instead.</summary>
        internal static void OpenRequest(long requestId)
        {
            // The bill opens straight away when it is already this request's bill or the cart is
            // empty, because there is nothing to lose. Otherwise the swap waits for the user to
            // confirm.
            var current = draft.Request;
            if ((current != null && current.Id == requestId) || draft.Cart.Count == 0)
            {
                Nav.Go("/billing?request=" + requestId);
                return;
            }
            Dialog.Confirm("Clear the bill you are making?",
                "The bill on the counter has medicines on it. Starting the bill for this request will clear it.",
                "Start the request's bill",
                () =>
                {
                    // The draft is replaced before navigating, so the request's bill starts from
                    // nothing left by the previous one.
                    draft = new Draft();
                    Nav.Go("/billing?request=" + requestId);
                }, danger: true);
        }

        static void StartFromRequest(long requestId)
        {
            MedicineRequest request;
            // When the request cannot be billed, the error is shown and the current draft is left
            // untouched.
            try { request = App.Services.Requests.ForBilling(requestId); }
            catch (AppException e) { Toast.Show(e.Message, "danger"); return; }

            // Seeds the new draft from the request; a null address becomes an empty string so
            // later length checks still work.
            draft = new Draft
            {
                Request = request,
                Mobile = request.Mobile,
                Name = request.CustomerName,
                PatientAddress = request.Address ?? "",
            };

            // Put the first medicine they asked for on the bill, when the pharmacy has one in stock.
            var match = FindAsked(request.MedicineText);
            // Only the best in-stock match is added, using the quantity the customer asked for;
            // when nothing matches, the cart stays empty.
            if (match != null)
                draft.Cart.Add(new CartLine { Item = match, Qty = request.Qty.ToString(), DiscountPct = "" });
        }

        /// <summary>The medicine the request's text most likely names: the whole text first, then its first
        /// word, so a request like "Dolo 650 for my mother" still finds Dolo 650.</summary>
        static SearchResult FindAsked(string text)
        {
            // Null text is treated as empty, so both candidates end up empty and the method
            // returns null without searching.
            text = (text ?? "").Trim();
            var firstWord = text.IndexOf(' ');
            // With no space in the text, the second candidate is empty and skipped, so a one-word
            // request is searched once. Trimming first means any space found sits after at least
            // one character.
            var candidates = new[] { text, firstWord > 0 ? text.Substring(0, firstWord) : "" };
            foreach (var candidate in candidates)
            {
                if (candidate.Length == 0) continue;
                // Search order decides: the first in-stock result of the first candidate that has
                // one wins, and out-of-stock matches are passed over.
                foreach (var result in App.Services.Inventory.Search(candidate))
                    if (result.Medicine.InStock) return result;
            }
            return null;
        }

        /// <summary>Put a believable bill on the desk, so the product can be shown without ringing up a real
        /// one. It only fills what the pharmacy would have typed.</summary>
        internal static void FillDemoDraft()
        {
            // Replaces whatever bill is on the counter; nothing here asks for confirmation.
            draft = new Draft
            {
                Mobile = "9000000001",
                Name = "Meera Joshi",
                Doctor = "Dr. K. Rao",
                BillDiscount = "5",
                PatientAddress = "7 Market Lane, Sampletown",
            };

            var wants = new[] { "Dolo 650", "Azee 500", "Taxim-O 200" };
            // A name is skipped when the search finds nothing or its top result is out of stock,
            // so the cart can end up shorter than the list.
            foreach (var name in wants)
            {
                var found = App.Services.Inventory.Search(name);
                if (found.Count == 0 || !found[0].Medicine.InStock) continue;
                // Quantity and discount depend on the cart size at the moment of adding. The first
                // line added gets quantity 2, the second a 10 percent discount, and any later one
                // quantity 1 with no discount; skipping the first name shifts these onto the next
                // found.
                draft.Cart.Add(new CartLine
                {
                    Item = found[0],
                    Qty = draft.Cart.Count == 0 ? "2" : "1",
                    DiscountPct = draft.Cart.Count == 1 ? "10" : "",
                });
            }
            // Counselling is filled in only on whichever medicine ended up first in the cart.
            if (draft.Cart.Count > 0)
            {
                var first = draft.Cart[0];
                first.Counsel = true;
                first.CounselWhen = "After food";
                first.CounselTimes = "3 times a day";
                first.CounselHow = "Swallow whole with a glass of water";
            }
        }

        /// <summary>Put a filled bill on the desk without going through the search box.</summary>
        internal static void FillDraftFor(string medicineName, string customerName, string mobile, string doctor)
        {
            // Also replaces the current bill. Only the top search result is used, and an empty
            // search leaves the cart empty.
            draft = new Draft { Mobile = mobile, Name = customerName, Doctor = doctor };
            var found = App.Services.Inventory.Search(medicineName);
            if (found.Count > 0)
                draft.Cart.Add(new CartLine { Item = found[0], Qty = "1", DiscountPct = "" });
        }

        /// <summary>The cart, for the tests.</summary>
        internal static IList<CartLine> CartForTest => draft.Cart;

        /// <summary>Redraw only the request countdown, so the rest of the page (keyboard focus, the bill in
        /// mid-typing) survives the tick. When time runs out the bill is cleared, so the pharmacy is not left
        /// editing a bill for a request that has already been passed to another pharmacy.</summary>
        void TickRequest()
        {
            // Nothing to do for a counter bill, or when the clock label is missing or no longer
            // attached to a panel.
            if (draft.Request == null || requestClock == null || requestClock.panel == null) return;
            var left = draft.Request.SecondsLeft(Services.Clock.Now);
            requestClock.text = "Bill within " + Fmt.Countdown(left);
            // The urgent style turns on at two minutes or less: 90 seconds left gets it, 121
            // seconds does not.
            requestClock.EnableInClassList("orderbar__clock--urgent", left <= 120);
            // Any time left ends the tick here. Only zero or negative time clears the draft and
            // leaves the page.
            if (left > 0) return;

            // The draft is cleared before navigating away, so returning to billing does not show
            // the expired request's bill.
            draft = new Draft();
            Orders.Refresh();
            Toast.Show("This request ran out of time and was passed to another pharmacy.", "danger");
            Nav.Replace("/requests?status=closed");
        }

        /// <summary>Send the request back to the desk for another pharmacy, and get off this bill.</summary>
        void TransferRequest()
        {
            if (draft.Request == null) return;
            // The request is taken out of the draft before the dialog opens. The draft is cleared
            // only in the confirmation callback, so cancelling keeps the bill.
            var request = draft.Request;
            RequestsScreen.AskTransfer(request, () =>
            {
                draft = new Draft();
                Nav.Replace("/requests");
            });
        }

        readonly Form form = new Form();
        /// <summary>
        /// Each cart row's widgets, keyed by medicine id. The key is unique because AddToCart
        /// merges repeats. RenderCart rebuilds it, and Recompute and AddToCart read it.
        /// </summary>
        readonly Dictionary<long, RowView> rowViews = new Dictionary<long, RowView>();
        /// <summary>
        /// Filled by TotalRow. Recompute indexes "items", "gross", "discount", "taxable", "gst",
        /// "round" and "total", so each must be registered before the first Recompute or the lookup
        /// throws.
        /// </summary>
        readonly Dictionary<string, Label> totals = new Dictionary<string, Label>();
        List<SearchResult> results = new List<SearchResult>();
        /// <summary>
        /// Index of the highlighted result, or -1 when no listed result is in stock.
        /// </summary>
        int highlighted;
        TextField search;
        VisualElement resultsHost;
        VisualElement cartHost;
        Label customerChip;
        Button saveButton;
        Button printButton;
        const string Choose = "Choose…";
        VisualElement patientBox;
        VisualElement patientNotice;
        VisualElement patientAgeField;
        VisualElement patientGenderField;
        VisualElement prescriptionCopyField;
        /// <summary>
        /// Starts as an empty array so UpdatePatientBox can loop over it before the Schedule X
        /// fields are known.
        /// </summary>
        VisualElement[] scheduleXFields = new VisualElement[0];
        /// <summary>
        /// Starts at "-", a value UpdatePatientBox never computes, so its first call always sets
        /// the box up.
        /// </summary>
        string patientBoxFor = "-";
        Label requestClock;

        /// <summary>
        /// Lays the page out around the static draft: the request's bar when the bill answers a customer
        /// request, the search box and its results, the cart, the customer and doctor, the Schedule H1/X
        /// patient box, payment and the totals with the two save buttons. Every field writes straight
        /// into the draft, so what was typed outlives leaving the page.
        /// </summary>
        public override void Build(VisualElement view, RouteArgs args)
        {
            // "?request=<id>" starts the request's bill, unless the draft already is that request's
            // bill, which keeps what was typed on it when the page is opened again.
            var requestId = args.GetId("request");
            if (requestId.HasValue && (draft.Request == null || draft.Request.Id != requestId.Value))
                StartFromRequest(requestId.Value);
            // "?mobile=&name=" comes from a customer's page: the bill is for that customer. A reload
            // with the same number keeps a name corrected since.
            if (args.Has("mobile") && args.Get("mobile") != draft.Mobile)
            {
                draft.Mobile = args.Get("mobile");
                draft.Name = args.Get("name", "");
            }

            view.Add(Ui.PageHeader("New bill", "Type a medicine's name or scan its pack. Stock is taken from the batch that expires first.",
                Ui.Button("Clear bill", ConfirmClear, "ghost", Icons.Delete)));

            // A bill for a customer request shows what was asked for, the time left to bill it, and a
            // way to pass it to another pharmacy. TickRequest fills the clock every second.
            if (draft.Request != null)
            {
                var request = draft.Request;
                requestClock = Ui.Text("", "orderbar__clock");
                view.Add(Ui.El("orderbar orderbar--bill",
                    Ui.Icon(Icons.Bell, "orderbar__bell"),
                    Ui.El("orderbar__main",
                        Ui.Text("Bill for a request from the app", "orderbar__title"),
                        Ui.Text(request.CustomerName + "  ·  " + Fmt.Asked(request)
                                + (string.IsNullOrEmpty(request.Note) ? "" : "  ·  " + request.Note), "orderbar__text")),
                    requestClock,
                    Ui.Button("Transfer", TransferRequest, "secondary", Icons.Forward).Cls("btn--sm")));
                view.schedule.Execute(TickRequest).Every(1000);
            }

            // The search box: typing lists matches, and the key handler trickles down so Enter and the
            // arrow keys reach it before the text field's own handling.
            search = Ui.Search("Type a medicine's name or scan its barcode, then press Enter", RunSearch, out VisualElement searchBox);
            search.name = "billing-search";
            search.RegisterCallback<KeyDownEvent>(OnSearchKey, TrickleDown.TrickleDown);
            resultsHost = Ui.El(null);
            cartHost = Ui.El(null);
            var cart = Ui.Card("Medicines");
            cart.Add(searchBox);
            cart.Add(resultsHost);
            cart.Add(form.Custom("items", null, cartHost));

            // The customer: the mobile number is looked up as it is typed, and the chip says whether
            // the customer is new or returning.
            customerChip = Ui.Text("", "t-small t-muted");
            customerChip.style.display = DisplayStyle.None;
            var customer = Ui.Card("Customer");
            customer.Add(Ui.El("form-grid",
                form.Text("customer_mobile", "Mobile number *", draft.Mobile, "10-digit mobile number", null, false, false, 0, "third"),
                form.Text("customer_name", "Customer / patient name *", draft.Name, null, null, false, false, 0, "third"),
                form.Text("doctor_name", "Doctor's name", draft.Doctor, null, "Needed for Schedule H1 and X medicines.", false, false, 0, "third"),
                form.Text("buyer_gstin", "Buyer's GST number (B2B)", draft.BuyerGstin, null, "Only for a sale to a business.", false, false, 0, "third")));
            customer.Add(customerChip);
            form.Input("customer_mobile").RegisterValueChangedCallback(evt => App.Guard(() => { draft.Mobile = evt.newValue; LookupCustomer(); }));
            form.Input("customer_name").RegisterValueChangedCallback(evt => draft.Name = evt.newValue);
            form.Input("doctor_name").RegisterValueChangedCallback(evt => draft.Doctor = evt.newValue);
            form.Input("buyer_gstin").RegisterValueChangedCallback(evt => draft.BuyerGstin = evt.newValue);

            // The patient and prescription, shown by UpdatePatientBox only when a Schedule H1 or X
            // medicine is on the bill; the Schedule X fields show only for X.
            var idChoices = new List<string> { Choose };
            idChoices.AddRange(BillingService.IdProofs);
            patientNotice = Ui.El(null);
            patientAgeField = form.Text("patient_age", "Patient's age *", draft.PatientAge, "Years", null, false, false, 0, "third");
            patientGenderField = form.Select("patient_gender", "Gender *", GenderChoices, Choose, null, "third");
            prescriptionCopyField = form.Switch("prescription_copy", "A photocopy (Xerox) of the prescription is kept", draft.PrescriptionCopy, null, "full");
            scheduleXFields = new[]
            {
                form.Text("doctor_address", "Doctor's address *", draft.DoctorAddress, null, null, false, false, 0, "third"),
                form.Text("doctor_reg_no", "Doctor's registration no. *", draft.DoctorRegNo, null, null, false, false, 0, "third"),
                form.Text("prescription_date", "Prescription date *", draft.PrescriptionDate, "DD/MM/YYYY", null, false, false, 0, "third"),
                form.Select("patient_id_type", "Patient's ID proof", idChoices, Choose, null, "third"),
                form.Text("patient_id_number", "ID proof number", draft.PatientIdNumber, null, "Only the last 4 digits of an Aadhaar number are kept.", false, false, 0, "third"),
            };
            patientBox = Ui.Card("Patient and prescription");
            patientBox.Add(patientNotice);
            var patientGrid = Ui.El("form-grid",
                form.Text("patient_name", "Patient's name", draft.PatientName, "Same as the customer", null, false, false, 0, "third"),
                form.Text("patient_address", "Patient's address *", draft.PatientAddress, null, null, false, false, 0, "third"),
                patientAgeField, patientGenderField);
            foreach (var field in scheduleXFields) patientGrid.Add(field);
            patientGrid.Add(prescriptionCopyField);
            patientBox.Add(patientGrid);
            form.Input("patient_name").RegisterValueChangedCallback(evt => draft.PatientName = evt.newValue);
            form.Input("patient_address").RegisterValueChangedCallback(evt => draft.PatientAddress = evt.newValue);
            form.Input("patient_age").RegisterValueChangedCallback(evt => draft.PatientAge = evt.newValue);
            form.Input("doctor_address").RegisterValueChangedCallback(evt => draft.DoctorAddress = evt.newValue);
            form.Input("doctor_reg_no").RegisterValueChangedCallback(evt => draft.DoctorRegNo = evt.newValue);
            form.Input("prescription_date").RegisterValueChangedCallback(evt => draft.PrescriptionDate = evt.newValue);
            form.Input("patient_id_number").RegisterValueChangedCallback(evt => draft.PatientIdNumber = evt.newValue);
            prescriptionCopyField.Q<Toggle>().RegisterValueChangedCallback(evt => draft.PrescriptionCopy = evt.newValue);

            // Payment: on credit, what is paid now and how; the rest is owed by the customer.
            var paidBy = new[] { PaymentModes.Label(PaymentModes.Cash), PaymentModes.Label(PaymentModes.Upi), PaymentModes.Label(PaymentModes.Card) };
            var creditBox = Ui.El("form-grid",
                form.Text("paid_now", "Paid now (optional)", draft.PaidNow, "0", "The rest is added to what the customer owes.", false, false, 0, "half"),
                form.Select("paid_now_by", "Paid now by", paidBy, PaymentModes.Label(draft.PaidNowBy), null, "half"));
            creditBox.style.display = draft.Payment == PaymentModes.Credit ? DisplayStyle.Flex : DisplayStyle.None;
            form.Input("paid_now").RegisterValueChangedCallback(evt => draft.PaidNow = evt.newValue);
            form.Box("paid_now_by").Q<DropdownField>().RegisterValueChangedCallback(evt => draft.PaidNowBy = evt.newValue.ToLowerInvariant());
            var payment = Ui.Segmented(
                new[] { PaymentModes.Cash, PaymentModes.Upi, PaymentModes.Card, PaymentModes.Credit },
                new[] { "Cash", "UPI", "Card", "Credit" },
                draft.Payment,
                key =>
                {
                    draft.Payment = key;
                    creditBox.style.display = key == PaymentModes.Credit ? DisplayStyle.Flex : DisplayStyle.None;
                });

            // The totals come from BillingService.Preview through Recompute, which also enables the
            // two save buttons.
            saveButton = Ui.Button("Save without printing", () => Save(false), "secondary", Icons.Check);
            printButton = Ui.Button("Save and print", () => Save(true), "primary", Icons.Print);
            var side = Ui.Card("Payment");
            side.Add(form.Custom("payment_mode", null, payment));
            side.Add(creditBox);
            side.Add(form.Text("bill_discount_pct", "Bill discount %", draft.BillDiscount, "0", null, false, false, 0, null));
            form.Input("bill_discount_pct").RegisterValueChangedCallback(evt => { draft.BillDiscount = evt.newValue; Recompute(); });
            side.Add(Ui.El("totals",
                TotalRow("items", "Items"),
                TotalRow("gross", "Gross (MRP)"),
                TotalRow("discount", "Discount"),
                TotalRow("taxable", "Taxable value"),
                TotalRow("gst", "GST (included)"),
                TotalRow("round", "Round off"),
                TotalRow("total", "Total")));
            side.Add(Ui.El("row gap mt", printButton, saveButton));

            view.Add(Ui.El("billing",
                Ui.El("billing__main", cart, customer, patientBox),
                Ui.El("billing__side", side)));

            // RenderCart ends in Recompute, which sets up the patient box and the totals.
            RenderCart();
            LookupCustomer();
            // The cursor starts in the search box, where a barcode reader types.
            search.schedule.Execute(() => search.Focus()).StartingIn(30);
        }

        VisualElement TotalRow(string key, string label)
        {
            // The amount label is kept under its key so Recompute can rewrite it without
            // rebuilding the row.
            var money = Ui.Text("", "t-strong");
            totals[key] = money;
            return Ui.El("totals__row", Ui.Text(label, "totals__label"), money);
        }

        void LookupCustomer()
        {
            customerChip.style.display = DisplayStyle.None;
            // Spaces, dashes and a leading +91 are stripped before the length check. For example,
            // "+91" followed by ten digits in groups of five becomes the ten digits alone.
            var digits = draft.Mobile.Replace(" ", "").Replace("-", "");
            if (digits.StartsWith("+91")) digits = digits.Substring(3);
            // Only the length is checked, so anything other than ten characters leaves the chip
            // hidden without a lookup.
            if (digits.Length != 10) return;
            Customer found;
            // A failed lookup is ignored here, leaving the chip hidden.
            try { found = Services.Customers.Lookup(digits); }
            catch (AppException) { return; }

            if (found == null)
            {
                customerChip.text = "New customer";
                customerChip.style.display = DisplayStyle.Flex;
                return;
            }
            // Fill these only when empty, so a corrected name is never overwritten while typing.
            if (form.Get("customer_name").Trim().Length == 0) form.Set("customer_name", found.Name);
            // The GST number is filled only when the customer has one on record and the field is
            // still blank.
            if (found.GstNumber.Length > 0 && form.Get("buyer_gstin").Trim().Length == 0)
                form.Set("buyer_gstin", found.GstNumber);
            // Bill count always appears. The last visit and the amount owed are added only when
            // there is a visit date and a positive due.
            customerChip.text = "Returning customer · " + Fmt.Count(found.BillCount, "bill")
                                + (found.LastVisit != null ? " · last visit " + Dates.Pretty(found.LastVisit) : "")
                                + (found.DuePaise > 0 ? " · owes " + Money.Format(found.DuePaise) : "");
            customerChip.style.display = DisplayStyle.Flex;
        }

        void RunSearch(string text)
        {
            // Blank text clears the list without searching. Only the first eight matches are kept.
            results = string.IsNullOrWhiteSpace(text) ? new List<SearchResult>() : Services.Inventory.Search(text);
            if (results.Count > 8) results = results.GetRange(0, 8);
            // The highlight starts on the first in-stock match; FindIndex gives -1 when none is in
            // stock.
            highlighted = results.FindIndex(r => r.Medicine.InStock);
            RenderResults(text);
        }

        void RenderResults(string text)
        {
            // The list is rebuilt from scratch each time, both for new results and for each
            // arrow-key move.
            resultsHost.Clear();
            if (string.IsNullOrWhiteSpace(text)) return;
            if (results.Count == 0)
            {
                resultsHost.Add(Ui.Text("No medicine matches “" + text.Trim() + "”.", "t-muted mt-s"));
                return;
            }
            _ = Services.Today;
            var list = Ui.El("results");
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var m = result.Medicine;
                bool inStock = m.InStock;
                // Meta line: the generic name if any, then stock and the first sellable batch's
                // state. That state is "batch details to enter" when the batch is blocked, its
                // expiry when it has one, and "no expiry recorded" otherwise. In-stock results are
                // relied on to have at least one sellable batch.
                var meta = (m.GenericName.Length > 0 ? m.GenericName + " · " : "")
                           + (inStock
                               ? Fmt.StockUnits(m) + " in stock · " + (result.SellableBatches[0].Blocked
                                     ? "batch details to enter"
                                     : result.SellableBatches[0].HasExpiry
                                     ? "exp " + Dates.ExpiryLabel(result.SellableBatches[0].ExpiryDate)
                                     : "no expiry recorded")
                               : "Out of stock");

                // OTC medicines get no badge; passing null adds no element in its place.
                var row = Ui.El("result",
                    Ui.El("grow", Ui.Text(m.DisplayName, "result__name"), Ui.Text(meta, "result__meta")),
                    m.Schedule == "OTC" ? null : Fmt.ScheduleBadge(m.Schedule),
                    Ui.Text(inStock ? Money.Format(result.SellableBatches[0].MrpPaise) : "—", "result__price"));
                row.EnableInClassList("result--on", i == highlighted);
                row.EnableInClassList("result--off", !inStock);
                // Out-of-stock rows are shown dimmed and have no click handler, so they cannot be
                // added.
                if (inStock) row.OnClick(() => AddToCart(result));
                list.Add(row);
            }
            resultsHost.Add(list);
        }

        /// <summary>A scan is free of spaces and mostly digits; typed medicine names have words in them.</summary>
        static bool LooksScanned(string text)
        {
            var s = (text ?? "").Trim();
            // Fewer than eight characters or any space rules out a scan; at least eight digits are
            // then needed. A 13-digit code passes, while a name such as "Dolo650", with seven
            // characters, does not.
            if (s.Length < 8 || s.IndexOf(' ') >= 0) return false;
            int digits = 0;
            foreach (var c in s) if (c >= '0' && c <= '9') digits++;
            return digits >= 8;
        }

        void OnSearchKey(KeyDownEvent evt)
        {
            // A barcode reader types the code then presses Enter: look the code up before treating it as a
            // typed medicine name.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                if (LooksScanned(search.value))
                {
                    // The barcode is looked up by code before any text-result handling; an unknown
                    // code leaves scanned null.
                    var scannedCode = search.value.Trim();
                    SearchResult scanned = null;
                    App.Guard(() => scanned = Services.Inventory.ByBarcode(scannedCode));
                    // A known code always ends the keypress here: an in-stock medicine is added,
                    // otherwise an out-of-stock notice is shown.
                    if (scanned != null)
                    {
                        if (scanned.Medicine.InStock) App.Guard(() => AddToCart(scanned));
                        else Toast.Show(scanned.Medicine.DisplayName + " is out of stock.", "danger");
                        evt.StopPropagation();
                        return;
                    }
                    // When the code is unknown but the text still matched something, control falls
                    // through and Enter adds the highlighted match instead.
                    if (results.Count == 0)
                    {
                        // No product carries this code and nothing matched it as text: say so, and how to
                        // link the code to a product.
                        Toast.Show("No product has the barcode " + scannedCode +
                                   ". Open the product, click its Barcode box and scan the pack.", "danger");
                        evt.StopPropagation();
                        return;
                    }
                }
            }
            // Arrow keys, Enter and Escape do nothing further while no results are listed.
            if (results.Count == 0) return;
            if (evt.keyCode == KeyCode.DownArrow || evt.keyCode == KeyCode.UpArrow)
            {
                int step = evt.keyCode == KeyCode.DownArrow ? 1 : -1;
                // Tries at most one full lap, so the loop ends even when nothing is in stock; in
                // that case the highlight rests on an out-of-stock row.
                for (int tried = 0; tried < results.Count; tried++)
                {
                    // Adding results.Count keeps the index non-negative, because C#'s % keeps the
                    // sign of the left side. With three results, Up from 0 gives (0 - 1 + 3) % 3 =
                    // 2, and Down from 2 gives (2 + 1 + 3) % 3 = 0.
                    highlighted = (highlighted + step + results.Count) % results.Count;
                    if (results[highlighted].Medicine.InStock) break;
                }
                RenderResults(search.value);
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                // The bounds and stock check guard against a highlight of -1 or one resting on an
                // out-of-stock row.
                if (highlighted >= 0 && highlighted < results.Count && results[highlighted].Medicine.InStock)
                    App.Guard(() => AddToCart(results[highlighted]));
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                // Setting the value fires the field's change callback, which presumably reruns the
                // search with empty text.
                search.value = "";
                evt.StopPropagation();
            }
        }

        void AddToCart(SearchResult result)
        {
            long id = result.Medicine.Id;
            // Adding a medicine already on the bill bumps that line's quantity instead of adding a
            // second line.
            var existing = draft.Cart.Find(l => l.Item.Medicine.Id == id);
            if (existing != null)
            {
                int qty;
                // A quantity that does not parse as an integer restarts at 1. For example, "2"
                // becomes "3" and "" becomes "1".
                existing.Qty = (int.TryParse(existing.Qty, out qty) ? qty + 1 : 1).ToString();
                // The line takes the latest result, so its batches reflect this search.
                existing.Item = result;
            }
            else
            {
                // A medicine with loose tablets but no full packs left sells loose by default.
                draft.Cart.Add(new CartLine
                {
                    Item = result, Qty = "1", DiscountPct = "",
                    Loose = result.Medicine.Stock == 0 && result.Medicine.LooseStock > 0,
                });
            }

            // Clearing the box without notification avoids a search run for the empty text; the
            // list is cleared by hand below.
            search.SetValueWithoutNotify("");
            results = new List<SearchResult>();
            resultsHost.Clear();
            form.SetError("items", null);
            RenderCart();

            // Focus moves to the added line's quantity box with the text selected, so the next
            // keystroke replaces the quantity. This is scheduled 40 ms after the cart rebuild.
            if (rowViews.TryGetValue(id, out var row))
                row.Qty.schedule.Execute(() => { row.Qty.Focus(); row.Qty.SelectAll(); }).StartingIn(40);
        }

        void RenderCart()
        {
            // Every row is rebuilt and rowViews is refilled, so widgets from an earlier render are
            // never updated.
            cartHost.Clear();
            rowViews.Clear();
            if (draft.Cart.Count == 0)
            {
                cartHost.Add(Ui.Empty("\uE7BF", "No medicines on this bill yet",
                    "Type a medicine name above. Stock is taken from the batch that expires first.", null));
                // Recompute still runs for an empty cart, so totals reset and Save and Print are
                // disabled.
                Recompute();
                return;
            }

            var table = Ui.El("table");
            table.Add(Ui.El("table__head",
                Head("MEDICINE", 0), Head("QTY", 92), Head("MRP", 88, right: true), Head("SELL AT", 92), Head("DISC %", 92), Head("AMOUNT", 108, right: true), Head("", 40)));

            foreach (var line in draft.Cart)
            {
                var captured = line;
                var med = line.Item.Medicine;
                var view = new RowView
                {
                    Batch = Ui.Text("", "table__sub"),
                    Mrp = Ui.Text("", null),
                    Amount = Ui.Text("", "t-strong"),
                    Error = Ui.Text("", "cart-error"),
                };
                // Quantity edits update the line and recompute in place without rebuilding rows,
                // so the field keeps focus while typing.
                view.Qty = new TextField { value = line.Qty };
                view.Qty.selectAllOnFocus = true;
                view.Qty.RegisterValueChangedCallback(evt => { captured.Qty = evt.newValue; Recompute(); });
                // Hidden until Recompute finds this medicine among those needing batch details.
                // When the batch dialog finishes, the line reloads its stock data, keeping the old
                // data if that reload returns null, and the cart is redrawn.
                view.Check = Ui.Button("Enter batch number and expiry", () => BatchCheck.Show(Services.Inventory.UncheckedOf(captured.Item.Medicine.Id),
                        () => { captured.Item = Services.Inventory.ForBilling(captured.Item.Medicine.Id) ?? captured.Item; RenderCart(); }),
                    "secondary", "\uE70F").Cls("btn--sm");
                view.Check.style.display = DisplayStyle.None;
                view.Check.style.alignSelf = Align.FlexStart;
                var discount = new TextField { value = line.DiscountPct };
                discount.textEdition.placeholder = "0";
                var price = new TextField { value = line.Price ?? "" };
                price.textEdition.placeholder = "MRP";
                price.selectAllOnFocus = true;
                view.Price = price;
                // A discount percentage replaces a typed price: naming both at once would be ambiguous.
                discount.RegisterValueChangedCallback(evt =>
                {
                    captured.DiscountPct = evt.newValue;
                    // Typing a discount clears any typed price. SetValueWithoutNotify keeps the
                    // price field's own callback from firing and clearing the discount back.
                    if (!string.IsNullOrWhiteSpace(evt.newValue) && !string.IsNullOrEmpty(captured.Price))
                    { captured.Price = ""; price.SetValueWithoutNotify(""); }
                    Recompute();
                });
                price.RegisterValueChangedCallback(evt =>
                {
                    captured.Price = evt.newValue;
                    // The price field mirrors the discount field: a typed price clears the
                    // discount, again without triggering the other callback.
                    if (!string.IsNullOrWhiteSpace(evt.newValue) && !string.IsNullOrEmpty(captured.DiscountPct))
                    { captured.DiscountPct = ""; discount.SetValueWithoutNotify(""); }
                    Recompute();
                });

                VisualElement unitToggle = null;
                // The pack or loose choice appears only for medicines that sell loose. Switching
                // drops any typed price and redraws the row.
                if (med.SellsLoose)
                {
                    unitToggle = Ui.El("row cart-unit",
                        Ui.Text("Sell as", "t-small t-muted"),
                        Ui.Segmented(new[] { "pack", "loose" }, new[] { Capital(med.PackName), Capital(med.UnitName) + "s" },
                            line.Loose ? "loose" : "pack", key => { captured.Loose = key == "loose"; captured.Price = ""; RenderCart(); }));
                }

                var nameCell = Ui.El("row-wrap", Ui.Text(med.DisplayName, "t-strong t-wrap"));
                if (med.Schedule != "OTC")
                {
                    var badge = Fmt.ScheduleBadge(med.Schedule);
                    badge.style.marginLeft = 8;
                    nameCell.Add(badge);
                }
                var counselPanel = CounselPanel(captured);
                Button counselToggle = null;
                // Declared first and assigned after, so the click handler can refer to its own
                // button to relabel it.
                counselToggle = Ui.Button(CounselLabel(captured),
                    () =>
                    {
                        captured.Counsel = !captured.Counsel;
                        // Suggested counselling is fetched only when counselling is switched on
                        // with both "when" and "how" empty, so earlier answers are kept. Switching
                        // it off leaves the answers on the line.
                        if (captured.Counsel && string.IsNullOrEmpty(captured.CounselWhen)
                            && string.IsNullOrEmpty(captured.CounselHow))
                        {
                            var suggested = Services.Billing.SuggestCounselling(captured.Item.Medicine);
                            if (suggested != null)
                            {
                                // Start from what is usual for this medicine; the pharmacy checks it against
                                // the prescription.
                                captured.CounselWhen = suggested.When;
                                captured.CounselHow = suggested.How;
                                // The panel was built from the old values, so a full redraw is
                                // needed to show the suggestion; the in-place toggle below is
                                // skipped.
                                RenderCart();
                                return;
                            }
                        }
                        // Without a suggestion, the panel is only shown or hidden and the button
                        // relabelled, leaving the rest of the cart as it is.
                        counselPanel.style.display = captured.Counsel ? DisplayStyle.Flex : DisplayStyle.None;
                        counselToggle.Q<Label>(className: "btn__text").text = CounselLabel(captured);
                    }, "ghost", "\uEB51").Cls("btn--sm counsel-toggle");
                table.Add(Ui.El("table__row",
                    Cell(Ui.El(null, nameCell, view.Batch, view.Error, view.Check, unitToggle, counselToggle), 0),
                    Cell(Ui.El("cart-input", view.Qty), 92),
                    Cell(view.Mrp, 88, right: true),
                    Cell(Ui.El("cart-input", price), 92),
                    Cell(Ui.El("cart-input", discount), 92),
                    Cell(view.Amount, 108, right: true),
                    Cell(Ui.Button(null, () => { draft.Cart.Remove(captured); RenderCart(); }, "danger-ghost", "\uE711"), 40)));
                table.Add(counselPanel);
                rowViews[med.Id] = view;
            }
            cartHost.Add(table);
            Recompute();
        }

        /// <summary>
        /// Upper-cases only the first character, culture-independently: "strip" becomes "Strip". A
        /// null or empty word gives "".
        /// </summary>
        static string Capital(string word) => string.IsNullOrEmpty(word) ? "" : char.ToUpperInvariant(word[0]) + word.Substring(1);

        /// <summary>MRP of one unit as this line sells it: a loose unit, or the whole pack.</summary>
        static long UnitMrp(CartLine line, Batch batch)
        {
            var med = line.Item.Medicine;
            // A loose line of a medicine that sells loose passes its units per pack as the split,
            // for example 10 for a ten-tablet strip. Every other line passes 1, so the pack MRP is
            // used whole.
            return Pricing.UnitMrp(batch.MrpPaise, line.Loose && med.SellsLoose ? med.UnitsPerPack : 1);
        }

        static string CounselLabel(CartLine line) => line.Counsel
            ? "Patient counselling: on (click to remove)"
            : "Add patient counselling";

        static VisualElement CounselPanel(CartLine line)
        {
            // Picker and text changes write straight into the line and do not recompute totals.
            var when = Picker(BillingService.CounselWhenChoices, line.CounselWhen, v => line.CounselWhen = v);
            var times = Picker(BillingService.CounselTimesChoices, line.CounselTimes, v => line.CounselTimes = v);
            var how = new TextField { value = line.CounselHow ?? "" };
            how.textEdition.placeholder = "e.g. Swallow whole with a glass of water";
            how.maxLength = 200;
            how.RegisterValueChangedCallback(evt => line.CounselHow = evt.newValue);
            var panel = Ui.El("counsel",
                Ui.El("field counsel__pick", Ui.Text("When to take *", "field__label"), when),
                Ui.El("field counsel__pick", Ui.Text("How many times *", "field__label"), times),
                Ui.El("field counsel__how", Ui.Text("How to take *", "field__label"), how,
                    Ui.Text("\"When\" and \"how\" start from what is usual for this medicine: check them against the prescription. \"How many times\" comes from the prescription.", "field__hint")));
            panel.style.display = line.Counsel ? DisplayStyle.Flex : DisplayStyle.None;
            return panel;
        }

        /// <summary>A dropdown whose first entry clears the answer; a value already stored that is not one of
        /// the offered choices stays available, so counselling saved in an earlier form is not lost.</summary>
        static DropdownField Picker(string[] choices, string current, System.Action<string> onChange)
        {
            // "Choose…" always sits first. A stored answer missing from the choices is appended
            // last, so it can still be selected.
            var options = new List<string> { Choose };
            options.AddRange(choices);
            if (!string.IsNullOrEmpty(current) && !options.Contains(current)) options.Add(current);
            // An empty answer selects "Choose…". A stored answer is selected at its own position,
            // including when it was appended.
            var field = new DropdownField(options, string.IsNullOrEmpty(current) ? 0 : options.IndexOf(current));
            // Picking "Choose…" stores an empty answer rather than the placeholder text.
            field.RegisterValueChangedCallback(evt => onChange(evt.newValue == Choose ? "" : evt.newValue));
            return field;
        }

        void UpdatePatientBox()
        {
            string kind = null;
            // Schedule X outranks H1 whatever the order of lines: an X anywhere wins, and H1
            // applies only when no X has been seen.
            foreach (var line in draft.Cart)
            {
                var schedule = line.Item.Medicine.Schedule;
                if (schedule == "X") kind = "X";
                else if (schedule == "H1" && kind == null) kind = "H1";
            }
            // The layout and notice are rebuilt only when the strictest schedule changes, even
            // though Recompute calls this on every edit.
            if (kind == patientBoxFor) return;
            patientBoxFor = kind;
            patientBox.style.display = kind == null ? DisplayStyle.None : DisplayStyle.Flex;
            var scheduleX = kind == "X" ? DisplayStyle.Flex : DisplayStyle.None;
            // Age, gender, prescription copy and the other Schedule X fields show only for X; H1
            // uses the shared patient box alone.
            patientAgeField.style.display = scheduleX;
            patientGenderField.style.display = scheduleX;
            prescriptionCopyField.style.display = scheduleX;
            foreach (var field in scheduleXFields) field.style.display = scheduleX;
            patientNotice.Clear();
            if (kind == "X")
                patientNotice.Add(Ui.Notice("danger",
                    "Schedule X medicine on this bill. Record the patient's full details, the doctor's name, address and registration number and the prescription date, and keep a photocopy (Xerox) of the prescription.", null, "View"));
            else if (kind == "H1")
                patientNotice.Add(Ui.Notice("warn",
                    "Schedule H1 medicine on this bill. Record the patient's name and address and the doctor's name.", null, "View"));
        }

        static VisualElement Head(string text, float width, bool right = false)
        {
            var l = Ui.Text(text, right ? "table__th table__th--right" : "table__th");
            Size(l, width);
            return l;
        }

        static VisualElement Cell(VisualElement content, float width, bool right = false)
        {
            var cell = Ui.El(right ? "table__td table__td--right" : "table__td", content);
            Size(cell, width);
            return cell;
        }

        static void Size(VisualElement element, float width)
        {
            // A width of 0 marks the flexible column: it grows and shrinks from a zero basis to
            // fill the space left by the fixed-width columns.
            if (width > 0)
            {
                element.style.width = width;
                element.style.flexShrink = 0;
            }
            else
            {
                element.style.flexGrow = 1;
                element.style.flexShrink = 1;
                element.style.flexBasis = 0;
            }
        }

        void Recompute()
        {
            // The preview is computed from the draft's cart lines and the draft's bill discount.
            var preview = BillingService.Preview(draft.Cart, draft.BillDiscount);

            var units = 0;
            foreach (var line in draft.Cart)
            {
                var captured = line.Item.Medicine.Id;
                if (!rowViews.TryGetValue(captured, out var view)) continue;
                // One cart line can be split across several preview lines, one per batch, all
                // sharing its medicine id.
                var lines = preview.Lines.FindAll(l => l.MedicineId == captured);
                preview.LineErrors.TryGetValue(captured, out var error);
                view.Error.text = error ?? "";
                view.Error.style.display = string.IsNullOrEmpty(error) ? DisplayStyle.None : DisplayStyle.Flex;
                // Shows the batch-details button only for medicines the preview lists as needing
                // batch details.
                view.Check.style.display = preview.NeedsBatch.Contains(captured) ? DisplayStyle.Flex : DisplayStyle.None;

                // When the preview gives no lines for this medicine, the first sellable batch is
                // described instead and the amount shows a dash. Such lines add nothing to the
                // unit count.
                if (lines.Count == 0)
                {
                    var batch = line.Item.SellableBatches.Count > 0 ? line.Item.SellableBatches[0] : null;
                    view.Batch.text = batch != null ? batch.Describe() : "";
                    view.Mrp.text = batch != null ? Money.Format(UnitMrp(line, batch)) : "—";
                    view.Amount.text = "—";
                }
                else
                {
                    long amount = 0;
                    var parts = new List<string>();
                    bool sameMrp = true;
                    foreach (var l in lines)
                    {
                        amount += l.Amounts.Net;
                        units += l.Qty;
                        // Stays true only while every batch has the first batch's MRP; one
                        // different MRP shows "Mixed".
                        sameMrp &= l.Batch.MrpPaise == lines[0].Batch.MrpPaise;
                        // A single batch uses its own description. With several, each reads
                        // "number × qty (exp …)", with "no number" for an empty batch number. For
                        // example, 3 from one batch and 2 from another show "2 batches: …"
                        // followed by both.
                        parts.Add(lines.Count == 1
                            ? l.Batch.Describe()
                            : (l.Batch.Number.Length > 0 ? l.Batch.Number : "no number") + " × " + l.Qty
                              + " (exp " + Dates.ExpiryLabel(l.Batch.ExpiryDate) + ")");
                    }
                    view.Batch.text = (lines.Count > 1 ? lines.Count + " batches: " : "") + string.Join(", ", parts);
                    // The loose note follows the first preview line only.
                    if (lines[0].Loose)
                        view.Batch.text += " · loose, " + line.Item.Medicine.UnitsPerPack + " in a " + line.Item.Medicine.PackName;
                    view.Mrp.text = sameMrp ? Money.Format(UnitMrp(line, lines[0].Batch)) : "Mixed";
                    view.Amount.text = Money.Format(amount);
                }
            }

            var t = preview.Totals;
            // Counts the cart's medicines and adds the units summed from the preview lines above.
            totals["items"].text = draft.Cart.Count == 0 ? "—" : Fmt.Count(draft.Cart.Count, "medicine") + " · " + Fmt.Units(units);
            totals["gross"].text = Money.Format(t.Gross);
            totals["discount"].text = t.Discount > 0 ? "− " + Money.Format(t.Discount) : Money.Format(0);
            totals["taxable"].text = Money.Format(t.Taxable);
            totals["gst"].text = Money.Format(t.Gst);
            totals["round"].text = Money.Format(t.RoundOff);
            totals["total"].text = Money.Format(t.Total);

            UpdatePatientBox();
            // Save and Print stay disabled while the cart is empty or any line has an error.
            bool enabled = draft.Cart.Count > 0 && preview.LineErrors.Count == 0;
            saveButton.SetEnabled(enabled);
            printButton.SetEnabled(enabled);
        }

        void Save(bool print)
        {
            // Customer, doctor, patient and discount values come from the form, while payment and
            // the prescription-copy tick come from the draft.
            var input = new BillInput
            {
                CustomerName = form.Get("customer_name"),
                CustomerMobile = form.Get("customer_mobile"),
                DoctorName = form.Get("doctor_name"),
                PaymentMode = draft.Payment == "credit" ? draft.PaidNowBy : draft.Payment,
                OnCredit = draft.Payment == "credit",
                BuyerGstin = form.Get("buyer_gstin"),
                PaidNow = draft.PaidNow,
                BillDiscountPct = form.Get("bill_discount_pct"),
                PatientName = form.Get("patient_name"),
                PatientAddress = form.Get("patient_address"),
                PatientAge = form.Get("patient_age"),
                PatientGender = form.Get("patient_gender") == Choose ? "" : form.Get("patient_gender"),
                PrescriptionCopyKept = draft.PrescriptionCopy,
                DoctorAddress = form.Get("doctor_address"),
                DoctorRegNo = form.Get("doctor_reg_no"),
                PrescriptionDate = form.Get("prescription_date"),
                PatientIdType = form.Get("patient_id_type") == Choose ? "" : form.Get("patient_id_type"),
                PatientIdNumber = form.Get("patient_id_number"),
                RequestId = draft.Request?.Id,
            };
            foreach (var line in draft.Cart)
                input.Items.Add(new BillItemInput
                {
                    MedicineId = line.Item.Medicine.Id,
                    Qty = line.Qty,
                    DiscountPct = line.DiscountPct,
                    Loose = line.Loose && line.Item.Medicine.SellsLoose,
                    Price = line.Price,
                    Counsel = line.Counsel,
                    CounselWhen = line.CounselWhen,
                    CounselTimes = line.CounselTimes,
                    CounselHow = line.CounselHow,
                });

            BillResult result = null;
            // When the run fails, the method returns with the draft intact so the bill can be
            // corrected.
            if (!form.Run(() => result = Services.Billing.CreateBill(input))) return;

            // After a successful save, the draft is cleared before navigating, so billing opens
            // empty next time.
            draft = new Draft();
            Orders.Refresh();
            Toast.Show("Bill " + result.BillNo + " saved · " + Money.Format(result.TotalPaise), "ok");
            if (print) Invoices.Print(result.Id);
            Nav.Replace("/bills/" + result.Id);
        }

        void ConfirmClear()
        {
            // With an empty cart and no mobile or name, there is nothing to lose and no dialog is
            // shown.
            if (draft.Cart.Count == 0 && draft.Mobile.Length == 0 && draft.Name.Length == 0) return;
            Dialog.Confirm("Clear this bill?", "The customer details and medicines on this bill will be removed.",
                "Clear bill", () => { draft = new Draft(); Nav.Reload(); }, danger: true);
        }

        /// <summary>
        /// One cart row's widgets, which Recompute rewrites in place between full RenderCart
        /// rebuilds.
        /// </summary>
        sealed class RowView
        {
            public Label Batch;
            public Label Mrp;
            public Label Amount;
            public Label Error;
            public Button Check;
            public TextField Qty;
            public TextField Price;
        }
    }
}
