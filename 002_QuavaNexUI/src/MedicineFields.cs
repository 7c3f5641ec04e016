/*
 * Builds the shared grid of medicine inputs, keyed by a prefix so the field keys of one set do not
 * clash with other fields on the same form. For a new medicine, typing in the name waits for a
 * short pause, then searches the medicine list and shows up to six matches. Picking one calls
 * Apply, which fills the other fields, and SetName stores the chosen text in the name input's
 * userData so the match list stays closed for it. Apply treats the defaults that Build puts in the
 * selects as blank, so the two must keep the same defaults. Read gathers the raw field strings,
 * turning the unset-shelf entry back into an empty rack.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// The medicine fields, shared by the screens that add and edit medicines.
    /// Typing the first letters of a name looks through the medicine list, and choosing one
    /// fills the other fields in.
    /// </summary>
    internal static class MedicineFields
    {
        /// <summary>
        /// Labels of the GST menu; Build's default "5%" is one of them, and Apply compares against
        /// the same text.
        /// </summary>
        static readonly string[] GstChoices = { "0%", "5%", "12%", "18%", "28%", "40%" };
        static readonly string[] VedChoices = { "Not classed", "Vital", "Essential", "Desirable" };

        /// <summary>
        /// A null class becomes an empty string before it is turned into a label, and the label is
        /// used as the selected menu entry.
        /// </summary>
        static string VedChoice(string ved) { return InventoryService.VedLabel(ved ?? ""); }

        /// <summary>The barcode field.</summary>
        static VisualElement BarcodeField(Form form, string key, string barcode)
        {
            VisualElement field = form.Text(key, "Barcode", barcode, "Click here, then scan the pack", "Optional. With it, a scan at billing or on a purchase bill finds this product.", false, false, 40, "third");
            // The input is found by its key after the field is made, so the class goes on the
            // input itself, not on its wrapper.
            form.Input(key).AddToClassList("no-submit");
            return field;
        }

        /// <summary>The rack / shelf, as a menu of the shelves you have defined when there are any, otherwise as free text.</summary>
        static VisualElement RackField(Form form, string key, string rack)
        {
            List<string> names = App.Services.Store.ShelfNames();
            // With no shelves defined, the rack is free text.
            if (names.Count == 0) return form.Text(key, "Rack / shelf", rack, "e.g. A3", columnClass: "third");
            const string none = "Not set";
            List<string> options = new List<string> { none };
            options.AddRange(names);
            // A stored rack that is not a defined shelf is added, so it can still be shown
            // selected. Example: shelves A1 and A2 with rack "B7" give Not set, A1, A2, B7.
            if (!string.IsNullOrEmpty(rack) && !options.Contains(rack)) options.Add(rack);
            return form.Select(key, "Rack / shelf", options, string.IsNullOrEmpty(rack) ? none : rack, "The number of shelves is set in Settings.", "third");
        }

        /// <summary>
        /// Must match the first menu entry in RackField; Read turns this text back into an empty
        /// rack.
        /// </summary>
        const string NoShelf = "Not set";

        /// <summary>The medicine fields, with the match list under the name. Only a new medicine is matched;
        /// editing one already calls it something, and offering the list again would only get in the way.</summary>
        public static VisualElement Build(Form form, string prefix = "", Medicine existing = null)
        {
            // A new medicine starts at "5%", the same text Apply treats as unchanged when
            // onlyBlanks is set.
            string gst = existing != null ? Money.Percent(existing.GstRateBp) + "%" : "5%";

            // The defaults set here (Tablet, OTC, DefaultHsn, 5%) are the values Apply treats as
            // untouched; changing one here without changing Apply would let Apply overwrite the
            // user's choice or skip a blank field.
            return Ui.El("form-grid",
                form.Text(prefix + "name", "Medicine name", existing != null ? existing.Name : null, "e.g. Paracip 500",
                    existing == null ? "Type the first letters to pick it from the medicine list." : null, maxLength: 120),
                form.Text(prefix + "generic_name", "Generic name / salt", existing != null ? existing.GenericName : null, "e.g. Paracetamol 500 mg"),
                existing == null ? Suggestions(form, prefix) : null,
                form.Text(prefix + "manufacturer", "Manufacturer", existing != null ? existing.Manufacturer : null, null),
                form.Text(prefix + "pack", "Pack size", existing != null ? existing.Pack : null, "e.g. Strip of 10", "The unit you sell and count."),
                form.Select(prefix + "form", "Form", InventoryService.Forms, (existing != null ? existing.Form : null) ?? "Tablet", null, "third"),
                form.Select(prefix + "schedule", "Schedule", InventoryService.Schedules, (existing != null ? existing.Schedule : null) ?? "OTC", "H1 and X need the doctor's name on the bill.", "third"),
                form.Select(prefix + "gst_rate", "GST rate", GstChoices, gst, null, "third"),
                form.Text(prefix + "hsn_code", "HSN code", (existing != null ? existing.HsnCode : null) ?? App.Services.Inventory.DefaultHsn, null, "The full code has 8 digits.", columnClass: "third", maxLength: 10),
                form.Text(prefix + "reorder_level", "Reorder level", existing != null ? existing.ReorderLevel.ToString() : "10", null, "Warn when stock falls to this.", columnClass: "third"),
                RackField(form, prefix + "rack", existing != null ? existing.Rack : null),
                BarcodeField(form, prefix + "barcode", existing != null ? existing.Barcode : null),
                form.Select(prefix + "ved", "VED class", VedChoices, VedChoice(existing != null ? existing.Ved : null), "Vital: patients suffer at once without it. Essential: important. Desirable: can wait.", "third"),
                form.Select(prefix + "category", "Product type", InventoryService.Categories, (existing != null ? existing.Category : null) ?? "Medicine", "Anything you sell can be added, not only medicines.", "third"),
                form.Switch(prefix + "list_online", "Show in the QuavaNex customer app", existing != null && existing.ListOnline, "Customers nearby will be able to find and order this product.", "third"),
                form.Text(prefix + "units_per_pack", "Tablets / capsules in one pack", existing != null ? existing.UnitsPerPack.ToString() : "", "Taken from the pack size", "Lets you sell loose tablets. 1 = the pack is never opened.", columnClass: "third"));
        }

        /// <summary>The match list that appears under the name as it is typed.</summary>
        static VisualElement Suggestions(Form form, string prefix)
        {
            VisualElement host = Ui.El("suggest");
            // Hidden until there are matches to show.
            host.style.display = DisplayStyle.None;

            TextField name = form.Input(prefix + "name");
            // Without a name input there is nothing to listen to, and the hidden empty element is
            // returned.
            if (name == null) return host;

            // The scheduled search still waiting to run; each keystroke pauses it and schedules a
            // new one.
            IVisualElementScheduledItem pending = null;

            System.Action hide = () =>
            {
                host.Clear();
                host.style.display = DisplayStyle.None;
            };
            System.Action show = () => App.Guard(() =>
            {
                string text = name.value ?? "";
                VisualElement focused = name.focusController != null ? name.focusController.focusedElement as VisualElement : null;
                // Closes the list when focus is outside the name field, or when the text is
                // exactly what SetName last stored, so a name filled in by code does not reopen
                // it.
                if (focused == null || (focused != name && !name.Contains(focused)) || text == (name.userData as string))
                {
                    hide();
                    return;
                }

                // At most six matches are asked for.
                List<CatalogueEntry> results = App.Services.Catalogue.Search(text, 6);
                host.Clear();
                if (results.Count == 0) { hide(); return; }

                VisualElement list = Ui.El("results");
                foreach (CatalogueEntry entry in results)
                {
                    // A copy made in each pass, so each click handler fills in its own entry.
                    CatalogueEntry choice = entry;
                    string second = entry.GenericName;
                    // The separator is added only when both parts are present. Example: an empty
                    // generic name and a manufacturer give just the manufacturer.
                    if (entry.Manufacturer.Length > 0) second = second + (second.Length > 0 ? "  ·  " : "") + entry.Manufacturer;
                    // A click overwrites every field (onlyBlanks false), closes the list and moves
                    // focus to the pack size.
                    list.Add(Ui.El("result", Ui.El("grow", Ui.Text(entry.Name + (entry.Pack.Length > 0 ? "  ·  " + entry.Pack : ""), "result__name"), Ui.Text(second, "result__meta")),
                        entry.Schedule == "H1" || entry.Schedule == "X" ? Ui.Badge("Schedule " + entry.Schedule, "warn") : null,
                        Ui.Text("Use", "result__price"))
                        .OnClick(() => { Apply(form, prefix, choice, false); hide(); form.Focus(prefix + "pack"); }));
                }
                host.Add(Ui.Text("FROM THE MEDICINE LIST — CLICK ONE TO FILL IN ITS DETAILS", "t-label"));
                host.Add(list);
                host.style.display = DisplayStyle.Flex;
            });

            name.RegisterValueChangedCallback(evt =>
            {
                if (pending != null) pending.Pause();
                // Debounce: the search runs only after 220 ms with no further change to the name.
                pending = name.schedule.Execute(show).StartingIn(220);
            });

            return host;
        }

        /// <summary>
        /// Fills the fields from a medicine-list entry. With onlyBlanks set nothing the person
        /// has typed is changed.
        /// </summary>
        public static void Apply(Form form, string prefix, CatalogueEntry entry, bool onlyBlanks)
        {
            // With onlyBlanks set, a text field counts as blank when it is empty after trimming,
            // and a select counts as blank while it still holds the default from Build.
            if (!onlyBlanks || form.Get(prefix + "name").Trim().Length == 0) SetName(form, prefix, entry.Name);
            Put(form, prefix + "generic_name", entry.GenericName, onlyBlanks);
            Put(form, prefix + "manufacturer", entry.Manufacturer, onlyBlanks);
            Put(form, prefix + "pack", entry.Pack, onlyBlanks);
            if (entry.Form.Length > 0 && (!onlyBlanks || form.Get(prefix + "form") == "Tablet")) form.Set(prefix + "form", entry.Form);
            if (entry.Schedule.Length > 0 && (!onlyBlanks || form.Get(prefix + "schedule") == "OTC")) form.Set(prefix + "schedule", entry.Schedule);
            if (entry.HsnCode.Length > 0 && (!onlyBlanks || form.Get(prefix + "hsn_code").Trim() == App.Services.Inventory.DefaultHsn)) form.Set(prefix + "hsn_code", entry.HsnCode);
            // Only a rate of zero or more is written; a negative rate leaves the field alone.
            if (entry.GstRateBp >= 0 && (!onlyBlanks || form.Get(prefix + "gst_rate") == "5%")) form.Set(prefix + "gst_rate", Money.Percent(entry.GstRateBp) + "%");

            // Worked out after the form and pack may have been replaced above, so the guess uses
            // the new values; a guess of 1 or less is never written.
            int units = InventoryService.GuessUnitsPerPack(form.Get(prefix + "form"), form.Get(prefix + "pack"));
            if (units > 1 && (!onlyBlanks || form.Get(prefix + "units_per_pack").Trim().Length == 0)) form.Set(prefix + "units_per_pack", units.ToString());
        }

        /// <summary>Sets the name and marks it as chosen, so the match list does not open again for that text.</summary>
        public static void SetName(Form form, string prefix, string value)
        {
            TextField name = form.Input(prefix + "name");
            // userData is set before the value, so the search that this change schedules finds the
            // text equal to userData and keeps the list closed.
            if (name != null) name.userData = value;
            form.Set(prefix + "name", value);
        }

        static void Put(Form form, string key, string value, bool onlyBlanks)
        {
            // An empty value from the entry never clears a field, even when onlyBlanks is false.
            if (!string.IsNullOrEmpty(value) && (!onlyBlanks || form.Get(key).Trim().Length == 0)) form.Set(key, value);
        }

        public static MedicineInput Read(Form form, string prefix, bool active = true)
        {
            // Every field is copied as the raw text of the form, and only the rack is changed
            // here; active defaults to true.
            return new MedicineInput
            {
                Name = form.Get(prefix + "name"),
                GenericName = form.Get(prefix + "generic_name"),
                Manufacturer = form.Get(prefix + "manufacturer"),
                Form = form.Get(prefix + "form"),
                Pack = form.Get(prefix + "pack"),
                HsnCode = form.Get(prefix + "hsn_code"),
                GstRate = form.Get(prefix + "gst_rate"),
                Schedule = form.Get(prefix + "schedule"),
                ReorderLevel = form.Get(prefix + "reorder_level"),
                Rack = form.Get(prefix + "rack") == NoShelf ? "" : form.Get(prefix + "rack"),
                Barcode = form.Get(prefix + "barcode"),
                Ved = form.Get(prefix + "ved"),
                UnitsPerPack = form.Get(prefix + "units_per_pack"),
                Category = form.Get(prefix + "category"),
                ListOnline = form.GetBool(prefix + "list_online"),
                IsActive = active,
            };
        }
    }
}
