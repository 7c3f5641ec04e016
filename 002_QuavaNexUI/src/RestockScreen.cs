/*
 * Two stock screens share this file: one records incoming batches against a medicine, the other
 * lists distributors and edits them in a dialog. On the restock screen, the user either picks an
 * existing medicine by search or barcode, or enters a new one, which can be filled from a photo.
 * The photo path runs TakePhoto or ChoosePhoto, then ReadPhoto (OCR, then the optional AI reader),
 * then ShowReading, which writes into the same Form that TrySave later reads into a RestockInput.
 * The fields isNew, selected and otherSide steer that path, and the photo widgets exist only after
 * RenderMedicine has drawn the new-medicine view. After each save the batch fields are cleared,
 * while the supplier and invoice carry over to the next item.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Restock / inventory intake.</summary>
    [Route("/inventory/restock")]
    public sealed class RestockScreen : Screen
    {
        /// <summary>
        /// Set in Build and cleared in OnLeave, so other code in the assembly can reach the live
        /// restock screen and drive ReadPhoto or read PhotoDone and PhotoStatus.
        /// </summary>
        internal static RestockScreen Current;
        /// <summary>
        /// Goes false when a read starts and true once ShowReading runs, even when nothing was
        /// found.
        /// </summary>
        internal bool PhotoDone;

        /// <summary>The text shown under the reader.</summary>
        internal string PhotoStatus
        {
            // photoStatus stays null until RenderMedicine has drawn the new-medicine view, so
            // before that this returns an empty string.
            get { return photoStatus == null ? "" : photoStatus.text; }
        }

        /// <summary>
        /// The default entry in the supplier list; TrySave matches the chosen text against supplier
        /// names, and this entry is meant to match none, leaving SupplierId null.
        /// </summary>
        const string NoSupplier = "— No supplier —";

        readonly Form form = new Form();
        /// <summary>
        /// One line per saved batch, newest first because TrySave inserts at index 0; it lasts only
        /// as long as this screen instance.
        /// </summary>
        readonly List<string> added = new List<string>();
        List<Medicine> medicines;
        List<Supplier> suppliers;
        /// <summary>
        /// In TrySave, isNew wins over selected: a new medicine is sent with no MedicineId even if
        /// one was picked earlier.
        /// </summary>
        Medicine selected;
        bool isNew;

        VisualElement medicineHost;
        VisualElement addedHost;
        Label photoStatus;
        VisualElement photoText;
        VisualElement photoExtra;
        /// <summary>
        /// Hidden until a photo reading fills the form, and hidden again after each save.
        /// </summary>
        Button scanNext;
        /// <summary>
        /// Replays whichever capture the user last used (camera or file), for "other side" and
        /// "scan the next pack".
        /// </summary>
        Action lastPhotoSource;
        /// <summary>
        /// Set just before a second photo is read, so that reading fills only empty boxes;
        /// ReadPhoto consumes and resets it.
        /// </summary>
        bool otherSide;

        public override void Build(VisualElement view, RouteArgs args)
        {
            medicines = Services.Inventory.ListMedicines(false);
            suppliers = Services.Suppliers.List();

            // Preselects the medicine named in the route; if the id is not in the loaded list,
            // Find gives null and the search box is shown instead.
            long? preselect = args.GetId("medicine");
            if (preselect.HasValue) selected = medicines.Find(delegate(Medicine m) { return m.Id == preselect.Value; });

            // The new-medicine view is forced when there are no medicines to pick from, or when
            // the route asks for a new medicine or a photo.
            isNew = medicines.Count == 0 || args.Has("new") || args.Has("photo");
            Current = this;

            view.Add(Ui.PageHeader("Restock / inventory intake",
                "Record stock as it arrives. Each batch keeps its own number, expiry and price.",
                Ui.Button("Suppliers", delegate { Nav.Go("/inventory/suppliers"); }, "secondary", "\uE719")));

            // Switching only flips isNew and redraws; selected is kept, so going back to
            // "existing" shows the medicine picked before.
            VisualElement left = Ui.Card("1 · Medicine", Ui.Segmented(new[] { "existing", "new" },
                new[] { "Existing medicine", "New medicine" }, isNew ? "new" : "existing",
                delegate(string key) { isNew = key == "new"; RenderMedicine(); }));

            medicineHost = Ui.El();
            left.Add(medicineHost);

            List<string> supplierNames = new List<string>();
            supplierNames.Add(NoSupplier);
            foreach (Supplier s in suppliers) supplierNames.Add(s.Name);

            // Which fields are compulsory here is a setting, so mark the labels
            // and hints to match
            HashSet<string> required = Services.Inventory.RestockRequired();
            // These flags only change labels and hints; enforcing the rule is left to
            // Services.Inventory.Restock.
            bool costReq = required.Contains("cost");
            bool invReq = required.Contains("invoice_no");

            VisualElement right = Ui.Card("2 · Batch received");
            // The keys given here (batch_no, expiry, qty, mrp, cost, supplier_id, invoice_no,
            // note) are the same ones TrySave reads and ShowReading fills.
            right.Add(Ui.El("form-grid", form.Text("batch_no", "Batch number", "", required.Contains("batch_no") ? "As printed on the pack" : "Optional", null, false, false, 0, "third"),
                form.Month("expiry", "Expiry (month / year)", "", required.Contains("expiry") ? null : "Optional: leave as it is if there is none.", "third", 12),
                form.Text("qty", "Quantity received", "", "Units", null, false, false, 0, "third"),
                form.Text("mrp", "MRP per unit (" + Money.Symbol.Trim() + ")", "", "0.00", null, false, false, 0, "third"),
                form.Text("cost", "Purchase price per unit (" + Money.Symbol.Trim() + ")" + (costReq ? " *" : ""), "", costReq ? "0.00" : "Optional", null, false, false, 0, "third"),
                form.Select("supplier_id", "Supplier" + (required.Contains("supplier_id") ? " *" : ""), supplierNames, NoSupplier, null, "third"),
                form.Text("invoice_no", "Supplier invoice number" + (invReq ? " *" : ""), "", invReq ? "From the supplier's bill" : "Optional", null, false, false, 0, null),
                form.Text("note", "Note", "", "Optional", null, false, false, 0, null)));

            scanNext = Ui.Button("Add to stock and scan the next pack",
                delegate { SaveAndScanNext(); }, "secondary", "\uE91B");
            scanNext.style.display = DisplayStyle.None;
            right.Add(Ui.El("row gap",
                Ui.Button("Add to stock", delegate { Save(); }, "primary", "\uE710"),
                scanNext,
                Ui.Text("Enter adds the batch and keeps the supplier for the next item.", "t-small t-muted")));

            // Enter inside the batch card submits through Save, just as the primary button does.
            form.OnSubmit = delegate { Save(); };
            form.WireEnter(right);

            addedHost = Ui.Card("Added in this session", null, "card--flush");

            view.Add(Ui.El("cols",
                Ui.El("cols__wide", left, right),
                addedHost.Cls("cols__narrow")));

            // Must run before any photo reading, because it creates photoStatus, photoText and
            // photoExtra, which ReadPhoto writes to.
            RenderMedicine();
            RenderAdded();

            // Opened to read a pack: offer the photo straight away
            if (args.Has("photo") && !QuavaNex.Platform.AppPaths.HasFlag("tour"))
                view.schedule.Execute(App.Safe(delegate { ChoosePhoto(); })).StartingIn(250L);
        }

        public override void OnLeave()
        {
            // Clears the static only if it still points to this instance, so a newer restock
            // screen that has already taken Current keeps it.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        /// <summary>The clerk's own camera. Fills in the form only.</summary>
        void TakePhoto()
        {
            // Stores itself first, so "other side" and "scan the next pack" reopen the camera
            // rather than the file picker.
            lastPhotoSource = delegate { TakePhoto(); };
            CameraDialog.Capture("Photograph the pack",
                "Hold the pack so its label fills the picture, in good light and without glare. " +
                "If the name is on one side and the batch number, expiry and MRP on the other, photograph one side, then add the other.",
                delegate(string path) { ReadPhoto(path); });
        }

        void ChoosePhoto()
        {
            // Stores itself as the replay source, like TakePhoto.
            lastPhotoSource = delegate { ChoosePhoto(); };
            string path = QuavaNex.Platform.FileDialogs.PickFilePath("Choose a photo of the pack", "Photos",
                new[] { "jpg", "jpeg", "png", "bmp" });
            // A null path means the picker was cancelled; dropping otherSide stops a later,
            // unrelated photo from filling only blanks.
            if (path != null) ReadPhoto(path);
            else otherSide = false;
        }

        internal void ReadPhoto(string path)
        {
            // The reading fills the new-medicine fields, so an existing-medicine view is switched
            // over first; that read then fills every box rather than only the blanks.
            if (!isNew) { isNew = true; otherSide = false; RenderMedicine(); }
            // Often the name is on one side of the pack and the batch number,
            // expiry and MRP on the other, so a second photo only fills the boxes
            // that are still empty
            bool blanksOnly = otherSide;
            // Consumed here, so only this one reading is limited to blanks.
            otherSide = false;

            // The old status, read text and offers are cleared before the OCR call, so nothing
            // stale shows while it runs.
            PhotoDone = false;
            photoStatus.text = "Reading the pack…";
            photoText.Clear();
            photoText.style.display = DisplayStyle.None;
            photoExtra.Clear();
            QuavaNex.Platform.Ocr.Recognize(path, delegate(List<OcrLine> lines, string error)
            {
                App.Guard(delegate
                {
                    // found is null when OCR returned no lines; both error paths below depend on
                    // that null.
                    LabelGuess found = lines == null ? null : LabelReader.Parse(lines);
                    string key = QuavaNex.Platform.LocalSettings.LoadAiKey();
                    // No AI key: use the built-in reader
                    if (key == null) { ShowReading(found, error, null, blanksOnly); return; }

                    // The AI needs the picture itself; the words are only a fallback
                    photoStatus.text = "AI is reading the pack…";
                    // The AI gets the photo path, with the OCR text (or "" when there was none) as
                    // backup context.
                    AiReader.Read(path, found == null ? "" : found.RawText, key,
                        delegate(LabelGuess fromAi, string problem)
                    {
                        App.Guard(delegate
                        {
                            // The AI result is used only if it found at least one field; its
                            // RawText is replaced with the OCR text, so the panel below shows the
                            // words actually read. Otherwise the OCR guess is shown together with
                            // the AI's problem.
                            if (fromAi != null && fromAi.Found > 0)
                            {
                                fromAi.RawText = found == null ? "" : found.RawText;
                                ShowReading(fromAi, null, null, blanksOnly);
                            }
                            else ShowReading(found, error, problem ?? "AI could not make out this pack.", blanksOnly);
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Writes a guess into the form. With blanksOnly, it never overwrites a box that already
        /// holds non-blank text, then it checks the name against the catalogue and updates status,
        /// offers and the read-text panel.
        /// </summary>
        void ShowReading(LabelGuess guess, string readError, string aiProblem, bool blanksOnly)
        {
            PhotoDone = true;
            // Nothing usable: with an AI problem "timeout" and an OCR guess of 0 found, the status
            // reads "timeout No text could be read…"; the OCR error text is shown only when there
            // was no guess at all.
            if (guess == null || guess.Found == 0)
            {
                photoStatus.text = (aiProblem == null ? "" : aiProblem + " ") +
                    (guess == null && readError != null ? readError :
                        "No text could be read from this photo. Try a sharper photo taken straight-on in good light.");
                return;
            }

            if (!string.IsNullOrEmpty(guess.Name))
            {
                // A second photo keeps a name already typed, it never replaces it
                if (!blanksOnly || form.Get("medicine.name").Trim().Length == 0)
                    MedicineFields.SetName(form, "medicine.", guess.Name);
            }
            Fill("medicine.generic_name", guess.GenericName, blanksOnly);
            Fill("medicine.manufacturer", guess.Manufacturer, blanksOnly);
            Fill("medicine.pack", guess.Pack, blanksOnly);
            // A reading of the other side never touches form or schedule, even if they are empty.
            if (!blanksOnly)
            {
                Fill("medicine.form", guess.Form, false);
                Fill("medicine.schedule", guess.Schedule, false);
            }
            Fill("medicine.units_per_pack", guess.UnitsPerPack, blanksOnly);
            Fill("batch_no", guess.BatchNo, blanksOnly);
            Fill("expiry", guess.Expiry, blanksOnly);
            Fill("mrp", guess.Mrp, blanksOnly);

            string extra = "";
            // Matched on the name now in the form, which may be typed or kept from the first
            // photo, not only the guessed one.
            CatalogueEntry match = Services.Catalogue.Match(form.Get("medicine.name"));
            // On an exact catalogue hit, the catalogue's spelling of the name replaces the form's,
            // and its details are applied straight away.
            if (match != null && match.Exact)
            {
                MedicineFields.SetName(form, "medicine.", match.Name);
                MedicineFields.Apply(form, "medicine.", match, true);
                extra = " Found in the medicine list.";
            }
            else if (match != null)
            {
                // Similar, but not this exact name, so it is offered rather than
                // copied: a medicine that differs by one letter is a different
                // medicine as often as it is the same one
                CatalogueEntry offer = match;
                photoExtra.Add(Ui.El("row gap mb",
                    Ui.Text("The medicine list has \"" + offer.Name + "\"" +
                        (offer.GenericName.Length > 0 ? " (" + offer.GenericName + ")" : "") + ". Is that this pack?",
                        "t-small t-wrap grow"),
                    Ui.Button("Yes, use its details", delegate
                    {
                        // Applied only when the user confirms; the offer row is then removed.
                        MedicineFields.Apply(form, "medicine.", offer, false);
                        photoExtra.Clear();
                    }, "secondary").Cls("btn--sm")));
            }

            // For example, AI finding 4 fields on a second photo gives "AI filled in" plus
            // Fmt.Count's phrasing of 4 details, then "from the other side. Check every field…".
            photoStatus.text = (guess.Source == "ai" ? "AI filled in " : "Filled in ") + Fmt.Count(guess.Found, "detail") +
                (blanksOnly ? " from the other side." : " from the photo.") + extra +
                " Check every field against the pack before saving." +
                (aiProblem == null ? "" : " (" + aiProblem + " The built-in reader was used instead.)");

            photoExtra.Add(Ui.El("row gap mb",
                Ui.Button("Add the other side of the pack", delegate
                {
                    // Flags the next reading as blanks-only, then repeats the last capture method,
                    // falling back to the file picker if none was recorded.
                    otherSide = true;
                    (lastPhotoSource ?? (Action)ChoosePhoto).Invoke();
                }, "ghost", "\uE91B").Cls("btn--sm"),
                Ui.Text("If the batch number, expiry or MRP is on the back, photograph the back: it fills only the empty boxes.",
                    "t-small t-muted t-wrap grow")));

            scanNext.style.display = DisplayStyle.Flex;

            // Each OCR line gets its own row, so the user can check the form against the words
            // that were read.
            if (guess.RawText.Length > 0)
            {
                photoText.Add(Ui.Text("TEXT READ FROM THE PHOTO", "t-label"));
                foreach (string line in guess.RawText.Split('\n'))
                    photoText.Add(Ui.Text(line, "read-text__line"));
                photoText.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// Empty guess values are skipped. With onlyIfBlank, a box holding "  " still counts as
        /// blank and is filled, while one holding "20" is left alone.
        /// </summary>
        void Fill(string key, string value, bool onlyIfBlank)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (onlyIfBlank && form.Get(key).Trim().Length > 0) return;
            form.Set(key, value);
        }

        /// <summary>
        /// Draws one of three states into medicineHost: new-medicine fields with the photo tools, a
        /// summary of the selected medicine, or a search list. The photo widgets are recreated each
        /// time the new state is drawn.
        /// </summary>
        void RenderMedicine()
        {
            medicineHost.Clear();

            if (isNew)
            {
                photoStatus = Ui.Text("Or type the details below. Next time, just pick the product from the list.",
                    "t-small t-muted t-wrap grow");
                photoText = Ui.El("read-text");
                photoText.style.display = DisplayStyle.None;
                photoExtra = Ui.El();

                medicineHost.Add(Ui.El("row gap mb",
                    Ui.Button("Use the camera", delegate { TakePhoto(); }, "secondary", "\uE91B"),
                    Ui.Button("Fill from a photo file", delegate { ChoosePhoto(); }, "secondary", "\uE898"),
                    photoStatus));
                medicineHost.Add(photoExtra);
                medicineHost.Add(photoText);
                medicineHost.Add(MedicineFields.Build(form, "medicine."));

                // A medicine added here needs the same details as one added from
                // Inventory, so list the rules that apply to it
                List<string> compulsory = new List<string>();
                // Lists the labels of medicine.* rules that are currently required, with the "
                // (new product)" suffix cut, e.g. "Manufacturer (new product)" becomes
                // "Manufacturer".
                foreach (KeyValuePair<string, string> rule in InventoryService.RestockOptional)
                    if (rule.Key.StartsWith("medicine.", StringComparison.Ordinal) && Services.Inventory.RestockRequired().Contains(rule.Key))
                        compulsory.Add(rule.Value.Replace(" (new product)", ""));
                if (compulsory.Count > 0)
                    medicineHost.Add(Ui.Text("Also compulsory here: " + string.Join(", ", compulsory) + ".", "t-small t-muted mb"));
                form.Focus("medicine.name");
            }
            else if (selected != null)
            {
                Medicine m = selected;
                // The summary sits in the medicine_id slot, so a medicine_id error from TrySave
                // appears here; "Change" clears selected and goes back to search.
                medicineHost.Add(form.Custom("medicine_id", null, Ui.El("row card card--soft card--inner",
                    Ui.El("grow", Ui.Text(m.DisplayName, "t-strong"),
                        Ui.Text((m.GenericName.Length > 0 ? m.GenericName + " · " : "") +
                            "In stock: " + Fmt.Units(m.Stock) + " · reorder at " + m.ReorderLevel.ToString(), "t-small t-muted")),
                    Fmt.StockBadge(m),
                    Ui.Button("Change", delegate { selected = null; RenderMedicine(); }, "ghost").Cls("btn--sm"))));
                form.Focus("batch_no");
            }
            else
            {
                VisualElement results = Ui.El();
                VisualElement searchBox;
                TextField search = Ui.Search("Type a medicine name, or scan its barcode…",
                    delegate(string text) { ShowMatches(results, text); }, out searchBox, 180);
                // The search also sits in the medicine_id slot, which is where TrySave's "choose
                // the medicine" error lands.
                medicineHost.Add(form.Custom("medicine_id", null, Ui.El(null, searchBox, results)));
                ShowMatches(results, "");
                // Focus is given after a short delay rather than immediately.
                search.schedule.Execute(delegate { search.Focus(); }).StartingIn(40L);
            }
        }

        /// <summary>
        /// Rebuilds the result list for the typed text. Text of 8 or more characters is first tried
        /// as a barcode and selects the medicine outright; otherwise up to 6 medicines are listed
        /// whose name plus generic name contains the text, or whose barcode equals it.
        /// </summary>
        void ShowMatches(VisualElement results, string text)
        {
            results.Clear();
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Length >= 8)   // looks like a barcode
            {
                SearchResult scanned = Services.Inventory.ByBarcode((text ?? "").Trim());
                // The scanned medicine must also be in the loaded list; if not, the normal text
                // match below runs.
                Medicine exact = scanned == null ? null : medicines.Find(delegate(Medicine m) { return m.Id == scanned.Medicine.Id; });
                // Redraws into the selected-medicine view, which replaces this search box.
                if (exact != null) { selected = exact; RenderMedicine(); return; }
            }

            VisualElement list = Ui.El("results");
            int shown = 0;
            foreach (Medicine m in medicines)
            {
                // For example, "para" matches "Paracetamol" through the name, while a full barcode
                // string matches only by equality; empty text matches every medicine.
                if (t.Length > 0 &&
                    !(m.Name + " " + m.GenericName).ToLowerInvariant().Contains(t) &&
                    !(m.Barcode.Length > 0 && m.Barcode.ToLowerInvariant() == t)) continue;
                Medicine choice = m;
                list.Add(Ui.El("result",
                    Ui.El("grow", Ui.Text(m.DisplayName, "result__name"),
                        Ui.Text(m.GenericName.Length > 0 ? m.GenericName : m.Form, "result__meta")),
                    Fmt.StockBadge(m),
                    Ui.Text(Fmt.Units(m.Stock), "result__price")).OnClick(delegate
                    {
                        selected = choice;
                        RenderMedicine();
                    }));
                // Stops after six rows, so a long list never fills the card.
                if (++shown == 6) break;
            }
            if (shown > 0) results.Add(list);
            else results.Add(Ui.Text(medicines.Count == 0 ? "No medicines yet — switch to “New medicine” above." :
                "No medicine matches. Switch to “New medicine” to add it.", "t-muted mt-s"));
        }

        /// <summary>
        /// The button and Enter ignore the result; only SaveAndScanNext needs it.
        /// </summary>
        void Save()
        {
            TrySave();
        }

        /// <summary>Put this pack into stock, then read the next one the same way.</summary>
        void SaveAndScanNext()
        {
            // Only runs the next capture after a save that succeeded and after an earlier photo;
            // the view is switched to a new medicine first, because the reading fills those
            // fields.
            Action again = lastPhotoSource;
            if (!TrySave() || again == null) return;
            isNew = true;
            RenderMedicine();
            again();
        }

        bool TrySave()
        {
            // Looks the supplier up by its shown name; NoSupplier and unknown names give a null
            // SupplierId.
            Supplier supplier = suppliers.Find(delegate(Supplier s) { return s.Name == form.Get("supplier_id"); });
            RestockInput input = new RestockInput();
            input.MedicineId = isNew ? (long?)null : (selected == null ? (long?)null : selected.Id);
            input.NewMedicine = isNew ? MedicineFields.Read(form, "medicine.", true) : null;
            input.BatchNo = form.Get("batch_no");
            input.Expiry = form.Get("expiry");
            input.Qty = form.Get("qty");
            input.Mrp = form.Get("mrp");
            input.Cost = form.Get("cost");
            input.SupplierId = supplier == null ? (long?)null : supplier.Id;
            input.InvoiceNo = form.Get("invoice_no");
            input.Note = form.Get("note");

            // In existing mode with nothing picked, it stops here, before any service call, and
            // puts the error on the medicine_id slot.
            if (!isNew && selected == null)
            {
                form.ClearErrors();
                form.SetError("medicine_id", "Choose the medicine this batch belongs to.");
                return false;
            }

            RestockResult result = null;
            // Run returns false when Restock fails, and this method then returns without changing
            // the form or the session list.
            if (!form.Run(delegate { result = Services.Inventory.Restock(input); })) return false;

            string label = isNew ? input.NewMedicine.Name.Trim() : selected.Name;
            // For example, "Amoxil", batch "ab12" and quantity "20" are listed as "Amoxil · batch
            // AB12 · +20".
            added.Insert(0, label + (input.BatchNo.Trim().Length > 0 ? " · batch " + input.BatchNo.Trim().ToUpperInvariant() : "") +
                " · +" + input.Qty.Trim());

            Toast.Show(input.Qty.Trim() + " units of " + label + " added to stock.", "ok");

            // Reloaded so a medicine created by this save can be found next time; the view then
            // goes back to an empty existing-medicine search, and only the batch fields are
            // cleared.
            medicines = Services.Inventory.ListMedicines(false);
            selected = null;
            isNew = false;
            // Supplier and invoice number carry forward; the batch fields do not
            foreach (string key in new[] { "batch_no", "expiry", "qty", "mrp", "cost", "note" }) form.Set(key, "");

            // Hidden until the next photo reading shows it again.
            scanNext.style.display = DisplayStyle.None;

            RenderMedicine();
            RenderAdded();
            return true;
        }

        /// <summary>
        /// Redraws the session list from added each time, with an empty-state card when nothing has
        /// been saved yet.
        /// </summary>
        void RenderAdded()
        {
            addedHost.Clear();
            addedHost.Add(Ui.El("card__header", Ui.Text("Added in this session", "card__title")));
            if (added.Count == 0)
            {
                addedHost.Add(Ui.Empty("\uE7B8", "Nothing added yet",
                    "Batches you add appear here so you can tick them off the delivery note."));
                return;
            }
            foreach (string line in added)
                addedHost.Add(Ui.El("result",
                    Ui.Icon("\uE73E", "t-ok"),
                    Ui.Text(line, "t-wrap grow")));
        }
    }

    /// <summary>Suppliers.</summary>
    [Route("/inventory/suppliers")]
    public sealed class SuppliersScreen : Screen
    {
        /// <summary>
        /// Shows every supplier in a table; clicking a row opens that supplier's page, and Edit
        /// opens the dialog for adding or changing one.
        /// </summary>
        public override void Build(VisualElement view, RouteArgs args)
        {
            List<Supplier> suppliers = Services.Suppliers.List();

            view.Add(Ui.PageHeader("Suppliers", "The distributors you buy from. Pick one when you restock.",
                Ui.Button("What you owe", delegate { Nav.Go("/suppliers/dues"); }, "secondary", "\uE8C7"),
                Ui.Button("Restock", delegate { Nav.Go("/inventory/restock"); }, "secondary", "\uE7B8"),
                Ui.Button("Add supplier", delegate { Edit(null); }, "primary", "\uE710")));

            VisualElement card = Ui.Card(null, null, "card--flush");
            // Missing mobile and GST number show "—"; credit days of 0 or less show "On delivery".
            card.Add(new Table<Supplier> { RowClick = delegate(Supplier s) { Nav.Go("/suppliers/" + s.Id); } }
                .Two("SUPPLIER", delegate(Supplier s) { return s.Name; }, delegate(Supplier s) { return s.ContactPerson; }, 2.2f, 0f)
                .Two("CONTACT", delegate(Supplier s) { return s.Mobile.Length > 0 ? s.Mobile : "—"; },
                    delegate(Supplier s) { return s.Email; }, 1.8f, 0f)
                .Text("GST NUMBER", delegate(Supplier s) { return s.GstNumber.Length > 0 ? s.GstNumber : "—"; }, 1.6f, 0f)
                .Text("DELIVERIES", delegate(Supplier s) { return s.Deliveries.ToString(); }, 1f, 100f, true)
                .Text("LAST DELIVERY", delegate(Supplier s) { return s.LastDelivery != null ? Dates.Pretty(s.LastDelivery) : "—"; },
                    1f, 130f, false, "t-muted")
                .Text("PAY WITHIN", delegate(Supplier s) { return s.CreditDays > 0 ? s.CreditDays.ToString() + " days" : "On delivery"; },
                    1f, 110f, false, "t-muted")
                .Col("", delegate(Supplier s) { return Ui.Button("Edit", delegate { Edit(s); }, "secondary").Cls("btn--sm"); }, 1f, 80f, true)
                .Build(suppliers, "\uE719", "No suppliers yet", "Add the distributors you buy medicines from.",
                    Ui.Button("Add supplier", delegate { Edit(null); }, "primary")));
            view.Add(card);
        }

        /// <summary>
        /// With a null supplier the dialog creates one, otherwise it updates that supplier's id.
        /// The save closure captures scrim before Dialog.Show assigns it, so it must be called only
        /// once the dialog is open.
        /// </summary>
        internal static void Edit(Supplier supplier)
        {
            VisualElement scrim = null;
            Form form = new Form();
            Action save = delegate
            {
                SupplierInput input = new SupplierInput
                {
                    Name = form.Get("name"),
                    ContactPerson = form.Get("contact_person"),
                    Mobile = form.Get("mobile"),
                    Email = form.Get("email"),
                    GstNumber = form.Get("gst_number"),
                    Address = form.Get("address"),
                    CreditDays = form.Get("credit_days")
                };
                // If Run reports failure the dialog stays open, so the user can correct the input.
                if (!form.Run(delegate
                {
                    if (supplier != null) App.Services.Suppliers.Update(supplier.Id, input);
                    else App.Services.Suppliers.Create(input);
                })) return;
                Dialog.Close(scrim);
                Toast.Show(supplier == null ? "Supplier added." : "Supplier updated.", "ok");
                // Reload rebuilds the current screen, so the table shows the new or changed
                // supplier.
                Nav.Reload();
            };
            form.OnSubmit = save;

            // Credit days of 0 or less start blank, matching the "0 = on delivery" hint.
            VisualElement body = Ui.El(null,
                Ui.El("form-grid",
                    form.Text("name", "Supplier name", supplier == null ? null : supplier.Name),
                    form.Text("contact_person", "Contact person", supplier == null ? null : supplier.ContactPerson),
                    form.Text("mobile", "Mobile number", supplier == null ? null : supplier.Mobile),
                    form.Text("email", "Email ID", supplier == null ? null : supplier.Email),
                    form.Text("gst_number", "GST number", supplier == null ? null : supplier.GstNumber,
                        null, "Its first two digits are the state: another state's supplier charges IGST."),
                    form.Text("credit_days", "Days given to pay a bill",
                        supplier == null || supplier.CreditDays <= 0 ? "" : supplier.CreditDays.ToString(),
                        "0 = on delivery", "A bill is due this many days after its date."),
                    form.Text("address", "Address", supplier == null ? null : supplier.Address, null, null, false, true, 0, "full")),
                Dialog.Actions(
                    Ui.Button("Cancel", delegate { Dialog.Close(scrim); }, "secondary"),
                    Ui.Button(supplier == null ? "Add supplier" : "Save changes", save, "primary")));
            // Enter anywhere in the dialog runs the same save as the button.
            form.WireEnter(body);

            // Shown last, so scrim is set before any button or Enter can call Dialog.Close.
            scrim = Dialog.Show(supplier == null ? "Add supplier" : "Edit supplier", body, true);
            form.Focus("name");
        }
    }
}
