/*
 * Runs the program the way its users do: the player (QuavaNex) started with its arguments in a
 * HOME of its own, the commands typed on its standard input one a line (show, click, fill, key,
 * go, wait), then quit. What it printed and its exit code come back for the test to read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuavaNex.Core;

namespace QuavaNex.Tests
{
    sealed class PlayerRun
    {
        public int ExitCode;
        public string Output;
        public string Home;

        /// <summary>The store's folder under this run's HOME, as AppPaths.DataDirectory has it.</summary>
        public string DataDirectory => Path.Combine(Home, ".local", "share", "QuavaNex");

        /// <summary>A new empty HOME for a run.</summary>
        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "quavanex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        /// <summary>Starts the player with the arguments in the given HOME (a new one when null), types
        /// the commands and quit, and waits for it to end.</summary>
        public static PlayerRun Run(string home, string args, params string[] commands)
        {
            home ??= NewHome();
            var info = new ProcessStartInfo("dotnet", "\"" + PlayerPath() + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = home,
            };
            info.Environment["HOME"] = home;
            info.Environment.Remove("XDG_DATA_HOME");
            info.Environment.Remove("XDG_CONFIG_HOME");
            using var process = Process.Start(info);
            var output = new System.Text.StringBuilder();
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            foreach (string command in commands.Append("quit"))
                process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            if (!process.WaitForExit(180000))
            {
                process.Kill(true);
                throw new TimeoutException("The player did not end:\n" + output);
            }
            process.WaitForExit();
            lock (output)
                return new PlayerRun { ExitCode = process.ExitCode, Output = output.ToString(), Home = home };
        }

        /// <summary>The commands that log the demo store's owner in from the screen the player
        /// starts on, then the given ones.</summary>
        public static string[] DemoLogin(params string[] then)
        {
            string[] login =
            {
                "wait 2", "go /login", "wait 1", "fill Email ID = " + DemoData.DemoEmail, "fill Password = " + DemoData.DemoPassword,
                "click Log in", "wait 2",
            };
            return login.Concat(then).ToArray();
        }

        /// <summary>Opens the store this run left, to check what the jobs wrote.</summary>
        public AppServices OpenStore() => AppServices.Open(DataDirectory);

        static string PlayerPath()
        {
            string here = Path.Combine(AppContext.BaseDirectory, "QuavaNex.dll");
            if (File.Exists(here) && File.Exists(Path.Combine(AppContext.BaseDirectory, "QuavaNex.runtimeconfig.json")))
                return here;
            string dir = AppContext.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "QuavaNex.sln")))
                dir = Path.GetDirectoryName(dir);
            return Directory.GetFiles(Path.Combine(dir, "stubs", "Player", "bin"), "QuavaNex.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
    }
}
