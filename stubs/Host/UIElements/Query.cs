/*
 * Stand-in for UI Toolkit's element queries (UnityEngine.UIElements): Q and Query by type, name
 * and class. As in Unity they walk the full hierarchy depth-first in tree order, controls' inner
 * elements included, starting with the element itself.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>The queries on an element.</summary>
    public static class UQueryExtensions
    {
        /// <summary>The first element of the type with the name and class (either may be null),
        /// or null.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return e == null ? null : First<T>(e, name, className);
        }

        /// <summary>Every element of the type with the name and class, in tree order.</summary>
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var found = new List<T>();
            if (e != null) Collect(e, name, className, found);
            return new UQueryBuilder<T>(found);
        }

        private static T First<T>(VisualElement e, string name, string className) where T : VisualElement
        {
            if (Matches<T>(e, name, className)) return (T)e;
            foreach (var child in e.hierarchyChildren)
            {
                var found = First<T>(child, name, className);
                if (found != null) return found;
            }
            return null;
        }

        private static void Collect<T>(VisualElement e, string name, string className, List<T> found) where T : VisualElement
        {
            if (Matches<T>(e, name, className)) found.Add((T)e);
            foreach (var child in e.hierarchyChildren) Collect(child, name, className, found);
        }

        private static bool Matches<T>(VisualElement e, string name, string className) where T : VisualElement
        {
            return e is T && (name == null || e.name == name) && (className == null || e.ClassListContains(className));
        }
    }

    /// <summary>The result of a query.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> found;

        internal UQueryBuilder(List<T> found)
        {
            this.found = found;
        }

        /// <summary>The matches, in tree order.</summary>
        public List<T> ToList()
        {
            return new List<T>(found ?? new List<T>());
        }

        /// <summary>Calls the action for each match, in tree order.</summary>
        public void ForEach(Action<T> funcCall)
        {
            if (found == null) return;
            foreach (var e in found) funcCall(e);
        }
    }
}
