/*
 * Builds the shared two-panel page used before anyone is logged in, and the welcome, login and
 * first-time registration screens that sit on it. Each screen asks AuthLayout.Build for a card and
 * fills it. The login and registration screens first check the setup status and send the user back
 * to the welcome route when the wrong one is opened. Both forms share one pattern: a submit action
 * shows a busy state, runs the auth call through the form, and on success clears the navigation
 * history before going to the dashboard.
 */
namespace QuavaNex.UI
{
    using QuavaNex.Core;
    using QuavaNex.Platform;
    using System;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>Shared layout for the welcome, login and setup screens: brand panel on one side.</summary>
    internal static class AuthLayout
    {
        /// <summary>
        /// Returns the empty card rather than the outer layout, so callers only ever add to the
        /// card. With wide, the card sits inside a vertical scroll view for long forms; otherwise
        /// it sits in a plain panel.
        /// </summary>
        public static VisualElement Build(VisualElement view, bool wide = false)
        {
            var brand = Ui.Gradient(
                Ui.El("auth__brand",
                    Ui.Ghost("auth__ghost"),
                    Ui.Mark("auth__mark"),
                    Ui.Text("QuavaNex", "auth__product"),
                    Ui.Text("Everything your pharmacy counter needs, in one calm place.", "auth__tagline"),
                    Feature("\uE7B8", "Inventory & stock control", "Live medicine counts, low-stock flags and batch numbers."),
                    Feature("\uE7BF", "Billing & point of sale", "GST-compliant bills with cash, UPI and card payments."),
                    Feature("\uEA18", "Expiry & safety alerts", "Warnings before medicines expire; Schedule H1/X checks."),
                    Feature("\uE716", "Supplier & customer records", "Vendors, purchase history and contact details.")),
                new Color32(19, 150, 136, 255), new Color32(8, 79, 73, 255));

            var card = Ui.El(wide ? "auth__card auth__card--wide" : "auth__card");
            VisualElement panel;
            if (wide)
            {
                // The horizontal scroller is hidden, so the wide card only scrolls up and down.
                var scroll = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden }.Cls("auth__scroll");
                SmoothScroll.Attach(scroll);
                scroll.Add(Ui.El("auth__scroll-inner", card));
                panel = scroll;
            }
            else
            {
                panel = Ui.El("auth__panel", card);
            }

            view.Add(Ui.El("auth", brand, panel));
            return card;
        }

        private static VisualElement Feature(string icon, string title, string text)
        {
            return Ui.El("auth__feature",
                Ui.El("auth__feature-icon", Ui.Icon(icon)),
                Ui.El("grow", Ui.Text(title, "auth__feature-title"), Ui.Text(text, "auth__feature-text")));
        }

        /// <summary>The .html file the Privacy Policy and Terms were last written to.</summary>
        internal static string LastPolicyFile { get; private set; }

        /// <summary>
        /// Writes the policy as an HTML page into the exports folder, overwriting the same file
        /// name on every call. storeName is the setup form's current text, so it may still be
        /// empty. CreateDirectory does nothing when the folder already exists. LastPolicyFile is
        /// set only after the write succeeds; if the write throws, it keeps its earlier value.
        /// </summary>
        public static void OpenPolicyWindow(string storeName)
        {
            var folder = AppPaths.ExportsDirectory;
            System.IO.Directory.CreateDirectory(folder);
            var file = System.IO.Path.Combine(folder, "QuavaNex Privacy Policy and Terms.html");
            System.IO.File.WriteAllText(file, Legal.PrivacyHtml(storeName), System.Text.Encoding.UTF8);
            LastPolicyFile = file;
            // During the guided tour the file is not opened.
            if (string.IsNullOrEmpty(AppPaths.GetArg("tour")))
                Desktop.Open(file);
            else
                Toast.Show("The Privacy Policy and Terms are open in a new window.", "ok");
        }

        /// <summary>A scrollable box holding the paragraphs of the Privacy Policy and Terms.</summary>
        public static VisualElement PolicyBox(bool tall = false, bool open = false)
        {
            // tall (open, to the settings dialog) only switches the style class; the content stays
            // the same.
            var scroll = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden }
                .Cls(tall || open ? "policy policy--tall" : "policy");
            SmoothScroll.Attach(scroll);
            var inner = Ui.El("policy__inner");
            inner.Add(Ui.Text("Privacy Policy and Terms of Use · version 2026-11, in force from 1 November 2026", "t-small t-muted mb"));
            foreach (var section in Legal.PrivacySections)
            {
                // Each section is a pair: index 0 is the heading and index 1 the body. Headings
                // that begin with "PART" get an extra class to set them apart from ordinary ones.
                inner.Add(Ui.Text(section[0], section[0].StartsWith("PART", StringComparison.Ordinal) ? "policy__heading policy__part" : "policy__heading"));
                // Blank lines separate paragraphs. RemoveEmptyEntries drops the empty pieces left
                // by extra blank lines, so no empty labels are added.
                foreach (var paragraph in section[1].Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                    inner.Add(Ui.Text(paragraph, "policy__text"));
            }
            scroll.Add(inner);
            return scroll;
        }

        public static VisualElement StoreBox(SessionStatus session)
        {
            var logo = Ui.El("brand__logo");
            // The logo is fetched only when the session says one exists. If the stored bytes
            // cannot be loaded as a texture, the monogram icon is shown instead, just as it is
            // when there is no logo.
            var data = session.HasLogo ? App.Services.Store.GetLogo() : null;
            var logoImage = data != null ? Ui.LoadTexture(data.Bytes) : null;
            if (logoImage != null)
                logo.Add(new Image { image = logoImage, scaleMode = ScaleMode.ScaleAndCrop }.Cls("brand__logo-image"));
            else
                logo.Add(Ui.Icon("\uE719").Cls("brand__monogram"));
            return Ui.El("auth__store", logo, Ui.El("grow",
                Ui.Text(session.StoreName, "t-strong"), Ui.Text("Registered on this computer", "t-small t-muted")));
        }
    }

    [Route("/welcome", Public = true)]
    public sealed class WelcomeScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            // The status is asked for fresh every time the page is built, so once registration is
            // done the page shows its log-in version.
            var session = Services.Auth.Status();
            var card = AuthLayout.Build(view);

            card.Add(Ui.Text(session.SetupDone ? "Welcome back" : "Welcome to QuavaNex", "t-title"));
            card.Add(Ui.Text(session.SetupDone ? "Log in to open your store." : "Register your store once on this computer. It takes about two minutes.", "t-subtitle mb"));

            if (session.SetupDone)
            {
                card.Add(AuthLayout.StoreBox(session));
                var login = Ui.Button("Log in", () => Nav.Go("/login"), "primary", "\uE72E").Cls("btn--lg btn--block");
                card.Add(login);
                // Focus is deferred by 50 ms on the button's scheduler, which runs only once the
                // button is attached to a panel.
                login.schedule.Execute(() => login.Focus()).StartingIn(50);
            }
            else
            {
                var register = Ui.Button("Register your store", () => Nav.Go("/setup"), "primary", "\uE719").Cls("btn--lg btn--block");
                card.Add(register);
                // Log in needs an account, so it stays off until the store has been registered here.
                var blocked = Ui.Button("Log in", null, "secondary").Cls("btn--lg btn--block mt-s");
                blocked.SetEnabled(false);
                card.Add(blocked);
                card.Add(Ui.Text("Log in becomes available once the store is registered.", "t-small t-muted mt-s t-center"));
                card.Add(Ui.Text("Is the store already registered on another computer in this shop?", "t-small t-muted mt t-center"));
                card.Add(Ui.Button("Connect to the store's main computer", () => Nav.Go("/connect"), "ghost").Cls("btn--block"));
                register.schedule.Execute(() => register.Focus()).StartingIn(50);
            }
        }
    }

    [Route("/login", Public = true)]
    public sealed class LoginScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            var session = Services.Auth.Status();
            // Without a registered store there is no account to log in to, so this route sends the
            // user back to the welcome page.
            if (!session.SetupDone)
            {
                Nav.Replace("/welcome");
                return;
            }
            var card = AuthLayout.Build(view);
            card.Add(Ui.BackLink("Back", "/welcome"));
            card.Add(Ui.Text("Log in", "t-title"));
            card.Add(Ui.Text("Enter the email ID and password you registered with.", "t-subtitle mb"));
            card.Add(AuthLayout.StoreBox(session));

            var form = new Form();
            card.Add(form.Text("email", "Email ID", placeholder: "Email ID, or your staff login ID"));
            card.Add(form.Text("password", "Password", password: true));

            // The button is declared as null first so that the action below can refer to it. It is
            // assigned before any click can run the action.
            UnityEngine.UIElements.Button submit = null;
            Action submitAction = () =>
            {
                Ui.Busy(submit, "Logging in…", () =>
                {
                    // Navigation happens only when form.Run returns true, so a failed login leaves
                    // the user on this page with the fields as they are.
                    if (form.Run(() => Services.Auth.Login(form.Get("email"), form.Get("password"))))
                    {
                        // History is cleared first so that going back from the dashboard does not
                        // return to this page.
                        Nav.ClearHistory();
                        Nav.Go("/dashboard");
                    }
                });
            };

            submit = Ui.Button("Log in", submitAction, "primary").Cls("btn--lg btn--block");
            card.Add(submit);
            card.Add(Ui.Button("Forgot password?", ForgotPassword.Show, "ghost").Cls("btn--block mt-s"));
            // Pressing Enter in the card runs the same action as the button.
            form.OnSubmit = submitAction;
            form.WireEnter(card);
            form.Focus("email");
        }
    }

    [Route("/setup", Public = true)]
    public sealed class SetupScreen : Screen
    {
        /// <summary>
        /// Holds the last location found. It stays null if none was ever recorded, and a later
        /// failed request leaves an earlier result in place.
        /// </summary>
        private GeoLocation location;

        public override void Build(VisualElement view, RouteArgs args)
        {
            // Registration runs only once on each computer; after that, this route redirects to
            // the welcome page.
            if (Services.Auth.Status().SetupDone)
            {
                Nav.Replace("/welcome");
                return;
            }
            var card = AuthLayout.Build(view, wide: true);
            card.Add(Ui.BackLink("Back", "/welcome"));
            card.Add(Ui.Text("Register your store", "t-title"));
            card.Add(Ui.Text("These details appear on your bills and are stored only on this computer.", "t-subtitle mb"));

            var form = new Form();
            var logo = new ImagePicker("Choose the store logo", "Choose logo", icon: "\uE719");
            var licence = new ImagePicker("Choose a photo of the drug licence", "Choose photo", document: true, icon: "\uE8A5");
            var photo = new ImagePicker("Choose your photo", "Choose photo", icon: "\uE77B");

            card.Add(Section("Your details", true,
                form.Text("name", "Name", placeholder: "Pharmacist / owner name"),
                form.Text("mobile", "Mobile number", placeholder: "10-digit mobile"),
                form.Text("email", "Email ID", help: "You will log in with this.", placeholder: "you@example.com"),
                form.Custom("photo", "Your photo (optional)", photo.Element)));

            card.Add(Section("Store details", false,
                form.Text("store_name", "Store name", placeholder: "e.g. Das Medicos"),
                form.Text("gst_number", "GST number", placeholder: "15-character GSTIN"),
                form.Text("address", "Store address", placeholder: null, multiline: true, span: "full"),
                form.Text("shelf_count", "Number of shelves or racks (optional)", help: "Lets you choose a shelf for each product. You can set or change it later in Settings.", placeholder: "e.g. 12"),
                form.Custom("logo", "Store logo (optional)", logo.Element, span: "full")));

            card.Add(Section("Licences", false,
                form.Text("licence_number", "Drug licence number"),
                form.Custom("licence_photo", "Licence photo", licence.Element, span: "full")));

            var locationText = Ui.Text("Not recorded yet", "t-muted");
            UnityEngine.UIElements.Button locate = null;
            locate = Ui.Button("Record store location", () =>
            {
                // The button stays disabled until the request answers, so a second request cannot
                // start while one is pending. The callback re-enables it on success and on failure
                // alike.
                locate.SetEnabled(false);
                locationText.text = "Asking Windows for the location…";
                Geolocation.Request((found, error) =>
                {
                    locate.SetEnabled(true);
                    // A null result means the request failed, and error then holds the message
                    // shown in place of the location.
                    if (found == null)
                    {
                        locationText.text = error;
                        return;
                    }
                    location = found;
                    locationText.text = SettingsScreen.DescribeLocation(found.Latitude, found.Longitude, found.AccuracyMeters);
                });
            }, "secondary", "\uE707").Cls("btn--sm");
            card.Add(Section("Store location (optional)", false, form.Custom("location", null,
                Ui.El("row gap", locate, locationText),
                hint: "Pin-points the shop using Windows location services. You can also do this later in Settings.", span: "full")));

            card.Add(Section("Password", false,
                form.Text("password", "Password", help: "At least 8 characters.", password: true),
                form.Text("confirm_password", "Confirm password", password: true)));

            var accept = new Toggle { text = "I have read and agree to the Privacy Policy and Terms of Use" };
            card.Add(Section("Privacy Policy and Terms of Use", false, form.Custom("accept_privacy", null,
                Ui.El(null,
                    Ui.El("row gap mb",
                        Ui.Button("Read it in a new window", () => AuthLayout.OpenPolicyWindow(form.Get("store_name")), "secondary", "\uE72A").Cls("btn--sm"),
                        Ui.Text(Legal.WordCount().ToString("N0") + " words. Please read them fully before you accept.", "t-small t-muted")),
                    AuthLayout.PolicyBox(false),
                    accept),
                span: "full")));

            UnityEngine.UIElements.Button submit = null;
            Action submitAction = () =>
            {
                Ui.Busy(submit, "Creating your store…", () =>
                {
                    // Every value is read at the moment of submit, including the picked images,
                    // the recorded location and the toggle, so the input matches the form as it
                    // stands then.
                    var input = new SetupInput
                    {
                        Name = form.Get("name"), Mobile = form.Get("mobile"), Email = form.Get("email"),
                        StoreName = form.Get("store_name"), GstNumber = form.Get("gst_number"), Address = form.Get("address"),
                        PciRegNumber = form.Get("pci_reg_number"), LicenceNumber = form.Get("licence_number"),
                        LicencePhoto = licence.Value, Logo = logo.Value,
                        Location = location, Photo = photo.Value,
                        Password = form.Get("password"), ConfirmPassword = form.Get("confirm_password"),
                        AcceptPrivacy = accept.value, ShelfCount = form.Get("shelf_count"),
                    };
                    if (form.Run(() => Services.Auth.Setup(input)))
                    {
                        Nav.ClearHistory();
                        Nav.Go("/dashboard");
                        Toast.Show("Store registered. Welcome to QuavaNex!", "ok");
                        // The recovery key is created only after Setup has succeeded and the
                        // account exists. It is shown after the dashboard has been opened.
                        SettingsSections.ShowKey(Services.Auth.CreateRecoveryKey());
                    }
                });
            };

            submit = Ui.Button("Create store and continue", submitAction, "primary").Cls("btn--lg mt");
            submit.style.alignSelf = Align.FlexStart;
            card.Add(submit);
            form.OnSubmit = submitAction;
            form.WireEnter(card);
            form.Focus("name");
        }

        private static VisualElement Section(string title, bool first, params VisualElement[] fields)
        {
            // Only the first section gets the extra modifier class, and each section's fields are
            // laid out in a form grid.
            return Ui.El(first ? "setup-section setup-section--first" : "setup-section",
                Ui.Text(title, "setup-section__title"), Ui.El("form-grid", fields));
        }
    }
}
