/*
 * Reads the program's command line and names its folders. Arguments come in the engine's style,
 * "-name value" for a value and "-flag" alone for a switch (a doubled dash is taken too). The
 * store's folder is LocalApplicationData\QuavaNex, the same folder the uninstaller names; on Linux
 * that folder follows $XDG_DATA_HOME or $HOME, so a run or a test gets a store of its own by
 * setting HOME. Exports and invoices are folders inside it, made when first asked for. Nothing
 * here throws for a missing or malformed argument.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuavaNex.Platform
{
    /// <summary>The command-line arguments and the program's folders.</summary>
    public static class AppPaths
    {
        /// <summary>The value after "-name", or null when the argument is absent or has no
        /// value.</summary>
        public static string GetArg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Find(args, name);
            // A following argument that is itself a "-name" is not a value.
            if (at < 0 || at + 1 >= args.Length || IsName(args[at + 1])) return null;
            return args[at + 1];
        }

        /// <summary>True when "-name" is on the command line, with or without a value.</summary>
        public static bool HasFlag(string name)
        {
            return Find(Environment.GetCommandLineArgs(), name) >= 0;
        }

        /// <summary>The value of "-name" read as a number with a dot for decimals, or fallback
        /// when it is absent or not a number.</summary>
        public static float GetFloatArg(string name, float fallback)
        {
            float value;
            return float.TryParse(GetArg(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : fallback;
        }

        /// <summary>The store's folder: LocalApplicationData\QuavaNex. Not created here; the
        /// services create it when they open the store.</summary>
        public static string DataDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "QuavaNex");
            }
        }

        /// <summary>Where exported pages (policy, registers) are written; created when asked
        /// for.</summary>
        public static string ExportsDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(DataDirectory, "exports")).FullName; }
        }

        /// <summary>Where printed bills are written; created when asked for.</summary>
        public static string InvoicesDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(DataDirectory, "invoices")).FullName; }
        }

        /// <summary>The text with every character a Windows file name cannot hold turned into a
        /// dash, so "SD/2025-26/0001" gives "SD-2025-26-0001" on every system; trailing dots and
        /// spaces, which Windows drops, are removed.</summary>
        public static string SafeFileName(string name)
        {
            var safe = new StringBuilder(name ?? "");
            for (int i = 0; i < safe.Length; i++)
                if (safe[i] < ' ' || "\\/:*?\"<>|".IndexOf(safe[i]) >= 0) safe[i] = '-';
            return safe.ToString().TrimEnd('.', ' ');
        }

        /// <summary>The index of "-name" or "--name" among the arguments after the program's own
        /// path, ignoring case, or -1.</summary>
        private static int Find(string[] args, string name)
        {
            for (int i = 1; i < args.Length; i++)
                if (IsName(args[i]) && string.Equals(args[i].TrimStart('-'), name, StringComparison.OrdinalIgnoreCase)
                    && args[i].Length - name.Length <= 2)
                    return i;
            return -1;
        }

        /// <summary>Whether an argument is a "-name" rather than a value; a negative number is a
        /// value.</summary>
        private static bool IsName(string arg)
        {
            double number;
            return arg.Length > 1 && arg[0] == '-'
                && !double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
