/*
 * Reads and writes the single store row with id 1: legal details, location and two images, plus a
 * shelf count kept in settings. Every change needs the owner. Update and SetLocation return the
 * profile re-read through Get, which also fills in the first owner account's name, email and
 * mobile.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    // Store identity — legal fields, shelves, and profile.
    public sealed class StoreService
    {
        // The columns a store profile is read from.
        private const string ProfileColumns =
            @"store_name, gst_number, address, pci_reg_number, licence_number,
              latitude, longitude, location_accuracy_m, location_recorded_at, near_expiry_days, created_at,
              logo IS NOT NULL AS has_logo, licence_photo IS NOT NULL AS has_licence_photo";
        /// <summary>
        /// Message used when the store row does not exist yet, both by Get and by image writes.
        /// </summary>
        private const string NotSetUp = "Store is not set up yet.";

        private readonly AppServices app;
        public const int MaxShelves = 500;
        private const string ShelfCountKey = "shelf_count";

        internal StoreService(AppServices app) { this.app = app; }

        #region Profile

        /// <summary>
        /// Fails with not-found when the store row is missing; a missing owner account only leaves
        /// the owner fields unset.
        /// </summary>
        public StoreProfile Get()
        {
            var row = app.Db.QueryOne(
                @"SELECT " + ProfileColumns +
                " FROM store WHERE id = 1");
            if (row == null) throw AppException.NotFound(NotSetUp);
            var profile = StoreProfile.FromRow(row);

            // The owner's account, when there is one.
            var owner = app.Db.QueryOne(
                "SELECT name, email, mobile FROM users WHERE role = 'owner' ORDER BY id LIMIT 1");
            // When there are several owners, the one with the lowest id is used.
            if (owner != null)
            {
                profile.OwnerName = owner.Text("name");
                profile.OwnerEmail = owner.Text("email");
                profile.OwnerMobile = owner.Text("mobile");
            }
            return profile;
        }
        #endregion

        #region Shelves
        // How many shelves the shop has; zero when it was never set.

        public int ShelfCount
        {
            get
            {
                int count;
                // An unset, non-numeric, zero or negative setting reads as 0, and "800" reads as
                // 500 after the cap below.
                if (!int.TryParse(app.Setting(ShelfCountKey), out count) || count <= 0) return 0;
                return Math.Min(count, MaxShelves);   // a stray large number is capped
            }
        }

        // Names on demand rather than one settings row apiece.
        public List<string> ShelfNames()
        {
            var names = new List<string>();
            int count = ShelfCount;
            // Names run from Shelf 1 to Shelf n: a count of 3 gives Shelf 1, Shelf 2 and Shelf 3,
            // and 0 gives an empty list.
            for (int i = 1; i <= count; i++) names.Add("Shelf " + i);
            return names;
        }

        /// <summary>
        /// The text is validated to a number from 0 through MaxShelves, and that parsed number is
        /// what gets saved.
        /// </summary>
        public void SetShelfCount(string count)
        { app.RequireOwner(); app.SetSetting(ShelfCountKey, ParseShelfCount(new Check(""), count).ToString()); }

        internal static int ParseShelfCount(Check check, string count)
        { return check.Integer(ShelfCountKey, "Number of shelves", count, false, 0, 0, MaxShelves); }

        /// <summary>
        /// Writes with no owner check and no range check, so callers must pass a count that is
        /// already validated.
        /// </summary>
        internal void SaveShelfCount(int count) { app.SetSetting(ShelfCountKey, count.ToString()); }
        #endregion

        #region Details and images
        public StoreProfile Update(StoreUpdateInput input)
        {
            // Owner only. All fields are written together, so the caller must send every value,
            // not just the changed ones.
            app.RequireOwner();
            input = input ?? new StoreUpdateInput();
            var check = new Check("");
            string name = check.Text("store_name", "Store name", input.StoreName, true, 120);
            string gstin = check.Gstin("gst_number", "GST number", input.GstNumber, true);
            string address = check.Text("address", "Store address", input.Address, true, MaxShelves);
            string pci = check.Text("pci_reg_number", "PCI registration number", input.PciRegNumber, false, 60);
            string licence = check.Text("licence_number", "Licence number", input.LicenceNumber, true, 120);
            // The near-expiry warning is required and is checked against the bounds 7 and 365
            // passed here.
            int nearExpiryDays = check.Integer("near_expiry_days", "Near-expiry warning",
                                               input.NearExpiryDays, true, 0, 7, 365);
            app.Db.Execute(
                @"UPDATE store SET store_name = ?, gst_number = ?, address = ?, pci_reg_number = ?,
                                   licence_number = ?, near_expiry_days = ?
                   WHERE id = 1",
                name, gstin, address, pci, licence, nearExpiryDays);
            // Re-reads the row so the caller sees the stored values along with the owner fields.
            return Get();
        }

        /// <summary>
        /// Returns null when no logo is stored.
        /// </summary>
        public ImageData GetLogo()
        { return ReadImage("logo", "logo_type", "logo"); }

        public void SetLogo(ImageData logo)
        {
            app.RequireOwner();
            var value = new Check("").Image("logo", "Store logo", logo, true);
            // The image is validated before the write; WriteImage then fails with not-found if
            // there is no store row.
            WriteImage("UPDATE store SET logo = ?, logo_type = ? WHERE id = 1", value);
        }

        /// <summary>
        /// Unlike the logo, the licence photo needs a signed-in user.
        /// </summary>
        public ImageData GetLicencePhoto()
        { app.RequireUser(); return ReadImage("licence_photo", "licence_photo_type", "licence"); }

        public void SetLicencePhoto(ImageData photo)
        {
            app.RequireOwner();
            var value = new Check("").Image("licence_photo", "Licence photo", photo, true);
            WriteImage("UPDATE store SET licence_photo = ?, licence_photo_type = ? WHERE id = 1", value);
        }

        public StoreProfile SetLocation(GeoLocation location)
        {
            app.RequireOwner();
            var check = new Check("");
            var value = CheckLocation(check, "location", location);
            // CheckLocation returns null for an absent location, which this method turns into a
            // required-field error.
            if (value == null) throw check.Fail("location", "Location is required.");
            // The recorded time is this computer's own current time, not anything sent with the
            // location.
            app.Db.Execute(
                @"UPDATE store SET latitude = ?, longitude = ?, location_accuracy_m = ?, location_recorded_at = ?
                   WHERE id = 1",
                value.Latitude, value.Longitude, value.AccuracyMeters, app.Now);
            return Get();
        }

        // Absent, present, or a problem — a missing accuracy is fine, one that
        // is not a finite number is not.
        internal static GeoLocation CheckLocation(Check check, string field, GeoLocation value)
        {
            // check.Location produces the coordinates, and only the optional accuracy is
            // re-checked here. An accuracy of NaN or infinity fails, while a missing one passes.
            var location = check.Location(field, value);
            if (location == null) return null;
            if (location.AccuracyMeters.HasValue &&
                (double.IsNaN(location.AccuracyMeters.Value) || double.IsInfinity(location.AccuracyMeters.Value)))
                throw check.Fail(field, "Location is not valid.");
            return location;
        }

        private ImageData ReadImage(string column, string typeColumn, string baseName)
        {
            var row = app.Db.QueryOne("SELECT " + column + " AS data, " + typeColumn + " AS mime FROM store WHERE id = 1");
            // A missing store row and a store with no picture both give null.
            if (row == null || row.IsNull("data")) return null;
            // A picture saved without a type still says what it is.
            string mime = row.Str("mime") ?? Check.DetectImageType(row.Blob("data"));
            // The file name follows the type: image/jpeg gives logo.jpg, and any other type gives
            // a .png name.
            return new ImageData { Bytes = row.Blob("data"), Mime = mime,
                                   FileName = baseName + (mime == "image/jpeg" ? ".jpg" : ".png") };
        }

        /// <summary>
        /// Bytes and type are bound as the first and second parameters, so the SQL must name the
        /// image column before the type column.
        /// </summary>
        private void WriteImage(string sql, ImageData image)
        {
            // No row updated means there is no store to update.
            if (app.Db.Execute(sql, image.Bytes, image.Mime) == 0)
                throw AppException.NotFound(NotSetUp);
        }
        #endregion
    }
}
