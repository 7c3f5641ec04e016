/*
 * The headless screen and keyboard of the engine stand-in: ScreenText shows every panel as
 * indented text and lets the player press buttons, fill fields and send keys the way the program's
 * own tour does (NavigationSubmitEvent to a button, ClickEvent to other clickable elements, a
 * field's value set through its setter so ChangeEvent fires, KeyDownEvent to the focused
 * element). Parts hidden with display:none are neither shown nor found. A field is an element with
 * the UI's `field` class, named by its `field__label` label; a check box is also found by its own
 * text, a text box without a label by its placeholder. Lookups take an exact match first, then one
 * that differs only in case, then the first that contains the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>The screen as text, and the player's clicks, fills and keys.</summary>
    public static class ScreenText
    {
        private struct Line
        {
            public int indent;
            public string text;
        }

        /// <summary>
        /// The whole screen: one line per label, button, clickable element and field, two spaces
        /// of indent for each group (an element holding two or more shown parts) it sits in.
        /// </summary>
        public static string Dump()
        {
            var text = new StringBuilder();
            foreach (var panel in Panel.All)
            {
                var lines = Describe(panel.visualTree, null, panel.focus);
                int least = lines.Count == 0 ? 0 : lines.Min(l => l.indent);
                foreach (var line in lines) text.Append(' ', (line.indent - least) * 2).Append(line.text).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Presses the shown, enabled button (or other clickable element) with the text: a button
        /// gets a NavigationSubmitEvent, anything else a ClickEvent. Null, or what went wrong.
        /// </summary>
        public static string Click(string text)
        {
            var found = new List<KeyValuePair<string, VisualElement>>();
            foreach (var panel in Panel.All) Clickables(panel.visualTree, found);
            // An open dialog is on top of the page: its buttons are the ones a click reaches first.
            var top = found.Where(f => InTopDialog(f.Value)).ToList();
            var match = Pick(top.Where(f => f.Value.enabledInHierarchy).ToList(), text ?? "")
                     ?? Pick(found.Where(f => f.Value.enabledInHierarchy).ToList(), text ?? "") ?? FieldButton(text ?? "");
            if (match == null) return Pick(found, text ?? "") != null ? $"button \"{text}\" is disabled" : $"no button \"{text}\"";
            match.Focus();
            if (match is Button)
            {
                using (var press = NavigationSubmitEvent.GetPooled())
                {
                    press.target = match;
                    match.SendEvent(press);
                }
            }
            else
            {
                using (var click = ClickEvent.GetPooled())
                {
                    click.target = match;
                    match.SendEvent(click);
                }
            }
            return null;
        }

        /// <summary>The first shown, enabled button in the field with the label, for a button told
        /// apart only by its field's label (two "Choose photo" buttons); null for none.</summary>
        private static VisualElement FieldButton(string label)
        {
            var fields = new List<KeyValuePair<string, VisualElement>>();
            foreach (var panel in Panel.All) Fields(panel.visualTree, null, fields);
            var field = Pick(fields, label);
            return field == null ? null : Shown(field).OfType<Button>().FirstOrDefault(b => b.enabledInHierarchy);
        }

        /// <summary>
        /// Focuses the field with the label and sets its value: a text box takes the text, a
        /// drop-down one of its choices (two drop-downs, as in a month picker, take "a/b"), a
        /// check box on/off, true/false, yes/no or 1/0. Null, or what went wrong.
        /// </summary>
        public static string Fill(string label, string value)
        {
            var found = new List<KeyValuePair<string, VisualElement>>();
            foreach (var panel in Panel.All) Fields(panel.visualTree, null, found);
            var match = Pick(found, label ?? "");
            if (match == null) return $"no field \"{label}\"";
            value ??= "";
            var controls = match is BaseField<string> || match is BaseField<bool>
                ? new List<VisualElement> { match }
                : Shown(match).Where(e => e is BaseField<string> || e is BaseField<bool>).ToList();
            if (controls.Count == 0) return $"field \"{label}\" has nothing to fill";
            if (!controls[0].enabledInHierarchy) return $"field \"{label}\" is disabled";
            controls[0].Focus();
            if (controls[0] is TextField box)
            {
                box.value = value;
                return null;
            }
            if (controls[0] is Toggle toggle)
            {
                string v = value.Trim().ToLowerInvariant();
                if (v == "on" || v == "true" || v == "yes" || v == "1") toggle.value = true;
                else if (v == "off" || v == "false" || v == "no" || v == "0") toggle.value = false;
                else return $"\"{value}\" is not on or off";
                return null;
            }
            var lists = controls.OfType<DropdownField>().ToList();
            if (lists.Count == 0) return $"field \"{label}\" cannot be filled";
            var parts = lists.Count > 1 ? value.Split('/') : new[] { value };
            if (parts.Length != lists.Count) return $"field \"{label}\" takes {lists.Count} choices separated by /";
            var picks = new List<string>();
            for (int i = 0; i < lists.Count; i++)
            {
                var choices = lists[i].choices.Select(c => new KeyValuePair<string, VisualElement>(c, null)).ToList();
                int at = PickIndex(choices, parts[i].Trim());
                if (at < 0) return $"no choice \"{parts[i].Trim()}\" in \"{label}\" [{string.Join("|", lists[i].choices)}]";
                picks.Add(lists[i].choices[at]);
            }
            for (int i = 0; i < lists.Count; i++) lists[i].value = picks[i];
            return null;
        }

        /// <summary>
        /// Sends a KeyDownEvent for the key to the focused element, or to the panel's top when
        /// nothing has the focus. A Return or keypad Enter that no handler stopped then submits the
        /// focused element (a focused button is pressed), as the runtime's navigation does. Null,
        /// or what went wrong.
        /// </summary>
        public static string Key(KeyCode key, EventModifiers modifiers = EventModifiers.None)
        {
            var panel = Panel.All.FirstOrDefault(p => p.focus.focusedElement != null) ?? Panel.All.FirstOrDefault();
            if (panel == null) return "no screen";
            var focused = panel.focus.focusedElement as VisualElement;
            var target = focused ?? panel.visualTree;
            // With nothing focused the key goes to the top of what the program shows: down from the
            // panel's root while there is one child only.
            while (focused == null && target.hierarchyChildren.Count() == 1) target = target.hierarchyChildren.First();
            char c = key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : key == KeyCode.Space ? ' ' : '\0';
            bool handled;
            using (var down = KeyDownEvent.GetPooled(c, key, modifiers))
            {
                down.target = target;
                target.SendEvent(down);
                handled = down.propagationStopped;
            }
            if (!handled && focused != null && focused.elementPanel != null && c == '\n')
            {
                using (var submit = NavigationSubmitEvent.GetPooled())
                {
                    submit.target = focused;
                    focused.SendEvent(submit);
                }
            }
            return null;
        }

        /// <summary>The lines for an element and its shown subtree.</summary>
        private static List<Line> Describe(VisualElement element, string fieldLabel, FocusController focus)
        {
            var lines = new List<Line>();
            if (element.Hidden) return lines;
            if (element is Label skipped && ((skipped.ClassListContains("field__label") && fieldLabel != null) || skipped.ClassListContains("icon"))) return lines;
            string own = Own(element, fieldLabel, focus);
            if (own != null)
            {
                if (own.Length > 0) lines.Add(new Line { text = own });
                return lines;
            }
            if (element.ClassListContains("field"))
                fieldLabel = Shown(element).Any(e => e is BaseField<string> || e is BaseField<bool>) ? OwnLabel(element)?.text ?? fieldLabel : null;
            var parts = new List<List<Line>>();
            foreach (var child in element.hierarchyChildren)
            {
                var part = Describe(child, fieldLabel, focus);
                if (part.Count > 0) parts.Add(part);
            }
            int indent = parts.Count >= 2 && element.hierarchyParent != null ? 1 : 0;
            foreach (var part in parts)
                foreach (var line in part) lines.Add(new Line { indent = line.indent + indent, text = line.text });
            return lines;
        }

        /// <summary>
        /// The one line that stands for the element and everything in it, "" for nothing to
        /// show, or null when the element is a plain container whose children speak for it.
        /// </summary>
        private static string Own(VisualElement element, string fieldLabel, FocusController focus)
        {
            string state = (element.enabledInHierarchy ? "" : " (disabled)")
                         + (focus.focusedElement != null && element.Contains(focus.focusedElement as VisualElement) ? " (focused)" : "");
            string named = string.IsNullOrEmpty(fieldLabel) ? "" : $" \"{fieldLabel}\"";
            switch (element)
            {
                case Button button:
                    return $"[Button] {ButtonText(button)}{state}";
                case TextField box:
                    string text = box.isPasswordField ? new string('•', box.value.Length) : box.value.Replace("\n", "\\n");
                    if (named.Length == 0 && !string.IsNullOrEmpty(box.placeholder)) named = $" \"{box.placeholder}\"";
                    else if (text.Length == 0 && !string.IsNullOrEmpty(box.placeholder)) text = $"({box.placeholder})";
                    return $"TextField{named} = {text}{state}";
                case Toggle toggle:
                    string caption = string.IsNullOrEmpty(toggle.text) ? fieldLabel : toggle.text;
                    return $"Toggle{(string.IsNullOrEmpty(caption) ? "" : $" \"{caption}\"")} = {(toggle.value ? "on" : "off")}{state}";
                case DropdownField list:
                    if (named.Length == 0 && !string.IsNullOrEmpty(list.name)) named = $" \"{list.name}\"";
                    var choices = list.choices.Count > 30 ? list.choices.Take(30).Append($"… {list.choices.Count - 30} more") : list.choices;
                    return $"Dropdown{named} = {list.value} [{string.Join("|", choices)}]{state}";
                case TextElement label:
                    return label.text.Length == 0 ? "" : "Label: " + label.text.Replace("\n", " / ");
                case Image _:
                    return "";
            }
            if (Clickable(element) && !HoldsButton(element)) return $"[Link] {LinkText(element)}{state}";
            return null;
        }

        /// <summary>An element with its own click handling and no fields inside (a row may hold
        /// buttons of its own).</summary>
        private static bool Clickable(VisualElement element)
        {
            return element.HasCallback(typeof(ClickEvent))
                && !Shown(element).Any(e => e != element && (e is BaseField<string> || e is BaseField<bool>));
        }

        /// <summary>Whether a shown button stands inside the element.</summary>
        private static bool HoldsButton(VisualElement element)
        {
            return Shown(element).Any(e => e != element && e is Button);
        }

        /// <summary>A button's wording: its own text, else its btn__text or nav__label label,
        /// else the words of its labels, else (for an icon) its tooltip, name or classes in
        /// brackets.</summary>
        private static string ButtonText(Button button)
        {
            if (!string.IsNullOrEmpty(button.text)) return button.text;
            var label = button.Q<Label>(className: "btn__text") ?? button.Q<Label>(className: "nav__label");
            if (label != null && !label.Hidden) return label.text;
            string words = Words(button);
            if (words.Length > 0) return words;
            return $"({button.tooltip ?? button.name ?? string.Join(" ", button.classList)})";
        }

        /// <summary>A clickable element's wording: the words of its labels, or for one without
        /// any (a picture) its name or first class in brackets.</summary>
        private static string LinkText(VisualElement element)
        {
            string words = Words(element);
            if (words.Length > 0) return words;
            string what = element.name ?? element.classList.FirstOrDefault();
            return what == null ? "" : $"({what})";
        }

        /// <summary>The shown labels' texts inside the element, joined.</summary>
        private static string Words(VisualElement element)
        {
            return string.Join(" · ", Shown(element)
                .OfType<TextElement>()
                .Where(t => !t.ClassListContains("icon") && t.text.Length > 0)
                .Select(t => t.text.Replace("\n", " / ")));
        }

        /// <summary>The element and its descendants not hidden by display:none, in tree order.</summary>
        private static IEnumerable<VisualElement> Shown(VisualElement element)
        {
            if (element.Hidden) yield break;
            yield return element;
            foreach (var child in element.hierarchyChildren)
                foreach (var e in Shown(child)) yield return e;
        }

        /// <summary>The shown buttons and clickable elements with their wording, in tree order.</summary>
        private static void Clickables(VisualElement element, List<KeyValuePair<string, VisualElement>> found)
        {
            if (element.Hidden) return;
            if (element is Button button)
            {
                found.Add(new KeyValuePair<string, VisualElement>(ButtonText(button), button));
                return;
            }
            if (element is BaseField<string> || element is BaseField<bool>) return;
            if (Clickable(element))
            {
                found.Add(new KeyValuePair<string, VisualElement>(LinkText(element), element));
                if (!HoldsButton(element)) return;
            }
            foreach (var child in element.hierarchyChildren) Clickables(child, found);
        }

        /// <summary>The shown fields with their labels, in tree order: `field` elements by their
        /// label, check boxes by their text, unlabelled text boxes by their placeholder,
        /// unlabelled drop-downs by their name.</summary>
        private static void Fields(VisualElement element, string fieldLabel, List<KeyValuePair<string, VisualElement>> found)
        {
            if (element.Hidden) return;
            if (element.ClassListContains("field"))
            {
                var label = OwnLabel(element);
                if (label != null)
                {
                    found.Add(new KeyValuePair<string, VisualElement>(label.text, element));
                    fieldLabel = label.text;
                }
            }
            if (element is Toggle toggle && !string.IsNullOrEmpty(toggle.text))
                found.Add(new KeyValuePair<string, VisualElement>(toggle.text, toggle));
            if (element is TextField box && fieldLabel == null && !string.IsNullOrEmpty(box.placeholder))
                found.Add(new KeyValuePair<string, VisualElement>(box.placeholder, box));
            if (element is DropdownField list && fieldLabel == null && !string.IsNullOrEmpty(list.name))
                found.Add(new KeyValuePair<string, VisualElement>(list.name, list));
            foreach (var child in element.hierarchyChildren) Fields(child, fieldLabel, found);
        }

        /// <summary>A field's own label: a field__label child of its own, not one of a field inside it.</summary>
        private static Label OwnLabel(VisualElement field)
        {
            return field.hierarchyChildren.OfType<Label>().FirstOrDefault(l => l.ClassListContains("field__label"));
        }

        /// <summary>Whether the element is inside the last open dialog's scrim.</summary>
        private static bool InTopDialog(VisualElement element)
        {
            var scrims = new List<VisualElement>();
            foreach (var panel in Panel.All) scrims.AddRange(Shown(panel.visualTree).Where(e => e.ClassListContains("scrim")));
            return scrims.Count > 0 && scrims[scrims.Count - 1].Contains(element);
        }

        /// <summary>The element of the best match for the text, or null.</summary>
        private static VisualElement Pick(List<KeyValuePair<string, VisualElement>> found, string text)
        {
            int at = PickIndex(found, text);
            return at < 0 ? null : found[at].Value;
        }

        /// <summary>The position of the exact match, else of the one equal but for case, else of
        /// the first containing the text (case ignored); -1 for none.</summary>
        private static int PickIndex(List<KeyValuePair<string, VisualElement>> found, string text)
        {
            int at = found.FindIndex(f => f.Key == text);
            if (at < 0) at = found.FindIndex(f => string.Equals(f.Key, text, StringComparison.OrdinalIgnoreCase));
            if (at < 0 && text.Length > 0) at = found.FindIndex(f => f.Key != null && CultureInfo.InvariantCulture.CompareInfo.IndexOf(f.Key, text, CompareOptions.IgnoreCase) >= 0);
            return at;
        }
    }
}
