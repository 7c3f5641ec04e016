/*
 * Holds the paths, names and helpers the uninstaller shares: per-user folders under local
 * application data, the Start menu and the desktop, command-line switch parsing, a check for a
 * running copy, shortcut writing and reading through the WScript.Shell COM object, and a log file
 * in the temp folder. Program.Main reads its switches with HasFlag and GetValue. Remove then uses
 * IsRunningFrom, WithSeparator and ShortcutTarget to decide what it may delete. Nothing is cached,
 * so every path property is worked out again from the environment each time it is read.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace QuavaNexSetup
{
    // Everything about what a QuavaNex install is: where it lives, what
    // names it uses, how to tell whether it is running, and how to clean up
    // after it.
    static class Common
    {
        /// <summary>
        /// Also the process name that IsRunningFrom searches for, and the name of the Start menu
        /// folder and desktop link.
        /// </summary>
        public const string Product = "QuavaNex";
        public const string ExeName = "QuavaNex.exe";

        /// <summary>
        /// Remove accepts a folder that holds either this file or ExeName.
        /// </summary>
        public const string UninstallerName = "Uninstall.exe";
        public const string TestRequestScript = "Send a test request (demo store).bat";
        /// <summary>
        /// A path relative to HKEY_CURRENT_USER; Remove deletes it there, not in the machine-wide
        /// hive.
        /// </summary>
        public const string RegistryKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavaNex";

        /// <summary>
        /// Must be called before any window or message box is created, so that dialogs are not
        /// drawn as scaled bitmaps on high-DPI screens.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// DefaultFolder resolves to LocalAppData\Programs\QuavaNex and DataFolder to
        /// LocalAppData\QuavaNex, so neither folder contains the other and a recursive delete of
        /// the program folder leaves the data alone.
        /// </summary>
        public static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        // Per-user: no administrator rights, nothing shared with anyone else.
        public static string DefaultFolder
        {
            get { return Path.Combine(LocalAppData, "Programs", Product); }
        }

        /// <summary>
        /// Remove deletes this whole folder with everything in it.
        /// </summary>
        public static string StartMenuFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product); }
        }

        /// <summary>
        /// Only this one fixed file name is checked, and Remove deletes it only when its target
        /// lies inside the folder being removed.
        /// </summary>
        public static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product + ".lnk"); }
        }

        // The store's data. It lives apart from the program so that replacing
        // or removing the program never puts the bills and stock at risk.
        public static string DataFolder
        {
            get { return Path.Combine(LocalAppData, Product); }
        }

        public static readonly Color Teal = Color.FromArgb(0x0D, 0x7A, 0x6F);

        /// <summary>
        /// Matches the whole argument, ignoring case: "/s" matches "/S", but "/S=1" does not, and
        /// an empty array gives false.
        /// </summary>
        public static bool HasFlag(string[] args, string name)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // "/REMOVE=C:\...\QuavaNex" -> its value, quotes stripped.
        public static string GetValue(string[] args, string prefix)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The first argument with the prefix wins, and only quotes at either end are
                    // stripped, so /REMOVE="C:\A B" gives C:\A B. When no argument matches, the
                    // method returns null, which Main takes to mean it was started from Windows.
                    return arg.Substring(prefix.Length).Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// The trailing separator keeps prefix tests exact: "C:\P\QuavaNex\" does not match
        /// "C:\P\QuavaNex2\QuavaNex.exe", while a bare "C:\P\QuavaNex" would.
        /// </summary>
        public static string WithSeparator(string folder)
        {
            string full = Path.GetFullPath(folder);
            return full.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? full
                : full + Path.DirectorySeparatorChar;
        }

        // Is QuavaNex open from this folder? Checked two ways: by asking
        // Windows whether something holds the program file open, and by
        // listing running programs named QuavaNex and where they live.
        public static bool IsRunningFrom(string folder)
        {
            string exe = Path.Combine(folder, ExeName);
            if (File.Exists(exe))
            {
                try
                {
                    // Windows keeps a running program's file open, so an exclusive open fails with
                    // IOException while any process uses it, even one not named QuavaNex. An
                    // UnauthorizedAccessException, such as on a read-only file, decides nothing,
                    // and the check falls through to the process list.
                    using (File.Open(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    return true; // someone has it open
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            string prefix = WithSeparator(folder);
            // Takes the name without ".exe", so only processes named QuavaNex are examined here.
            foreach (Process process in Process.GetProcessesByName(Product))
            {
                try
                {
                    // Any error while reading a process's path, such as a process that has just
                    // exited, skips that process instead of counting it as running.
                    if (process.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        // Waits up to the given number of seconds for QuavaNex to close.
        public static bool WaitUntilClosed(string folder, int seconds)
        {
            // Returns true at once when nothing is running. Otherwise it polls every 500 ms, so
            // with seconds = 10 it checks about 20 times before returning false.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (IsRunningFrom(folder))
            {
                if (DateTime.UtcNow > deadline) return false;
                System.Threading.Thread.Sleep(500);
            }
            return true;
        }

        public static void CreateShortcut(string link, string target, string arguments, string folder, string icon, string description)
        {
            // Creates the link's folder first, so a Start menu subfolder that does not exist yet
            // does not make Save fail.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // Late-bound COM through dynamic. The shell object is released in finally, so it is
            // freed even when a property assignment or Save throws.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                dynamic shortcut = shell.CreateShortcut(link);
                shortcut.TargetPath = target;
                shortcut.Arguments = arguments ?? "";
                shortcut.WorkingDirectory = folder;
                // ",0" selects the first icon stored in the icon file.
                shortcut.IconLocation = icon + ",0";
                shortcut.Description = description;
                shortcut.Save();
                Marshal.FinalReleaseComObject(shortcut);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static string ShortcutTarget(string link)
        {
            // Any failure, including a missing or unreadable link, gives "", which never starts
            // with a folder prefix, so Remove leaves such a link in place.
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                try
                {
                    dynamic shortcut = shell.CreateShortcut(link);
                    string target = shortcut.TargetPath;
                    Marshal.FinalReleaseComObject(shortcut);
                    return target ?? "";
                }
                finally
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static void Log(string text)
        {
            try
            {
                // Appends a line stamped with local time to one file in the temp folder. Every
                // error is swallowed, so a failed write never replaces the error being reported.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "QuavaNex-Setup.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
