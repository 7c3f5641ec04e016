/*
 * Stand-in for the Unity engine's application services, headless: Application (quit with an exit
 * code at the end of the frame, frame rate), QualitySettings, Time (real time since start), Debug
 * (log lines on standard error), PlayerPrefs (kept in a small JSON file beside the user's
 * LocalApplicationData/QuavaNex folder), Resources and TextAsset (files under the program's
 * Resources folder, loaded by name without extension), GUIUtility's clipboard (kept and printed)
 * and ScreenCapture (a blank placeholder PNG, with the screen as indented text beside it).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using StbImageWriteSharp;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>The running program.</summary>
    public static class Application
    {
        /// <summary>Frames a second the player aims for; -1 means the platform default (60).</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Whether the program runs while unfocused; headless it always does.</summary>
        public static bool runInBackground { get; set; }

        /// <summary>Ends the program with exit code 0 at the end of the frame.</summary>
        public static void Quit() => Quit(0);

        /// <summary>Ends the program at the end of the frame: OnApplicationQuit of every live
        /// behaviour runs, then the process exits with <paramref name="exitCode"/>.</summary>
        public static void Quit(int exitCode) => EngineLoop.RequestQuit(exitCode);
    }

    /// <summary>Rendering quality; recorded only, nothing is drawn.</summary>
    public static class QualitySettings
    {
        /// <summary>Vertical blanks per frame.</summary>
        public static int vSyncCount { get; set; }
    }

    /// <summary>Time as the program sees it.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the program started.</summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    /// <summary>The log: one line per message on standard error.</summary>
    public static class Debug
    {
        static readonly object gate = new object();

        static void Write(string level, object message)
        {
            lock (gate) Console.Error.WriteLine(level + message);
        }

        /// <summary>Logs a message.</summary>
        public static void Log(object message) => Write("", message);

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message) => Write("Warning: ", message);

        /// <summary>Logs an error.</summary>
        public static void LogError(object message) => Write("Error: ", message);

        /// <summary>Logs an exception with its stack trace.</summary>
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    /// <summary>Per-user preferences, kept in one JSON file beside LocalApplicationData/QuavaNex.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                                         Environment.SpecialFolderOption.DoNotVerify),
                                               "QuavaNex.playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { }
                return values ??= new Dictionary<string, string>();
            }
        }

        /// <summary>The int kept under <paramref name="key"/>, or <paramref name="defaultValue"/>.</summary>
        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out var text) && int.TryParse(text, out var value) ? value : defaultValue;
        }

        /// <summary>The string kept under <paramref name="key"/>, or <paramref name="defaultValue"/>.</summary>
        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out var text) ? text : defaultValue;
        }

        /// <summary>Keeps an int (written by Save).</summary>
        public static void SetInt(string key, int value) => Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Keeps a string (written by Save).</summary>
        public static void SetString(string key, string value) => Values[key] = value ?? "";

        /// <summary>Writes the preferences to their file.</summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    /// <summary>Assets shipped with the program: the files under its Resources folder.</summary>
    public static class Resources
    {
        /// <summary>The asset at <paramref name="path"/> (no extension), or null. Only text assets
        /// exist (any file under Resources/); other asset types are never found.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return null;
            var full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            var folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder)) return null;
            var files = Directory.GetFiles(folder, Path.GetFileName(full) + ".*");
            if (files.Length == 0) return null;
            Array.Sort(files, StringComparer.Ordinal);
            return (T)(Object)new TextAsset(File.ReadAllBytes(files[0])) { name = Path.GetFileName(full) };
        }
    }

    /// <summary>A text file loaded from Resources.</summary>
    public class TextAsset : Object
    {
        readonly byte[] data;

        /// <summary>Wraps the file's bytes.</summary>
        internal TextAsset(byte[] data) => this.data = data;

        /// <summary>The file as UTF-8 text.</summary>
        public string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
    }

    /// <summary>IMGUI utilities; only the clipboard.</summary>
    public static class GUIUtility
    {
        static string copied = "";

        /// <summary>The clipboard; setting it prints the copied text, as there is no desktop.</summary>
        public static string systemCopyBuffer
        {
            get => copied;
            set
            {
                copied = value ?? "";
                Console.WriteLine("[clipboard] " + copied);
            }
        }
    }

    /// <summary>Screenshots. Nothing is rendered headless: the picture is a blank placeholder and
    /// the screen is written as text beside it.</summary>
    public static class ScreenCapture
    {
        static byte[] blank;

        /// <summary>Writes a blank 1366×768 PNG at <paramref name="filename"/> and the screen as
        /// indented text at <paramref name="filename"/> + ".txt".</summary>
        public static void CaptureScreenshot(string filename)
        {
            File.WriteAllText(filename + ".txt", ScreenText.Dump());
            if (blank == null)
            {
                const int width = 1366, height = 768;
                var pixels = new byte[width * height * 3];
                Array.Fill(pixels, (byte)255);
                using var png = new MemoryStream();
                new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlue, png);
                blank = png.ToArray();
            }
            File.WriteAllBytes(filename, blank);
        }
    }
}
