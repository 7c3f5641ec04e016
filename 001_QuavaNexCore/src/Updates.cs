using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuavaNex.Core
{
    // The version the owner has receipted and the installer it named. It is
    // read by the version check and put in front of the person who can do
    // something about it; the installer is only ever run after its own
    // fingerprint has been read back from the file (UpdateService.Verify).
    public sealed class UpdateNotice
    {
        public long Id;
        public string Version;
        public string Notes;
        public string InstallerUrl;
        public string Sha256;
        public string ReceivedAt;
    }

    public sealed class UpdateInput
    {
        public string Version;
        public string Notes;
        public string InstallerUrl;
        public string Sha256;
    }

    // -----------------------------------------------------------------------
    //  Updates the owner announces: a version, what is new in it, its
    //  installer and that installer's SHA-256.
    //
    //  The desktop app never chooses a version: it only shows the newest one
    //  announced, and an installer is only run once its fingerprint has been
    //  read back from the file (Verify). A download that was damaged or not
    //  the one the owner announced fails that check.
    // -----------------------------------------------------------------------
    public sealed class UpdateService
    {
        private readonly AppServices app;

        internal UpdateService(AppServices app)
        {
            this.app = app;
        }

        // Put a receipted version on the shelf. The newest one the version
        // check knows about is the one it offers; anything older stays the
        // record, as the release log does.
        //
        //  A version is three numbers, so "1.10.0" is not read as a string:
        //  "1.9.0" would outrank it, and a till of 1.9.x would be offered
        //  1.10.0 first and never the 1.10.3 that fixed it.
        public long Receive(UpdateInput input)
        {
            input = input ?? new UpdateInput();
            Check check = new Check("");
            string version = check.Text("version", "Version", input.Version, true, 20);
            if (!IsVersion(version))
                throw check.Fail("version", "Version must look like 1.3.0.", ErrorKind.Invalid);
            string notes = check.Text("notes", "What is new", input.Notes, false, 2000);
            string url = check.Text("installer_url", "Installer", input.InstallerUrl, true, 500);
            if (!(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || IsFeedAddress(url) || Path.IsPathRooted(url))
                || !url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw check.Fail("installer_url", "The installer must be an https address or a full path, ending in .exe.",
                                 ErrorKind.Invalid);
            string sha = check.Text("sha256", "Installer fingerprint", input.Sha256, true, 64).ToLowerInvariant();
            if (sha.Length != 64 || !IsHex(sha))
                throw check.Fail("sha256", "The installer fingerprint must be 64 letters and digits (SHA-256).",
                                 ErrorKind.Invalid);

            // Check-then-insert, so a version already on file is revised
            // rather than duplicated.
            return app.Db.InTransaction(() =>
            {
                Row existing = app.Db.QueryOne("SELECT id FROM platform_updates WHERE version = ?", version);
                if (existing != null)
                {
                    app.Db.Execute("UPDATE platform_updates SET notes = ?, installer_url = ?, sha256 = ?, received_at = ? WHERE id = ?",
                                   notes, url, sha, app.Now, existing.Long("id"));
                    return existing.Long("id");
                }
                return app.Db.Insert("INSERT INTO platform_updates (version, notes, installer_url, sha256, received_at) VALUES (?, ?, ?, ?, ?)",
                                     version, notes, url, sha, app.Now);
            });
        }

        // Whether a new version is run on its own, this shop's own setting and
        // no one else's. On unless the owner has turned it off. What it never
        // overrides is which installer is run - that is always the one the
        // owner announced, its own SHA-256 read back first.
        private const string AutoKey = "update_auto";

        public bool InstallByItself
        {
            get { return app.Setting(AutoKey, "") != "off"; }
        }

        public void SetInstallByItself(bool on)
        {
            app.RequireOwner();
            app.SetSetting(AutoKey, on ? "on" : "off");
        }

        // -----------------------------------------------------------------
        //  The update feed's address, for a copy that should take its
        //  updates from somewhere else — a shop's own server, a demo's —
        //  and otherwise the publisher's own (PublisherFeed).
        //
        //  An https address that names the file itself.
        // -----------------------------------------------------------------
        private const string FeedKey = "update_feed";

        // The publisher's own update feed, used when no other address is set.
        public const string PublisherFeed = "https://cloud.quavanex.example/api/v1/release.json";

        // The folder a shopkeeper can drop an update into: a file that names a
        // version, its installer and the fingerprint. A file that cannot say
        // what it is is set aside, not guessed at (RequestService.SetAside).
        public const string InboxFolder = "updates";

        // The address set for this copy, or the publisher's own when none is.
        public string FeedUrl
        {
            get
            {
                string value = app.Setting(FeedKey, "");
                return value.Length > 0 ? value : PublisherFeed;
            }
        }

        public void SetFeedUrl(string url)
        {
            app.RequireOwner();
            string value = new Check("").Text(FeedKey, "Update address", url, false, 500);
            if (value.Length > 0 && !IsFeedAddress(value))
                throw new AppException("The update address must start with https:// and name a file, like https://example.com/quavanex/release.json.",
                                       FeedKey, ErrorKind.Invalid);
            app.SetSetting(FeedKey, value);
        }

        public static bool IsFeedAddress(string url)
        {
            Uri address;
            if (!Uri.TryCreate(url, UriKind.Absolute, out address)) return false;
            bool secure = address.Scheme == Uri.UriSchemeHttps
                       || (address.Scheme == Uri.UriSchemeHttp && address.IsLoopback);
            // A feed is a file, not a web page: an address that ends where it
            // points at a directory, rather than at one file inside it, has
            // no release in it to read.
            return secure && address.AbsolutePath.Length > 1
                          && !address.AbsolutePath.EndsWith("/", StringComparison.Ordinal);
        }

        // -----------------------------------------------------------------
        //  Read a release out of what the feed answered with — JSON that
        //  names the installer as "installer_url" or "installer". The
        //  installer it names is relative to the feed, the way a request's
        //  attachment is relative to its folder.
        // -----------------------------------------------------------------
        public static UpdateInput FromFeed(string feedUrl, string json)
        {
            Dictionary<string, object> values;
            try { values = Json.ParseObject(json); }
            catch (AppException) { throw new AppException("The update address did not give a release.",
                                                          FeedKey, ErrorKind.Invalid); }
            string installer = Json.Text(values, "installer_url");
            if (installer.Length == 0) installer = Json.Text(values, "installer");
            Uri location;
            if (installer.Length == 0 || !Uri.TryCreate(new Uri(feedUrl), installer, out location))
                throw new AppException("The release does not name its installer.", FeedKey, ErrorKind.Invalid);
            return new UpdateInput
            {
                Version = Json.Text(values, "version"),
                Notes = Json.Text(values, "notes"),
                InstallerUrl = location.AbsoluteUri,
                Sha256 = Json.Text(values, "sha256"),
            };
        }

        // The newest receipted version this copy has not installed: or null
        // when it is up to date, which is every copy until something is
        // announced.
        public UpdateNotice Available(string currentVersion)
        {
            UpdateNotice best = null;
            foreach (Row row in app.Db.Query("SELECT * FROM platform_updates", new object[] { }))
            {
                string version = row.Text("version");
                if (Compare(version, currentVersion) <= 0) continue;
                if (best == null || Compare(version, best.Version) > 0)
                    best = new UpdateNotice
                    {
                        Id = row.Long("id"),
                        Version = version,
                        Notes = row.Text("notes"),
                        InstallerUrl = row.Text("installer_url"),
                        Sha256 = row.Text("sha256"),
                        ReceivedAt = row.Text("received_at"),
                    };
            }
            return best;
        }

        // -----------------------------------------------------------------
        //  Updates dropped in a folder: one JSON file a shopkeeper copies
        //  off a USB stick, maybe with its installer beside it. An
        //  installer named without a full path is taken from the same
        //  folder.
        //
        //  A file that is not a valid update is put aside (SetAside) once it
        //  has stopped changing, rather than kept on trying it.
        // -----------------------------------------------------------------
        public int ReceiveFiles(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return 0;
            string[] files;
            try { files = Directory.GetFiles(directory, "*.json"); }
            catch (IOException) { return 0; }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            int received = 0;
            foreach (string file in files)
            {
                try
                {
                    Dictionary<string, string> values = FlatJson.Parse(File.ReadAllText(file));
                    string installer = First(values, "installer_url", "installer", "url");
                    if (installer.Length > 0
                        && !installer.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && !Path.IsPathRooted(installer))
                        installer = Path.Combine(Path.GetFullPath(directory), installer);

                    UpdateInput input = new UpdateInput
                    {
                        Version = First(values, "version"),
                        Notes = First(values, "notes", "whats_new"),
                        InstallerUrl = installer,
                        Sha256 = First(values, "sha256", "sha"),
                    };
                    Receive(input);
                    received++;
                    File.Delete(file);
                }
                catch (AppException error)
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= RequestService.SettleTime)
                        RequestService.SetAside(directory, file, error.Message);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return received;
        }

        // -----------------------------------------------------------------
        //  The first non-blank value under any of the given names, so a
        //  file may use whichever name its writer chose.
        // -----------------------------------------------------------------
        private static string First(Dictionary<string, string> values, params string[] keys)
        {
            foreach (string key in keys)
            {
                string found;
                if (values.TryGetValue(key, out found) && !string.IsNullOrWhiteSpace(found))
                    return found.Trim();
            }
            return "";
        }

        // -----------------------------------------------------------------
        //  Three numbers, compared as numbers.
        //
        //  "1.10.0" is not read as a string — "1.9.0" would outrank it —
        //  and a till of 1.9.x is offered 1.10.0 first and never the
        //  1.10.3 that was supposed to follow it.
        // -----------------------------------------------------------------
        public static bool IsVersion(string text)
        {
            string[] parts = (text ?? "").Split('.');
            if (parts.Length != 3) return false;
            foreach (string part in parts)
            {
                int value;
                if (part.Length == 0 || part.Length > 5 || !int.TryParse(part, out value) || value < 0)
                    return false;
            }
            return true;
        }

        // Version order, part by part; a missing or unreadable part counts
        // as 0.
        public static int Compare(string a, string b)
        {
            string[] left = (a ?? "").Split('.');
            string[] right = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int x = 0, y = 0;
                if (i < left.Length) int.TryParse(left[i], out x);
                if (i < right.Length) int.TryParse(right[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        // The fingerprint of an update file, read back from the file itself —
        // used beside the one the dashboard announced, so
        // a download that was damaged, or not the one that was announced,
        // never reaches someone's till.
        public static string Sha256Of(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                StringBuilder hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(stream)) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        public static void Verify(string file, string sha256)
        {
            if (!File.Exists(file)) throw new AppException("The update file could not be found.", "installer", ErrorKind.NotFound);
            if (!string.Equals(Sha256Of(file), (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new AppException("The update file is damaged or is not the one the owner dashboard announced. It was not installed.",
                                       "installer", ErrorKind.Conflict);
        }

        private static bool IsHex(string text)
        {
            foreach (char letter in text)
                if (!((letter >= '0' && letter <= '9') || (letter >= 'a' && letter <= 'f'))) return false;
            return true;
        }
    }
}
