/*
 * Stand-in for UI Toolkit's element tree (UnityEngine.UIElements): CallbackEventHandler with
 * callback registration and dispatch, Focusable, and VisualElement with its hierarchy, class
 * list, inline and resolved style, layout rectangle, enabled state and scheduler. Dispatch goes as
 * in Unity: trickle-down callbacks from the root to the target, then the target's own and the
 * bubbling ones back up to the root; StopPropagation ends it after the current element. Only
 * elements on a panel receive events. A control's Add, Insert, Clear and indexer work on its
 * content container (a ScrollView's inner content), while queries and dispatch see the whole
 * hierarchy, internal children included.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Whether an element can be the target of pointer input.</summary>
    public enum PickingMode
    {
        /// <summary>Picked where it is drawn.</summary>
        Position,
        /// <summary>Never picked; input goes to what lies below.</summary>
        Ignore
    }

    /// <summary>A panel: the top of one tree of elements.</summary>
    public interface IPanel
    {
        /// <summary>The panel's top element.</summary>
        VisualElement visualTree { get; }
    }

    /// <summary>Keeps which element of a panel has the keyboard focus.</summary>
    public class FocusController
    {
        /// <summary>The element with the focus, or null.</summary>
        public Focusable focusedElement { get; internal set; }
    }

    /// <summary>Something callbacks can be registered on and events sent to.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private struct Entry
        {
            public Type type;
            public Delegate original;
            public bool trickle;
            public Action<EventBase> invoke;
        }

        private List<Entry> callbacks;

        /// <summary>Registers a callback for events of the type; registering the same callback for
        /// the same phase again does nothing.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Entry>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var entry in callbacks)
                if (entry.type == typeof(TEventType) && entry.trickle == trickle && entry.original.Equals(callback)) return;
            callbacks.Add(new Entry { type = typeof(TEventType), original = callback, trickle = trickle, invoke = e => callback((TEventType)e) });
        }

        /// <summary>Sends the event to its target (this element when none is set) at once.</summary>
        public virtual void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            Dispatch(e);
        }

        /// <summary>Whether a callback for this event type is registered.</summary>
        internal bool HasCallback(Type type)
        {
            if (callbacks == null) return false;
            foreach (var entry in callbacks) if (entry.type == type) return true;
            return false;
        }

        /// <summary>
        /// Runs this element's callbacks of one phase for the event. An exception in a callback is
        /// logged and the others still run, as Unity does.
        /// </summary>
        internal void Invoke(EventBase e, bool trickle)
        {
            if (callbacks == null) return;
            var type = e.GetType();
            foreach (var entry in callbacks.ToArray())
            {
                if (entry.type != type || entry.trickle != trickle) continue;
                try { entry.invoke(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>Sends the event along its target's path; see VisualElement.</summary>
        internal abstract void Dispatch(EventBase e);
    }

    /// <summary>Something that can take the keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        /// <summary>Whether the element can take the focus.</summary>
        public virtual bool focusable { get; set; }

        /// <summary>Gives the element the focus, when it is focusable, enabled and on a panel.</summary>
        public virtual void Focus()
        {
        }
    }

    /// <summary>An element of the UI tree.</summary>
    public class VisualElement : Focusable, IResolvedStyle
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly InlineStyle inlineStyle = new InlineStyle();
        private bool enabledSelf = true;
        private Scheduler scheduler;

        /// <summary>The parent in the full hierarchy.</summary>
        internal VisualElement hierarchyParent;

        /// <summary>The panel the element is on, or null.</summary>
        internal Panel elementPanel;

        /// <summary>Layout rectangle relative to the parent, from the last layout pass.</summary>
        internal Rect layoutRect;

        /// <summary>The rectangle last reported in a GeometryChangedEvent.</summary>
        internal Rect reportedRect;

        /// <summary>Natural height found by the last layout's measuring.</summary>
        internal float measuredHeight;

        /// <summary>Whether the last layout let the element grow into spare room.</summary>
        internal bool grows;

        /// <summary>Items of this element's scheduler that wait for it to be on a panel.</summary>
        internal List<ScheduledItem> parkedItems;

        /// <summary>The element children are added to: the element itself, or a control's inner
        /// content.</summary>
        internal virtual VisualElement contentTarget => this;

        /// <summary>The element's name, used by queries.</summary>
        public string name { get; set; }

        /// <summary>Any object the code keeps with the element.</summary>
        public object userData { get; set; }

        /// <summary>Text shown when the pointer rests on the element.</summary>
        public string tooltip { get; set; }

        /// <summary>Whether pointer input can target the element.</summary>
        public PickingMode pickingMode { get; set; }

        /// <summary>The inline style.</summary>
        public IStyle style => inlineStyle;

        /// <summary>The style in force after styling and layout.</summary>
        public IResolvedStyle resolvedStyle => this;

        /// <summary>The panel the element is on, or null when detached.</summary>
        public IPanel panel => elementPanel;

        /// <summary>The parent in the full hierarchy (a ScrollView's content container for what was
        /// added to the ScrollView).</summary>
        public VisualElement parent => hierarchyParent;

        /// <summary>The focus controller of the element's panel.</summary>
        public FocusController focusController => elementPanel?.focus;

        /// <summary>The element's scheduler.</summary>
        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);

        /// <summary>Whether this element and all its ancestors are enabled.</summary>
        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchyParent)
                    if (!e.enabledSelf) return false;
                return true;
            }
        }

        /// <summary>The number of children of the content container.</summary>
        public int childCount => contentTarget.children.Count;

        /// <summary>The child of the content container at the index.</summary>
        public VisualElement this[int key] => contentTarget.children[key];

        /// <summary>The layout rectangle in panel coordinates, scrolling included.</summary>
        public Rect worldBound
        {
            get
            {
                Panel.LayOutIfNeeded();
                float x = 0f, y = 0f;
                for (var e = this; e != null; e = e.hierarchyParent)
                {
                    x += e.layoutRect.x;
                    y += e.layoutRect.y;
                    if (e.hierarchyParent is ScrollView view && e == view.contentContainer) y -= view.offset;
                }
                return new Rect(x, y, layoutRect.width, layoutRect.height);
            }
        }

        DisplayStyle IResolvedStyle.display => inlineStyle.Hidden ? DisplayStyle.None : DisplayStyle.Flex;

        float IResolvedStyle.width
        {
            get
            {
                Panel.LayOutIfNeeded();
                return layoutRect.width;
            }
        }

        /// <summary>The children of the content container, in order.</summary>
        public IEnumerable<VisualElement> Children()
        {
            return contentTarget.children.ToArray();
        }

        /// <summary>Adds the child at the end of the content container, taking it from its old
        /// parent.</summary>
        public void Add(VisualElement child)
        {
            var target = contentTarget;
            target.HierarchyInsert(target.children.Count, child);
        }

        /// <summary>Inserts the child at the index of the content container.</summary>
        public void Insert(int index, VisualElement element)
        {
            contentTarget.HierarchyInsert(index, element);
        }

        /// <summary>Removes every child of the content container.</summary>
        public void Clear()
        {
            var target = contentTarget;
            foreach (var child in target.children.ToArray()) target.HierarchyRemove(child);
        }

        /// <summary>Takes the element out of its parent.</summary>
        public void RemoveFromHierarchy()
        {
            hierarchyParent?.HierarchyRemove(this);
        }

        /// <summary>Moves the element to the end of its parent's children, drawn over its
        /// siblings.</summary>
        public void BringToFront()
        {
            var p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Add(this);
            Panel.Invalidate();
        }

        /// <summary>Whether the element is this one or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.hierarchyParent)
                if (e == this) return true;
            return false;
        }

        /// <summary>The nearest ancestor of the type, or null.</summary>
        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = hierarchyParent; e != null; e = e.hierarchyParent)
                if (e is T found) return found;
            return null;
        }

        /// <summary>Adds a style class.</summary>
        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }

        /// <summary>Removes a style class.</summary>
        public void RemoveFromClassList(string className)
        {
            if (className != null) classes.Remove(className);
        }

        /// <summary>Whether the element has the style class.</summary>
        public bool ClassListContains(string cls)
        {
            return cls != null && classes.Contains(cls);
        }

        /// <summary>Adds the class when enable is true and removes it otherwise.</summary>
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        /// <summary>Enables or disables the element and, with it, its subtree.</summary>
        public void SetEnabled(bool value)
        {
            enabledSelf = value;
        }

        /// <summary>Gives the element the focus when it can take it.</summary>
        public override void Focus()
        {
            var target = FocusTarget;
            if (target == null || !target.focusable || target.elementPanel == null || !target.enabledInHierarchy) return;
            target.elementPanel.focus.focusedElement = target;
        }

        /// <summary>Whether inline display:none leaves the element out.</summary>
        internal bool Hidden => inlineStyle.Hidden;

        /// <summary>Height of the element's own content (text, a field's line), without its
        /// children.</summary>
        internal virtual float ContentHeight => 0f;

        /// <summary>The element that takes the focus for this one (a text field's inner input).</summary>
        internal virtual VisualElement FocusTarget => this;

        /// <summary>The style classes, in the order they were added.</summary>
        internal List<string> classList => classes;

        /// <summary>The children in the full hierarchy.</summary>
        internal List<VisualElement> hierarchyChildren => children;

        /// <summary>Inserts a child in the full hierarchy, moving it from its old parent and
        /// attaching it to this element's panel.</summary>
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) return;
            if (child.hierarchyParent != null)
            {
                var old = child.hierarchyParent;
                int at = old.children.IndexOf(child);
                old.children.Remove(child);
                if (old == this && at < index) index--;
                if (child.elementPanel != elementPanel) child.SetPanel(null);
            }
            child.hierarchyParent = this;
            children.Insert(Math.Max(0, Math.Min(index, children.Count)), child);
            if (elementPanel != null && child.elementPanel != elementPanel) child.SetPanel(elementPanel);
            Panel.Invalidate();
        }

        /// <summary>Removes a child from the full hierarchy, detaching its subtree.</summary>
        internal void HierarchyRemove(VisualElement child)
        {
            if (!children.Remove(child)) return;
            child.hierarchyParent = null;
            child.SetPanel(null);
            Panel.Invalidate();
        }

        /// <summary>
        /// Puts the subtree on a panel or takes it off one. Detached elements get a
        /// DetachFromPanelEvent and lose the focus; attached ones get back their waiting
        /// scheduler items.
        /// </summary>
        internal void SetPanel(Panel next)
        {
            var old = elementPanel;
            if (old == next) return;
            if (old != null)
            {
                if (old.focus.focusedElement == this) old.focus.focusedElement = null;
                if (HasCallback(typeof(DetachFromPanelEvent)))
                {
                    var e = DetachFromPanelEvent.GetPooled();
                    e.target = this;
                    Invoke(e, false);
                }
            }
            elementPanel = next;
            if (next != null && parkedItems != null)
            {
                var items = parkedItems;
                parkedItems = null;
                foreach (var item in items) item.Unpark();
            }
            foreach (var child in children.ToArray()) child.SetPanel(next);
        }

        /// <summary>
        /// Dispatches the event from the panel's root down to the target and back up. Nothing
        /// happens when the target is not on a panel.
        /// </summary>
        internal override void Dispatch(EventBase e)
        {
            var target = e.target as VisualElement;
            if (target == null || target.elementPanel == null) return;
            var path = new List<VisualElement>();
            for (var el = target; el != null; el = el.hierarchyParent) path.Add(el);
            e.propagationStopped = false;
            for (int i = path.Count - 1; i >= 0 && !e.propagationStopped; i--)
                if (Receives(path[i], e)) path[i].Invoke(e, true);
            for (int i = 0; i < path.Count && !e.propagationStopped; i++)
                if (Receives(path[i], e)) path[i].Invoke(e, false);
        }

        private static bool Receives(VisualElement element, EventBase e)
        {
            return !e.skipDisabled || element.enabledInHierarchy;
        }

        /// <summary>The scheduler of one element.</summary>
        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement owner;

            public Scheduler(VisualElement owner)
            {
                this.owner = owner;
            }

            public IVisualElementScheduledItem Execute(Action updateEvent)
            {
                return new ScheduledItem(owner, updateEvent);
            }
        }
    }
}
