/*
 * Settings' own cards (SettingsScreen) as a user works them on the player: the owner of the demo
 * store logs in, opens one card of Settings and does its job there (text size and scrolling speed,
 * the store profile and shelves, logo and licence photo, the store's location, the account, the
 * policy); the test then reads what the program showed, or opens the store the run left.
 */
using System;
using System.IO;
using System.Linq;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    /// <summary>
    /// Drives single Settings cards on the player as the demo store's owner. InCard builds one
    /// command list (login, the jump to the card, then the test's own commands) and PlayerRun.Run
    /// adds the final quit, so each test gets one PlayerRun. Tests then read the printed Output or
    /// open the store the run left in its HOME. Two tests pass one run's HOME to a second run, so
    /// the second run starts from what the first one saved. Png writes image files into the HOME,
    /// and a command that opens a file dialog takes the typed path as its next command line.
    /// </summary>
    public class SettingsCardJobsTests
    {
        /// <summary>Logs the demo store's owner in, opens Settings at one card and types the
        /// commands there.</summary>
        static PlayerRun InCard(string home, string card, params string[] commands)
        {
            // A null home makes a new HOME. The one-second wait gives Settings time to show the
            // card before the test's commands are typed.
            return PlayerRun.Run(home, "-demo", PlayerRun.DemoLogin("go /settings?section=" + card, "wait 1").Concat(commands).ToArray());
        }

        /// <summary>A PNG of the given size in bytes: a real one, padded at the end.</summary>
        static string Png(string home, string name, int padding)
        {
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
            string path = Path.Combine(home, name);
            // The padding is zero bytes added after the image bytes, so the file grows by exactly
            // that many bytes. Padding 0 leaves the image alone, and 1048576 puts any such file
            // over 1 MB.
            File.WriteAllBytes(path, png.Concat(new byte[padding]).ToArray());
            return path;
        }

        [Fact]
        public void TextSizeAndScrollingSpeedStayChosenOnTheNextStart()
        {
            var first = InCard(null, "Display", "fill Text size = 125%", "fill Scrolling speed = Fast", "wait 1");
            // This run shares the first run's HOME, so the dropdowns show what the first run
            // saved, and "show" prints them.
            var next = InCard(first.Home, "Display", "show");
            Assert.Contains("Dropdown \"Text size\" = 125%", next.Output);
            Assert.Contains("Dropdown \"Scrolling speed\" = Fast", next.Output);
        }

        [Fact]
        public void TheProfileAndShelvesAreSavedAndAnExpiryWarningOutOfRangeIsRefused()
        {
            // The first save, with 400, is refused and "show" prints the error. The expiry warning
            // is then set back to 60 and saved together with the name and shelf count.
            var run = InCard(null, "Store profile", "fill Warn about expiry = 400", "click Save profile", "wait 1", "show",
                "fill Warn about expiry = 60", "fill Store name = Das Medicos Two", "fill Number of shelves = 8", "click Save profile", "wait 1");
            Assert.Contains("Near-expiry warning must be at most 365.", run.Output);
            using var store = run.OpenStore();
            var profile = store.Store.Get();
            Assert.Equal(("Das Medicos Two", 60), (profile.StoreName, profile.NearExpiryDays));
            Assert.Equal("Shelf 8", store.Store.ShelfNames().Last());
        }

        [Fact]
        public void ALogoAndLicencePhotoAreTakenAndAnImageOver1MBOrNotAnImageIsRefused()
        {
            string home = PlayerRun.NewHome();
            // The file named notes.png has a PNG name but text inside, so the refusal has to rest
            // on the file's contents rather than its name.
            string big = Png(home, "big.png", 1048576), logo = Png(home, "logo.png", 0), text = Path.Combine(home, "notes.png");
            File.WriteAllText(text, "not a picture");
            // The same small logo file goes to both the logo and the licence photo, so both are
            // compared with its bytes.
            var run = InCard(home, "Logo and licence", "click Change logo", big, "wait 1", "show", "click Change logo", text, "wait 1", "show",
                "click Change logo", logo, "wait 1", "click Replace photo", logo, "wait 1");
            Assert.Contains("Files larger than 1 MB are not accepted", run.Output);
            Assert.Contains("notes.png is not a PNG or JPG image.", run.Output);
            using var store = run.OpenStore();
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            Assert.Equal(File.ReadAllBytes(logo), store.Store.GetLogo().Bytes);
            Assert.Equal(File.ReadAllBytes(logo), store.Store.GetLicencePhoto().Bytes);
        }

        [Fact]
        public void TheLocationFromTheLocationServiceIsRecorded()
        {
            // The location service reads the variable; the player started next inherits it.
            Environment.SetEnvironmentVariable("QUAVANEX_LOCATION", "-12.5,77.25,8");
            PlayerRun run;
            // The finally clears the variable even if the run throws, so players started later by
            // this test process do not inherit it.
            try { run = InCard(null, "Store location", "click Record current location", "wait 1", "show"); }
            finally { Environment.SetEnvironmentVariable("QUAVANEX_LOCATION", null); }
            // A latitude of -12.5 prints as 12.50000° S, the longitude 77.25 as 77.25000° E, and
            // the third field, 8, as the accuracy in metres.
            Assert.Contains("12.50000° S, 77.25000° E · accurate to about 8 m", run.Output);
            using var store = run.OpenStore();
            var profile = store.Store.Get();
            Assert.Equal((-12.5, 77.25, 8.0), (profile.Latitude.Value, profile.Longitude.Value, profile.LocationAccuracyMeters.Value));
        }

        [Fact]
        public void TheAccountsPhotoDetailsAndPasswordChangeAndAWrongPasswordIsRefused()
        {
            string home = PlayerRun.NewHome();
            string photo = Png(home, "me.png", 0);
            // The first password change gives a wrong current password and is refused. The second
            // uses the real one, and logging in with new-pass-22 proves that change took.
            var run = InCard(home, "Account", "click Change photo", photo, "wait 1",
                "fill Your name = Anita Sharma", "fill Your mobile number = 9876500000", "fill Your password, to confirm = " + DemoData.DemoPassword,
                "click Save my details", "wait 1",
                "fill Current password = not-the-password", "fill New password = new-pass-22", "fill Confirm new password = new-pass-22",
                "click Change password", "wait 1", "show", "fill Current password = " + DemoData.DemoPassword, "click Change password", "wait 1");
            Assert.Contains("Current password is incorrect.", run.Output);
            using var store = run.OpenStore();
            var me = store.Auth.Login(DemoData.DemoEmail, "new-pass-22");
            Assert.Equal(("Anita Sharma", "9876500000"), (me.Name, me.Mobile));
            Assert.Equal(File.ReadAllBytes(photo), store.Auth.GetPhoto().Bytes);
        }

        [Fact]
        public void ANewPolicyVersionIsAcceptedAndThePolicyOpensInItsOwnWindow()
        {
            // This run only makes the demo store. The owner's privacy_version is then set so the
            // next run asks for the policy to be accepted again.
            var first = PlayerRun.Run(null, "-demo", "wait 1");
            string home = first.Home, data = first.DataDirectory;
            // The store is disposed when the block ends, before the player opens it again.
            using (var before = AppServices.Open(data))
                before.Db.Execute("UPDATE users SET privacy_version = ? WHERE email = ?", "2025-01", DemoData.DemoEmail);
            var run = InCard(home, "About", "show", "click I have read and accept the new version", "wait 1", "click Open in a new window", "wait 1");
            Assert.Contains("Please read them and accept the new version.", run.Output);
            Assert.Contains("Label: " + data, run.Output);
            // Open in a new window writes the policy page under exports, and the page carries the
            // store's name.
            Assert.Contains("Das Medicos", File.ReadAllText(Path.Combine(data, "exports", "QuavaNex Privacy Policy and Terms.html")));
            using var store = run.OpenStore();
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            Assert.True(store.Auth.PrivacyCurrent());
        }
    }
}
