/*
 * Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event base with its target and
 * propagation flags, the pooled-event factories, and the event types the UI registers for or
 * sends — click, pointer down, key down, navigation submit, wheel, value change, geometry change
 * and detach from panel. Events are not really pooled: each GetPooled makes a fresh one, and
 * Dispose (the end of a using block) has nothing to give back. Dispatch is in VisualElement.cs.
 */
using System;

namespace UnityEngine.UIElements
{
    /// <summary>Anything events can be sent to.</summary>
    public interface IEventHandler
    {
    }

    /// <summary>A callback for events of one type.</summary>
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Whether a callback runs while the event travels down to its target.</summary>
    public enum TrickleDown
    {
        /// <summary>The callback runs at the target and while the event bubbles up.</summary>
        NoTrickleDown,
        /// <summary>The callback runs while the event trickles down, before the target's own.</summary>
        TrickleDown
    }

    /// <summary>The base of every event.</summary>
    public abstract class EventBase : IDisposable
    {
        /// <summary>The innermost element the event is for.</summary>
        public IEventHandler target { get; set; }

        /// <summary>Whether StopPropagation was called.</summary>
        internal bool propagationStopped;

        /// <summary>Whether elements that are disabled are passed over (input events).</summary>
        internal virtual bool skipDisabled => false;

        /// <summary>Stops the event from reaching further elements; the callbacks of the current
        /// element still run.</summary>
        public void StopPropagation()
        {
            propagationStopped = true;
        }

        /// <summary>Nothing to return to a pool.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The base of an event type, with its factory.</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>A new event of this type.</summary>
        public static T GetPooled()
        {
            return new T();
        }
    }

    /// <summary>A click: pointer down and up on the same element.</summary>
    public class ClickEvent : EventBase<ClickEvent>
    {
        internal override bool skipDisabled => true;
    }

    /// <summary>A pointer pressed on an element.</summary>
    public class PointerDownEvent : EventBase<PointerDownEvent>
    {
        internal override bool skipDisabled => true;
    }

    /// <summary>The base of keyboard events.</summary>
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        /// <summary>The key.</summary>
        public KeyCode keyCode { get; private set; }

        /// <summary>The character the key types, or '\0'.</summary>
        public char character { get; private set; }

        /// <summary>The modifier keys held.</summary>
        public EventModifiers modifiers { get; private set; }

        /// <summary>Whether Control is held.</summary>
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;

        internal override bool skipDisabled => true;

        /// <summary>A keyboard event for the key, its character and the held modifiers.</summary>
        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = EventBase<T>.GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    /// <summary>A key pressed while an element has the focus.</summary>
    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    /// <summary>The base of navigation events (submit, cancel, move).</summary>
    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        /// <summary>The modifier keys held.</summary>
        internal EventModifiers modifiers;

        internal override bool skipDisabled => true;

        /// <summary>A navigation event with the held modifiers.</summary>
        public static T GetPooled(EventModifiers modifiers = EventModifiers.None)
        {
            var e = EventBase<T>.GetPooled();
            e.modifiers = modifiers;
            return e;
        }
    }

    /// <summary>Submit (Enter, a gamepad button): a Button that gets it is pressed.</summary>
    public class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent>
    {
    }

    /// <summary>A mouse wheel or touchpad movement.</summary>
    public class WheelEvent : EventBase<WheelEvent>
    {
        /// <summary>The movement in lines; y is down.</summary>
        public Vector3 delta { get; private set; }

        internal override bool skipDisabled => true;

        /// <summary>A wheel event carrying the IMGUI event's delta, unscaled.</summary>
        public static WheelEvent GetPooled(Event systemEvent)
        {
            var e = EventBase<WheelEvent>.GetPooled();
            e.delta = new Vector3 { x = systemEvent.delta.x, y = systemEvent.delta.y };
            return e;
        }
    }

    /// <summary>A field's value changed.</summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>The value before the change.</summary>
        internal T previousValue;

        /// <summary>The value after the change.</summary>
        public T newValue { get; private set; }

        /// <summary>A change from one value to another.</summary>
        internal static ChangeEvent<T> GetPooled(T previous, T next)
        {
            var e = EventBase<ChangeEvent<T>>.GetPooled();
            e.previousValue = previous;
            e.newValue = next;
            return e;
        }
    }

    /// <summary>An element's layout rectangle changed; sent to that element only.</summary>
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        /// <summary>The rectangle before.</summary>
        internal Rect oldRect;

        /// <summary>The rectangle now, relative to the parent.</summary>
        public Rect newRect { get; internal set; }
    }

    /// <summary>An element left its panel; sent to every element of the removed subtree.</summary>
    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
    }

    /// <summary>A control with a value that sends ChangeEvent when it changes.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    /// <summary>Registration of value-change callbacks.</summary>
    public static class INotifyValueChangedExtensions
    {
        /// <summary>Registers the callback for the control's ChangeEvent; false when the control is
        /// not an event handler.</summary>
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }
}
