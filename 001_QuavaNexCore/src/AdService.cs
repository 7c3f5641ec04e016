/*
 * Keeps the house adverts the owner sends from the portal in the platform_ads table. The cloud link
 * clears the held advert and receives the new one; the dashboard reads the one in force today and
 * its picture. Adverts are read-only on the desk.
 */

namespace QuavaNex.Core
{
    /// <summary>
    /// The adverts held on this desk (platform_ads), in the same receive-and-read pattern as
    /// UpdateService.
    /// </summary>
    public sealed class AdService
    {
        private readonly AppServices app;

        internal AdService(AppServices app)
        {
            this.app = app;
        }

        /// <summary>
        /// Stores one advert as received now; blank start or end days are kept unset. Returns its id.
        /// </summary>
        public long Receive(AdInput input)
        {
            input = input ?? new AdInput();
            Check check = new Check("");
            string title = check.Text("title", "Title", input.Title, true, 200);
            string body = check.Text("body", "Text", input.Body, false, 2000);
            byte[] image = input.Image != null && input.Image.Bytes != null && input.Image.Bytes.Length > 0 ? input.Image.Bytes : null;
            return app.Db.Insert(
                "INSERT INTO platform_ads (title, body, link_url, link_label, image, image_type, starts_on, ends_on, received_at)"
                + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                title, body, input.LinkUrl ?? "", input.LinkLabel ?? "", image, image == null ? null : input.Image.Mime,
                string.IsNullOrEmpty(input.StartsOn) ? null : input.StartsOn,
                string.IsNullOrEmpty(input.EndsOn) ? null : input.EndsOn, app.Now);
        }

        /// <summary>Removes every advert held.</summary>
        public void Clear()
        {
            app.Db.Execute("DELETE FROM platform_ads");
        }

        /// <summary>
        /// The newest advert whose days include today, or null when none is in force.
        /// </summary>
        public Ad Current()
        {
            string today = app.Today;
            Row row = app.Db.QueryOne(
                "SELECT id, title, body, link_url, link_label, image IS NOT NULL AS has_image, starts_on, ends_on, received_at"
                + " FROM platform_ads WHERE (starts_on IS NULL OR starts_on = '' OR starts_on <= ?)"
                + " AND (ends_on IS NULL OR ends_on = '' OR ends_on >= ?) ORDER BY received_at DESC, id DESC LIMIT 1",
                today, today);
            return row == null ? null : Ad.FromRow(row);
        }

        /// <summary>The advert's picture, or null when it has none.</summary>
        public ImageData GetImage(long id)
        {
            Row row = app.Db.QueryOne("SELECT image, image_type FROM platform_ads WHERE id = ? AND image IS NOT NULL", id);
            if (row == null) return null;
            return new ImageData { Bytes = row.Blob("image"), Mime = row.Text("image_type"), FileName = "ad" };
        }
    }
}
