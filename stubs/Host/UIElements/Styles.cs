/*
 * Stand-in for UI Toolkit's style values (UnityEngine.UIElements): the inline style an element
 * carries (IStyle), the values read back after layout (IResolvedStyle), and the small value types
 * the UI assigns to the inline style. Only the properties the UI sets are kept; setting one that
 * layout uses (display, width, height, flex, margins) marks the panel for a new layout pass.
 */
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>Keywords a style value can hold instead of a value.</summary>
    public enum StyleKeyword
    {
        /// <summary>No keyword: the value itself counts.</summary>
        Undefined,
        /// <summary>The inline value is cleared; the element falls back to its default.</summary>
        Null
    }

    /// <summary>Whether an element takes part in layout and is shown.</summary>
    public enum DisplayStyle
    {
        /// <summary>Laid out and shown.</summary>
        Flex,
        /// <summary>Left out of layout and not shown, with its whole subtree.</summary>
        None
    }

    /// <summary>Cross-axis alignment of an element or of its children.</summary>
    public enum Align
    {
        /// <summary>The parent's alignment decides.</summary>
        Auto,
        /// <summary>At the start of the cross axis.</summary>
        FlexStart,
        /// <summary>At the end of the cross axis.</summary>
        FlexEnd
    }

    /// <summary>A length in pixels or as a percentage of the parent.</summary>
    public struct Length
    {
        internal float value;
        internal bool percent;

        /// <summary>A length that is the given percentage of the parent's size.</summary>
        public static Length Percent(float value)
        {
            return new Length { value = value, percent = true };
        }

        /// <summary>The length in pixels, for a parent of the given size.</summary>
        internal float Resolve(float parentSize)
        {
            return percent ? parentSize * value / 100f : value;
        }
    }

    /// <summary>An inline length value, or a keyword.</summary>
    public struct StyleLength
    {
        internal Length value;
        internal StyleKeyword keyword;

        /// <summary>Whether a length is set (not cleared).</summary>
        internal bool IsSet => keyword == StyleKeyword.Undefined;

        /// <summary>The float as a StyleLength.</summary>
        public static implicit operator StyleLength(float v)
        {
            return new StyleLength { value = new Length { value = v } };
        }

        /// <summary>The Length as a StyleLength.</summary>
        public static implicit operator StyleLength(Length v)
        {
            return new StyleLength { value = v };
        }

        /// <summary>The StyleKeyword as a StyleLength.</summary>
        public static implicit operator StyleLength(StyleKeyword keyword)
        {
            return new StyleLength { keyword = keyword };
        }
    }

    /// <summary>An inline number value, or a keyword.</summary>
    public struct StyleFloat
    {
        internal float value;
        internal StyleKeyword keyword;

        /// <summary>Whether a number is set (not cleared).</summary>
        internal bool IsSet => keyword == StyleKeyword.Undefined;

        /// <summary>The float as a StyleFloat.</summary>
        public static implicit operator StyleFloat(float v)
        {
            return new StyleFloat { value = v };
        }
    }

    /// <summary>An inline enum value (display, alignment), or a keyword.</summary>
    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        internal T value;
        internal StyleKeyword keyword;

        /// <summary>Whether a value is set (not cleared).</summary>
        internal bool IsSet => keyword == StyleKeyword.Undefined;

        /// <summary>The enum value as an inline value.</summary>
        public static implicit operator StyleEnum<T>(T v)
        {
            return new StyleEnum<T> { value = v };
        }

        /// <summary>Equal when both keyword and value are.</summary>
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs)
        {
            return lhs.keyword == rhs.keyword && lhs.value.Equals(rhs.value);
        }

        /// <summary>Not equal in keyword or value.</summary>
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>Equal when both keyword and value are.</summary>
        public override bool Equals(object obj)
        {
            return obj is StyleEnum<T> other && this == other;
        }

        /// <summary>Hash of keyword and value.</summary>
        public override int GetHashCode()
        {
            return value.GetHashCode() * 7 + (int)keyword;
        }
    }

    /// <summary>An inline background image.</summary>
    public struct StyleBackground
    {
        internal Texture2D texture;

        /// <summary>A background showing the texture.</summary>
        public StyleBackground(Texture2D v)
        {
            texture = v;
        }
    }

    /// <summary>How a background image is sized, across and down.</summary>
    public struct BackgroundSize
    {
        internal Length x;
        internal Length y;

        /// <summary>A background size of the given width and height.</summary>
        public BackgroundSize(Length sizeX, Length sizeY)
        {
            x = sizeX;
            y = sizeY;
        }
    }

    /// <summary>An inline background size.</summary>
    public struct StyleBackgroundSize
    {
        internal BackgroundSize value;

        /// <summary>The given background size as an inline value.</summary>
        public StyleBackgroundSize(BackgroundSize v)
        {
            value = v;
        }
    }

    /// <summary>An inline font, given as a font asset.</summary>
    public struct StyleFontDefinition
    {
        internal FontAsset fontAsset;

        /// <summary>The font asset as an inline font.</summary>
        public StyleFontDefinition(FontAsset f)
        {
            fontAsset = f;
        }
    }

    /// <summary>An angle.</summary>
    public struct Angle
    {
        internal float degrees;

        /// <summary>An angle of the given number of degrees.</summary>
        public static Angle Degrees(float value)
        {
            return new Angle { degrees = value };
        }
    }

    /// <summary>A rotation of an element about its centre.</summary>
    public struct Rotate
    {
        internal Angle angle;

        /// <summary>A rotation by the angle.</summary>
        public Rotate(Angle angle)
        {
            this.angle = angle;
        }
    }

    /// <summary>An inline rotation.</summary>
    public struct StyleRotate
    {
        internal Rotate value;

        /// <summary>The Rotate as a StyleRotate.</summary>
        public static implicit operator StyleRotate(Rotate v)
        {
            return new StyleRotate { value = v };
        }
    }

    /// <summary>The inline style of an element: the values code set on it directly.</summary>
    public interface IStyle
    {
        /// <summary>Whether the element is laid out and shown.</summary>
        StyleEnum<DisplayStyle> display { get; set; }
        /// <summary>The width.</summary>
        StyleLength width { get; set; }
        /// <summary>The height.</summary>
        StyleLength height { get; set; }
        /// <summary>The distance from the parent's left edge (positioned elements).</summary>
        StyleLength left { get; set; }
        /// <summary>The distance from the parent's right edge (positioned elements).</summary>
        StyleLength right { get; set; }
        /// <summary>Space left of the element.</summary>
        StyleLength marginLeft { get; set; }
        /// <summary>Space below the element.</summary>
        StyleLength marginBottom { get; set; }
        /// <summary>The size along the main axis before growing or shrinking.</summary>
        StyleLength flexBasis { get; set; }
        /// <summary>How much of the spare room the element takes.</summary>
        StyleFloat flexGrow { get; set; }
        /// <summary>How much the element gives up when room is short.</summary>
        StyleFloat flexShrink { get; set; }
        /// <summary>How the children are aligned across.</summary>
        StyleEnum<Align> alignItems { get; set; }
        /// <summary>How the element is aligned across its parent.</summary>
        StyleEnum<Align> alignSelf { get; set; }
        /// <summary>The background image.</summary>
        StyleBackground backgroundImage { get; set; }
        /// <summary>How the background image is sized.</summary>
        StyleBackgroundSize backgroundSize { get; set; }
        /// <summary>The font.</summary>
        StyleFontDefinition unityFontDefinition { get; set; }
        /// <summary>The rotation.</summary>
        StyleRotate rotate { get; set; }
    }

    /// <summary>The style values in force after styling and layout.</summary>
    public interface IResolvedStyle
    {
        /// <summary>Shown (Flex) or left out (None), from the inline display.</summary>
        DisplayStyle display { get; }
        /// <summary>The width from the last layout.</summary>
        float width { get; }
    }

    /// <summary>
    /// The inline style store of one element. An unset value reads back with the Null keyword, as
    /// in Unity, so an unset display compares equal to neither Flex nor None.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        private StyleEnum<DisplayStyle> displayValue = new StyleEnum<DisplayStyle> { keyword = StyleKeyword.Null };
        private StyleLength widthValue = StyleKeyword.Null;
        private StyleLength heightValue = StyleKeyword.Null;
        private StyleLength marginLeftValue = StyleKeyword.Null;
        private StyleLength marginBottomValue = StyleKeyword.Null;
        private StyleLength flexBasisValue = StyleKeyword.Null;
        private StyleFloat flexGrowValue = new StyleFloat { keyword = StyleKeyword.Null };
        private StyleFloat flexShrinkValue = new StyleFloat { keyword = StyleKeyword.Null };

        public StyleEnum<DisplayStyle> display { get => displayValue; set { displayValue = value; Panel.Invalidate(); } }
        public StyleLength width { get => widthValue; set { widthValue = value; Panel.Invalidate(); } }
        public StyleLength height { get => heightValue; set { heightValue = value; Panel.Invalidate(); } }
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get => marginLeftValue; set { marginLeftValue = value; Panel.Invalidate(); } }
        public StyleLength marginBottom { get => marginBottomValue; set { marginBottomValue = value; Panel.Invalidate(); } }
        public StyleLength flexBasis { get => flexBasisValue; set { flexBasisValue = value; Panel.Invalidate(); } }
        public StyleFloat flexGrow { get => flexGrowValue; set { flexGrowValue = value; Panel.Invalidate(); } }
        public StyleFloat flexShrink { get => flexShrinkValue; set { flexShrinkValue = value; Panel.Invalidate(); } }
        public StyleEnum<Align> alignItems { get; set; } = new StyleEnum<Align> { keyword = StyleKeyword.Null };
        public StyleEnum<Align> alignSelf { get; set; } = new StyleEnum<Align> { keyword = StyleKeyword.Null };
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleRotate rotate { get; set; }

        /// <summary>Whether the element is left out of layout.</summary>
        internal bool Hidden => displayValue.IsSet && displayValue.value == DisplayStyle.None;
    }
}
