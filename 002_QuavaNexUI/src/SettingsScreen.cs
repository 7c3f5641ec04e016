/*
 * Builds the settings page into the given view, with each card folded under a heading by
 * Sections.Fold. Build first creates every card: store profile, logo and licence, location,
 * account and About. It then chooses which cards to add from whether the user is the owner and
 * whether the store is local or remote. UpdatePanel returns one element that redraws itself
 * through a closure that calls itself. Build places that element at the top, in About, or hands it
 * to the Updates section, and nulls its variable once the element has a parent. The forms collect
 * fields, read them with Get, and report success from Run before anything is toasted or refreshed.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using QuavaNex.Core;
using QuavaNex.Platform;

namespace QuavaNex.UI
{
	/// <summary>
	/// The store profile as printed on bills, the logo and licence photo, the store's location,
	/// the account and the other settings sections. Each section sits folded under its own heading.
	/// </summary>
	[Route("/settings")]
	public sealed class SettingsScreen : Screen
	{
		/// <summary>The address of this page opened at the section with the given heading.</summary>
		public static string Link(string sectionTitle)
		{
			return RouteArgs.Build("/settings", "section", sectionTitle);
		}

		/// <summary>Whether a newer QuavaNex is out, and the button that installs it.</summary>
		static VisualElement UpdatePanel()
		{
			// panel is the element handed back to the caller; render clears and refills it, so it
			// can switch between "up to date" and "update ready" without being replaced in its
			// parent.
			var panel = Ui.El("update");
			// render is declared as null first so that the lambda can call itself, from the check
			// button and from the feed callback.
			Action render = null;
			render = () =>
			{
				panel.Clear();
				// A null notice means there is nothing to install; otherwise the code below shows
				// the notice's version and notes.
				var notice = Updater.Check();
				if (notice == null)
				{
					var note = Ui.Text("QuavaNex 2.5.1 is up to date. " +
						(Updater.HasFeed
							? "It looks for a new version by itself when it starts, and whenever you press the button."
							: "New versions come from the QuavaNex owner dashboard."), "t-small t-muted t-wrap");
					note.style.flexShrink = 1f;
					// check is declared before it is assigned so its own click handler can disable
					// it.
					Button check = null;
					check = Ui.Button("Check for updates", () =>
					{
						// Without a feed, the button only reruns render, which calls Updater.Check
						// again; the toast then reads Updater.Available.
						if (!Updater.HasFeed)
						{
							render();
							Toast.Show(Updater.Available != null ? "An update is available." : "QuavaNex is up to date.", "ok");
							return;
						}
						// With a feed, the button stays disabled until CheckFeed calls back. It is
						// re-enabled only on error, because on success the panel is rebuilt with a
						// new button or the page reloads.
						check.SetEnabled(false);
						note.text = "Looking for a new version…";
						Updater.CheckFeed(error =>
						{
							if (error != null) { check.SetEnabled(true); note.text = error; Toast.Show(error, "danger"); return; }
							Toast.Show(Updater.Available != null ? "An update is available." : "QuavaNex is up to date.", "ok");
							// Reloading when an update is found rebuilds the whole page, so Build
							// moves the panel into the Update card at the top.
							if (Updater.Available != null) Nav.Reload(); else render();
						});
					}, "secondary", "\uE72C").Cls("btn--sm");
					panel.Add(Ui.El("row gap mt", check, note));
					return;
				}

				var status = Ui.Text("", "t-small t-muted t-wrap");
				Button install = null;
				// install disables itself while Updater.Install runs. The first callback streams
				// progress text into status; the second shows the failure and re-enables the
				// button so it can be tried again.
				install = Ui.Button("Install update", () =>
				{
					install.SetEnabled(false);
					Updater.Install(notice,
						text => status.text = text,
						message => { status.text = message; install.SetEnabled(true); Toast.Show(message, "danger"); });
				}, "primary", "\uE896");

				var box = Ui.El("update__box",
					Ui.Text("QuavaNex " + notice.Version + " is available", "update__title"),
					Ui.Text("You have version 2.5.1. Installing closes QuavaNex for a minute; your " +
						"store's data is kept.", "t-small t-muted t-wrap mb"));
				// Notes are split into lines, blank lines are skipped and the rest are trimmed and
				// bulleted; null notes give no bullets. For example, "Faster search\n\n Fix "
				// gives two bullets, "Faster search" and "Fix".
				foreach (var bullet in (notice.Notes ?? "").Split('\n'))
					if (bullet.Trim().Length > 0) box.Add(Ui.Text("•  " + bullet.Trim(), "t-wrap"));
				box.Add(Ui.El("row gap mt", install, status));
				panel.Add(box);
			};
			render();
			return panel;
		}

		/// <summary>Text size and scrolling speed on this computer.</summary>
		static VisualElement DisplayCard()
		{
			// keys and labels are parallel lists: a choice of 110 gives key "110" at the same
			// index as label "110%". The dropdown shows labels, and the callback maps a label back
			// to its key by index.
			var keys = new List<string>();
			var labels = new List<string>();
			foreach (var t in TextSize.Choices) { keys.Add(t.ToString()); labels.Add(t.ToString() + "%"); }

			var card = Ui.Card("Display");
			var form = new Form();
			// The starting value is built the same way as the labels, so it matches an entry when
			// TextSize.Percent is one of the Choices.
			var text = form.Select("text_size", "Text size", labels, TextSize.Percent.ToString() + "%",
				"Makes all text and buttons in QuavaNex larger or smaller on this computer. " +
				"From any screen, Ctrl + and Ctrl − change it and Ctrl 0 puts it back.");
			var dropDown = text.Q<DropdownField>();
			dropDown.name = "text-size";
			dropDown.RegisterValueChangedCallback(evt =>
			{
				var found = labels.IndexOf(evt.newValue);
				// A value that is not in labels is ignored instead of indexing keys with -1.
				if (found < 0) return;
				TextSize.Set(int.Parse(keys[found]));
				Toast.Show("Text size " + TextSize.Percent + "%", "ok");
			});

			// The callback relies on Labels[i] naming Choices[i], since it uses the index of the
			// chosen label to pick from Choices.
			var speeds = new List<string>(ScrollSpeed.Labels);
			// Array.IndexOf gives -1 when the current speed is not among Choices, and Math.Max
			// turns that into the first label.
			var speed = form.Select("scroll_speed", "Scrolling speed", speeds,
				speeds[Math.Max(0, Array.IndexOf(ScrollSpeed.Choices, ScrollSpeed.Current))],
				"How far a page moves for each turn of the mouse wheel or stroke on the touchpad.");
			var dropDownSpeed = speed.Q<DropdownField>();
			dropDownSpeed.name = "scroll-speed";
			dropDownSpeed.RegisterValueChangedCallback(evt =>
			{
				var found = speeds.IndexOf(evt.newValue);
				if (found < 0) return;
				ScrollSpeed.Set(ScrollSpeed.Choices[found]);
				Toast.Show("Scrolling speed: " + evt.newValue.ToLowerInvariant(), "ok");
			});

			card.Add(Ui.El("form-grid", text, speed));
			return card;
		}

		public override void Build(VisualElement view, RouteArgs args)
		{
			var store = Services.Store.Get();
			// A "section" argument opens only that fold and, after 120 ms, scrolls to the parent
			// of the element named "section-" plus that value. The delay lets the folds added
			// later in Build exist in the tree before the lookup runs.
			var only = args.Get("section");
			if (!string.IsNullOrEmpty(only))
			{
				Sections.OpenOnly(only);
				view.schedule.Execute(() =>
				{
					var anchor = view.Q<VisualElement>("section-" + only);
					if (anchor != null && Shell.Content != null) Shell.Content.ScrollTo(anchor.parent);
				}).StartingIn(120);
			}
			view.Add(Ui.PageHeader("Settings", "Click a heading to open it, or choose a section from the Settings menu at the top."));

			// --- Store profile ----------------------------------------------------------------
			var form = new Form();
			var card = Ui.Card("Store profile");
			card.Add(Ui.El("form-grid",
				form.Text("store_name", "Store name", store.StoreName),
				form.Text("gst_number", "GST number", store.GstNumber),
				form.Text("address", "Store address", store.Address, multiline: true, cls: "full"),
				form.Text("licence_number", "Drug licence number", store.LicenceNumber),
				form.Text("near_expiry_days", "Warn about expiry this many days ahead", store.NearExpiryDays.ToString(), hint: "Between 7 and 365. Used by the dashboard and expiry alerts."),
				form.Text("shelf_count", "Number of shelves or racks (optional)",
					Services.Store.ShelfCount > 0 ? Services.Store.ShelfCount.ToString() : "", placeholder: "e.g. 12",
					hint: "Shelf 1, Shelf 2 and so on can then be chosen for each product, so it is found quickly.")));

			// Fields are read when the button is clicked. PciRegNumber comes from the store loaded
			// when the page was built, and NearExpiryDays is passed as the raw text.
			card.Add(Ui.Row(Ui.Button("Save profile", () =>
			{
				var input = new StoreUpdateInput
				{
					StoreName = form.Get("store_name"),
					GstNumber = form.Get("gst_number"),
					Address = form.Get("address"),
					PciRegNumber = store.PciRegNumber,            // no longer asked for, so the value already on file stays
					LicenceNumber = form.Get("licence_number"),
					NearExpiryDays = form.Get("near_expiry_days")
				};
				// The update and the shelf count run inside one Run, so the success toast and
				// refresh happen only when Run reports that the whole block succeeded.
				if (form.Run(() => { Services.Store.Update(input); Services.Store.SetShelfCount(form.Get("shelf_count")); }))
				{
					Toast.Show("Store profile saved.", "ok");
					Shell.Refresh();
				}
			})));
			form.WireEnter(card);

			// --- STORE LOGO and drug-licence photo ---------------------------------------------
			var storeImage = store.HasLogo ? Services.Store.GetLogo() : null;
			// ImagePicker starts with the stored logo's bytes, or null when the store has no logo.
			// Changed receives the new image, and App.Guard wraps the save.
			var logo = new ImagePicker("Choose the store logo", "Change logo", storeImage != null ? storeImage.Bytes : null, false, "\uE719");
			logo.Changed = image => App.Guard(() => { Services.Store.SetLogo(image); Toast.Show("Logo updated.", "ok"); Shell.Refresh(); });
			var licenceImage = store.HasLicencePhoto ? Services.Store.GetLicencePhoto() : null;
			var licencePhoto = new ImagePicker("Choose a photo of the drug licence", "Replace photo", licenceImage != null ? licenceImage.Bytes : null, true, "\uE8A5");
			licencePhoto.Changed = image => App.Guard(() => { Services.Store.SetLicencePhoto(image); Toast.Show("Licence photo updated.", "ok"); });
			var logoCard = Ui.Card("Logo and licence");
			logoCard.Add(Ui.Text("STORE LOGO", "t-label mb"));
			logoCard.Add(logo.Element);
			logoCard.Add(Ui.Text("DRUG LICENCE PHOTO", "t-label mt mb"));
			logoCard.Add(licencePhoto.Element);

			// --- STORE LOCATION: where the shop is, optionally ------------------------------
			var locationCard = Ui.Card("Store location");
			// Only Latitude decides whether a location is shown; a missing Longitude then reads as
			// 0.
			var locationText = Ui.Text(store.Latitude != null
				? DescribeLocation(store.Latitude.Value, store.Longitude.GetValueOrDefault(), store.LocationAccuracyMeters)
				: "No location recorded yet.", "t-wrap");
			var recordedAt = Ui.Text(store.LocationRecordedAt != null ? "Recorded " + Dates.PrettyStamp(store.LocationRecordedAt) : "", "t-small t-muted mt-s");
			Button record = null;
			// The map button reloads the store when clicked, so it uses a location recorded after
			// the page was built rather than the snapshot in store.
			var map = Ui.Button("Open in map", () =>
			{
				var current = Services.Store.Get();
				if (current.Latitude != null) Desktop.Open(Desktop.MapUrl(current.Latitude.Value, current.Longitude.GetValueOrDefault()));
			}, "ghost", "\uE707").Cls("btn--sm");
			map.SetEnabled(store.Latitude != null);
			// record stays disabled while Geolocation.Request runs and is re-enabled in the
			// callback either way. With no result, the error text replaces the location line. On
			// success, the saved record supplies the timestamp.
			record = Ui.Button("Record current location", () =>
			{
				record.SetEnabled(false);
				locationText.text = "Asking Windows for the location…";
				Geolocation.Request((found, error) =>
				{
					record.SetEnabled(true);
					if (found == null) { locationText.text = error; return; }
					App.Guard(() =>
					{
						var updated = Services.Store.SetLocation(found);
						locationText.text = DescribeLocation(found.Latitude, found.Longitude, found.AccuracyMeters);
						recordedAt.text = "Recorded " + Dates.PrettyStamp(updated.LocationRecordedAt);
						map.SetEnabled(true);
						Toast.Show("Store location recorded.", "ok");
					});
				});
			}, "secondary", "\uE707").Cls("btn--sm");
			locationCard.Add(Ui.Text("Pin-points the shop using Windows location services, for deliveries and customer requests.", "t-muted t-wrap mb"));
			locationCard.Add(locationText);
			locationCard.Add(recordedAt);
			locationCard.Add(Ui.El("row gap mt", record, map));

			// --- Account ----------------------------------------------------------------------
			var passwordForm = new Form();
			var account = Ui.Card("Account");
			// The account photo comes from Services.Auth, not the store, so it follows the
			// signed-in user.
			var ownerPhoto = Services.Auth.GetPhoto();
			var photo = new ImagePicker("Choose your photo",
				ownerPhoto != null ? "Change photo" : "Add photo",
				ownerPhoto != null ? ownerPhoto.Bytes : null, false, "\uE77B");
			photo.Changed = image => App.Guard(() =>
			{
				Services.Auth.SetPhoto(image);
				Toast.Show("Profile photo updated.", "ok");
				Shell.Refresh();
			});
			account.Add(Ui.Text("PHARMACIST'S PHOTO", "t-label mb"));
			account.Add(photo.Element);
			account.Add(Ui.El("mt"));
			account.Add(Ui.El("kv",
				Ui.KeyValue("OWNER", store.OwnerName),
				Ui.KeyValue("EMAIL ID (LOGIN)", store.OwnerEmail),
				Ui.KeyValue("MOBILE", store.OwnerMobile)));

			// A shop assistant edits their own account from here too (name, mobile, password).
			var me = App.User;
			var profileForm = new Form();
			account.Add(Ui.Text("YOUR DETAILS", "t-label"));
			account.Add(Ui.El("form-grid",
				profileForm.Text("name", "Your name", me.Name, cls: "third"),
				me.IsOwner ? profileForm.Text("email", "Email ID you log in with", me.Email, cls: "third") : null,
				profileForm.Text("mobile", "Your mobile number", me.Mobile, cls: "third"),
				profileForm.Text("current_password", "Your password, to confirm", "", password: true, cls: "third")));
			account.Add(Ui.El("row gap mb", Ui.Button("Save my details", () =>
			{
				var details = new ProfileInput
				{
					Name = profileForm.Get("name"),
					Email = profileForm.Get("email"),
					Mobile = profileForm.Get("mobile"),
					CurrentPassword = profileForm.Get("current_password")
				};
				if (profileForm.Run(() => Services.Auth.UpdateProfile(details)))
				{
					// The extra sentence appears only for the owner, and only when the typed
					// email, trimmed and lower-cased, differs from me.Email; changing only spaces
					// or letter case does not trigger it.
					Toast.Show("Your details are changed." + (me.IsOwner && details.Email.Trim().ToLowerInvariant() != me.Email
						? " Log in with the new email ID from now on." : ""), "ok");
					Shell.Refresh();
					// Reloading rebuilds the page, so every field shows the saved values.
					Nav.Reload();
				}
			}, "secondary")));

			account.Add(Ui.Text("CHANGE PASSWORD", "t-label"));
			account.Add(Ui.El("form-grid",
				passwordForm.Text("current_password", "Current password", "", password: true, cls: "third"),
				passwordForm.Text("new_password", "New password", "", password: true, hint: "At least 8 characters.", cls: "third"),
				passwordForm.Text("confirm_password", "Confirm new password", "", password: true, cls: "third")));
			Button change = null;
			// change is declared first so that Ui.Busy can refer to the button from inside its own
			// click handler.
			change = Ui.Button("Change password", () => Ui.Busy(change, "Changing…", () =>
			{
				var input = new PasswordChangeInput
				{
					CurrentPassword = passwordForm.Get("current_password"),
					NewPassword = passwordForm.Get("new_password"),
					ConfirmPassword = passwordForm.Get("confirm_password")
				};
				if (passwordForm.Run(() => Services.Auth.ChangePassword(input)))
				{
					// The three password fields are cleared only after success; after a failure
					// the typed values stay for correction.
					foreach (var key in new[] { "current_password", "new_password", "confirm_password" }) passwordForm.Set(key, "");
					Toast.Show("Password changed.", "ok");
				}
			}), "secondary");
			account.Add(Ui.Row(change));

			// --- About ------------------------------------------------------------------------
			var about = Ui.Card("About");
			about.Add(Ui.El("about", Ui.Mark("about__mark"), Ui.El(null, Ui.Text("QuavaNex", "about__name"), Ui.Text("Pharmacy store management", "t-small t-muted"))));
			about.Add(Ui.El("kv kv--2", Ui.KeyValue("VERSION", "QuavaNex 2.5.1"), Ui.KeyValue("YOUR DATA IS STORED IN", Services.DataDirectory)));

			// Consent: when the policy has changed, the new version is offered for acceptance here.
			var acceptedAt = Services.Auth.PrivacyAcceptedAt();
			var current = Services.Auth.PrivacyCurrent();
			// When acceptance is out of date, a notice and an accept button come first; accepting
			// reloads the page, so this block then drops out.
			if (!current)
			{
				about.Add(Ui.Notice("info", "The Privacy Policy and Terms of Use have been updated (version 2026-11). Please read them and accept the new version.", null, "View"));
				about.Add(Ui.El("row gap mb", Ui.Button("I have read and accept the new version", () =>
				{
					Services.Auth.AcceptPrivacy();
					Toast.Show("Thank you. You have accepted version 2026-11.", "ok");
					Nav.Reload();
				}, "primary", "\uE73E").Cls("btn--sm")));
			}
			// The full document, in two places: a dialog for a quick read, and a window of its own.
			about.Add(Ui.El("row gap mb",
				Ui.Button("Read here", ShowPolicy, "secondary", "\uE8A5").Cls("btn--sm"),
				Ui.Button("Open in a new window", () => AuthLayout.OpenPolicyWindow(store.StoreName), "secondary", "\uE72A").Cls("btn--sm"),
				Ui.Text((current && acceptedAt != null ? "You accepted version 2026-11 on "
					+ Dates.Pretty(acceptedAt) + ". " : "") + "Privacy Policy and Terms of Use, "
					+ Legal.WordCount().ToString("N0") + " words.", "t-small t-muted t-wrap")));

			about.Add(Ui.El("row gap",
				Ui.Button("Open data folder", () => Desktop.Open(Services.DataDirectory), "secondary", null).Cls("btn--sm"),
				Ui.Text("Back up this folder regularly — it holds the whole store.", "t-small t-muted")));

			// localStore is true only for the owner on a computer that is not remote. It decides
			// where the update panel goes and whether the Cloud, Updates and erase sections
			// appear.
			bool localStore = App.User != null && App.User.IsOwner && !Services.IsRemote;

			// An update that is ready goes first; otherwise the panel joins the About card, or the
			// Updates section on the owner's main computer.
			var updatePanel = UpdatePanel();
			// When an update is ready, the panel goes in its own card, open at the top. Otherwise
			// it goes in About, except on the owner's local computer, where the Updates section
			// receives it.
			if (Updater.Available != null)
			{
				var updateCard = Ui.Card("Update");
				updateCard.Add(updatePanel);
				view.Add(Sections.Fold(updateCard, "A new version of QuavaNex is ready to install", startOpen: true));
				// Because it is nulled here, Updates is given null when an update card already
				// holds the panel. Updates gets the panel only when no update is waiting and the
				// store is local.
				updatePanel = null;        // owned by the card now
			}
			else if (!localStore)
			{
				about.Add(updatePanel);
				updatePanel = null;        // owned by the card now
			}

			view.Add(Sections.Fold(DisplayCard(), "Text size and scrolling speed on this computer", startOpen: false));

			// ccm holds for any owner, local or remote; the remote case is separated later through
			// localStore.
			bool ccm = App.User != null && App.User.IsOwner;
			if (ccm)
			{
				view.Add(Sections.Fold(card, "Name, address, GST and licence numbers as printed on bills; expiry warning; shelves"));
				view.Add(Sections.Fold(logoCard, "The store's logo and a photo of the drug licence"));
				view.Add(Sections.Fold(locationCard, "Where the shop is, for deliveries and customer requests"));
			}
			else view.Add(Ui.Notice("info", "Only the store's owner can change the store's details, the staff logins and the backups.", null, "View"));
			view.Add(Sections.Fold(account, "Your photo, name, email ID, mobile number and password"));
			if (ccm)
			{
				view.Add(Sections.Fold(SettingsSections.Recovery(), "A way back in when the password is forgotten"));
				view.Add(Sections.Fold(SettingsSections.Staff(), "Logins for the people who work at the counter"));
				view.Add(Sections.Fold(SettingsSections.Backup(), "Keep a copy of the whole store, or bring one back"));
				view.Add(Sections.Fold(SettingsSections.Computers(), "Use QuavaNex on more computers: browser link and connection code"));
				view.Add(Sections.Fold(SettingsSections.AiReading(), "Fill in a product's details from a photo of its pack"));
				view.Add(Sections.Fold(SettingsSections.MedicineList(), "The list that suggests details when you add a product"));
				view.Add(Sections.Fold(SettingsSections.HsnCodes(), "The HSN code new products get, and bringing older ones up to date"));
				view.Add(Sections.Fold(SettingsSections.RestockForm(), "What must be filled in before stock is added"));
				if (localStore)
				{
					view.Add(Sections.Fold(SettingsSections.Cloud(), "Your licence, updates and news from the QuavaNex owner"));
					view.Add(Sections.Fold(SettingsSections.Updates(updatePanel), "Where QuavaNex looks for new versions, and checking now"));
				}
			}
			else if (Services.IsRemote)
				view.Add(Sections.Fold(SettingsSections.Computers(), "How this computer is connected to the store's main computer"));
			view.Add(Sections.Fold(about, "Version, where your data is kept, privacy policy and terms"));
			// Last of all, and only on the owner's main computer: erase the whole store and start again.
			if (localStore) view.Add(Sections.Fold(SettingsSections.EraseStore(), "Delete everything in this store and start again"));
		}

		static void ShowPolicy()
		{
			VisualElement scrim = null;
			// scrim is captured by the Close button and is set from Dialog.Show's result before
			// any click can happen.
			var box = Ui.El(null, AuthLayout.PolicyBox(open: true),
				Dialog.Actions(
					Ui.Button("Open in a new window", () => AuthLayout.OpenPolicyWindow(App.Services.Store.Get().StoreName), "secondary", "\uE72A"),
					Ui.Button("Close", () => Dialog.Close(scrim), "secondary")));
			scrim = Dialog.Show("Privacy Policy and Terms of Use", box, true);
		}

		/// <summary>
		/// Formats a coordinate pair with five decimals in invariant culture, and takes N or S and
		/// E or W from the sign, with zero counting as N or E. Accuracy is appended, rounded, only
		/// when it is above zero. For example, (-33.8688, 151.2093, 12.4) gives "33.86880° S,
		/// 151.20930° E · accurate to about 12 m".
		/// </summary>
		public static string DescribeLocation(double latitude, double longitude, double? accuracyMeters)
		{
			var culture = System.Globalization.CultureInfo.InvariantCulture;
			var text = Math.Abs(latitude).ToString("0.00000", culture) + "° " + (latitude >= 0 ? "N" : "S") + ", "
				+ Math.Abs(longitude).ToString("0.00000", culture) + "° " + (longitude >= 0 ? "E" : "W");
			if (accuracyMeters != null && accuracyMeters.Value > 0) text += " · accurate to about " + accuracyMeters.Value.ToString("0", culture) + " m";
			return text;
		}
	}
}
