/*
 * Extension methods that add classes, children and click handlers to any VisualElement and return
 * the same element with its own type, so calls chain and the result can be kept.
 */
using System;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace QuavaNex.UI
{
    /// <summary>
    /// Fluent helpers for building elements.
    /// Everything returns the element it works on so callers can keep a handle.
    /// </summary>
    public static class ElementExtensions
    {
        /// <summary>Adds a space-separated USS class list.</summary>
        public static T Cls<T>(this T element, string classes) where T : VisualElement
        {
            // Null or empty leaves the element untouched; runs of spaces make no empty class
            // names, so "a  b" adds just a and b.
            if (!string.IsNullOrEmpty(classes))
                foreach (var c in classes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    element.AddToClassList(c);
            return element;
        }

        public static T With<T>(this T element, params VisualElement[] children) where T : VisualElement
        {
            // Null children are skipped, so optional parts can be passed in place.
            foreach (var c in children) if (c != null) element.Add(c);
            return element;
        }

        /// <summary>
        /// Runs the action through <see cref="App.Guard"/> when the element is clicked and
        /// stops the click from bubbling further.
        /// </summary>
        public static T OnClick<T>(this T element, Action action) where T : VisualElement
        {
            // Propagation stops before the action runs, so click handlers on parent elements do
            // not also receive this click.
            element.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); App.Guard(action); });
            return element;
        }
    }
}
