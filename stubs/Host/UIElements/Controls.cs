/*
 * Stand-in for UI Toolkit's controls (UnityEngine.UIElements): TextElement, Label, Button, Image,
 * the value fields (BaseField, TextField, Toggle, DropdownField) and ScrollView. Controls build
 * their inner children as Unity's do where code looks for them: a TextField holds an input with a
 * TextElement that takes the focus for it, a Toggle a Label for its text, a DropdownField a
 * TextElement showing the choice. A Button raises `clicked` on NavigationSubmitEvent (how the
 * tour presses buttons) and on ClickEvent (a pointer click). Setting a field's value to something
 * different sends ChangeEvent while the field is on a panel; SetValueWithoutNotify never does. A
 * ScrollView's children go into its content container; its offset is clamped at once to the
 * range of the last layout.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element that shows text.</summary>
    public class TextElement : VisualElement
    {
        private string shown = "";

        /// <summary>The text.</summary>
        public virtual string text
        {
            get => shown;
            set
            {
                shown = value ?? "";
                Panel.Invalidate();
            }
        }

        /// <summary>One line height per line of text; nothing for no text.</summary>
        internal override float ContentHeight => shown.Length == 0 ? 0f : (shown.Split('\n').Length) * Panel.LineHeight;
    }

    /// <summary>A text label.</summary>
    public class Label : TextElement
    {
        /// <summary>A label showing the text.</summary>
        public Label(string text)
        {
            this.text = text;
        }
    }

    /// <summary>A button: its own text and any children; raises clicked when pressed.</summary>
    public class Button : TextElement
    {
        /// <summary>Raised when the button is pressed (submit or click) while enabled.</summary>
        public event Action clicked;

        /// <summary>A button with no text.</summary>
        public Button()
        {
            focusable = true;
            RegisterCallback<NavigationSubmitEvent>(Press);
            RegisterCallback<ClickEvent>(Press);
        }

        /// <summary>Raises clicked when this is the innermost button around the event's target,
        /// so a button inside a button is pressed alone.</summary>
        private void Press(EventBase e)
        {
            var inner = e.target as VisualElement;
            while (inner != null && !(inner is Button)) inner = inner.hierarchyParent;
            if (inner == this) clicked?.Invoke();
        }
    }

    /// <summary>An element showing a texture.</summary>
    public class Image : VisualElement
    {
        /// <summary>The texture shown.</summary>
        public Texture image { get; set; }

        /// <summary>How the texture is fitted into the element.</summary>
        public ScaleMode scaleMode { get; set; }
    }

    /// <summary>A control holding a value of one type.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType current;

        /// <summary>A focusable field.</summary>
        protected BaseField()
        {
            focusable = true;
        }

        /// <summary>The value; setting a different one sends ChangeEvent when on a panel.</summary>
        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value)) return;
                var previous = current;
                SetValueWithoutNotify(value);
                if (elementPanel == null) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(previous, current))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        /// <summary>Sets the value without sending ChangeEvent.</summary>
        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            current = newValue;
            ShowValue();
            Panel.Invalidate();
        }

        /// <summary>Updates the inner elements that show the value.</summary>
        internal virtual void ShowValue()
        {
        }

        /// <summary>A field is at least one line high.</summary>
        internal override float ContentHeight => Panel.LineHeight;
    }

    /// <summary>The text-editing side of a text field.</summary>
    public interface ITextEdition
    {
        /// <summary>Text shown while the field is empty.</summary>
        string placeholder { get; set; }
    }

    /// <summary>A field edited as text.</summary>
    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        private bool password;

        /// <summary>The input element holding the text.</summary>
        internal readonly TextElement input = new TextElement { focusable = true };

        /// <summary>A text field with its input.</summary>
        protected TextInputBaseField()
        {
            var box = new VisualElement();
            box.AddToClassList("unity-base-text-field__input");
            HierarchyInsert(0, box);
            box.HierarchyInsert(0, input);
        }

        /// <summary>The field's text-editing settings.</summary>
        public ITextEdition textEdition => this;

        /// <summary>Text shown while the field is empty.</summary>
        internal string placeholder;

        string ITextEdition.placeholder
        {
            get => placeholder;
            set => placeholder = value;
        }

        /// <summary>Whether the text is shown masked.</summary>
        public bool isPasswordField
        {
            get => password;
            set
            {
                password = value;
                ShowValue();
            }
        }

        /// <summary>The most characters the user can type; -1 for no limit.</summary>
        public int maxLength { get; set; } = -1;

        /// <summary>Whether the whole text is selected when the field takes the focus.</summary>
        public bool selectAllOnFocus { get; set; }

        /// <summary>Selects the whole text; with nothing drawn there is no selection to show.</summary>
        public void SelectAll()
        {
        }

        /// <summary>Focus goes to the inner input.</summary>
        internal override VisualElement FocusTarget => input;

        /// <summary>The value as the input shows it.</summary>
        internal override void ShowValue()
        {
            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            input.text = password ? new string('•', text.Length) : text;
        }
    }

    /// <summary>A text box.</summary>
    public class TextField : TextInputBaseField<string>
    {
        /// <summary>An empty single-line text box.</summary>
        public TextField()
        {
            SetValueWithoutNotify("");
        }

        /// <summary>Whether the box takes several lines (Enter types a new line).</summary>
        public bool multiline { get; set; }
    }

    /// <summary>A check box with its text.</summary>
    public class Toggle : BaseField<bool>
    {
        private readonly Label caption = new Label("");

        /// <summary>An unticked check box without text.</summary>
        public Toggle()
        {
            caption.AddToClassList("unity-toggle__text");
            HierarchyInsert(0, caption);
        }

        /// <summary>The text beside the box.</summary>
        public string text
        {
            get => caption.text;
            set => caption.text = value;
        }
    }

    /// <summary>A field whose value is picked from a list of choices.</summary>
    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        /// <summary>The choices offered.</summary>
        internal List<TValueChoice> choiceList = new List<TValueChoice>();

        /// <summary>The choices offered.</summary>
        public virtual List<TValueChoice> choices
        {
            get => choiceList;
            set => choiceList = value ?? new List<TValueChoice>();
        }
    }

    /// <summary>A popup field whose value is one of its choices.</summary>
    public class PopupField<T> : BasePopupField<T, T>
    {
        private int selected = -1;

        /// <summary>The position of the value in the choices; setting it picks that choice and
        /// sends ChangeEvent; out of range gives no value.</summary>
        public virtual int index
        {
            get => selected;
            set
            {
                if (value == selected) return;
                this.value = value >= 0 && value < choiceList.Count ? choiceList[value] : default;
                selected = value;
            }
        }

        /// <summary>The value; its position in the choices becomes the index.</summary>
        public override T value
        {
            get => base.value;
            set
            {
                selected = choiceList.IndexOf(value);
                base.value = value;
            }
        }

        /// <summary>Sets the value without ChangeEvent; the index follows.</summary>
        public override void SetValueWithoutNotify(T newValue)
        {
            selected = choiceList.IndexOf(newValue);
            base.SetValueWithoutNotify(newValue);
        }
    }

    /// <summary>A drop-down list of strings.</summary>
    public class DropdownField : PopupField<string>
    {
        private readonly TextElement shown = new TextElement();
        private readonly Func<string, string> formatSelected;

        /// <summary>A drop-down of the choices with the one at defaultIndex picked (none when
        /// out of range).</summary>
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
        {
            formatSelected = formatSelectedValueCallback;
            var box = new VisualElement();
            box.AddToClassList("unity-base-popup-field__input");
            HierarchyInsert(0, box);
            box.HierarchyInsert(0, shown);
            this.choices = choices;
            SetValueWithoutNotify(defaultIndex >= 0 && defaultIndex < choiceList.Count ? choiceList[defaultIndex] : null);
        }

        /// <summary>The picked choice as the drop-down shows it.</summary>
        internal override void ShowValue()
        {
            shown.text = formatSelected != null && value != null ? formatSelected(value) : value;
        }
    }

    /// <summary>The directions a ScrollView scrolls in.</summary>
    public enum ScrollViewMode
    {
        /// <summary>Up and down.</summary>
        Vertical
    }

    /// <summary>When a scroll bar is shown.</summary>
    public enum ScrollerVisibility
    {
        /// <summary>When there is something to scroll.</summary>
        Auto,
        /// <summary>Never.</summary>
        Hidden
    }

    /// <summary>A scroll bar: its range.</summary>
    public class Scroller : VisualElement
    {
        /// <summary>The range's top, set by layout.</summary>
        internal float high;

        /// <summary>The largest offset: how far the content reaches past the view; 0 when all
        /// of it fits.</summary>
        public float highValue
        {
            get
            {
                Panel.LayOutIfNeeded();
                return high;
            }
        }
    }

    /// <summary>A view that scrolls its content up and down.</summary>
    public class ScrollView : VisualElement
    {
        /// <summary>The element that holds what is added to the view.</summary>
        internal readonly VisualElement contentContainer = new VisualElement();

        /// <summary>How far the content is scrolled.</summary>
        internal float offset;

        /// <summary>A view scrolling in the given directions.</summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            contentContainer.AddToClassList("unity-scroll-view__content-container");
            HierarchyInsert(0, contentContainer);
        }

        internal override VisualElement contentTarget => contentContainer;

        /// <summary>The vertical scroll bar.</summary>
        public Scroller verticalScroller { get; } = new Scroller();

        /// <summary>Whether the horizontal scroll bar shows.</summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        /// <summary>Pixels per wheel line of the view's own wheel step. The stand-in has no wheel
        /// step of its own (every view of the UI turns it off and scrolls itself), so it is only
        /// kept.</summary>
        public float mouseWheelScrollSize { get; set; } = 18f;

        /// <summary>The scroll position; setting it clamps to the scroll range at once.</summary>
        public Vector2 scrollOffset
        {
            get => new Vector2(0f, offset);
            set => offset = Math.Clamp(value.y, 0f, verticalScroller.highValue);
        }

        /// <summary>Scrolls the least distance that brings the child into view.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !contentContainer.Contains(child)) return;
            Panel.LayOutIfNeeded();
            float top = 0f;
            for (var e = child; e != contentContainer; e = e.hierarchyParent) top += e.layoutRect.y;
            float bottom = top + child.layoutRect.height;
            float view = layoutRect.height;
            float next = offset;
            if (top < offset) next = top;
            else if (bottom > offset + view) next = Math.Min(top, bottom - view);
            offset = Math.Clamp(next, 0f, verticalScroller.high);
        }
    }
}
