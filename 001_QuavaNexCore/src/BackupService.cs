/*
 * Makes, lists, checks, restores and erases whole-database copies of the store's SQLite database.
 * Every new copy goes through Write. Write refuses on a remote or in the middle of a transaction,
 * then builds the copy with VACUUM INTO under a .tmp name and moves it into place. The daily
 * automatic copy goes to backups\ under the data folder, and the offsite copy goes to the folder
 * held in the settings. Settings keys record the offsite folder, the last copy's time and file,
 * and its last problem; DailyOffsite and Offsite read these back. Restore and Erase are static and
 * work on the data folder's files directly, checkpointing the write-ahead log before any copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace QuavaNex.Core {
    /// <summary>
    /// Instance members need the AppServices handed to the internal constructor, while Inspect,
    /// Restore and Erase are static and take paths, so they can run with no database open.
    /// </summary>
    public sealed class BackupService {
        /// <summary>
        /// How many QuavaNex-copy files CopyOffsite leaves in the offsite folder, counting the
        /// copy it has just written.
        /// </summary>
        public const int KeepOffsite = 14;
        /// <summary>
        /// These keys are shared by CopyOffsite, DailyOffsite, Offsite and SetOffsiteFolder: the
        /// problem key is cleared on every successful copy and set to the error message on every
        /// failed one.
        /// </summary>
        private const string OffsiteKey = "offsite_folder";
        private const string OffsiteLastKey = "offsite_last";
        private const string OffsiteFileKey = "offsite_file";
        private const string OffsiteProblemKey = "offsite_problem";
        /// <summary>
        /// The prefix must agree with the "QuavaNex-copy-*.sdbackup" pattern used for pruning and
        /// counting, or new copies would escape both.
        /// </summary>
        private const string OffsitePrefix = "QuavaNex-copy-";

        // The pen drive / cloud-synced folder copy. Returns the copy's path, or null when no folder
        // is set; failures are recorded, not thrown.
        public string CopyOffsite()
        {
            // An empty folder setting means the offsite copy is turned off; a remote also gets
            // null here rather than the exception Write would throw.
            string folder = app.Setting(OffsiteKey, "");
            if (folder.Length == 0 || app.IsRemote)
                return null;
            try
            {
                if (!Directory.Exists(folder))
                    throw new IOException("The folder " + folder + " cannot be found. Is the pen drive in?");
                // The stamp is year-month-day-hour-minute with invariant digits, so the names sort
                // in time order as plain text; two copies in the same minute share a name, and
                // Write replaces the first.
                string path = Path.Combine(folder,
                    OffsitePrefix + app.Clock.Now.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture) + Extension);
                Write(path);
                // Keep the KeepOffsite newest copies.
                string[] copies = Directory.GetFiles(folder, "QuavaNex-copy-*.sdbackup");
                Array.Sort(copies, StringComparer.OrdinalIgnoreCase);
                // Names sort oldest first, so with 16 copies the loop runs for i = 0 and 1,
                // deleting the two oldest and leaving 14; with 14 or fewer the bound is zero or
                // negative and nothing is deleted.
                for (int i = 0; i < copies.Length - KeepOffsite; i++)
                {
                    try { File.Delete(copies[i]); }
                    catch (IOException) { /* a copy still open in another program stays for now */ }
                }
                // Reached only after Write succeeded; clearing the problem is what lets
                // DailyOffsite skip the rest of today's calls.
                app.SetSetting(OffsiteLastKey, app.Now);
                app.SetSetting(OffsiteFileKey, path);
                app.SetSetting(OffsiteProblemKey, "");
                return path;
            }
            catch (Exception e)
            {
                // Any failure, including Write's own AppException, becomes the problem text for
                // the safety statement, and the last-copy time and file keep the previous success.
                app.SetSetting(OffsiteProblemKey, e.Message);
                return null;
            }
        }

        // Today's pen drive copy, unless one was already made today without a problem. Returns the
        // copy's path, or null.
        public string DailyOffsite()
        {
            string last = app.Setting(OffsiteLastKey, "");
            // The first ten characters of the recorded last-copy time are compared with app.Today,
            // and a recorded problem forces another try even when they match, so a pen drive
            // plugged in later the same day still gets its copy.
            if (last.Length >= 10 && last.Substring(0, 10) == app.Today && app.Setting(OffsiteProblemKey, "").Length == 0)
                return null;
            return CopyOffsite();
        }

        // ----- the offsite folder, for the safety statement -----

        // What the safety statement shows about the pen drive / cloud folder: where it is, when the
        // last copy was made, or why it could not be made.
        public OffsiteStatus Offsite()
        {
            // Settings stored as empty strings come back as null here, so the statement can tell
            // "never" from a value.
            var status = new OffsiteStatus
            {
                Folder = app.Setting(OffsiteKey, ""),
                LastCopy = NullIfEmpty(app.Setting(OffsiteLastKey, "")),
                LastFile = NullIfEmpty(app.Setting(OffsiteFileKey, "")),
                Problem = NullIfEmpty(app.Setting(OffsiteProblemKey, "")),
            };
            try
            {
                // The count is every copy file in the folder, including any an earlier prune could
                // not delete.
                if (status.Folder.Length > 0 && Directory.Exists(status.Folder))
                    status.Copies = Directory.GetFiles(status.Folder, "QuavaNex-copy-*.sdbackup").Length;
            }
            catch (Exception) { /* an unreadable folder shows no count; the copy will say why */ }
            return status;
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }

        // Point the pen drive / cloud folder at the given (whole) folder, and write a copy there
        // straight away so the pen drive has the store's data. Only the store's main computer may;
        // the path is trimmed of the quotes Windows puts around paths dragged from a file manager,
        // so the open dialog can hand one straight in. An empty string turns the pen-drive copy off.
        public OffsiteStatus SetOffsiteFolder(string folder)
        {
            // The owner check comes before the remote check, so a non-owner is refused first on
            // any computer.
            app.RequireOwner();
            if (app.IsRemote)
                throw new AppException("Copies are made on the store's main computer.", OffsiteKey, ErrorKind.Invalid);

            // Outer spaces are trimmed before the quotes, so ` "E:\Copies" ` becomes E:\Copies.
            string text = (folder ?? "").Trim().Trim('"');
            // Turning the copy off also clears the problem so the statement shows no stale error;
            // the last copy's time and file are kept.
            if (text.Length == 0)
            {
                app.SetSetting(OffsiteKey, "");
                app.SetSetting(OffsiteProblemKey, "");
                return Offsite();
            }
            // A relative path would resolve against the process's current directory, so only
            // rooted paths are taken.
            if (!Path.IsPathRooted(text))
                throw new AppException("Give the whole folder, starting with the drive, like E:\\QuavaNex copies.", OffsiteKey, ErrorKind.Invalid);

            string full = Path.GetFullPath(text);
            string dataDirectory = Path.GetFullPath(app.DataDirectory);
            // Full paths are compared case-insensitively, so the data folder itself and anything
            // under it, backups\ included, is refused.
            if (full.StartsWith(dataDirectory, StringComparison.OrdinalIgnoreCase))
                throw new AppException("That folder is inside QuavaNex's own data folder. Choose a pen drive or a Google Drive or OneDrive folder.",
                    OffsiteKey, ErrorKind.Invalid);
            try
            {
                // Creating the folder first lets a new folder name on a pen drive be used
                // directly; any failure here or in the probe is turned into one message.
                Directory.CreateDirectory(full);
                // Check it can really be written to — a small test file proves it.
                string probe = Path.Combine(full, ".quavanex-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception e)
            {
                throw new AppException("QuavaNex cannot write to that folder: " + e.Message, OffsiteKey, ErrorKind.Invalid);
            }

            // The folder is saved only after the probe passed. A failure of the first copy is not
            // thrown but lands in the problem text, which the returned status shows.
            app.SetSetting(OffsiteKey, full);
            CopyOffsite();
            return Offsite();
        }

        /// <summary>
        /// How many auto- files AutoBackup leaves in backups\, counting the one just made.
        /// </summary>
        public const int KeepDaily = 7;
        public const string Folder = "backups";
        public const string Extension = ".sdbackup";

        private readonly AppServices app;

        internal BackupService(AppServices app)
        {
            this.app = app;
        }

        /// <summary>
        /// Recomputed on each use from app.DataDirectory.
        /// </summary>
        public string BackupDirectory { get { return Path.Combine(app.DataDirectory, Folder); } }

        // A suggested file name for "Save a copy as…".
        public string SuggestedName()
        {
            // Uses the same invariant minute stamp as the offsite copies.
            return "QuavaNex-backup-" + app.Clock.Now.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture) + Extension;
        }

        // Save a backup to any path (a pen drive, another folder). Owner only.
        public BackupInfo Create(string path)
        {
            app.RequireOwner();
            if (string.IsNullOrWhiteSpace(path))
                throw new AppException("Choose where to save the backup.", "path", ErrorKind.Invalid);
            // Write gets the full path, and Inspect then reopens the written file, so a copy that
            // cannot be read back as a backup throws here instead of returning.
            Write(Path.GetFullPath(path));
            return Inspect(path);
        }

        // Make today's automatic backup if there isn't one yet, and keep only the newest 7.
        // Returns the backup's path, or null when today's one already existed.
        public string AutoBackup()
        {
            // A remote answers read-only; its host backs up, not both of them.
            if (app.IsRemote)
                return null;
            Directory.CreateDirectory(BackupDirectory);
            // There is one automatic file per app.Today value, so a second call on the same day
            // finds it and returns null without writing.
            string path = Path.Combine(BackupDirectory, "auto-" + app.Today + Extension);
            if (File.Exists(path))
                return null;
            Write(path);
            // Only auto- files are counted and pruned, so before-restore and before-erase copies
            // kept in the same folder are never removed here.
            string[] backups = Directory.GetFiles(BackupDirectory, "auto-*.sdbackup");
            Array.Sort(backups, StringComparer.OrdinalIgnoreCase);
            // As with the offsite copies, the names sort oldest first and everything before the
            // last KeepDaily is deleted.
            for (int i = 0; i < backups.Length - KeepDaily; i++)
            {
                try { File.Delete(backups[i]); }
                catch (IOException) { /* a backup still open in another program stays for now */ }
            }
            return path;
        }

        // The backups QuavaNex saved itself, newest first, for the restore screen. A file that does
        // not look like a QuavaNex backup is simply left out of the list.
        public List<BackupInfo> Automatic()
        {
            var list = new List<BackupInfo>();
            if (!Directory.Exists(BackupDirectory))
                return list;
            // This matches auto-, before-restore- and before-erase- files alike, and the loop
            // walks the name-sorted array backwards to list them in reverse name order.
            string[] files = Directory.GetFiles(BackupDirectory, "*.sdbackup");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            for (int i = files.Length - 1; i >= 0; i--)
            {
                try { list.Add(Inspect(files[i])); }
                catch (AppException) { /* not a QuavaNex backup; leave it out of the list */ }
            }
            return list;
        }

        // The one thing both "Save a copy" and the automatic backup do: a whole-database copy,
        // written to a temporary file first and then moved into place, so an interrupted backup
        // never leaves a half-written file where a real one used to be.
        private void Write(string path)
        {
            // A remote's database is open read-only; a backup there has nothing written to make.
            if (app.IsRemote)
                throw AppException.Conflict("Backups are made on the store's main computer.");
            // A backup mid-transaction would copy the data halfway through being saved.
            if (app.Db.IsInTransaction)
                throw AppException.Conflict("A backup cannot be made in the middle of saving something.");
            try
            {
                // Makes sure the target folder exists, which a chosen path on a fresh pen drive
                // may lack.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                // A .tmp left by an interrupted earlier backup is removed because VACUUM INTO will
                // not write into an existing non-empty file.
                if (File.Exists(temporary))
                    File.Delete(temporary);
                // VACUUM INTO writes a complete, compacted copy of the open database without
                // closing it.
                app.Db.Execute("VACUUM INTO ?", temporary);
                // File.Move in .NET Framework will not overwrite, so the old backup is deleted
                // just before the move; if the move then fails, the finished copy is left in the
                // .tmp file.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temporary, path);
            }
            catch (IOException e)
            {
                // Both kinds of file error are reported as a Conflict on "path", with the
                // user-facing message in place of the raw exception.
                throw new AppException("The backup could not be written: " + e.Message, "path", ErrorKind.Conflict);
            }
            catch (UnauthorizedAccessException)
            {
                throw new AppException("Windows did not allow writing the backup there. Choose another folder.", "path", ErrorKind.Conflict);
            }
        }

        // ----- reading a backup -----

        // What a backup file holds, for the restore screen. Throws an AppException when the file is
        // not something QuavaNex backed up.
        public static BackupInfo Inspect(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new AppException("The backup file was not found.", "path", ErrorKind.Invalid);
            try
            {
                // The file is opened read-only, so inspecting a backup never changes it.
                using (Db db = Db.OpenReadOnly(path))
                {
                    int version = (int)db.ScalarLong("PRAGMA user_version");
                    // A user_version below 1 or a missing store, bills or medicines table means a
                    // file that is not a QuavaNex database; versions 1 through 13 are accepted.
                    if (version < 1
                        || db.ScalarLong("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('store', 'bills', 'medicines')") != 3)
                        throw new AppException("This file is not a QuavaNex backup.", "path", ErrorKind.Invalid);
                    if (version > 13)
                        throw new AppException("This backup was made by a newer version of QuavaNex. Update QuavaNex first.", "path", ErrorKind.Invalid);
                    var file = new FileInfo(path);
                    // The store name comes from the store row with id 1, and the store name and
                    // last bill time become "" when absent; SavedAt is the file's last write time,
                    // not a time stored inside the database.
                    return new BackupInfo
                    {
                        Path = file.FullName,
                        StoreName = db.ScalarString("SELECT store_name FROM store WHERE id = 1") ?? "",
                        SchemaVersion = version,
                        Bills = (int)db.ScalarLong("SELECT COUNT(*) FROM bills"),
                        Medicines = (int)db.ScalarLong("SELECT COUNT(*) FROM medicines"),
                        LastBillAt = db.ScalarString("SELECT MAX(created_at) FROM bills") ?? "",
                        SavedAt = file.LastWriteTime,
                        SizeBytes = file.Length,
                    };
                }
            }
            catch (SqliteException)
            {
                // A file SQLite cannot read as a database, such as a renamed document, ends up as
                // the same "not a backup" message.
                throw new AppException("This file is not a QuavaNex backup.", "path", ErrorKind.Invalid);
            }
        }

        // Copy a backup over the store's data, keeping a copy of whatever is there now in backups\
        // first. Returns the path of the copy kept, or null when there was nothing there to keep.
        public static string Restore(string dataDirectory, string backupPath, IClock clock = null)
        {
            // Checking first means a bad file is refused before anything in the data folder is
            // touched.
            Inspect(backupPath); // throws unless this is a real QuavaNex backup
            string database = Path.Combine(dataDirectory, "quavanex.db");
            string kept = null;
            try
            {
                Directory.CreateDirectory(dataDirectory);
                if (File.Exists(database))
                {
                    string folder = Path.Combine(dataDirectory, Folder);
                    Directory.CreateDirectory(folder);
                    // The name carries seconds so that two restores in one minute do not overwrite
                    // each other's kept copy.
                    kept = Path.Combine(folder,
                        "before-restore-" + (clock ?? new SystemClock()).Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + Extension);
                    // A TRUNCATE checkpoint folds the write-ahead log into the main file, so the
                    // copy taken next holds every saved change.
                    using (var db = Db.Open(database))
                        db.ExecuteScript("PRAGMA wal_checkpoint(TRUNCATE);");
                    File.Copy(database, kept, true);
                }
                // The backup replaces the database file in place; the overwrite flag lets this run
                // over the existing file.
                File.Copy(backupPath, database, true);
                // Left-over -wal and -shm files belong to the replaced database and are removed so
                // they are not applied to the restored one.
                foreach (string stale in new[] { database + "-wal", database + "-shm" })
                    if (File.Exists(stale))
                        File.Delete(stale);
            }
            catch (IOException e)
            {
                throw new AppException("The backup could not be restored: " + e.Message, "path", ErrorKind.Conflict);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new AppException("The backup could not be restored: " + e.Message, "path", ErrorKind.Conflict);
            }
            // Null means no database existed before the restore, so nothing was kept.
            return kept;
        }

        // Remove the store's database from this computer. keepCopy puts a whole-database copy in
        // backups\ first; without it the backups there are removed as well. Returns the copy's path,
        // or null.
        public static string Erase(string dataDirectory, bool keepCopy, IClock clock = null)
        {
            string database = Path.Combine(dataDirectory, "quavanex.db");
            string folder = Path.Combine(dataDirectory, Folder);
            string kept = null;
            try
            {
                if (File.Exists(database))
                {
                    if (keepCopy)
                    {
                        Directory.CreateDirectory(folder);
                        // The stamp includes seconds, as in Restore's kept copy.
                        DateTime stamp = (clock ?? new SystemClock()).Now;
                        kept = Path.Combine(folder, "before-erase-" + stamp.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + Extension);
                        // The log is checkpointed before copying, for the same reason as in
                        // Restore.
                        using (var db = Db.Open(database))
                            db.ExecuteScript("PRAGMA wal_checkpoint(TRUNCATE);");
                        File.Copy(database, kept, true);
                    }
                    File.Delete(database);
                }
                // The -wal and -shm files are removed even when the main database file was already
                // gone.
                foreach (string file in new[] { database + "-wal", database + "-shm" })
                    if (File.Exists(file))
                        File.Delete(file);
                // Without keepCopy, every file in backups\ whose name contains .sdbackup is
                // deleted, including auto-, before-restore- and before-erase- copies and any .tmp
                // left by Write; the offsite folder is never touched.
                if (!keepCopy && Directory.Exists(folder))
                    foreach (string backup in Directory.GetFiles(folder, "*.sdbackup*"))
                        File.Delete(backup);
            }
            catch (IOException e)
            {
                throw new AppException("The store's data could not be erased: " + e.Message, "path", ErrorKind.Conflict);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new AppException("The store's data could not be erased: " + e.Message, "path", ErrorKind.Conflict);
            }
            // Null when keepCopy was false or no database existed.
            return kept;
        }
    }

    // What one backup file holds, as the restore screen lists it.
    public sealed class BackupInfo
    {
        /// <summary>
        /// The full path, from FileInfo.FullName.
        /// </summary>
        public string Path;
        public string StoreName;
        /// <summary>
        /// The database's user_version, between 1 and 13 for any file that passed Inspect.
        /// </summary>
        public int SchemaVersion;
        public int Bills;
        public int Medicines;
        /// <summary>
        /// The largest created_at among the bills as stored, or "" when the backup has none.
        /// </summary>
        public string LastBillAt;
        /// <summary>
        /// The file's last write time on this computer.
        /// </summary>
        public DateTime SavedAt;
        public long SizeBytes;
    }
}
