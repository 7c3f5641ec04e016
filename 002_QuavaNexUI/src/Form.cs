/*
 * Lets callers build a form of labelled fields and read, write and mark them by string key. Each
 * field is stored with read and write delegates that turn its control into a string, so Get and
 * Set work the same for text, dropdown, month and switch fields. Register builds every field box
 * and adds it to the dictionary. SetError shows or hides a field's error line. Run clears all
 * errors, then sends an AppException that names a field to ShowFieldError, which marks, scrolls to
 * and focuses it. WireEnter connects Enter to OnSubmit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;
using QuavaNex.Core;

namespace QuavaNex.UI
{
    /// <summary>
    /// Form builder: every field gets a label, an optional hint and an error line that sits
    /// hidden until something wrong is shown. <see cref="Run"/> catches a QuavaNex.Core.AppException
    /// and highlights the field named by <see cref="QuavaNex.Core.AppException.Field"/> instead of
    /// throwing a popup; Enter (outside a multi-line field) submits.
    /// </summary>
    public sealed class Form
    {
        static readonly string[] MonthNames =
        {
            "Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"
        };

        /// <summary>
        /// One registered field: its box, its error line, the delegates that read and write its
        /// value as a string, and the element that Focus targets.
        /// </summary>
        sealed class Field
        {
            public VisualElement Box;   // Ui.El("field").
            public Label Error;
            public Func<string> Read;
            public Action<string> Write;
            public Focusable Target;
        }

        /// <summary>
        /// Registering a key again replaces the earlier entry, and the earlier box stays wherever
        /// it was added.
        /// </summary>
        readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();

        /// <summary>Called when Enter is pressed in a single-line field.</summary>
        public Action OnSubmit;

        /// <summary>A text field. help is another name for hint, and cls, columnClass and wide
        /// (the "wide" span) other ways to give the span; a revealable field is a password field
        /// with a Show switch beside it.</summary>
        public VisualElement Text(string key, string label, string value = "", string placeholder = null,
                                  string hint = null, bool password = false, bool multiline = false,
                                  int maxLength = 0, string span = null, string help = null, string cls = null,
                                  string columnClass = null, bool wide = false, bool revealable = false)
        {
            var input = new TextField { value = value ?? "", multiline = multiline };
            if (password || revealable) input.isPasswordField = true;
            if (maxLength > 0) input.maxLength = maxLength;
            if (!string.IsNullOrEmpty(placeholder)) input.textEdition.placeholder = placeholder;
            VisualElement control = input;
            if (revealable)
            {
                var show = new Toggle { text = "Show" };
                show.RegisterValueChangedCallback(e => input.isPasswordField = !e.newValue);
                control = Ui.El("row", input, show);
            }
            return Register(key, label, control, hint ?? help, span ?? cls ?? columnClass ?? (wide ? "wide" : null),
                            () => input.value, v => input.value = v ?? "", input);
        }

        public VisualElement Select(string key, string label, IList<string> choices, string value,
                                    string hint = null, string span = null, string cls = null)
        {
            span = span ?? cls;
            // The choices are copied, so later changes to the caller's list do not affect the
            // dropdown.
            var list = new List<string>(choices);
            // A value that is not in the list gives IndexOf -1, which Math.Max turns into 0, the
            // first choice.
            var input = new DropdownField(list, Math.Max(0, list.IndexOf(value)));
            return Register(key, label, input, hint, span, () => input.value,
                            v => { if (list.Contains(v)) input.value = v; }, input);
        }

        public VisualElement Month(string key, string label, string value, string hint = null,
                                   string span = null, int yearsAhead = 12)
        {
            // Index 0 holds the Month placeholder, so for a chosen month the index equals the
            // month number from 1 to 12.
            var months = new List<string> { "Month" };
            for (var index = 0; index < 12; index++)
                months.Add((index + 1).ToString("00", CultureInfo.InvariantCulture) + " · " + MonthNames[index]);
            var currentYear = App.Services != null ? App.Services.Clock.Now.Year : DateTime.Now.Year;
            var years = new List<string> { "Year" };
            // The list runs from the current year to currentYear + yearsAhead inclusive. With the
            // default of 12, that is 13 years after the placeholder.
            for (var year = currentYear; year <= currentYear + yearsAhead; year++)
                years.Add(year.ToString(CultureInfo.InvariantCulture));
            var month = new DropdownField(months, 0).Cls("month-picker__month");
            var yearField = new DropdownField(years, 0);
            // Expects text that starts yyyy-MM. Example: 2027-03 selects index 3 (03 · Mar) and
            // 2027. Both dropdowns are reset first, so a short or unreadable value, or a year
            // outside the range, leaves the placeholder.
            Action<string> write = v =>
            {
                month.index = 0;
                yearField.index = 0;
                int parsed;
                if (!string.IsNullOrEmpty(v) && v.Length >= 7)
                {
                    if (int.TryParse(v.Substring(5, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= 1 && parsed <= 12) month.index = parsed;
                    var found = years.IndexOf(v.Substring(0, 4));
                    // Found must be above 0, because index 0 is the Year placeholder.
                    if (found > 0) yearField.index = found;
                }
            };
            write(value);
            // Gives an empty string unless both a month and a year are chosen, and otherwise a
            // value such as 2027-03.
            Func<string> read = () => month.index > 0 && yearField.index > 0
                ? yearField.value + "-" + month.index.ToString("00", CultureInfo.InvariantCulture)
                : "";
            return Register(key, label, Ui.El("month-picker", month, yearField), hint, span, read, write, month);
        }

        public VisualElement Switch(string key, string text, bool value, string hint = null, string span = null)
        {
            var input = new Toggle { text = text, value = value };
            // The switch is stored as 1 for on and an empty string for off. Set turns it on only
            // for exactly 1.
            return Register(key, null, input, hint, span, () => input.value ? "1" : "", v => input.value = v == "1", input);
        }

        /// <summary>Whether a switch that was added with Switch is on.</summary>
        public bool GetBool(string key) { return Get(key) == "1"; }

        public VisualElement Custom(string key, string label, VisualElement control, string hint = null, string span = null)
        {
            // A custom field always reads as empty and ignores Set. It only takes part in layout,
            // errors and Focus.
            return Register(key, label, control, hint, span, () => "", v => { }, control);
        }

        public string Get(string key)
        {
            Field field;
            // An unknown key, or a reader that returns null, both give an empty string.
            return fields.TryGetValue(key, out field) ? (field.Read() ?? "") : "";
        }

        public void Set(string key, string value)
        {
            Field field;
            if (fields.TryGetValue(key, out field)) field.Write(value);
        }

        /// <summary>The container of the field, for hiding a whole field from code.</summary>
        public VisualElement Box(string key)
        {
            Field field;
            return fields.TryGetValue(key, out field) ? field.Box : null;
        }

        public TextField Input(string key)
        {
            Field field;
            return fields.TryGetValue(key, out field) ? field.Target as TextField : null;
        }

        public void Focus(string key)
        {
            Field field;
            if (fields.TryGetValue(key, out field) && field.Target != null)
                field.Box.schedule.Execute(() => field.Target.Focus()).StartingIn(30);
        }

        // --- errors ----------------------------------------------------

        public void SetError(string key, string message)
        {
            Field field;
            if (!fields.TryGetValue(key, out field)) return;
            // An empty or null message hides the error line and removes the invalid class, so
            // SetError(key, null) clears a field.
            field.Error.text = message ?? "";
            field.Error.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
            field.Box.EnableInClassList("field--invalid", !string.IsNullOrEmpty(message));
        }

        public void ClearErrors()
        {
            foreach (var key in new List<string>(fields.Keys)) SetError(key, null);
        }

        /// <summary>
        /// Runs an action. A QuavaNex.Core.AppException that names a field is shown under that
        /// field, the rest go to a popup through <see cref="App.ShowError"/>. Returns true
        /// only when the action finished.
        /// </summary>
        public bool Run(Action action)
        {
            // Errors from an earlier run are cleared first, so only the problems of this attempt
            // are shown.
            ClearErrors();
            try
            {
                action();
                return true;
            }
            catch (AppException error)
            {
                // An AppException without a matching field falls back to the popup, so no error is
                // lost.
                if (!ShowFieldError(error)) App.ShowError(error);
                return false;
            }
            catch (Exception error)
            {
                App.ShowError(error);
                return false;
            }
        }

        /// <summary>Puts an exception belonging to one of this form's fields under its own field. False for another exception or one that names no field here.</summary>
        public bool ShowFieldError(AppException error)
        {
            Field field;
            // Returns false without changing anything when the exception names no field or a field
            // that is not in this form.
            if (string.IsNullOrEmpty(error.Field) || !fields.TryGetValue(error.Field, out field)) return false;
            SetError(error.Field, error.Message);
            // The window may be cut off on a small screen, so the field has to be in view before
            // the cursor goes into it; that happens after the current frame has been laid out.
            var scroll = field.Box.GetFirstAncestorOfType<ScrollView>();
            if (scroll != null) field.Box.schedule.Execute(() => scroll.ScrollTo(field.Box)).StartingIn(20);
            Focus(error.Field);
            return true;
        }

        /// <summary>Enter submits, except in a multi-line field. Needs OnSubmit to be set.</summary>
        public void WireEnter(VisualElement container)
        {
            container.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Both the main Return key and the keypad Enter key submit.
                if (OnSubmit == null || (evt.keyCode != UnityEngine.KeyCode.Return && evt.keyCode != UnityEngine.KeyCode.KeypadEnter)) return;
                var source = evt.target as VisualElement;
                // The event target can be an inner element of a TextField, so the code walks up to
                // the nearest TextField ancestor.
                var field = source as TextField ?? (source != null ? source.GetFirstAncestorOfType<TextField>() : null);
                if (field != null && field.multiline) return;
                // A field with the no-submit class swallows Enter without submitting.
                if (field != null && field.ClassListContains("no-submit")) { evt.StopPropagation(); return; }
                evt.StopPropagation();
                // The callback is registered in the trickle-down phase, so the container sees the
                // key before the field does.
                App.Guard(OnSubmit);
            }, TrickleDown.TrickleDown);
        }

        VisualElement Register(string key, string label, VisualElement control, string hint, string span,
                               Func<string> read, Action<string> write, Focusable target)
        {
            var box = Ui.El("field");
            // The span is added as a modifier class. For example, wide gives field--wide.
            if (span != null) box.AddToClassList("field--" + span);
            if (!string.IsNullOrEmpty(label)) box.Add(Ui.Text(label, "field__label"));
            box.Add(control);
            if (!string.IsNullOrEmpty(hint)) box.Add(Ui.Text(hint, "field__hint"));
            var error = Ui.Text("", "field__error");
            // The error line is always present but starts hidden. SetError only changes its text
            // and display.
            error.style.display = DisplayStyle.None;
            box.Add(error);
            fields[key] = new Field { Box = box, Error = error, Read = read, Write = write, Target = target };
            return box;
        }
    }
}
