/*
 * Runs the uninstall in two stages from the same executable. Started without /REMOVE=, Main asks
 * for confirmation unless /S is given, copies itself into the temp folder, starts that copy with
 * /REMOVE=<its own folder> (plus /S), and exits (under Mono, with the copy's exit code once the
 * copy has ended). The copy sees /REMOVE= and calls Remove. Remove
 * checks that the folder holds QuavaNex and that QuavaNex is closed, then deletes the desktop
 * link, the Start menu folder and the uninstall key, and finally deletes the folder with retries.
 * The exit code is 0 on success or hand-off, 1 on failure and 2 when the user declines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuavaNexSetup
{
    /// <summary>
    /// Main shows a SetupException's message on its own; any other exception gets a generic prefix
    /// before its message.
    /// </summary>
    sealed class SetupException : Exception
    {
        public SetupException(string message) : base(message) { }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Common.SetProcessDPIAware();
            // With /S every message box is skipped, so the outcome shows only in the exit code and
            // the log; and no window is drawn, so under Mono it needs no X display.
            bool silent = Common.HasFlag(args, "/S");
            if (!silent) Application.EnableVisualStyles();

            string removeFolder = Common.GetValue(args, "/REMOVE=");
            if (removeFolder == null)
            {
                // Started from Windows: work out what to remove, then remove
                // it from a copy in the temp folder so that the uninstaller's
                // own executable does not hold the program folder in place
                // while it runs.
                string folder = Path.GetDirectoryName(Application.ExecutablePath);

                if (!silent)
                {
                    string question =
                        "Remove QuavaNex from this computer?\n\n" +
                        "Your store's data (bills, stock, customers) is kept in\n" +
                        Common.DataFolder + "\nand will not be deleted.";
                    if (MessageBox.Show(question, "Remove QuavaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        // 2 lets a caller tell a declined removal apart from a failure, which
                        // returns 1.
                        return 2;
                    }
                }

                // A fixed name, overwritten on each run, so a copy left by an earlier run does not
                // block this one.
                string copy = Path.Combine(Path.GetTempPath(), "QuavaNex-Uninstall.exe");
                try
                {
                    File.Copy(Application.ExecutablePath, copy, true);
                    // Under Mono the copy needs the user32.dll stand-in beside it, where Mono looks
                    // for it by name.
                    string user32 = Path.Combine(folder, "libuser32.so");
                    if (File.Exists(user32)) File.Copy(user32, Path.Combine(Path.GetTempPath(), "libuser32.so"), true);
                    ProcessStartInfo start = new ProcessStartInfo(copy,
                        "\"/REMOVE=" + folder + "\"" + (silent ? " /S" : ""));
                    start.UseShellExecute = false;
                    Process copyProcess = Process.Start(start);
                    // Linux lets a running program's file be deleted, so under Mono this process
                    // waits for the copy and ends with its code, keeping xvfb-run's display up for
                    // the copy's message box.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        copyProcess.WaitForExit();
                        return copyProcess.ExitCode;
                    }
                    // Returns without waiting for the copy, so this process exits and releases its
                    // own file inside the folder; the retry loop in Remove gives it time to do so.
                    return 0;
                }
                catch (Exception ex)
                {
                    Common.Log("Uninstall could not start: " + ex);
                    if (!silent)
                    {
                        MessageBox.Show("QuavaNex could not be removed: " + ex.Message, "Remove QuavaNex");
                    }
                    return 1;
                }
            }

            try
            {
                Remove(removeFolder, silent);
                if (!silent)
                {
                    MessageBox.Show(
                        "QuavaNex has been removed.\n\nYour store's data is still in\n" + Common.DataFolder,
                        "Remove QuavaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Common.Log("Uninstall failed: " + ex);
                if (!silent)
                {
                    MessageBox.Show(
                        ex is SetupException ? ex.Message : "QuavaNex could not be removed completely: " + ex.Message,
                        "Remove QuavaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return 1;
            }
        }

        static void Remove(string folder, bool silent)
        {
            // Made absolute so that prefix comparisons and error messages use the same full path.
            folder = Path.GetFullPath(folder);
            // Either file is enough, so a folder that a partial removal left holding only one of
            // them can still be removed.
            if (!File.Exists(Path.Combine(folder, Common.ExeName)) &&
                !File.Exists(Path.Combine(folder, Common.UninstallerName)))
            {
                throw new SetupException("QuavaNex was not found in " + folder + ".");
            }
            // Refuses at once instead of waiting, and before anything has been deleted.
            if (Common.IsRunningFrom(folder))
            {
                throw new SetupException("QuavaNex is open. Close it, then remove it again.");
            }

            string prefix = Common.WithSeparator(folder);
            // Deleted only when the link points inside this folder, so a link of the same name
            // that points elsewhere is kept.
            if (File.Exists(Common.DesktopLink) &&
                Common.ShortcutTarget(Common.DesktopLink).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(Common.DesktopLink);
            }
            if (Directory.Exists(Common.StartMenuFolder))
            {
                Directory.Delete(Common.StartMenuFolder, true);
            }
            // false means a missing key raises no error, so running the removal a second time does
            // not fail here.
            Registry.CurrentUser.DeleteSubKeyTree(Common.RegistryKey, false);

            // The uninstaller started from inside the folder may still be
            // exiting, so deleting the folder is retried for a while.
            Exception lastError = null;
            // Up to 20 tries, 250 ms apart, which is about 5 seconds in all.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    // A folder that is already gone counts as success and ends the loop.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    lastError = null;
                    break;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                }
                Thread.Sleep(250);
            }
            if (lastError != null)
            {
                // Only the last failure's message is reported; the earlier ones are replaced as
                // the loop goes on.
                throw new SetupException("Some files in " + folder + " are in use and could not be removed: " + lastError.Message);
            }
        }
    }
}
