/*
 * Turns URLs into mounted screens. Nav.Show matches a URL in RouteTable and applies start-up and
 * sign-in redirects. It then lets the outgoing screen release its resources, closes dialogs and
 * records the URL in a static history list. Next it mounts either a bare full-screen host for
 * public routes or the shell's content area, and builds a new screen instance there. RouteArgs
 * carries the matched path parameters and query values to Build, and RouteAttribute and RouteEntry
 * describe the registered routes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    // =====================================================================================
    //  A screen is built once when it becomes current and re-built by leaving and returning.
    //  Screens never hold references across navigation - query services again in Build.
    // =====================================================================================

    public abstract class Screen
    {
        /// <summary>Populates <paramref name="view"/>, which is already empty and parented correctly.</summary>
        public abstract void Build(VisualElement view, RouteArgs args);

        /// <summary>Called before navigating away.  Release timers and subscriptions here.</summary>
        public virtual void OnLeave() { }

        /// <summary>
        /// App.Services is null until start-up finishes, and Show only lets the splash screen build
        /// before then.
        /// </summary>
        protected static AppServices Services { get { return App.Services; } }
    }

    public static class Nav
    {
        /// <summary>
        /// The last entry is the current URL; entries are stored after redirects, so they can
        /// differ from the URL that was requested.
        /// </summary>
        private static readonly List<string> History = new List<string>();
        private static Screen current;

        public static string CurrentUrl { get { return History.Count > 0 ? History[History.Count - 1] : null; } }

        public static void Go(string url) { Show(url, true); }
        public static void Replace(string url) { Show(url, false); }

        /// <summary>Re-renders the current screen in place (after data mutations).</summary>
        public static void Reload()
        {
            // Builds a new instance of the current screen at the same URL without adding a history
            // entry.
            if (CurrentUrl != null) Show(CurrentUrl, false);
        }

        public static void Back(string fallback = "/dashboard")
        {
            // Removes the current entry and rebuilds the one below it in place; with one entry or
            // none, the fallback overwrites the current entry, or is added if history is empty.
            if (History.Count > 1)
            {
                History.RemoveAt(History.Count - 1);
                Show(History[History.Count - 1], false);
            }
            else Show(fallback, false);
        }

        /// <summary>
        /// After clearing, the next Show always adds an entry, whether or not it pushes.
        /// </summary>
        public static void ClearHistory() { History.Clear(); }

        private static void Show(string url, bool push)
        {
            RouteEntry entry = RouteTable.Match(url, out RouteArgs args);
            bool signedIn = App.User != null;

            // ----- guards -----

            string redirect = null;
            if (App.Services == null && (entry == null || entry.Pattern != "/splash"))
            {
                // Bootstrap: only the splash may render before the services are ready.
                redirect = "/splash";
            }
            else if (entry == null) redirect = signedIn ? "/dashboard" : "/welcome";
            else if (!entry.Public && !signedIn) redirect = "/welcome";
            else if (signedIn && (entry.Pattern == "/welcome" || entry.Pattern == "/login" || entry.Pattern == "/setup"))
            {
                redirect = "/dashboard";
            }
            // The redirect is matched once and not checked again, and entry is used below without
            // a null check, so every redirect target must be in the route table.
            if (redirect != null) { url = redirect; entry = RouteTable.Match(url, out args); }

            // ----- bookkeeping -----

            current?.OnLeave();
            Dialog.CloseAll();

            // Push adds an entry, otherwise the top entry is overwritten; e.g. history /dashboard,
            // /stock with Replace("/billing") becomes /dashboard, /billing.
            if (push || History.Count == 0) History.Add(url);
            else History[History.Count - 1] = url;

            // ----- mount -----

            VisualElement content;
            // Public routes unmount the shell and take over ScreenHost completely; other routes
            // build into the content area that Shell.Mount returns for their NavKey.
            if (entry.Public)
            {
                Shell.Unmount();
                App.ScreenHost.Clear();
                content = new VisualElement { style = { flexGrow = 1 } };
                App.ScreenHost.Add(content);
            }
            else content = Shell.Mount(entry.NavKey);

            // Screen types are created through their parameterless constructor; a route without a
            // type shows ComingSoonScreen with the route's title.
            Screen screen = entry.ScreenType != null
                ? (Screen)Activator.CreateInstance(entry.ScreenType)
                : new ComingSoonScreen(entry.Title);
            // current is set before Build, so a screen whose Build throws still gets OnLeave on
            // the next navigation.
            current = screen;

            try { screen.Build(content, args); }
            catch (Exception ex)
            {
                AppException appError = ex as AppException;
                // A fatal AppException hands control to App.ShowError and leaves the content as
                // far as it was built; any other AppException shows its own message.
                if (appError != null && appError.Kind == ErrorKind.Fatal)
                {
                    App.ShowError(ex);
                    return;
                }
                // Only exceptions that are not AppExceptions are logged, and they show a generic
                // message and hint in place of the screen.
                if (appError == null) UnityEngine.Debug.LogException(ex);
                content.Clear();
                content.Add(Ui.Empty("\uE7BA",
                    appError != null ? ex.Message : "This screen could not be shown.",
                    appError != null ? null : "Something went wrong while loading it. Please try again.",
                    Ui.Button("Back to home", () => Go("/dashboard"), "secondary")));
            }
        }

        /// <summary>Placeholder for screens whose phase has not been built yet.</summary>
        private sealed class ComingSoonScreen : Screen
        {
            private readonly string title;
            public ComingSoonScreen(string title) { this.title = title; }

            public override void Build(VisualElement view, RouteArgs args)
            {
                // A null title falls back to the same "Coming soon" text.
                view.Add(Ui.PageHeader(title ?? "Coming soon"));
                view.Add(Ui.Card().With(Ui.Empty("\uE823", "Coming soon", "This screen is not built yet.")));
            }
        }
    }

    /// <summary>Marks a screen class and gives it its application route.  A class may carry
    /// several routes.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class RouteAttribute : Attribute
    {
        public string Path { get; }
        /// <summary>
        /// Marks a route that can be shown without sign-in and that renders outside the shell.
        /// </summary>
        public bool Public { get; set; }

        public RouteAttribute(string path) { Path = path; }
    }

    /// <summary>Route parameters and query string values from a URL pattern.</summary>
    public sealed class RouteArgs
    {
        private readonly Dictionary<string, string> parameters;
        private readonly Dictionary<string, string> query;
        public string Url { get; }
        public string Path { get; }
        public string Pattern { get; }

        internal RouteArgs(string url, string path, string pattern, Dictionary<string, string> parameters, Dictionary<string, string> query)
        {
            Url = url;
            Path = path;
            Pattern = pattern;
            // Null dictionaries are replaced with empty ones, so lookups never need a null check.
            this.parameters = parameters ?? new Dictionary<string, string>();
            this.query = query ?? new Dictionary<string, string>();
        }

        public string Get(string name, string fallback = null)
        {
            // A path parameter is looked up before a query value with the same name, and the
            // fallback is returned only when neither exists.
            return parameters.TryGetValue(name, out string value) || query.TryGetValue(name, out value) ? value : fallback;
        }

        /// <summary>
        /// An empty value counts as absent.
        /// </summary>
        public bool Has(string name) { return !string.IsNullOrEmpty(Get(name)); }

        public long GetLong(string name, long fallback = 0)
        {
            // A missing or non-numeric value gives the fallback, which is 0 unless one is passed.
            return long.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : fallback;
        }

        public long? GetId(string name)
        {
            // Returns null instead of 0 so callers can tell a missing or invalid id from a real
            // one.
            if (long.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)) return v;
            return null;
        }

        /// <summary>Builds a route URL, escaping each query value.  Null and empty values are skipped
        /// so callers can pass optional arguments without conditionals.</summary>
        public static string Build(string path, params string[] keysAndValues)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(path);
            // Starts the query with ? unless the path already has one; a trailing key without a
            // value is ignored, e.g. Build("/stock", "q", "para cet", "page", null) gives
            // "/stock?q=para%20cet".
            char joiner = path.IndexOf('?') >= 0 ? '&' : '?';
            for (int i = 0; keysAndValues != null && i + 1 < keysAndValues.Length; i += 2)
            {
                if (string.IsNullOrEmpty(keysAndValues[i + 1])) continue;
                sb.Append(joiner)
                  .Append(Uri.EscapeDataString(keysAndValues[i]))
                  .Append('=')
                  .Append(Uri.EscapeDataString(keysAndValues[i + 1]));
                // After the first pair is written, every later pair is joined with &.
                joiner = '&';
            }
            return sb.ToString();
        }
    }

    // =====================================================================================
    //  Route table entry - one registered route.
    // =====================================================================================

    internal sealed class RouteEntry
    {
        public string Pattern;            // "/billing/:id"
        public string[] Segments;         // ["billing", ":id"]
        public Type ScreenType;
        public bool Public;
        public string Title;              // title shown by ComingSoonScreen
        public string NavKey;             // which shell entry should be highlighted
        public int ParamCount
        {
            get
            {
                int n = 0;
                // Counts the segments that start with a colon on every read, e.g. billing and :id
                // give 1.
                foreach (string s in Segments) if (s.StartsWith(":", StringComparison.Ordinal)) n++;
                return n;
            }
        }
    }
}
