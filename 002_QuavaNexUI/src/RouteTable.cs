/*
 * Resolves a URL to a route entry plus its path parameters and query values, from a static list
 * that is built lazily. On first use, EnsureBuilt adds the hard-coded entries, then scans matching
 * assemblies for concrete Screen types carrying Route attributes and merges them in through
 * Register. Match normalises the URL, splits the path into segments, tries every entry with
 * TryMatch and keeps the best fit. Entries and Match both build the list before reading it, and
 * Reset clears it so the next call rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuavaNex.UI {
    /// <summary>
    /// The URL map. Built once: every type that derives from Screen and carries [Route]
    /// registers itself automatically, so modules never edit a central switch statement.
    /// </summary>
    internal static class RouteTable {
        /// <summary>
        /// Null until the first EnsureBuilt, and again after Reset.
        /// </summary>
        static List<RouteEntry> entries;

        public static IList<RouteEntry> Entries { get { EnsureBuilt(); return entries; } }

        /// <summary>Drop the table so the next lookup rebuilds it.</summary>
        public static void Reset() { entries = null; }

        /// <summary>
        /// Returns null when nothing matches, but args is still filled with the path and query.
        /// Because the comparison is strictly less-than, of two matches with equal ParamCount the
        /// one earlier in the list wins, so hard-coded entries beat reflected ones.
        /// </summary>
        public static RouteEntry Match(string url, out RouteArgs args) {
            EnsureBuilt();
            SplitUrl(url, out var path, out var query);
            string[] segments = SplitPath(path);

            RouteEntry best = null;
            Dictionary<string, string> bestParams = null;
            foreach (var entry in entries) {
                if (!TryMatch(entry, segments, out var parameters)) continue;
                // Static segments outrank parameters (/new beats /:id).
                if (best == null || entry.ParamCount < best.ParamCount) { best = entry; bestParams = parameters; }
            }

            args = best == null
                ? new RouteArgs(url, path, null, null, query)
                : new RouteArgs(url, path, best.Pattern, bestParams, query);
            return best;
        }

        static bool TryMatch(RouteEntry entry, string[] segments, out Dictionary<string, string> parameters) {
            parameters = null;
            // Segment counts must be equal, so there is no prefix matching: "/customers/5/x"
            // matches neither "/customers" nor "/customers/:id".
            if (entry.Segments.Length != segments.Length) return false;
            for (int i = 0; i < segments.Length; i++) {
                string pattern = entry.Segments[i];
                // A ":name" segment captures the raw path segment under "name", with no
                // unescaping. The dictionary is created on first capture, so a pattern with only
                // static segments leaves parameters null.
                if (pattern.StartsWith(":", StringComparison.Ordinal)) {
                    (parameters ?? (parameters = new Dictionary<string, string>()))[pattern.Substring(1)] = segments[i];
                } else if (!string.Equals(pattern, segments[i], StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }
            return true;
        }

        static void SplitUrl(string url, out string path, out Dictionary<string, string> query) {
            // Example: "inventory/medicines/?sort=name" gives path "/inventory/medicines" (slash
            // prepended, trailing slash trimmed) and query {sort: "name"}. Null or empty becomes
            // "/".
            url = string.IsNullOrEmpty(url) ? "/" : url.Trim();
            query = new Dictionary<string, string>();
            int q = url.IndexOf('?');
            path = q >= 0 ? url.Substring(0, q) : url;
            if (!path.StartsWith("/", StringComparison.Ordinal)) path = "/" + path;
            // The length check keeps the root "/" from being trimmed to an empty string.
            if (path.Length > 1) path = path.TrimEnd('/');

            if (q < 0) return;
            // Empty pairs are skipped. A key without "=" gets an empty value, and only the first
            // "=" splits, so "a=b=c" gives a = "b=c". A repeated key keeps its last value.
            foreach (string pair in url.Substring(q + 1).Split('&')) {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq >= 0 ? pair.Substring(0, eq) : pair;
                string value = eq >= 0 ? pair.Substring(eq + 1) : "";
                query[Unescape(key)] = Unescape(value);
            }
        }

        static string Unescape(string text) {
            // '+' becomes a space before percent-decoding, so "%2B" still yields a literal plus.
            // If decoding throws, the text is returned unchanged.
            try { return Uri.UnescapeDataString(text.Replace('+', ' ')); }
            catch (Exception) { return text; }
        }

        /// <summary>
        /// The root path "/" yields an empty array.
        /// </summary>
        static string[] SplitPath(string path)
            => path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        static void EnsureBuilt() {
            if (entries != null) return;
            // Assigned before filling because Known and Register both add to this list. The
            // hard-coded entries go first so that Register can attach screen types to them.
            entries = new List<RouteEntry>();

            // Core routes with no module owning them.
            Known("/splash", "Welcome", null, isPublic: true);
            Known("/welcome", "Welcome", null, isPublic: true);
            Known("/setup", "Register your store", null, isPublic: true);
            Known("/login", "Log in", null, isPublic: true);
            Known("/dashboard", "Home", "home");

            // Medicines & Inventory.
            Known("/inventory/medicines", "Medicines", "inventory");
            Known("/inventory/medicines/new", "Add medicine", "inventory");
            Known("/inventory/medicines/:id", "Medicine", "inventory");
            Known("/inventory/medicines/:id/edit", "Edit medicine", "inventory");
            Known("/inventory/restock", "Restock / intake", "inventory");
            Known("/inventory/import", "Import products", "inventory");
            Known("/inventory/suppliers", "Suppliers", "inventory");
            Known("/reports/inventory", "Inventory report", "inventory");
            Known("/reports/sales", "Sales report", "inventory");
            Known("/reports/low-stock", "Low stock", "inventory");
            Known("/reports/expiry", "Stock expiry", "inventory");

            // Billing.
            Known("/billing", "Billing", "billing");
            Known("/bills/:id", "Bill", "billing");

            // Customers, requests, settings and subscription.
            Known("/customers", "Customers", "customers");
            Known("/customers/:id", "Customer", "customers");
            Known("/requests", "Medicine requests", "requests");
            Known("/settings", "Settings", "settings");
            Known("/subscription", "Subscription", "subscription");

            // Screens from QuavaNex's assemblies and the default game assembly register themselves.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                string name = assembly.GetName().Name;
                // Only assemblies whose names start with these prefixes are scanned.
                if (!name.StartsWith("QuavaNex", StringComparison.Ordinal)
                    && !name.StartsWith("Assembly-CSharp", StringComparison.Ordinal)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }

                foreach (var type in types) {
                    if (type == null || type.IsAbstract) continue;
                    if (!typeof(Screen).IsAssignableFrom(type)) continue;
                    // With inherit: false, a subclass does not register a route declared only on
                    // its base class.
                    foreach (RouteAttribute route in type.GetCustomAttributes(typeof(RouteAttribute), inherit: false))
                        Register(route, type);
                }
            }
        }

        /// <summary>
        /// Hard-coded entries start with no ScreenType until a Route attribute with the same
        /// pattern attaches one.
        /// </summary>
        static void Known(string pattern, string title, string navKey, bool isPublic = false) {
            entries.Add(new RouteEntry {
                Pattern = pattern,
                Segments = SplitPath(pattern),
                Public = isPublic,
                Title = title,
                NavKey = navKey
            });
        }

        static void Register(RouteAttribute route, Type screenType) {
            if (string.IsNullOrEmpty(route.Path)) return;
            string pattern = route.Path.StartsWith("/", StringComparison.Ordinal) ? route.Path : "/" + route.Path;

            // Patterns match case-insensitively, so an attribute path such as "/billing" reuses
            // the hard-coded entry and keeps its Title and NavKey. New entries created here get
            // neither.
            var entry = entries.Find(e => string.Equals(e.Pattern, pattern, StringComparison.OrdinalIgnoreCase));
            if (entry == null) {
                entry = new RouteEntry { Pattern = pattern, Segments = SplitPath(pattern) };
                entries.Add(entry);
            } else if (entry.ScreenType != null && entry.ScreenType != screenType) {
                UnityEngine.Debug.LogWarning($"[QuavaNex] Route {pattern} is claimed by both "
                    + $"{entry.ScreenType.Name} and {screenType.Name}; using {screenType.Name}.");
            }
            entry.ScreenType = screenType;
            // Public can only be switched on: a public hard-coded route stays public even if the
            // attribute says otherwise.
            entry.Public = entry.Public || route.Public;
        }
    }
}
