/*
 * Stand-in for UI Toolkit's panels (UnityEngine.UIElements): UIDocument, PanelSettings,
 * ThemeStyleSheet, and the panel behind them with its focus, its per-frame update and a plain
 * layout. A panel covers a 1366×768 screen divided by the PanelSettings scale (ConstantPixelSize:
 * `scale`; ConstantPhysicalSize: `scale` × 96 dpi over `referenceDpi`, the headless screen's dpi
 * being the fallback dpi). There is no theme sheet, so the layout is the plain one described at
 * Layout: elements stacked down the page, one fixed line height per line of text, inline display,
 * width, height, flex-grow and margins honoured. Each frame the panels run their scheduler, lay
 * out again when something changed, and send GeometryChangedEvent to the elements whose
 * rectangle moved.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>How a panel's scale is chosen.</summary>
    public enum PanelScaleMode
    {
        /// <summary>Elements keep their size in pixels, times `scale`.</summary>
        ConstantPixelSize,
        /// <summary>Elements keep their physical size, against `referenceDpi`.</summary>
        ConstantPhysicalSize
    }

    /// <summary>A theme style sheet asset (none exists for QuavaNex).</summary>
    public class ThemeStyleSheet : ScriptableObject
    {
    }

    /// <summary>The settings of a panel: its scale and theme.</summary>
    public class PanelSettings : ScriptableObject
    {
        private PanelScaleMode mode;
        private float scaleFactor = 1f;
        private float dpi = 96f;
        private float fallback = 96f;

        /// <summary>How the scale is chosen.</summary>
        public PanelScaleMode scaleMode { get => mode; set { mode = value; Panel.Invalidate(); } }

        /// <summary>A uniform scale factor.</summary>
        public float scale { get => scaleFactor; set { scaleFactor = value; Panel.Invalidate(); } }

        /// <summary>The dpi at which elements have their nominal size (physical size mode).</summary>
        public float referenceDpi { get => dpi; set { dpi = value; Panel.Invalidate(); } }

        /// <summary>The dpi taken when the screen's is unknown, as it is headless.</summary>
        public float fallbackDpi { get => fallback; set { fallback = value; Panel.Invalidate(); } }

        /// <summary>The theme style sheet.</summary>
        public ThemeStyleSheet themeStyleSheet { get; set; }

        /// <summary>Screen pixels per panel unit.</summary>
        internal float PixelsPerPoint
        {
            get
            {
                float factor = scaleFactor > 0f ? scaleFactor : 1f;
                if (mode == PanelScaleMode.ConstantPhysicalSize && dpi > 0f)
                    factor *= (fallback > 0f ? fallback : 96f) / dpi;
                return factor;
            }
        }
    }

    /// <summary>Shows a tree of elements on the panel of its PanelSettings.</summary>
    public class UIDocument : MonoBehaviour
    {
        private PanelSettings settings;
        private VisualElement root;

        /// <summary>The panel settings; setting them puts the root on that panel.</summary>
        public PanelSettings panelSettings
        {
            get => settings;
            set
            {
                settings = value;
                root?.RemoveFromHierarchy();
                if (settings != null) Panel.For(settings).visualTree.Add(rootVisualElement);
            }
        }

        /// <summary>The document's root element, there from the start; on a panel once the panel
        /// settings are set.</summary>
        public VisualElement rootVisualElement => root ??= new VisualElement { name = "document-root" };
    }

    /// <summary>One panel: a tree of elements on the screen, with its focus.</summary>
    internal sealed class Panel : IPanel
    {
        /// <summary>Screen width in pixels.</summary>
        internal const float ScreenWidth = 1366f;

        /// <summary>Screen height in pixels.</summary>
        internal const float ScreenHeight = 768f;

        /// <summary>Height of one line of text, in panel units.</summary>
        internal const float LineHeight = 21f;

        private static readonly Dictionary<PanelSettings, Panel> panels = new Dictionary<PanelSettings, Panel>();
        private static bool dirty = true;
        private static bool geometryPending;

        private readonly PanelSettings settings;

        /// <summary>The panel's focus.</summary>
        internal readonly FocusController focus = new FocusController();

        /// <summary>The panel's top element; documents' roots are its children.</summary>
        public VisualElement visualTree { get; }

        private Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = "panel-root" };
            visualTree.SetPanel(this);
        }

        /// <summary>Every panel, in the order they were made.</summary>
        internal static IEnumerable<Panel> All => panels.Values;

        /// <summary>The panel of the settings, made on first use. The first panel hooks the
        /// panels' update to the engine's frame.</summary>
        internal static Panel For(PanelSettings settings)
        {
            if (!panels.TryGetValue(settings, out var panel))
            {
                if (panels.Count == 0) EngineLoop.Frame += Update;
                panel = new Panel(settings);
                panels.Add(settings, panel);
                Invalidate();
            }
            return panel;
        }

        /// <summary>Something that layout depends on changed.</summary>
        internal static void Invalidate()
        {
            dirty = true;
        }

        /// <summary>Lays every panel out again when something changed since the last pass, so
        /// what is read back is current.</summary>
        internal static void LayOutIfNeeded()
        {
            if (!dirty) return;
            dirty = false;
            foreach (var panel in panels.Values) panel.LayOut();
            geometryPending = true;
        }

        /// <summary>The per-frame update: scheduler, layout, geometry events.</summary>
        private static void Update()
        {
            ScheduledItem.RunDue();
            LayOutIfNeeded();
            if (!geometryPending) return;
            geometryPending = false;
            var moved = new List<VisualElement>();
            foreach (var panel in panels.Values) CollectMoved(panel.visualTree, moved);
            foreach (var element in moved)
            {
                var e = GeometryChangedEvent.GetPooled();
                e.oldRect = element.reportedRect;
                e.newRect = element.layoutRect;
                e.target = element;
                element.reportedRect = element.layoutRect;
                element.Invoke(e, false);
            }
        }

        private static void CollectMoved(VisualElement element, List<VisualElement> moved)
        {
            var now = element.layoutRect;
            var then = element.reportedRect;
            if ((now.x != then.x || now.y != then.y || now.width != then.width || now.height != then.height)
                && element.HasCallback(typeof(GeometryChangedEvent)))
                moved.Add(element);
            foreach (var child in element.hierarchyChildren) CollectMoved(child, moved);
        }

        /// <summary>
        /// The layout: the panel is the screen over the pixels per point. Measure finds each
        /// element's natural height bottom-up; Place then hands out rectangles top-down.
        /// </summary>
        private void LayOut()
        {
            float pixels = settings.PixelsPerPoint;
            Measure(visualTree);
            Place(visualTree, 0f, 0f, ScreenWidth / pixels, ScreenHeight / pixels, true);
        }

        /// <summary>
        /// An element's natural height: an inline pixel height, or the larger of its own content
        /// (lines of text, a picture) and its shown children stacked with their bottom margins.
        /// An element grows into spare room when it has an inline flex-grow, is a ScrollView, or
        /// holds a child that grows; there being no theme, this stands in for the sheet's
        /// flex-grow on the page's frame.
        /// </summary>
        private static void Measure(VisualElement element)
        {
            float content = 0f;
            bool grows = element is ScrollView;
            foreach (var child in element.hierarchyChildren)
            {
                Measure(child);
                if (child.Hidden) continue;
                content += child.measuredHeight + Margin(child.style.marginBottom);
                grows |= child.grows;
            }
            content = Math.Max(content, element.ContentHeight);
            var height = element.style.height;
            var grow = element.style.flexGrow;
            if (grow.IsSet && grow.value > 0f) grows = true;
            if (height.IsSet && !height.value.percent)
            {
                content = height.value.value;
                grows = false;
            }
            element.measuredHeight = content;
            element.grows = grows;
        }

        /// <summary>
        /// Gives the element its rectangle and places its shown children down it. In an element
        /// of definite height the growing children share what the others leave, by their
        /// flex-grow (1 when grown through a child); elsewhere every child has its natural
        /// height. A ScrollView's content is as tall as it needs and scrolls in the view.
        /// </summary>
        private static void Place(VisualElement element, float x, float y, float width, float height, bool definite)
        {
            element.layoutRect = new Rect(x, y, width, height);
            if (element is ScrollView view)
            {
                var content = view.contentContainer;
                Place(content, 0f, 0f, width, Math.Max(height, content.measuredHeight), false);
                view.verticalScroller.high = Math.Max(0f, content.measuredHeight - height);
                view.offset = Math.Clamp(view.offset, 0f, view.verticalScroller.high);
                return;
            }
            float fixedHeight = 0f, weights = 0f;
            foreach (var child in element.hierarchyChildren)
            {
                if (child.Hidden) continue;
                fixedHeight += Margin(child.style.marginBottom);
                if (definite && child.grows) weights += Weight(child);
                else fixedHeight += child.measuredHeight;
            }
            float spare = Math.Max(0f, height - fixedHeight);
            float top = 0f;
            foreach (var child in element.hierarchyChildren)
            {
                if (child.Hidden)
                {
                    child.layoutRect = new Rect(0f, top, 0f, 0f);
                    continue;
                }
                float left = Margin(child.style.marginLeft);
                var w = child.style.width;
                float childWidth = w.IsSet ? w.value.Resolve(width) : Math.Max(0f, width - left);
                var h = child.style.height;
                float childHeight = child.measuredHeight;
                bool childDefinite = h.IsSet && !h.value.percent;
                if (h.IsSet && h.value.percent && definite)
                {
                    childHeight = h.value.Resolve(height);
                    childDefinite = true;
                }
                else if (definite && child.grows)
                {
                    childHeight = spare * Weight(child) / weights;
                    childDefinite = true;
                }
                Place(child, left, top, childWidth, childHeight, childDefinite);
                top += childHeight + Margin(child.style.marginBottom);
            }
        }

        private static float Margin(StyleLength margin)
        {
            return margin.IsSet && !margin.value.percent ? margin.value.value : 0f;
        }

        private static float Weight(VisualElement child)
        {
            var grow = child.style.flexGrow;
            return grow.IsSet && grow.value > 0f ? grow.value : 1f;
        }
    }
}
