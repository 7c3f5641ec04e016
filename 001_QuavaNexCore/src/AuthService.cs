/*
 * Manages the pharmacy's logins on top of the SQLite users and store tables, acting through the
 * shared AppServices for the database, the clock and the signed-in user. Setup creates the store
 * row and the owner in one transaction, Login and Logout set or clear app.CurrentUser, and most
 * other methods first call RequireOwner or RequireUser, so they act on whoever is signed in.
 * Passwords and the owner's recovery key both go through HashPassword and VerifyPassword, which
 * share one self-describing string format. The recovery path keeps its own failure counter and
 * lock time on the user row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    /// <summary>Accounts and passwords.
    ///
    /// The owner and their staff use the same app but see different things.
    ///
    /// Passwords are stored as PBKDF2-HMAC-SHA256 with a random salt and
    /// 120 000 iterations. The hash is never the password itself.
    ///
    /// ``login_id`` is what someone types to get in. For the owner it is an
    /// email ID; for a staff member it is whatever the owner chooses. It is
    /// kept in the ``email`` column.
    ///
    /// Nobody registers themselves. The owner adds every other login, and can
    /// switch one off.</summary>
    public sealed class AuthService
    {
        /// <summary>
        /// Compared in Staff() to refuse changes to the owner; ListUsers and the INSERTs write the
        /// same role strings as SQL literals.
        /// </summary>
        public const string OwnerRole = "owner";
        public const string StaffRole = "staff";

        /// <summary>Wrong recovery_keys in a row before we make the owner wait.</summary>
        public const int MaxResetTries = 5;
        /// <summary>
        /// How long reset_locked_until is pushed ahead once MaxResetTries is reached.
        /// </summary>
        public const int ResetLockMinutes = 15;

        /// <summary>The alphabet a recovery key is written in. The ones that
        /// are easy to mix up when reading the key off a screen are left out.</summary>
        private const string KeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// The first character is a letter or digit and 2 to 59 more follow, so the whole ID is 3
        /// to 60 characters long. The input is lowercased before matching, so uppercase letters
        /// typed by the owner are still accepted.
        /// </summary>
        private static readonly Regex LoginIdPattern =
            new Regex("^[a-z0-9][a-z0-9._@\\-]{2,59}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Used only when writing a new hash. VerifyPassword reads the count back out of the stored
        /// string, so a hash stored with another count still checks against its own count.
        /// </summary>
        public const int Pbkdf2Iterations = 120000;
        private const string HashScheme = "pbkdf2_sha256";
        /// <summary>
        /// Also sets the recovery key's length: CreateRecoveryKey draws SaltBytes random bytes, one
        /// character per byte.
        /// </summary>
        private const int SaltBytes = 16;
        /// <summary>
        /// The HMAC-SHA256 output size. Pbkdf2Sha256 uses it both as the requested length and as
        /// the size of each PBKDF2 block.
        /// </summary>
        private const int DigestBytes = 32;

        private readonly AppServices app;

        internal AuthService(AppServices app)
        {
            this.app = app;
        }

        // ---- Staff -----------------------------------------------------------

        /// <summary>Everyone who can log in, owner first.</summary>
        public List<StaffMember> ListUsers()
        {
            // Only the owner may see the full list.
            app.RequireOwner();
            List<StaffMember> members = new List<StaffMember>();
            // `role = 'owner'` evaluates to 1 for the owner and 0 otherwise, so sorting it
            // descending puts the owner first. Everyone else follows by name, with id breaking
            // ties between equal names.
            foreach (Row row in app.Db.Query(
                "SELECT id, name, email, mobile, role, is_active, created_at FROM users"
                + " ORDER BY role = 'owner' DESC, name, id", new object[0]))
            {
                members.Add(new StaffMember
                {
                    Id = row.Long("id"),
                    Name = row.Text("name"),
                    LoginId = row.Text("email"),
                    Mobile = row.Text("mobile"),
                    Role = row.Text("role"),
                    IsActive = row.Bool("is_active"),
                    CreatedAt = row.Text("created_at"),
                });
            }
            return members;
        }

        /// <summary>Add a staff login. Staff do not set these up themselves.</summary>
        public long AddStaff(StaffInput input)
        {
            app.RequireOwner();
            // A null input becomes an empty one, so the checks below report missing fields instead
            // of failing on a null reference.
            input = input ?? new StaffInput();
            Check check = new Check("");
            string name = check.Text("name", "Name", input.Name, true, 120);

            // The ID is lowercased before it is matched and stored. Login lowercases what is typed
            // as well, so "Ravi.K" and "ravi.k" are the same login.
            string loginId = check.Text("login_id", "Login ID", input.LoginId, true, 60).ToLowerInvariant();
            if (!LoginIdPattern.IsMatch(loginId))
            {
                throw check.Fail("login_id", "Login ID must be 3 to 60 letters or digits"
                    + " (dots, dashes and @ are allowed), with no spaces.", ErrorKind.Invalid);
            }

            string mobile = check.Mobile("mobile", "Mobile number", input.Mobile, false);
            string password = check.Password("password", "Password", input.Password);

            try
            {
                // The login ID goes into the email column. The privacy columns are left NULL, so
                // PrivacyCurrent is false for a new staff login until that person calls
                // AcceptPrivacy.
                return app.Db.Insert(
                    "INSERT INTO users (name, email, mobile, password_hash, role, created_at,"
                    + " privacy_version, privacy_accepted_at)"
                    + " VALUES (?, ?, ?, ?, 'staff', ?, NULL, NULL)",
                    new object[] { name, loginId, mobile, HashPassword(password), app.Now });
            }
            catch (SqliteException error) when (error.IsUniqueViolation)
            {
                // A unique violation here is taken to mean the email column already holds this
                // login ID, and it is reported against the login_id field.
                throw check.Fail("login_id", "Someone already logs in with this ID.", ErrorKind.Conflict);
            }
        }

        /// <summary>Switch a login on or off.</summary>
        public void SetStaffActive(long id, bool active)
        {
            app.RequireOwner();
            // Throws if the id does not exist or belongs to the owner, so the owner's login can
            // never be switched off this way.
            Staff(id);
            app.Db.Execute("UPDATE users SET is_active = ? WHERE id = ?", new object[] { active, id });
        }

        /// <summary>The owner's way back when a staff member has forgotten
        /// their password.</summary>
        public void ResetStaffPassword(long id, string newPassword)
        {
            app.RequireOwner();
            // Same guard as SetStaffActive: the owner's own password cannot be reset through this
            // path.
            Staff(id);
            string password = new Check("").Password("password", "New password", newPassword);
            app.Db.Execute("UPDATE users SET password_hash = ? WHERE id = ?", new object[] { HashPassword(password), id });
        }

        /// <summary>
        /// A guard used only for its exceptions: NotFound when no row matches, and Conflict when
        /// the row is the owner's.
        /// </summary>
        private void Staff(long id)
        {
            Row row = app.Db.QueryOne("SELECT role FROM users WHERE id = ?", new object[] { id });
            if (row == null)
            {
                throw AppException.NotFound("That login was not found.");
            }
            if (row.Text("role") == OwnerRole)
            {
                throw AppException.Conflict("The owner's login cannot be changed here.", null);
            }
        }

        // ---- Recovery key ----------------------------------------------------

        /// <summary>Make a new key and retire the old one — which is also how a
        /// lost one is given up on. It is returned once, to be written down:
        /// it is stored hashed, so it cannot be looked up afterwards.</summary>
        public string CreateRecoveryKey()
        {
            // Only a signed-in owner can make a key. It is stored on that owner's own row.
            UserInfo owner = app.RequireOwner();
            byte[] raw = new byte[SaltBytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(raw);
            }
            StringBuilder key = new StringBuilder();
            // Each of the 16 random bytes picks one of the 32 alphabet characters. 256 is a
            // multiple of 32, so every character is equally likely. A dash goes before positions
            // 4, 8 and 12, which gives four groups of four, 19 characters in all.
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && i % 4 == 0)
                {
                    key.Append('-');
                }
                key.Append(KeyAlphabet[raw[i] % KeyAlphabet.Length]);
            }
            // The normalised form is hashed, without dashes, so a later entry is compared after
            // the same NormaliseKey step. Writing a new key also clears the failure count and any
            // lock, so a fresh key ends a lockout.
            app.Db.Execute("UPDATE users SET recovery_hash = ?, failed_resets = 0,"
                + " reset_locked_until = NULL WHERE id = ?",
                new object[] { HashPassword(NormaliseKey(key.ToString())), owner.Id });
            // This is the only time the plain key leaves the method. Only its hash is kept.
            return key.ToString();
        }

        public bool HasRecoveryKey()
        {
            UserInfo owner = app.RequireOwner();
            // ScalarString gives null when recovery_hash is NULL, which is how "no key" is read.
            return app.Db.ScalarString("SELECT recovery_hash FROM users WHERE id = ?",
                new object[] { owner.Id }) != null;
        }

        /// <summary>Set a new password with the recovery key. This is the
        /// owner's way back in.</summary>
        public void ResetPasswordWithKey(RecoveryInput input)
        {
            // No RequireUser or RequireOwner call here: this path is meant for someone who cannot
            // log in.
            input = input ?? new RecoveryInput();
            Check check = new Check("");
            string loginId = check.Text("login_id", "Email ID", input.LoginId, true, 254).ToLowerInvariant();
            // Spaces, dashes and letter case are removed before checking. The 40-character limit
            // applies to the raw text, dashes included.
            string key = NormaliseKey(check.Text("key", "Recovery key", input.Key, true, 40));
            string password = check.Password("new_password", "New password", input.NewPassword);
            if (input.ConfirmPassword != password)
            {
                throw check.Fail("confirm_password", "Passwords do not match.", ErrorKind.Invalid);
            }

            // Only an owner has a key, so the user is found by email alone.
            Row row = app.Db.QueryOne(
                "SELECT id, recovery_hash, failed_resets, reset_locked_until FROM users WHERE email = ? AND is_active = 1",
                new object[] { loginId });
            // An unknown or switched-off login, or one without a key, gets the same message as a
            // wrong key. The caller cannot tell which it was, and no try is counted.
            if (row == null || row.IsNull("recovery_hash"))
            {
                throw check.Fail("key", "The email ID or the recovery key is not right.", ErrorKind.Invalid);
            }
            long id = row.Long("id");

            // The lock is checked before the key is verified, so while it lasts even the right key
            // is refused. The check compares stamp strings ordinally, which needs app.Now and
            // Dates.Stamp to share one fixed-width, sortable format.
            string lockedUntil = row.Str("reset_locked_until");
            if (lockedUntil != null && string.CompareOrdinal(lockedUntil, app.Now) > 0)
            {
                throw check.Fail("key", "Too many wrong tries. Try again after " + Dates.PrettyStamp(lockedUntil) + ".", ErrorKind.Conflict);
            }

            if (!VerifyPassword(key, row.Str("recovery_hash")))
            {
                // Example: with failed_resets at 4, one more wrong key makes tries 5. That reaches
                // MaxResetTries, so the lock is set for ResetLockMinutes and the counter goes back
                // to 0. After the lock ends, the owner gets 5 more tries.
                int tries = row.Int("failed_resets") + 1;
                if (tries >= MaxResetTries)
                {
                    app.Db.Execute("UPDATE users SET failed_resets = 0, reset_locked_until = ? WHERE id = ?",
                        new object[] { Dates.Stamp(app.Clock.Now.AddMinutes(ResetLockMinutes)), id });
                }
                else
                {
                    app.Db.Execute("UPDATE users SET failed_resets = ? WHERE id = ?", new object[] { tries, id });
                }
                throw check.Fail("key", "The email ID or the recovery key is not right.", ErrorKind.Invalid);
            }

            // Success clears the counter and the lock, so earlier misses do not carry over. The
            // recovery key itself is left in place.
            app.Db.Execute("UPDATE users SET password_hash = ?, failed_resets = 0, reset_locked_until = NULL WHERE id = ?",
                new object[] { HashPassword(password), id });
        }

        /// <summary>The key is written out in groups of four to be read aloud;
        /// strip the spaces and dashes, and tidy the letters.</summary>
        private static string NormaliseKey(string key)
        {
            // Keeps only letters and digits after uppercasing. For example, "abcd-efgh jkmn"
            // becomes "ABCDEFGHJKMN".
            StringBuilder letters = new StringBuilder();
            string upper = (key ?? "").ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char ch = upper[i];
                if (char.IsLetterOrDigit(ch))
                {
                    letters.Append(ch);
                }
            }
            return letters.ToString();
        }

        // ---- Session ---------------------------------------------------------

        public SessionStatus Status()
        {
            // The store row always has id 1, as inserted by Setup. Whether that row exists is what
            // marks setup as done, and the logo is only tested for presence, not read.
            Row store = app.Db.QueryOne("SELECT store_name, logo IS NOT NULL AS has_logo FROM store WHERE id = 1", new object[0]);
            SessionStatus status = new SessionStatus
            {
                SetupDone = store != null,
                StoreName = store?.Text("store_name"),
                HasLogo = store != null && store.Bool("has_logo"),
                User = app.CurrentUser,
            };
            if (app.CurrentUser != null)
            {
                // Counted for every login, not just the owner's.
                app.Requests.ExpireOverdue();
                // The count is taken after ExpireOverdue has run, so it reflects that pass.
                status.PendingRequests = (int)app.Db.ScalarLong(
                    "SELECT COUNT(*) FROM medicine_requests WHERE status = ?", new object[] { "pending" });
            }
            return status;
        }

        // ---- Setup -----------------------------------------------------------

        public UserInfo Setup(SetupInput input)
        {
            // Every field is validated before anything is written. The first failure throws, and
            // no store or owner row is created.
            input = input ?? new SetupInput();
            Check check = new Check("");
            string name = check.Text("name", "Name", input.Name, true, 120);
            string mobile = check.Mobile("mobile", "Mobile number", input.Mobile, true);
            string email = check.Email("email", "Email ID", input.Email, true);
            string storeName = check.Text("store_name", "Store name", input.StoreName, true, 120);
            string gstNumber = check.Gstin("gst_number", "GST number", input.GstNumber, true);
            string address = check.Text("address", "Store address", input.Address, true, 500);
            string pciRegNumber = check.Text("pci_reg_number", "PCI registration number", input.PciRegNumber, false, 60);
            string licenceNumber = check.Text("licence_number", "Licence number", input.LicenceNumber, true, 120);
            ImageData licencePhoto = check.Image("licence_photo", "Licence photo", input.LicencePhoto, true);
            ImageData logo = check.Image("logo", "Store logo", input.Logo, false);
            GeoLocation location = StoreService.CheckLocation(check, "location", input.Location);
            ImageData photo = check.Image("photo", "Profile photo", input.Photo, false);
            string password = check.Password("password", "Password", input.Password);
            // Compared after Check.Password, so the confirmation must equal the value Password
            // returned.
            if (input.ConfirmPassword != password)
            {
                throw check.Fail("confirm_password", "Passwords do not match.", ErrorKind.Invalid);
            }
            if (!input.AcceptPrivacy)
            {
                throw check.Fail("accept_privacy", "Please read and accept the Privacy Policy and Terms of Use to continue.", ErrorKind.Invalid);
            }
            int shelfCount = StoreService.ParseShelfCount(check, input.ShelfCount);

            // The hash and the timestamp are worked out before the transaction opens, so the slow
            // PBKDF2 step does not run inside it. The same timestamp is used for created_at,
            // location_recorded_at and privacy_accepted_at.
            string passwordHash = HashPassword(password);
            string created = app.Now;
            Db db = app.Db;

            long ownerId = db.InTransaction(new Func<long>(() =>
            {
                // Checked inside the transaction, so a second Setup meets the first one's store
                // row and is refused with "already registered".
                if (db.QueryOne("SELECT 1 FROM store", new object[0]) != null)
                {
                    throw AppException.Conflict("This store is already registered. Please log in.", null);
                }
                // The id is fixed at 1 to match the Status query. location_recorded_at is filled
                // only when a location was given; otherwise it is NULL, like the latitude and
                // longitude.
                db.Execute(
                    "INSERT INTO store (id, store_name, gst_number, address, pci_reg_number, licence_number,"
                    + " licence_photo, licence_photo_type, logo, logo_type,"
                    + " latitude, longitude, location_accuracy_m, location_recorded_at, created_at)"
                    + " VALUES (1, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    new object[]
                    {
                        storeName, gstNumber, address, pciRegNumber, licenceNumber,
                        licencePhoto.Bytes, licencePhoto.Mime,
                        logo?.Bytes, logo?.Mime,
                        location?.Latitude, location?.Longitude, location?.AccuracyMeters,
                        location != null ? created : (object)null,
                        created,
                    });
                try
                {
                    // The owner accepted the notice on this form, so the current privacy version
                    // is recorded now. It is the same version string that AcceptPrivacy writes and
                    // PrivacyCurrent compares against.
                    return db.Insert(
                        "INSERT INTO users (name, email, mobile, password_hash, role, created_at,"
                        + " photo, photo_type, privacy_version, privacy_accepted_at)"
                        + " VALUES (?, ?, ?, ?, 'owner', ?, ?, ?, ?, ?)",
                        new object[]
                        {
                            name, email, mobile, passwordHash, created,
                            photo?.Bytes, photo?.Mime, "2026-11", created,
                        });
                }
                catch (SqliteException error) when (error.IsUniqueViolation)
                {
                    // The only unique column written here is email, so a duplicate is reported
                    // against that field.
                    throw check.Fail("email", "An account with this email already exists.", ErrorKind.Conflict);
                }
            }));

            // Runs after the transaction returns, and only for a positive count. A zero from
            // ParseShelfCount saves nothing.
            if (shelfCount > 0)
            {
                app.Store.SaveShelfCount(shelfCount);
            }

            // Setup ends with the new owner signed in, reloaded from the database by its id.
            app.CurrentUser = LoadUser(ownerId);
            return app.CurrentUser;
        }

        // ---- Login -----------------------------------------------------------

        public UserInfo Login(string email, string password)
        {
            Check check = new Check("");
            // The same lowercasing as AddStaff and UpdateProfile, so staff login IDs and owner
            // emails match however they were typed.
            string loginId = check.Text("email", "Email ID", email, true, 254).ToLowerInvariant();
            if (string.IsNullOrEmpty(password))
            {
                throw check.Fail("password", "Password is required.", ErrorKind.Invalid);
            }
            Row row = app.Db.QueryOne(
                "SELECT id, name, email, mobile, role, password_hash, is_active FROM users WHERE email = ?",
                new object[] { loginId });
            // An unknown login and a wrong password get the same message. VerifyPassword also
            // returns false for an empty or badly formed stored hash.
            if (row == null || !VerifyPassword(password, row.Str("password_hash")))
            {
                throw check.Fail("password", "Incorrect email ID or password.", ErrorKind.Invalid);
            }
            // Checked only after the password matches, so the "switched off" message reaches only
            // someone who knew the password.
            if (!row.Bool("is_active"))
            {
                throw check.Fail("password", "This login has been switched off. Ask the store's owner.", ErrorKind.Invalid);
            }
            app.CurrentUser = UserInfo.FromRow(row);
            return app.CurrentUser;
        }

        // ---- Profile photo ---------------------------------------------------

        /// <summary>The signed-in account's profile photo, or null if none is set.</summary>
        public ImageData GetPhoto()
        {
            // Each account reads only its own photo. RequireUser supplies the id.
            UserInfo user = app.RequireUser();
            Row row = app.Db.QueryOne("SELECT photo, photo_type FROM users WHERE id = ?", new object[] { user.Id });
            if (row == null || row.IsNull("photo"))
            {
                return null;
            }
            string mime = row.Str("photo_type");
            // The file name follows the stored type: image/png gives photo.png, and any other
            // type, including a NULL type, gives photo.jpg.
            return new ImageData { Bytes = row.Blob("photo"), Mime = mime, FileName = mime == "image/png" ? "photo.png" : "photo.jpg" };
        }

        public void SetPhoto(ImageData photo)
        {
            UserInfo user = app.RequireUser();
            // The image is validated with the required flag set, and the checked result is what
            // gets stored, not the raw input.
            ImageData stored = new Check("").Image("photo", "Profile photo", photo, true);
            app.Db.Execute("UPDATE users SET photo = ?, photo_type = ? WHERE id = ?",
                new object[] { stored.Bytes, stored.Mime, user.Id });
        }

        // ---- Privacy notice --------------------------------------------------

        /// <summary>When the signed-in account last accepted the privacy notice,
        /// or null if it never has.</summary>
        public string PrivacyAcceptedAt()
        {
            UserInfo user = app.RequireUser();
            return app.Db.ScalarString("SELECT privacy_accepted_at FROM users WHERE id = ?", new object[] { user.Id });
        }

        /// <summary>The version of the privacy notice the signed-in account last
        /// accepted — or "" if none.</summary>
        public string PrivacyAcceptedVersion()
        {
            UserInfo user = app.RequireUser();
            // A NULL column becomes "", so callers always get a string. A staff login that has
            // never accepted reads as "".
            return app.Db.ScalarString("SELECT privacy_version FROM users WHERE id = ?", new object[] { user.Id }) ?? "";
        }

        /// <summary>Is the signed-in account's record of the notice the current
        /// one? True when nobody is logged in.</summary>
        public bool PrivacyCurrent()
        {
            // When nobody is signed in, this returns true before PrivacyAcceptedVersion is called,
            // because that method starts with RequireUser.
            return app.CurrentUser == null || this.PrivacyAcceptedVersion() == "2026-11";
        }

        /// <summary>Record that the signed-in account has read and accepted the
        /// current notice.</summary>
        public void AcceptPrivacy()
        {
            UserInfo user = app.RequireUser();
            // Writes the same version string that PrivacyCurrent checks for, with the current time
            // as the acceptance time.
            app.Db.Execute("UPDATE users SET privacy_version = ?, privacy_accepted_at = ? WHERE id = ?",
                new object[] { "2026-11", app.Now, user.Id });
        }

        // ---- Sessions --------------------------------------------------------

        public void Logout()
        {
            // Signing out only clears the in-memory user. Nothing is written to the database.
            app.CurrentUser = null;
        }

        /// <summary>Check the signed-in account's password.</summary>
        public void ConfirmPassword(string password, string field = "password")
        {
            UserInfo user = app.RequireUser();
            string stored = app.Db.ScalarString("SELECT password_hash FROM users WHERE id = ?", new object[] { user.Id });
            // A missing row, an empty password or a mismatch all give the same error. The field
            // argument lets callers attach it to their own form field, as UpdateProfile does with
            // "current_password".
            if (stored == null || string.IsNullOrEmpty(password) || !VerifyPassword(password, stored))
            {
                throw new AppException("The password is not right.", field, ErrorKind.Invalid);
            }
        }

        // ---- Profile ---------------------------------------------------------

        public UserInfo UpdateProfile(ProfileInput input)
        {
            UserInfo user = app.RequireUser();
            input = input ?? new ProfileInput();
            Check check = new Check("");
            string name = check.Text("name", "Name", input.Name, true, 120);

            // Only the owner's login is an email address; a staff Login ID
            // stays as it was given.
            string email = user.IsOwner
                ? check.Email("email", "Email ID", input.Email, true).ToLowerInvariant()
                : user.Email;

            // Staff may leave the mobile blank, and it is stored as "". The owner must always give
            // a valid number.
            string mobile = string.IsNullOrWhiteSpace(input.Mobile) && !user.IsOwner
                ? ""
                : check.Mobile("mobile", "Mobile number", input.Mobile, true);

            // The password is confirmed after the fields are validated and before anything is
            // written. A wrong password leaves the row unchanged.
            ConfirmPassword(input.CurrentPassword, "current_password");

            try
            {
                // The unique violation can only come from the owner changing to an email another
                // login already uses. A staff login keeps its own value, which cannot collide.
                app.Db.Execute("UPDATE users SET name = ?, email = ?, mobile = ? WHERE id = ?",
                    new object[] { name, email, mobile, user.Id });
            }
            catch (SqliteException error) when (error.IsUniqueViolation)
            {
                throw check.Fail("email", "Someone already logs in with this email ID.", ErrorKind.Conflict);
            }

            // Reloaded so that app.CurrentUser shows the new name, email and mobile.
            app.CurrentUser = LoadUser(user.Id);
            return app.CurrentUser;
        }

        public void ChangePassword(PasswordChangeInput input)
        {
            UserInfo user = app.RequireUser();
            input = input ?? new PasswordChangeInput();
            Check check = new Check("");
            string stored = app.Db.ScalarString("SELECT password_hash FROM users WHERE id = ?", new object[] { user.Id });
            if (stored == null)
            {
                // RequireUser ruled out "nobody's logged in" above, so this is
                // an account that's gone since. Clear it.
                app.CurrentUser = null;
                throw new AppException("Please log in to continue.", null, ErrorKind.Unauthorized);
            }
            // The current password is checked before the new one is validated, so a wrong current
            // password is reported first.
            if (input.CurrentPassword == null || !VerifyPassword(input.CurrentPassword, stored))
            {
                throw check.Fail("current_password", "Current password is incorrect.", ErrorKind.Invalid);
            }
            string password = check.Password("new_password", "New password", input.NewPassword);
            if (input.ConfirmPassword != password)
            {
                throw check.Fail("confirm_password", "Passwords do not match.", ErrorKind.Invalid);
            }
            // Only the hash changes. The user stays signed in, and the recovery key and failure
            // counter are untouched.
            app.Db.Execute("UPDATE users SET password_hash = ? WHERE id = ?", new object[] { HashPassword(password), user.Id });
        }

        // ---- Password hashing ------------------------------------------------

        /// <summary>Hash a password. Stored:  pbkdf2_sha256$<iterations>$<salt_hex>$<hash_hex>.</summary>
        public static string HashPassword(string password)
        {
            // Example output: "pbkdf2_sha256$120000$" followed by 32 hex digits of salt, a "$",
            // and 64 hex digits of digest. These are the four parts VerifyPassword splits on.
            if (password == null) { throw new ArgumentNullException("password"); }
            byte[] salt = new byte[SaltBytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            // The password is encoded as UTF-8 here and again in VerifyPassword, so non-ASCII
            // passwords hash the same way both times.
            byte[] digest = Pbkdf2Sha256(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, DigestBytes);
            return HashScheme + "$" + Pbkdf2Iterations.ToString(CultureInfo.InvariantCulture) + "$" + ToHex(salt) + "$" + ToHex(digest);
        }

        public static bool VerifyPassword(string password, string stored)
        {
            // Every malformed input gives false instead of throwing, so callers only need to
            // handle a plain mismatch.
            if (password == null || string.IsNullOrEmpty(stored))
            {
                return false;
            }
            string[] parts = stored.Split('$');
            if (parts.Length != 4 || parts[0] != HashScheme)
            {
                return false;
            }
            int iterations;
            // NumberStyles.None rejects signs, spaces and separators, and zero is refused. The
            // iteration count is always taken from the stored string.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations < 1)
            {
                return false;
            }
            byte[] salt = FromHex(parts[2]);
            if (salt == null)
            {
                return false;
            }
            byte[] actual = Pbkdf2Sha256(Encoding.UTF8.GetBytes(password), salt, iterations, DigestBytes);
            // The fresh digest is turned into lowercase hex and compared with the stored text. A
            // stored digest of the wrong length fails at once in FixedTimeEquals.
            return FixedTimeEquals(ToHex(actual), parts[3]);
        }

        /// <summary>
        /// A hand-written PBKDF2 with HMAC-SHA256: the password is the HMAC key, and each block
        /// starts from the salt followed by a 4-byte block counter.
        /// </summary>
        internal static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int iterations, int length)
        {
            if (password == null) { throw new ArgumentNullException("password"); }
            if (salt == null) { throw new ArgumentNullException("salt"); }
            if (iterations < 1) { throw new ArgumentOutOfRangeException("iterations"); }
            if (length < 1) { throw new ArgumentOutOfRangeException("length"); }

            byte[] derived = new byte[length];
            byte[] block = new byte[salt.Length + 4];
            Buffer.BlockCopy(salt, 0, block, 0, salt.Length);

            using (HMACSHA256 mac = new HMACSHA256(password))
            {
                // Rounds up to whole blocks. For length 32 there is one block; for length 40 there
                // are two, and only 8 bytes of the second block are copied.
                int blocks = (length + DigestBytes - 1) / DigestBytes;
                for (int blockIndex = 1; blockIndex <= blocks; blockIndex++)
                {
                    // block = INT(counter), big-endian
                    block[salt.Length] = (byte)(blockIndex >> 24);
                    block[salt.Length + 1] = (byte)(blockIndex >> 16);
                    block[salt.Length + 2] = (byte)(blockIndex >> 8);
                    block[salt.Length + 3] = (byte)blockIndex;

                    // U1 = HMAC(salt || counter). Each later U is the HMAC of the one before it,
                    // and T is the XOR of all of them, so iterations = 1 leaves T equal to U1.
                    byte[] u = mac.ComputeHash(block);
                    byte[] t = (byte[])u.Clone();
                    for (int iteration = 1; iteration < iterations; iteration++)
                    {
                        u = mac.ComputeHash(u);
                        for (int i = 0; i < t.Length; i++)
                        {
                            t[i] ^= u[i];
                        }
                    }
                    int offset = (blockIndex - 1) * DigestBytes;
                    // Math.Min trims the last block. With length 40, the second block has offset
                    // 32 and copies 40 − 32 = 8 bytes.
                    Buffer.BlockCopy(t, 0, derived, offset, Math.Min(DigestBytes, length - offset));
                }
            }
            return derived;
        }

        // ---- Helpers ---------------------------------------------------------

        private UserInfo LoadUser(long id)
        {
            // Returns null when the row is gone, and callers store that straight into CurrentUser.
            Row row = app.Db.QueryOne("SELECT id, name, email, mobile, role FROM users WHERE id = ?", new object[] { id });
            return row == null ? null : UserInfo.FromRow(row);
        }

        /// <summary>Compare two hex strings in time independent of where they
        /// first differ.</summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            // Only the lengths are compared up front. Stored digests are always 64 hex characters,
            // so an early return reveals nothing beyond that.
            if (a.Length != b.Length) { return false; }
            int difference = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // Differences are ORed together instead of stopping at the first mismatch, so
                // every character is always visited.
                difference |= a[i] ^ b[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Two lowercase digits per byte, the same case that FixedTimeEquals compares against.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>Null for anything that isn't a run of hex pairs.</summary>
        private static byte[] FromHex(string hex)
        {
            // An odd length cannot be split into pairs. An empty string gives an empty array, not
            // null.
            if (hex.Length % 2 != 0) { return null; }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int high = HexValue(hex[2 * i]);
                int low = HexValue(hex[2 * i + 1]);
                // Any character outside 0-9, a-f or A-F makes the whole string invalid.
                if (high < 0 || low < 0) { return null; }
                bytes[i] = (byte)((high << 4) | low);
            }
            return bytes;
        }

        /// <summary>
        /// Gives 0 to 15 for a hex digit in either case, and -1 otherwise, which FromHex treats as
        /// invalid.
        /// </summary>
        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') { return c - '0'; }
            if (c >= 'a' && c <= 'f') { return c - 'a' + 10; }
            if (c >= 'A' && c <= 'F') { return c - 'A' + 10; }
            return -1;
        }
    }
}
