/*
 * Builds UI Toolkit widgets for screens and formats shop values for display. The Ui factories
 * build on one another: El underlies the containers, Text and Icon make the labels, and clickable
 * pieces either call Nav.Go or have their handlers wrapped by App.Safe or App.Guard. Photo, QR and
 * gradient textures are created at runtime with HideAndDontSave, and gradients are kept in a
 * static cache shared by every screen. Fmt turns paise, seconds, stock counts, request statuses
 * and expiry dates into short strings or toned badges made with Ui.Badge.
 */
using System;
using System.Collections.Generic;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using TextField = UnityEngine.UIElements.TextField;

namespace QuavaNex.UI
{
    /// <summary>
    /// Factory helpers that keep screen code terse.  Every widget is styled with classes
    /// defined in theme.uss; nothing here sets colours or font sizes directly.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Base factory for every container here: classes is a space-separated class string passed
        /// to Cls, and children are passed to With in the order given.
        /// </summary>
        public static VisualElement El(string classes = null, params VisualElement[] children)
        {
            return new VisualElement().Cls(classes).With(children);
        }

        public static VisualElement Row(params VisualElement[] children)
        {
            return El("row", children);
        }

        public static VisualElement Spacer()
        {
            return El("spacer");
        }

        public static Label Text(string text, string classes = null)
        {
            // A null text becomes an empty label.
            return new Label(text ?? "").Cls(classes);
        }

        /// <summary>Renders an icon-font glyph.  Hides itself when the font is unavailable
        /// so the failure mode is an absent icon, never a box.</summary>
        public static Label Icon(string glyph, string classes = null)
        {
            Label icon = new Label(Fonts.HasIcons ? glyph : "").Cls("icon").Cls(classes);
            // Ignoring picking lets a click on the glyph reach the button, link or row that
            // contains it.
            icon.pickingMode = PickingMode.Ignore;
            Fonts.ApplyIcons(icon);
            if (!Fonts.HasIcons) icon.style.display = DisplayStyle.None;
            return icon;
        }

        public static Button Button(string text, Action onClick, string variant = "primary", string icon = null, string style = null)
        {
            variant = style ?? variant;   // style is another name for variant
            Button button = new Button().Cls("btn");
            // Primary is the plain btn look, so it adds no modifier, and neither does a null or
            // empty variant; any other variant adds btn--<variant>, e.g. "secondary" gives
            // btn--secondary.
            if (!string.IsNullOrEmpty(variant) && variant != "primary") button.AddToClassList("btn--" + variant);
            if (icon != null) button.Add(Icon(icon));
            // Only buttons with text get the btn__text label that Busy looks for; a button without
            // text is marked btn--icon instead.
            if (!string.IsNullOrEmpty(text)) button.Add(Text(text, "btn__text"));
            else button.AddToClassList("btn--icon");
            // The handler is wrapped by App.Safe before it is attached; a null onClick leaves the
            // button with no click handler.
            if (onClick != null) button.clicked += App.Safe(onClick);
            return button;
        }

        /// <summary>
        /// Runs <paramref name="action"/> with the button disabled and its label temporarily
        /// replaced, so a synchronous action that takes a moment still gives the user visible
        /// feedback instead of an unresponsive-looking pause.
        /// </summary>
        public static void Busy(Button button, string busyText, Action action)
        {
            // Finds the label made by Button; for an icon-only button it is null, and only the
            // enabled state changes.
            Label label = button.Q<Label>(null, "btn__text");
            // The original text is captured before the swap so that the finally block can restore
            // it.
            string original = label != null ? label.text : null;
            button.SetEnabled(false);
            if (label != null) label.text = busyText;
            // Deferring the action by 40 ms lets the disabled state and busy text render before
            // the synchronous action blocks the frame; the finally block re-enables the button and
            // restores the label even if the action throws.
            button.schedule.Execute(() =>
            {
                try { action(); }
                finally
                {
                    button.SetEnabled(true);
                    if (label != null) label.text = original;
                }
            }).StartingIn(40);
        }

        public static VisualElement PageHeader(string title, string subtitle = null, params VisualElement[] actions)
        {
            // The title and optional subtitle stack in a growing column.
            VisualElement titles = El("grow", Text(title, "t-title"));
            if (!string.IsNullOrEmpty(subtitle)) titles.Add(Text(subtitle, "t-subtitle"));
            // The actions container is always created, even when no actions are passed.
            return El("page-header", titles, El("page-header__actions", actions));
        }

        public static VisualElement BackLink(string text, string url)
        {
            // Always pushes url as a new history entry through Nav.Go rather than stepping back
            // with Nav.Back.
            return El("back-link", Icon("\uE72B"), Text(text)).OnClick(() => Nav.Go(url));
        }

        public static VisualElement Card(string title = null, VisualElement headerRight = null, string classes = null)
        {
            VisualElement card = El("card").Cls(classes);
            // A header row is built only when a title is given; headerRight without a title is not
            // shown.
            if (title != null) card.Add(El("card__header", Text(title, "card__title"), headerRight));
            return card;
        }

        // ----- KPI / stat cards -----

        public static VisualElement Stat(string label, string value, string hint = null, string tone = null,
                                         string icon = null, string url = null)
        {
            VisualElement body = El("grow", Text(label, "stat__label"), Text(value, "stat__value"));
            if (!string.IsNullOrEmpty(hint)) body.Add(Text(hint, "stat__hint"));

            // The icon disc is added only when an icon is given, and the body always follows it.
            VisualElement card = El("stat",
                icon != null ? El("stat__icon", Icon(icon)) : null,
                body);
            if (tone != null) card.AddToClassList("stat--" + tone);
            // A url adds the clickable class and makes the whole card navigate, pushing a history
            // entry.
            if (url != null) card.Cls("stat--clickable").OnClick(() => Nav.Go(url));
            return card;
        }

        /// <summary>Status badge with an optional tone.</summary>
        public static Label Badge(string text, string tone = null)
        {
            Label badge = Text(text, "badge");
            // A tone adds badge--<tone>; without one the badge keeps the base style.
            if (tone != null) badge.AddToClassList("badge--" + tone);
            return badge;
        }

        /// <summary>Two-column label/value row used in product and request detail panels.</summary>
        public static VisualElement KeyValue(string label, string value)
        {
            // A null or empty value is shown as a dash.
            return El("kv__item", Text(label, "kv__label"), Text(string.IsNullOrEmpty(value) ? "—" : value, "kv__value"));
        }

        /// <summary>Empty state: icon disc, title, hint, optional action.</summary>
        public static VisualElement Empty(string icon, string title, string hint = null, VisualElement action = null)
        {
            VisualElement el = El("empty",
                El("empty__icon", Icon(icon)),
                Text(title, "empty__title"));
            if (!string.IsNullOrEmpty(hint)) el.Add(Text(hint, "empty__hint"));
            if (action != null) el.Add(action);
            return el;
        }

        /// <summary>Banner with a coloured bar and message (out-of-stock, low-stock, needs-setup…).</summary>
        public static VisualElement Notice(string level, string text, string url = null, string go = "View")
        {
            // Danger and warn share one glyph, ok has its own, and every other level gets a third.
            string icon = level == "danger" || level == "warn" ? "\uE7BA" : level == "ok" ? "\uE73E" : "\uE946";
            // The level is joined into the class string as notice--<level>, so it should be a
            // single class token.
            VisualElement notice = El("notice notice--" + level, Icon(icon), Text(text, "notice__text"));
            // With a url, the go text is appended and the whole banner navigates on click.
            if (url != null)
            {
                notice.Add(Text(go, "notice__go"));
                notice.Cls("notice--click").OnClick(() => Nav.Go(url));
            }
            return notice;
        }

        // ----- segmented control -----

        public static VisualElement Segmented(IList<string> keys, IList<string> labels, string current, Action<string> onChange)
        {
            VisualElement host = El("segmented");
            List<Button> buttons = new List<Button>();
            // Keys and labels are paired by index, so labels needs at least as many entries as
            // keys.
            for (int i = 0; i < keys.Count; i++)
            {
                // Copying the key into a loop-local variable gives each click handler its own key.
                string key = keys[i];
                Button button = new Button { text = labels[i] }.Cls("segmented__item");
                // Only the button whose key equals current starts highlighted; if none match, none
                // is highlighted.
                button.EnableInClassList("segmented__item--on", key == current);
                button.clicked += () =>
                {
                    // The highlight moves to the clicked button before onChange is invoked through
                    // App.Guard; clicking the button that is already on still calls onChange.
                    foreach (Button other in buttons) other.EnableInClassList("segmented__item--on", other == button);
                    App.Guard(() => onChange(key));
                };
                buttons.Add(button);
                host.Add(button);
            }
            return host;
        }

        public static TextField Search(string placeholder, Action<string> onChange, out VisualElement box,
                                       int debounceMs = 180)
        {
            TextField field = new TextField();
            field.textEdition.placeholder = placeholder;
            // Holds the most recently scheduled callback and is shared by every value change of
            // this field.
            IVisualElementScheduledItem pending = null;
            field.RegisterValueChangedCallback(evt =>
            {
                // Each change pauses the previous scheduled call and schedules a new one, so
                // onChange fires once, with the field's value at that moment, after debounceMs
                // (180 by default) without further typing.
                pending?.Pause();
                pending = field.schedule.Execute(() => App.Guard(() => onChange(field.value))).StartingIn(debounceMs);
            });
            // The out parameter box wraps the field and a search glyph for layout, while the
            // returned field is used to read or set the text.
            box = El("search", field, Icon("\uE721"));
            return field;
        }

        // ----- images (medicine photos) -----

        /// <summary>Decodes PNG/JPG bytes into a Texture2D, or null if the data is not an image.</summary>
        public static Texture2D LoadTexture(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image; HideAndDontSave keeps Unity from unloading it automatically, so
            // whoever holds it must destroy it.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                // A failed decode destroys the new texture before returning null, so nothing is
                // left behind.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            // Clamp stops edge pixels from wrapping to the opposite side when the image is sampled
            // at its border.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>Image element that fits the whole picture without cropping it.</summary>
        public static VisualElement Picture(byte[] bytes, string classes = null)
        {
            Image image = new Image
            {
                scaleMode = ScaleMode.ScaleToFit
            }.Cls(classes);
            // Null, empty or undecodable bytes leave the image null, so the element shows nothing.
            image.image = LoadTexture(bytes);
            return image;
        }

        /// <summary>A QR code rendered as a crisp image.</summary>
        public static VisualElement QrImage(string text, int pixels)
        {
            const int quiet = 4;      // modules of blank border - mandatory for scanners
            QrCode code = QrCode.Encode(text);
            // n counts modules plus a blank border on both sides, e.g. a 21-module code gives 21 +
            // 8 = 29 texels per side.
            int n = code.Size + 2 * quiet;

            Color32[] pixels32 = new Color32[n * n];
            Color32 light = new Color32(255, 255, 255, 255);
            Color32 dark = new Color32(0, 0, 0, 255);
            // Filling everything light first produces both the border and the light modules.
            for (int i = 0; i < pixels32.Length; i++) pixels32[i] = light;
            for (int y = 0; y < code.Size; y++)
            {
                for (int x = 0; x < code.Size; x++)
                {
                    // Texture rows count up from the bottom, so code row y is written to texture
                    // row n-1-(y+quiet) to keep the code upright, and x is only shifted past the
                    // border; e.g. with n = 29, code row 0 lands in texture row 24.
                    if (code.IsDark(x, y)) pixels32[((n - 1 - (y + quiet)) * n) + (x + quiet)] = dark;
                }
            }

            // One texel per module with point filtering keeps module edges sharp when the Image
            // scales the texture up to the requested size.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels32(pixels32);
            // Apply(false, true) uploads without mipmaps and marks the texture unreadable,
            // dropping its CPU-side copy.
            tex.Apply(false, true);

            return new Image
            {
                image = tex,
                scaleMode = ScaleMode.ScaleToFit,
                style = { width = pixels, height = pixels, flexShrink = 0 }
            };
        }

        // ----- decoration: gradients and the logo mark -----

        private static readonly Dictionary<string, Texture2D> Gradients = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Paints a two-colour diagonal gradient (up-left to down-right) onto an element.
        /// Gradients are generated once per colour pair and cached.
        /// </summary>
        public static T Gradient<T>(T element, Color32 from, Color32 to) where T : VisualElement
        {
            // The key holds only the RGB channels, so two colour pairs that differ only in alpha
            // share one texture.
            string key = from.r + "," + from.g + "," + from.b + ">" + to.r + "," + to.g + "," + to.b;
            // A cached texture that has since been destroyed compares equal to null under Unity
            // object equality and is rebuilt.
            if (!Gradients.TryGetValue(key, out Texture2D tex) || tex == null)
            {
                tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                Color32[] px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Texture rows start at the bottom, so t is 0 at the top-left corner (x 0,
                        // y 63) and 1 at the bottom-right (x 63, y 0); the centre texel (32, 32)
                        // gives 63/126 = 0.5.
                        float t = (x + (63 - y)) / 126f;
                        px[y * 64 + x] = Color32.Lerp(from, to, t);
                    }
                }
                tex.SetPixels32(px);
                tex.Apply(false, true);
                Gradients[key] = tex;
            }
            element.style.backgroundImage = new StyleBackground(tex);
            // Stretching to 100% in both directions makes the 64×64 texture cover the element at
            // any size, with bilinear filtering smoothing the scaled texels.
            element.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            return element;
        }

        /// <summary>The ghost version of the logo mark; it ignores pointer input.</summary>
        public static VisualElement Ghost(string classes = null)
        {
            VisualElement grid = El("ghost",
                El("ghost__v"), El("ghost__h")).Cls(classes);
            grid.pickingMode = PickingMode.Ignore;
            return grid;
        }

        /// <summary>The logo mark: two bars and a dot.</summary>
        public static VisualElement Mark(string classes = null, bool light = false)
        {
            VisualElement mark = El("mark",
                El("mark__v"), El("mark__h"), El("mark__dot")).Cls(classes);
            // light adds mark--light alongside the base mark class.
            if (light) mark.AddToClassList("mark--light");
            return mark;
        }

        /// <summary>Horizontal bar with a label and a value for simple ratio displays.</summary>
        public static VisualElement Bar(string label, string value, double fraction)
        {
            VisualElement fill = El("bar-row__fill");
            // fraction is a 0–1 ratio turned into a percentage and clamped to 2..100, so an empty
            // ratio still shows a sliver: 0.005 gives 2%, 0.4 gives 40%, 1.7 gives 100%.
            fill.style.width = Length.Percent((float)Math.Max(2d, Math.Min(100d, fraction * 100d)));
            return El("bar-row", Text(label, "bar-row__label"), El("bar-row__track", fill), Text(value, "bar-row__value"));
        }

    }

    /// <summary>Shared formatting rules.  Money is stored as paise.</summary>
    public static class Fmt
    {
        /// <summary>
        /// Three bands: under ₹1,000 shows whole rupees; under ₹1,00,000 shows thousands with k,
        /// with one decimal below ₹10,000; anything larger shows lakhs with L and up to two
        /// decimals. E.g. 45075 paise gives ₹451, 350000 gives ₹3.5k and 25000000 gives ₹2.5L.
        /// Negative amounts always fall into the first band.
        /// </summary>
        public static string Compact(long paise)
        {
            double rupees = paise / 100d;
            if (rupees < 1000) return "₹" + Math.Round(rupees).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (rupees < 100000) return "₹" + (rupees / 1000).ToString(rupees < 10000 ? "0.#" : "0", System.Globalization.CultureInfo.InvariantCulture) + "k";
            return "₹" + (rupees / 100000).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "L";
        }

        public static string Countdown(int seconds)
        {
            // Negative input clamps to 0:00; minutes are neither padded nor capped, e.g. 125 gives
            // 2:05 and 3725 gives 62:05.
            if (seconds < 0) seconds = 0;
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        public static Label StockBadge(Medicine medicine)
        {
            // NeverStocked is checked first, so it overrides the stock status, and any status
            // other than Low or Out reads as in stock.
            if (medicine.NeverStocked) return Ui.Badge("Not stocked");
            StockStatus status = medicine.Status;
            if (status == StockStatus.Low) return Ui.Badge("Low stock", "warn");
            if (status == StockStatus.Out) return Ui.Badge("Out of stock", "danger");
            return Ui.Badge("In stock", "ok");
        }

        public static Label ScheduleBadge(string schedule)
        {
            // H1 and X get the danger tone and H gets info; "Other" keeps its name, and every
            // other value, null included, is labelled OTC with no tone.
            if (schedule == "H1" || schedule == "X") return Ui.Badge("Sch " + schedule, "danger");
            if (schedule == "H") return Ui.Badge("Sch H", "info");
            return Ui.Badge(schedule == "Other" ? "Other" : "OTC");
        }

        /// <summary>Plain unit count: "45 units".</summary>
        public static string Units(int count)
        {
            // Only a count of exactly 1 is singular; 0 and negative counts read "units".
            return count + " " + (count == 1 ? "unit" : "units");
        }

        /// <summary>Shorthand for stock lists: "12" or "12 +15" (packs plus loose units).</summary>
        public static string Stock(int packs, int loose)
        {
            // N0 uses the current culture's group separator, and loose units appear only when
            // positive, e.g. 1200 packs and 15 loose give "1,200 +15" under a culture that groups
            // with commas.
            return packs.ToString("N0") + (loose > 0 ? " +" + loose : "");
        }

        /// <summary>Long form for detail screens: "12 units + 15 loose tablets".</summary>
        public static string StockUnits(Medicine medicine)
        {
            // The loose part is added only when LooseStock is positive, and its noun is pluralised
            // from the medicine's UnitName.
            return Units(medicine.Stock) + (medicine.LooseStock > 0
                ? " + " + medicine.LooseStock + " loose " + TextUtil.Plural(medicine.LooseStock, medicine.UnitName, null)
                : "");
        }

        /// <summary>Count with the singular or plural noun, e.g. "10 tablets".</summary>
        public static string Count(int count, string singular, string plural = null)
        {
            return count + " " + TextUtil.Plural(count, singular, plural);
        }

        /// <summary>"Paracetamol 500  × 2" - the quantity is shown only when more than one is asked for.</summary>
        public static string Asked(MedicineRequest request)
        {
            // A quantity of 1 or less is left out of the text.
            return request.MedicineText + (request.Qty > 1 ? "  × " + request.Qty : "");
        }

        // ----- badges -----

        public static Label RequestBadge(string status)
        {
            // The text always comes from RequestStatuses.Label; only the tone depends on the
            // status, and an unknown status gets no tone.
            switch (status)
            {
                case "pending": return Ui.Badge(RequestStatuses.Label(status), "info");
                case "accepted": return Ui.Badge(RequestStatuses.Label(status), "warn");
                case "billed": return Ui.Badge(RequestStatuses.Label(status), "ok");
                case "rejected": return Ui.Badge(RequestStatuses.Label(status), "danger");
                default: return Ui.Badge(RequestStatuses.Label(status));
            }
        }

        public static Label ExpiryBadge(string expiryDate, string today, int nearDays = 90)
        {
            // An empty date shows a dash without computing any day count.
            if (string.IsNullOrEmpty(expiryDate)) return Ui.Badge("—");
            // This fixed far-future value is shown as Not recorded and is caught before any day
            // count is computed.
            if (expiryDate == "2099-12-31") return Ui.Badge("Not recorded");
            // Negative days mean expired (danger); 0 to nearDays shows the label with a day count
            // (warn), e.g. 30 days out with the default 90 gives "<label> · 30 days"; anything
            // later shows the plain label.
            int days = Dates.DaysBetween(today, expiryDate);
            if (days < 0) return Ui.Badge("Expired " + Dates.ExpiryLabel(expiryDate), "danger");
            if (days <= nearDays) return Ui.Badge(Dates.ExpiryLabel(expiryDate) + " · " + days + (days == 1 ? " day" : " days"), "warn");
            return Ui.Badge(Dates.ExpiryLabel(expiryDate));
        }
    }
}
