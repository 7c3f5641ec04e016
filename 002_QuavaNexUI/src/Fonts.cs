/*
 * Loads the installed Segoe UI faces and an installed icon face as dynamic TextCore font assets,
 * once per process, and hands them to UI Toolkit elements by weight. Until Load runs, and on a
 * machine without Segoe UI, the text accessors give null and elements keep Unity's default font.
 * Load ties the faces together so that a bold style draws a real heavier face and an icon code
 * point inside text draws from the icon face. It then picks the currency symbol by whether the
 * regular face can draw the rupee sign.
 */
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// The type and the icons QuavaNex displays.
    ///
    /// * TEXT comes from the font family the computer already has installed --
    ///   Segoe UI on Windows, with Unity's default when it is missing. It is not
    ///   shipped: nothing is downloaded.
    /// * ICONS come from Segoe Fluent Icons, which Windows 11 installs with the
    ///   operating system. Segoe MDL2 Assets, the previous Windows icon set, is
    ///   the fallback.
    ///
    /// One font asset serves a whole family, built dynamically from the installed
    /// face.
    /// </summary>
    public static class Fonts
    {
        /// <summary>
        /// Point size at which each glyph is rendered into the dynamic atlas, and the padding
        /// around it; icons use a larger size and padding than text.
        /// </summary>
        private const int TextSampling = 48;
        private const int TextPadding = 6;
        private const int IconSampling = 64;
        private const int IconPadding = 7;

        /// <summary>
        /// The bold (700) entry of Unity's font weight table.
        /// </summary>
        private const int BoldIndex = 7;

        public static FontAsset Regular { get; private set; }
        public static FontAsset Semibold { get; private set; }
        public static FontAsset Bold { get; private set; }

        /// <summary>
        /// The icon set to ask for. Segoe Fluent Icons when Windows 11 has it,
        /// Segoe MDL2 Assets on a machine that does not, and null when neither
        /// exists.
        /// </summary>
        public static FontAsset Icons { get; private set; }

        /// <summary>Which icon family <see cref="Icons"/> renders from.</summary>
        public static string IconFamily { get; private set; }

        public static bool HasTextFont { get { return Regular != null; } }
        public static bool HasIcons { get { return Icons != null; } }

        private static bool loaded;

        /// <summary>
        /// Build the font mapping for the process. Idempotent.
        /// </summary>
        public static void Load()
        {
            // The flag is set before any face is built, so a second call never retries, even when
            // every face came back null.
            if (loaded) return;
            loaded = true;

            Regular = Create("Segoe UI", "Regular", TextSampling, TextPadding);
            // Semibold and Bold are only looked for when Regular exists, so on a machine without
            // Segoe UI all three stay null together.
            if (Regular != null)
            {
                // Each weight borrows another face when its own style is missing: with no Semibold
                // the Bold face is used, and with no Bold, whatever Semibold ended up as.
                Semibold = Create("Segoe UI", "Semibold", TextSampling, TextPadding)
                           ?? Create("Segoe UI", "Bold", TextSampling, TextPadding);
                Bold = Create("Segoe UI", "Bold", TextSampling, TextPadding) ?? Semibold;
            }

            Icons = Create("Segoe Fluent Icons", "Regular", IconSampling, IconPadding);
            IconFamily = Icons != null ? "Segoe Fluent Icons" : null;
            // IconFamily ends up null only when both icon faces fail, which keeps it in step with
            // Icons being null.
            if (Icons == null)
            {
                Icons = Create("Segoe MDL2 Assets", "Regular", IconSampling, IconPadding);
                IconFamily = Icons != null ? "Segoe MDL2 Assets" : null;
            }

            if (Regular != null)
            {
                // Regular's bold entry points at Semibold, so bold-styled body text draws the
                // Semibold face; the two heavier assets point at themselves.
                LinkBold(Regular, Semibold);
                LinkBold(Semibold, Semibold);
                LinkBold(Bold, Bold);
                if (Icons != null)
                {
                    // The icon face is added to each text face's fallback list, so an icon code
                    // point written into ordinary text draws as the icon instead of a blank.
                    AddFallback(Regular, Icons);
                    AddFallback(Semibold, Icons);
                    AddFallback(Bold, Icons);
                }
            }

            // With no Regular face nothing is checked, and the plain-text prefix is used.
            bool rupee = Regular != null && HasGlyph(Regular, '₹');
            Money.Symbol = rupee ? "₹" : "Rs. ";
            Debug.Log("[QuavaNex] Fonts: text="
                      + (Regular != null ? "Segoe UI" : "Unity default")
                      + ", icons=" + (IconFamily ?? "none")
                      + ", rupee glyph=" + rupee);
        }

        /// <summary>Give an element the text font for the requested weight.</summary>
        public static void Apply(VisualElement element,
                                 FontWeight weight = FontWeight.Regular)
        {
            // A null element, or a font that is not loaded, leaves the element's style untouched.
            FontAsset asset = For(weight);
            if (element != null && asset != null)
                element.style.unityFontDefinition =
                    new StyleFontDefinition(asset);
        }

        /// <summary>Make every glyph an element draws an icon from the icon font.</summary>
        public static void ApplyIcons(VisualElement element)
        {
            if (element != null && Icons != null)
                element.style.unityFontDefinition =
                    new StyleFontDefinition(Icons);
        }

        public static FontAsset For(FontWeight weight)
        {
            switch (weight)
            {
                // Falls back from heavier to lighter faces, so the result is null only when
                // Regular is null.
                case FontWeight.Bold: return Bold ?? Semibold ?? Regular;
                case FontWeight.Semibold: return Semibold ?? Regular;
                default: return Regular;
            }
        }

        public static bool HasIconGlyph(char glyph)
        {
            return Icons != null && HasGlyph(Icons, glyph);
        }

        private static FontAsset Create(string family, string style,
                                        int sampling, int padding)
        {
            try
            {
                // SDFAA renders signed-distance-field glyphs, which stay sharp across text sizes
                // and panel scales from one atlas.
                FontAsset asset = FontAsset.CreateFontAsset(
                    family, style, sampling, padding,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode
                               .SDFAA);
                if (asset == null) return null;
                asset.name = family + " " + style;
                // HideAndDontSave keeps the runtime asset out of the hierarchy and out of saves,
                // and stops unused-asset unloading from removing it, so it lives for the whole
                // process.
                asset.hideFlags = HideFlags.HideAndDontSave;
                return asset;
            }
            catch (System.Exception ex)
            {
                // A face that fails to build is logged and treated like a missing one, so Load
                // carries on with the next choice.
                Debug.LogWarning("[QuavaNex] Could not load font '" + family
                                 + " " + style + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Whether a face carries a character in its character table, so the
        /// rupee sign is only written where it can be drawn.
        /// </summary>
        private static bool HasGlyph(FontAsset asset, char glyph)
        {
            // Searches only this face, not its fallbacks, and lets TextCore add the character from
            // the installed face to the dynamic atlas, because a newly created asset holds no
            // characters yet; any exception counts as not drawable.
            try { return asset.HasCharacter(glyph, false, true); }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Put a family's bold face on the regular face's bold-weight entry, so a
        /// bold font style lands on a real bold face instead of synthetic
        /// emboldening.
        /// </summary>
        private static void LinkBold(FontAsset asset, FontAsset boldFace)
        {
            if (asset == null || boldFace == null) return;
            var table = asset.fontWeightTable;
            // A table too short to have the bold entry is left alone rather than indexed out of
            // range.
            if (table != null && table.Length > BoldIndex)
                table[BoldIndex].regularTypeface = boldFace;
        }

        /// <summary>
        /// Add a face to a family's fallback table, so its glyphs draw wherever a
        /// missing one would otherwise be blank.
        /// </summary>
        private static void AddFallback(FontAsset asset, FontAsset fallback)
        {
            // Never adds a face as its own fallback, and the Contains check keeps a repeated call
            // from listing the same face twice.
            if (asset == null || fallback == null || asset == fallback) return;
            if (asset.fallbackFontAssetTable == null)
                asset.fallbackFontAssetTable = new List<FontAsset>();
            if (!asset.fallbackFontAssetTable.Contains(fallback))
                asset.fallbackFontAssetTable.Add(fallback);
        }
    }
}
