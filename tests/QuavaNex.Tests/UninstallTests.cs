/*
 * The uninstaller (003_QuavaNexSetup, Uninstall.exe) as built, run under Mono with /S in a HOME and
 * temp folder of its own: it removes a QuavaNex folder and its uninstall key, refuses a folder that
 * holds no QuavaNex, and started from inside an install folder hands over to its temp copy, which
 * removes the folder. Under Mono the registry is a file store under ~/.mono/registry, where each
 * key is a folder named in lower case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace QuavaNex.Tests
{
    public class UninstallTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavaNex";

        /// <summary>A new folder under the temp folder.</summary>
        static string NewFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "quavanex-uninstall-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The built Uninstall.exe with its config and user32 stand-in beside it: under the
        /// artifacts folder the test assembly was built into, or under 003_QuavaNexSetup/bin.</summary>
        static string BuiltUninstaller()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                foreach (string outputs in new[] { Path.Combine(dir, "QuavaNexSetup"), Path.Combine(dir, "003_QuavaNexSetup", "bin") })
                {
                    string exe = !Directory.Exists(outputs) ? null
                        : Directory.GetFiles(outputs, "Uninstall.exe", SearchOption.AllDirectories)
                            .Where(path => File.Exists(Path.Combine(Path.GetDirectoryName(path), "libuser32.so")))
                            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (exe != null) return exe;
                }
            }
            throw new FileNotFoundException("Uninstall.exe was not built beside the tests (003_QuavaNexSetup).");
        }

        /// <summary>The key's folder in Mono's registry store under the given HOME.</summary>
        static string KeyFolder(string home) =>
            Path.Combine(home, ".mono", "registry", "CurrentUser", UninstallKey.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>Runs `mono exe args` in the working folder with HOME and TMPDIR of its own and no
        /// X display, and gives its exit code.</summary>
        static int Mono(string exe, string args, string workingFolder, string home)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["HOME"] = home;
            info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
            info.Environment.Remove("DISPLAY");
            info.Environment.Remove("XDG_DATA_HOME");
            using Process process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            string errors = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "Uninstall.exe did not end: " + errors);
            string log = Path.Combine(home, "tmp", "QuavaNex-Setup.log");
            Console.WriteLine(output.Result + errors + (File.Exists(log) ? File.ReadAllText(log) : ""));
            return process.ExitCode;
        }

        [Fact]
        public void RemoveSilentlyDeletesTheFolderAndTheUninstallKey()
        {
            string home = NewFolder("home");
            string folder = NewFolder("QuavaNex");
            File.WriteAllText(Path.Combine(folder, "QuavaNex.exe"), "");
            Directory.CreateDirectory(KeyFolder(home));
            File.WriteAllText(Path.Combine(KeyFolder(home), "values.xml"),
                "<values>\n<value name=\"DisplayName\"\ntype=\"string\">QuavaNex</value>\n</values>\n");

            Assert.Equal(0, Mono(BuiltUninstaller(), "\"/REMOVE=" + folder + "\" /S", NewFolder("cwd"), home));
            Assert.False(Directory.Exists(folder));
            Assert.False(Directory.Exists(KeyFolder(home)));
        }

        [Fact]
        public void AFolderWithoutQuavaNexIsRefusedAndKept()
        {
            string home = NewFolder("home");
            string folder = NewFolder("Other");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "keep");

            Assert.Equal(1, Mono(BuiltUninstaller(), "\"/REMOVE=" + folder + "\" /S", NewFolder("cwd"), home));
            Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
        }

        [Fact]
        public void StartedFromItsInstallFolderItHandsOverToATempCopyThatRemovesTheFolder()
        {
            string home = NewFolder("home");
            string folder = NewFolder("QuavaNex");
            File.WriteAllText(Path.Combine(folder, "QuavaNex.exe"), "");
            string built = Path.GetDirectoryName(BuiltUninstaller());
            foreach (string file in new[] { "Uninstall.exe", "Uninstall.exe.config", "libuser32.so" })
                File.Copy(Path.Combine(built, file), Path.Combine(folder, file));

            Assert.Equal(0, Mono(Path.Combine(folder, "Uninstall.exe"), "/S", folder, home));
            Assert.False(Directory.Exists(folder));
        }
    }
}
