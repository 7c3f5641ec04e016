/*
 * Turns a card whose first child is a header into a section that opens and closes, and remembers
 * by title which sections the user opened. Fold moves every child except the header into a new
 * body, rebuilds the header as title, hint and chevron, and wires clicks and Enter/Space keys to
 * one toggle. The remembered set is read only while Fold builds a card, so CloseAll and OpenOnly
 * change how later-built cards start, not cards already on screen. SmoothScroll replaces the
 * scroll view's wheel step with a timed loop that eases the offset toward a target that wheel
 * notches keep moving.
 */
using System.Collections.Generic;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace QuavaNex.UI
{
    /// <summary>
    /// Collapsible card sections.
    /// </summary>
    public static class Sections
    {
        /// <summary>
        /// Which sections the user has opened, by card title.
        /// </summary>
        private static readonly HashSet<string> opened = new HashSet<string>();

        /// <summary>
        /// Opens every section. On when the program is started with a "tour" argument.
        /// </summary>
        public static bool AllOpen = !string.IsNullOrEmpty(AppPaths.GetArg("tour"));

        /// <summary>
        /// Turns a settings card into a collapsible section. Call once when the card is built,
        /// with the title and a one-line hint that stays visible while collapsed.
        /// </summary>
        public static VisualElement Fold(VisualElement card, string hint, bool startOpen = false)
        {
            if (card == null) return null;
            var header = card.childCount > 0 ? card[0] : null;
            var title = header != null && header.ClassListContains("card__header") ? header.Q<Label>(className: "card__title") : null;
            // A card without a card__header first child holding a card__title label is returned
            // unchanged, not folded.
            if (title == null) return card;
            var key = title.text;

            var body = Ui.El("section__body");
            // Children are copied to a list first because Add reparents them, which would change
            // card.Children() while it is being walked.
            var moving = new List<VisualElement>(card.Children());
            foreach (var child in moving) if (child != header) body.Add(child);
            // The body goes after the header, so the header stays the first child.
            card.Add(body);

            // Anything else that lives in the header (Advanced toggles, a count) stays visible.
            var extras = new List<VisualElement>();
            // Collected before the heading and chevron exist, so only the header's own extra
            // elements are hidden and shown along with the body.
            foreach (var old in header.Children()) if (old != title) extras.Add(old);
            var heading = Ui.El("section__heading");
            // The title moves into a heading at index 0, keeping title and hint together at the
            // start of the header; the chevron is appended at the end.
            header.Insert(0, heading);
            heading.Add(title);
            heading.Add(Ui.Text(hint ?? "", "section__hint"));
            // The chevron is an icon glyph, so it lives in the icon font — a plain label
            // would show it as tofu.
            var chevron = Ui.Icon("\uE70D", "section__chevron");
            header.Add(chevron);

            card.AddToClassList("section");
            header.AddToClassList("section__header");
            header.focusable = true;
            header.name = "section-" + key;

            // Local to this card: a later CloseAll or OpenOnly does not change it.
            var open = AllOpen || startOpen || opened.Contains(key);
            System.Action apply = () =>
            {
                body.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                foreach (var extra in extras) extra.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                card.EnableInClassList("section--open", open);
                // Without the icon font the chevron keeps its first glyph and does not follow the
                // state.
                if (Fonts.HasIcons) chevron.text = open ? "\uE70D" : "\uE76C";
            };
            System.Action toggle = () =>
            {
                open = !open;
                if (open) opened.Add(key); else opened.Remove(key);
                apply();
            };
            header.RegisterCallback<ClickEvent>(evt =>
            {
                // Buttons in the header (Advanced toggles) keep their own behaviour.
                for (var target = evt.target as VisualElement; target != null && target != header; target = target.parent)
                    if (target is Button) return;
                toggle();
            });
            header.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Keys count only while the header itself has focus, so Space typed into a control
                // inside the header does not toggle; StopPropagation keeps the key from acting
                // further up.
                if (evt.target != header) return;
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter || evt.keyCode == KeyCode.Space)
                { toggle(); evt.StopPropagation(); }
            });
            // Run once so the card starts in its initial state.
            apply();
            return card;
        }

        /// <summary>
        /// Forgets every section the user has opened.
        /// </summary>
        public static void CloseAll() { opened.Clear(); }

        /// <summary>
        /// Forgets the other sections and marks only this one as opened.
        /// </summary>
        public static void OpenOnly(string title) { opened.Clear(); opened.Add(title); }
    }

    /// <summary>
    /// Smooth wheel scrolling for a scroll view. A wheel fires in small steps and the view
    /// only moves part of each one, so the next notch is added to where the scrolling is
    /// already going, not to where the view currently is.
    /// </summary>
    internal sealed class SmoothScroll
    {
        private readonly ScrollView view;
        private readonly IVisualElementScheduledItem animation;
        /// <summary>
        /// Where the scroll is heading; wheel notches add to this, not to the current offset.
        /// </summary>
        private float target;
        /// <summary>
        /// The offset this class last wrote; any other offset means something else moved the view.
        /// </summary>
        private float lastSet;
        /// <summary>
        /// Real time of the last step, used to scale each step to the time that passed.
        /// </summary>
        private float lastTime;
        private bool moving;

        public static SmoothScroll Attach(ScrollView view) { return new SmoothScroll(view); }

        private SmoothScroll(ScrollView view)
        {
            this.view = view;
            // The built-in wheel step is switched off; the wheel is handled below instead.
            view.mouseWheelScrollSize = 0;
            view.RegisterCallback<WheelEvent>(OnWheel);
            // Runs Step on every scheduler tick, paused until a wheel event starts a move.
            animation = view.schedule.Execute(Step).Every(1);
            animation.Pause();
        }

        /// <summary>Stop: the view moved somewhere else, or a dialog closed.</summary>
        public void Cancel() { moving = false; animation.Pause(); }

        private void OnWheel(WheelEvent evt)
        {
            // No scroller when everything fits: let the wheel go nowhere, as it always did.
            var highest = view.verticalScroller.highValue;
            // A highValue of 0 or less means there is nothing to scroll; returning without
            // StopPropagation leaves the event to parents.
            if (highest <= 0f || Mathf.Approximately(evt.delta.y, 0f)) return;

            var current = view.scrollOffset.y;
            // A fresh notch, or one after something else moved the view, starts from the real
            // offset; during an ongoing move it adds to the pending target.
            if (!moving || Mathf.Abs(current - lastSet) > 0.01f) target = current;

            // If PixelsPerLine were 20, a target of 100 and a delta.y of 3 would give 160, then
            // clamped into 0..highValue.
            var next = Mathf.Clamp(target + evt.delta.y * ScrollSpeed.PixelsPerLine, 0f, highest);
            if (!moving && Mathf.Approximately(next, current)) return; // pinned at an end: pass it on

            target = next;
            evt.StopPropagation();
            if (moving) return; // the loop is already on its way; it will notice there is more

            moving = true;
            // Starting lastSet at the current offset keeps the first Step from mistaking it for
            // outside movement.
            lastSet = current;
            lastTime = Time.realtimeSinceStartup;
            animation.Resume();
        }

        private void Step()
        {
            var now = Time.realtimeSinceStartup;
            // Clamped to 1–50 ms so a stalled frame cannot jump the view most of the way in one
            // step.
            var delta = Mathf.Clamp(now - lastTime, 0.001f, 0.05f);
            lastTime = now;

            // Something else moved the view (a drag, the keyboard): following a stale
            // target from there would snap back, so the click is simply over.
            var current = view.scrollOffset.y;
            if (Mathf.Abs(current - lastSet) > 0.01f) { Cancel(); return; }

            // The content can shrink while moving (a section closed); never chase past the end.
            target = Mathf.Clamp(target, 0f, Mathf.Max(0f, view.verticalScroller.highValue));

            // Exponential approach: the share of the remaining gap covered depends only on elapsed
            // time, so the speed is the same at any frame rate. If CatchUp were 10, a 16 ms step
            // would cover 1 - e^-0.16, about 0.148 of the gap.
            var next = Mathf.Lerp(current, target, 1f - Mathf.Exp(-ScrollSpeed.CatchUp * delta));
            // Within half a pixel the view snaps to the target and the loop stops instead of
            // creeping on.
            var arrived = Mathf.Abs(target - next) < 0.5f;
            view.scrollOffset = new Vector2(view.scrollOffset.x, arrived ? target : next);
            // Read back from the view, not from the computed value, so the next outside-move check
            // compares against what the view actually holds.
            lastSet = view.scrollOffset.y;
            if (arrived) Cancel();
        }
    }
}
