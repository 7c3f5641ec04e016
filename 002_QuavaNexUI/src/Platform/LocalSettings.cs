/*
 * Keeps what belongs to this computer rather than to the store: the main computer a second till
 * works through, the sharing of this store with other computers and browsers, and the AI reading
 * key. They live in one small JSON file beside the store's folder (LocalApplicationData\
 * QuavaNex.computer.json), outside the database and outside the folder, so a restore or an erase
 * of the store leaves them alone and a second till, which has no store, still has them. Loading
 * never throws: a missing or unreadable file gives the defaults. Saving writes a temporary file
 * and moves it into place, so an interrupted save leaves the old file whole.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuavaNex.Platform
{
    /// <summary>Per-computer settings, kept outside the store.</summary>
    public static class LocalSettings
    {
        /// <summary>The store's main computer, for a computer that works as a second till.</summary>
        public sealed class MainComputer
        {
            public string Host { get; set; }
            public int Port { get; set; } = 47815;
            public string Code { get; set; }
        }

        /// <summary>How this computer shares its store: with other computers (Enabled, Code,
        /// Port) and with browsers (Web, WebPort).</summary>
        public sealed class Sharing
        {
            public bool Enabled { get; set; }
            public string Code { get; set; } = "";
            public int Port { get; set; } = 47815;
            public bool Web { get; set; }
            public int WebPort { get; set; } = 47816;
        }

        /// <summary>Everything in the file.</summary>
        private sealed class Stored
        {
            public MainComputer Main { get; set; }
            public Sharing Sharing { get; set; }
            public string AiKey { get; set; }
        }

        /// <summary>The settings file, beside the store's folder rather than in it.</summary>
        private static string FilePath
        {
            get { return AppPaths.DataDirectory + ".computer.json"; }
        }

        /// <summary>The saved main computer, or null when this computer keeps its own store.</summary>
        public static MainComputer LoadMainComputer()
        {
            MainComputer main = Load().Main;
            return main != null && !string.IsNullOrEmpty(main.Host) ? main : null;
        }

        /// <summary>Makes this computer a second till of the given main computer.</summary>
        public static void SaveMainComputer(MainComputer main)
        {
            Stored stored = Load();
            stored.Main = main;
            Save(stored);
        }

        /// <summary>Stops using the main computer; this computer opens its own store again.</summary>
        public static void ForgetMainComputer()
        {
            SaveMainComputer(null);
        }

        /// <summary>The sharing settings, never null: off, with no code, on ports 47815 and
        /// 47816 until saved otherwise.</summary>
        public static Sharing LoadSharing()
        {
            Sharing sharing = Load().Sharing ?? new Sharing();
            if (sharing.Code == null) sharing.Code = "";
            return sharing;
        }

        public static void SaveSharing(Sharing sharing)
        {
            Stored stored = Load();
            stored.Sharing = sharing;
            Save(stored);
        }

        /// <summary>The saved key for AI reading of pack photos, or null when none is saved.</summary>
        public static string LoadAiKey()
        {
            string key = Load().AiKey;
            return string.IsNullOrEmpty(key) ? null : key;
        }

        public static void SaveAiKey(string key)
        {
            Stored stored = Load();
            stored.AiKey = key;
            Save(stored);
        }

        public static void ForgetAiKey()
        {
            SaveAiKey(null);
        }

        /// <summary>Housekeeping once this computer's own store has opened: removes the temporary
        /// file an interrupted save left behind. Never throws.</summary>
        public static void TidyUp()
        {
            try { File.Delete(FilePath + ".tmp"); }
            catch (Exception) { }
        }

        /// <summary>Reads the file; a missing or unreadable one gives empty settings.</summary>
        private static Stored Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored();
            }
            catch (Exception) { }
            return new Stored();
        }

        /// <summary>Writes the whole file through a temporary one, so it is never half written.</summary>
        private static void Save(Stored stored)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(stored));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
    }
}
