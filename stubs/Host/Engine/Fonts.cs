/*
 * Stand-in for the Unity engine's TextCore font assets, headless: nothing is drawn, so a font asset
 * exists for any family and style asked for, and it carries every character (the rupee sign
 * included), which keeps the program's own choice of "₹" and its icons.
 */
using System.Collections.Generic;

namespace UnityEngine.TextCore.LowLevel
{
    /// <summary>How glyphs are rendered into the atlas.</summary>
    public enum GlyphRenderMode
    {
        SDFAA = 4165
    }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>The faces used for one weight of a family.</summary>
    public struct FontWeightPair
    {
        /// <summary>The upright face.</summary>
        public FontAsset regularTypeface;
    }

    /// <summary>A font built from an installed face.</summary>
    public class FontAsset : ScriptableObject
    {
        /// <summary>The faces for each weight, 100 to 900 (index 7 is bold).</summary>
        public FontWeightPair[] fontWeightTable { get; set; } = new FontWeightPair[10];

        /// <summary>Faces searched for characters this one lacks.</summary>
        public List<FontAsset> fallbackFontAssetTable { get; set; }

        /// <summary>A font asset for the family and style; nothing is drawn, so every family exists.</summary>
        public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize, int padding,
                                                LowLevel.GlyphRenderMode renderMode)
        {
            return new FontAsset { name = familyName + " " + styleName };
        }

        /// <summary>Whether the face can draw <paramref name="character"/>: nothing is drawn, so always.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    }
}
