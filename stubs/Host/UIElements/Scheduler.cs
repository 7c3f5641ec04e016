/*
 * Stand-in for UI Toolkit's per-element scheduler (UnityEngine.UIElements): schedule.Execute(action)
 * with StartingIn, Every, Pause and Resume, on real time and on the main thread, run once a frame
 * by the panels' update. An item without a delay runs at the next update; an item of an element
 * that is not on a panel waits, set aside on the element, until the element is attached again
 * (its timing then starts over, as Unity reschedules it). A once-only item is done after its run;
 * an item may pause itself from inside its own action.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element's scheduler.</summary>
    public interface IVisualElementScheduler
    {
        /// <summary>Schedules the action to run at the next update, or as the item's
        /// StartingIn and Every then say.</summary>
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>One scheduled action.</summary>
    public interface IVisualElementScheduledItem
    {
        /// <summary>Runs the first time after this many milliseconds.</summary>
        IVisualElementScheduledItem StartingIn(long delayMs);

        /// <summary>Runs again every this many milliseconds.</summary>
        IVisualElementScheduledItem Every(long intervalMs);

        /// <summary>Stops the item until Resume.</summary>
        void Pause();

        /// <summary>Schedules the item again, its delay counted from now.</summary>
        void Resume();
    }

    /// <summary>A scheduled action of one element, and the list of items due to run.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> listedItems = new List<ScheduledItem>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        private readonly VisualElement element;
        private readonly Action action;
        private long delay;
        private long interval;
        private long start;
        private long lastRun = -1;
        private bool paused;
        private bool done;
        private bool listed;
        private bool parked;

        /// <summary>A new item, scheduled at once.</summary>
        public ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            start = clock.ElapsedMilliseconds;
            Enlist();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            delay = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            interval = intervalMs;
            return this;
        }

        public void Pause()
        {
            paused = true;
        }

        public void Resume()
        {
            paused = false;
            done = false;
            Restart();
        }

        /// <summary>The element is on a panel again: the item goes back to the list.</summary>
        internal void Unpark()
        {
            parked = false;
            Restart();
        }

        private void Restart()
        {
            start = clock.ElapsedMilliseconds;
            lastRun = -1;
            Enlist();
        }

        private void Enlist()
        {
            if (listed) return;
            listed = true;
            listedItems.Add(this);
        }

        /// <summary>
        /// Runs every listed item that is due, in the order they were scheduled. Paused and done
        /// items leave the list; items of detached elements are set aside on their element.
        /// An exception in an action is logged and the others still run.
        /// </summary>
        internal static void RunDue()
        {
            long now = clock.ElapsedMilliseconds;
            foreach (var item in listedItems.ToArray())
            {
                if (!item.paused && !item.done && item.element.elementPanel == null && !item.parked)
                {
                    item.parked = true;
                    (item.element.parkedItems ??= new List<ScheduledItem>()).Add(item);
                }
                if (item.paused || item.done || item.parked)
                {
                    item.listed = false;
                    listedItems.Remove(item);
                    continue;
                }
                bool due = item.lastRun < 0 ? now - item.start >= item.delay : item.interval > 0 && now - item.lastRun >= item.interval;
                if (!due) continue;
                item.lastRun = now;
                if (item.interval <= 0) item.done = true;
                try { item.action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
