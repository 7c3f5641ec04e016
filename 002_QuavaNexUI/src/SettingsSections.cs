/*
 * Builds the owner's settings cards that SettingsScreen folds into sections: the recovery key,
 * staff logins, backup and restore, other computers, the AI key, the medicine list, HSN codes,
 * the restock form, the cloud link, software updates and erasing the store. Each card is a
 * Ui.Card with the section's title and joins one Core service or a LocalSettings entry. Cards
 * whose content changes after a click hold a body element and a render closure that clears and
 * refills it, as UpdatePanel does, so the page keeps its place. Files are chosen and saved through
 * FileDialogs. Restore and erase close the services, work on the data folder, open the services
 * again and start over at the welcome screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.UIElements;
using QuavaNex.Core;
using QuavaNex.Platform;

namespace QuavaNex.UI
{
    /// <summary>
    /// The settings sections that belong to the store's owner, one card each, titled as Shell's
    /// Settings menu lists them.
    /// </summary>
    public static class SettingsSections
    {
        static AppServices Services => App.Services;

        /// <summary>
        /// "If you forget your password": makes a new recovery key, which retires the old one, and
        /// shows it once.
        /// </summary>
        public static VisualElement Recovery()
        {
            const string made = "A recovery key has been made for this store. If it is lost, make a new one: the old key then stops working.";
            var card = Ui.Card("If you forget your password");
            var note = Ui.Text(Services.Auth.HasRecoveryKey() ? made
                : "No recovery key has been made yet. With one, a forgotten password can be reset on the login page.", "t-muted t-wrap mb");
            card.Add(note);
            card.Add(Ui.Row(Ui.Button("Create a recovery key", () =>
            {
                ShowKey(Services.Auth.CreateRecoveryKey());
                note.text = made;
            }, "secondary", Icons.Lock)));
            return card;
        }

        /// <summary>
        /// Shows a new recovery key once. It is kept only as a hash, so this is the only time it
        /// can be read.
        /// </summary>
        public static void ShowKey(string recoveryKey)
        {
            VisualElement scrim = null;
            var body = Ui.El(null,
                Ui.Text("Write this key down and keep it somewhere safe, away from the computer. With it, " +
                    "\"Forgot password?\" on the login page sets a new password. QuavaNex cannot show it again.", "dialog__message t-wrap"),
                Ui.Text(recoveryKey, "recovery-key"),
                Dialog.Actions(Ui.Button("I have written it down", () => Dialog.Close(scrim), "primary", Icons.Check)));
            scrim = Dialog.Show("Your recovery key", body);
        }

        /// <summary>"Staff logins": everyone who can log in, adding a login, turning one off or on, and
        /// setting a new password for one.</summary>
        public static VisualElement Staff()
        {
            var card = Ui.Card("Staff logins");
            var list = Ui.El(null);
            // render redraws the list after a login is added, turned off or on.
            Action render = null;
            render = () =>
            {
                list.Clear();
                foreach (var member in Services.Auth.ListUsers())
                {
                    var row = Ui.El("row gap mb",
                        Ui.El("grow",
                            Ui.Text(member.Name, "t-strong"),
                            Ui.Text(member.LoginId + (member.Mobile.Length > 0 ? " · " + member.Mobile : ""), "t-small t-muted")),
                        member.Role == AuthService.OwnerRole ? Ui.Badge("Owner", "info")
                            : member.IsActive ? Ui.Badge("Can log in", "ok") : Ui.Badge("Turned off", "warn"));
                    // The owner's own login is changed under Account, not here.
                    if (member.Role != AuthService.OwnerRole)
                    {
                        long id = member.Id;
                        bool active = member.IsActive;
                        string name = member.Name;
                        row.Add(Ui.Button(active ? "Turn off" : "Turn on", () =>
                        {
                            Services.Auth.SetStaffActive(id, !active);
                            Toast.Show(name + (active ? " can no longer log in." : " can log in again."), "ok");
                            render();
                        }, "ghost").Cls("btn--sm"));
                        row.Add(Ui.Button("New password", () => NewStaffPassword(id, name), "ghost").Cls("btn--sm"));
                    }
                    list.Add(row);
                }
            };
            render();
            card.Add(Ui.Text("Each person at the counter logs in with their own ID, so every bill shows who made it.", "t-muted t-wrap mb"));
            card.Add(list);
            card.Add(Ui.Row(Ui.Button("Add staff login", () => AddStaff(render), "secondary", Icons.Add)));
            return card;
        }

        /// <summary>The dialog that adds a staff login; after is called once it is saved.</summary>
        static void AddStaff(Action after)
        {
            VisualElement scrim = null;
            var form = new Form();
            Action submit = () =>
            {
                var input = new StaffInput
                {
                    Name = form.Get("name"),
                    LoginId = form.Get("login_id"),
                    Mobile = form.Get("mobile"),
                    Password = form.Get("password")
                };
                if (!form.Run(() => Services.Auth.AddStaff(input))) return;
                Dialog.Close(scrim);
                Toast.Show(input.Name.Trim() + " can now log in as " + input.LoginId.Trim().ToLowerInvariant() + ".", "ok");
                after();
            };
            form.OnSubmit = submit;
            var body = Ui.El(null,
                Ui.El("form-grid",
                    form.Text("name", "Name"),
                    form.Text("login_id", "Login ID", hint: "Typed in the Email ID box to log in, like ravi."),
                    form.Text("mobile", "Mobile number (optional)"),
                    form.Text("password", "Password", password: true, hint: "At least 8 characters.")),
                Dialog.Actions(Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Add staff login", submit, "primary")));
            form.WireEnter(body);
            scrim = Dialog.Show("Add a staff login", body);
            form.Focus("name");
        }

        /// <summary>The dialog that sets a new password for a staff login.</summary>
        static void NewStaffPassword(long id, string name)
        {
            VisualElement scrim = null;
            var form = new Form();
            Action submit = () =>
            {
                if (!form.Run(() => Services.Auth.ResetStaffPassword(id, form.Get("password")))) return;
                Dialog.Close(scrim);
                Toast.Show(name + " logs in with the new password from now on.", "ok");
            };
            form.OnSubmit = submit;
            var body = Ui.El(null,
                form.Text("password", "New password", password: true, hint: "At least 8 characters."),
                Dialog.Actions(Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Set password", submit, "primary")));
            form.WireEnter(body);
            scrim = Dialog.Show("New password for " + name, body);
            form.Focus("password");
        }

        /// <summary>
        /// "Backup and restore": saving a backup to a chosen file, restoring one, the automatic
        /// backups, and the copies to a folder outside this computer. Only the main computer keeps
        /// backups.
        /// </summary>
        public static VisualElement Backup()
        {
            var card = Ui.Card("Backup and restore");
            if (Services.IsRemote)
            {
                card.Add(Ui.Text("Backups are made and restored on the store's main computer.", "t-muted t-wrap"));
                return card;
            }
            card.Add(Ui.Text("A backup is the whole store in one file: products, stock, bills, customers and settings.", "t-muted t-wrap mb"));
            card.Add(Ui.El("row gap mb",
                Ui.Button("Save a backup…", () =>
                {
                    var path = FileDialogs.SavePath("Save a backup", Services.Backups.SuggestedName(), "QuavaNex backups", "sdbackup");
                    // A null path is a cancelled dialog.
                    if (path == null) return;
                    var saved = Services.Backups.Create(path);
                    Toast.Show("Backup saved: " + saved.Path, "ok");
                }, "primary", Icons.Download),
                Ui.Button("Restore a backup…", () =>
                {
                    var path = FileDialogs.PickFilePath("Choose a backup to restore", "QuavaNex backups", new[] { "sdbackup" });
                    if (path != null) ConfirmRestore(path);
                }, "secondary", Icons.Upload)));

            // The copies QuavaNex made by itself: the daily ones, and those kept before a restore or
            // an erase.
            card.Add(Ui.Text("MADE BY QUAVANEX", "t-label mb"));
            var automatic = Services.Backups.Automatic();
            if (automatic.Count == 0) card.Add(Ui.Text("None yet. QuavaNex saves one every day it is used and keeps the last " + BackupService.KeepDaily + ".", "t-small t-muted mb"));
            foreach (var backup in automatic)
            {
                string path = backup.Path;
                card.Add(Ui.El("row gap mb",
                    Ui.El("grow",
                        Ui.Text(Dates.PrettyStamp(backup.SavedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + " · " + Path.GetFileName(path)),
                        Ui.Text(Fmt.Count(backup.Bills, "bill") + " · " + Fmt.Count(backup.Medicines, "product") + " · " + ImagePicker.FileSize((int)Math.Min(int.MaxValue, backup.SizeBytes)), "t-small t-muted")),
                    Ui.Button("Restore…", () => ConfirmRestore(path), "ghost").Cls("btn--sm")));
            }

            // The copy outside this computer: a pen drive, or a folder that Google Drive or
            // OneDrive keeps in the cloud.
            var places = Ui.El("mt");
            places.name = "offsite-places";
            var form = new Form();
            var status = Ui.El(null);
            Action render = () =>
            {
                status.Clear();
                var offsite = Services.Backups.Offsite();
                if (offsite.Folder.Length == 0)
                    status.Add(Ui.Text("No folder is set, so no copy leaves this computer.", "t-small t-muted t-wrap"));
                else
                {
                    status.Add(Ui.Text(offsite.LastCopy != null
                        ? "Last copy " + Dates.PrettyStamp(offsite.LastCopy) + ", " + Fmt.Count(offsite.Copies, "copy", "copies") + " in the folder (the newest " + BackupService.KeepOffsite + " are kept)."
                        : "No copy has been made there yet.", "t-small t-muted t-wrap"));
                    if (offsite.Problem != null) status.Add(Ui.Notice("warn", offsite.Problem, null, "View"));
                }
            };
            render();
            places.Add(Ui.Text("COPIES OUTSIDE THIS COMPUTER", "t-label mb"));
            places.Add(Ui.Text("Every day QuavaNex also copies the store to this folder: a pen drive, or a Google Drive or OneDrive folder. If this computer is lost or breaks, the store can be restored from there.", "t-muted t-wrap mb"));
            places.Add(form.Text("offsite_folder", "Folder for the copies", Services.Backups.Offsite().Folder, "e.g. E:\\QuavaNex copies",
                "The whole folder, starting with the drive. Leave it empty to stop the copies."));
            places.Add(status);
            places.Add(Ui.El("row gap mt",
                Ui.Button("Save folder", () =>
                {
                    if (!form.Run(() => Services.Backups.SetOffsiteFolder(form.Get("offsite_folder")))) return;
                    render();
                    var problem = Services.Backups.Offsite().Problem;
                    Toast.Show(problem ?? (form.Get("offsite_folder").Trim().Length > 0 ? "Folder saved, and the first copy made." : "Copies outside this computer are off."), problem == null ? "ok" : "warn");
                }, "secondary"),
                Ui.Button("Copy now", () =>
                {
                    var copy = Services.Backups.CopyOffsite();
                    render();
                    Toast.Show(copy != null ? "Copied to " + copy : Services.Backups.Offsite().Problem ?? "Set a folder first.", copy != null ? "ok" : "warn");
                }, "ghost")));
            card.Add(places);
            return card;
        }

        /// <summary>
        /// Asks before a backup replaces the store. Restoring keeps what is there now in the
        /// backups folder, opens the restored store and goes back to the welcome screen.
        /// </summary>
        public static void ConfirmRestore(string backupPath)
        {
            App.Guard(() =>
            {
                // Inspect refuses a file that is not a QuavaNex backup before anything is asked.
                var info = BackupService.Inspect(backupPath);
                Dialog.Confirm("Restore this backup?",
                    "The store goes back to " + (info.StoreName.Length > 0 ? info.StoreName : "this backup") + " as it was on "
                    + Dates.PrettyStamp(info.SavedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + ": "
                    + Fmt.Count(info.Bills, "bill") + " and " + Fmt.Count(info.Medicines, "product") + ". What is in QuavaNex now is "
                    + "kept in the backups folder first. Everyone logs in again afterwards.",
                    "Restore", () => Reopen(clock => BackupService.Restore(AppPaths.DataDirectory, info.Path, clock), "The backup is restored. Log in to go on."), true);
            });
        }

        /// <summary>
        /// Closes the services, runs work on the data folder, and opens the services again even
        /// when it fails, then starts over at the welcome screen.
        /// </summary>
        static void Reopen(Action<IClock> work, string done)
        {
            var clock = Services.Clock;
            App.CloseServices();
            try { work(clock); }
            finally
            {
                App.OpenServices();
                Nav.ClearHistory();
                Nav.Go("/welcome");
            }
            Toast.Show(done, "ok");
        }

        /// <summary>
        /// "Other computers in this store": on the main computer, sharing with other computers,
        /// the browser link and customer requests elsewhere; on a second computer, which main
        /// computer it uses.
        /// </summary>
        public static VisualElement Computers()
        {
            var card = Ui.Card("Other computers in this store");
            if (Services.IsRemote)
            {
                var main = LocalSettings.LoadMainComputer();
                // A run started with -lanConnect has no saved main computer.
                string where = main != null ? main.Host + (main.Port != LanServer.DefaultPort ? ":" + main.Port : "") : AppPaths.GetArg("lanConnect");
                card.Add(Ui.Text("This computer works on the store kept on the main computer at " + where + ". Bills made here are saved there.", "t-wrap mb"));
                if (main != null)
                    card.Add(Ui.Row(Ui.Button("Stop using the main computer", () =>
                        Dialog.Confirm("Stop using the main computer?", "This computer then opens a store of its own instead.", "Stop using it", () =>
                        {
                            LocalSettings.ForgetMainComputer();
                            App.CloseServices();
                            Nav.ClearHistory();
                            Nav.Go("/splash");
                        }, true), "secondary")));
                return card;
            }

            // Sharing with other computers on the shop's network.
            var share = Ui.El("mb");
            Action renderShare = null;
            renderShare = () =>
            {
                share.Clear();
                var sharing = LocalSettings.LoadSharing();
                var toggle = new Toggle { text = "Let other computers in the shop use this store", value = sharing.Enabled };
                toggle.RegisterValueChangedCallback(evt => App.Guard(() => { LanHost.Enable(evt.newValue); renderShare(); }));
                share.Add(toggle);
                if (LanHost.LastError != null) share.Add(Ui.Notice("danger", "Sharing could not start: " + LanHost.LastError, null, "View"));
                if (!sharing.Enabled) return;
                var addresses = LanServer.LocalAddresses();
                string suffix = sharing.Port != LanServer.DefaultPort ? ":" + sharing.Port : "";
                share.Add(Ui.El("kv kv--2 mt",
                    Ui.KeyValue("THIS COMPUTER'S ADDRESS", addresses.Count > 0 ? string.Join(suffix + ", ", addresses) + suffix : ""),
                    Ui.KeyValue("CONNECTION CODE", sharing.Code)));
                share.Add(Ui.Text("On the other computer choose \"Connect to the main computer\" and type this address and code. " +
                    (LanHost.Running ? Fmt.Count(LanHost.Connected, "computer") + " connected now." : ""), "t-small t-muted t-wrap mt"));
                share.Add(Ui.Row(Ui.Button("New code", () =>
                    Dialog.Confirm("Make a new code?", "Computers connected with the old code are cut off until the new one is typed there.", "New code", () =>
                    {
                        LanHost.NewCode();
                        renderShare();
                        Toast.Show("New connection code made.", "ok");
                    }), "ghost", Icons.Refresh).Cls("btn--sm")));
            };
            renderShare();

            // The browser link: the same store on a phone or tablet's browser.
            var web = Ui.El("mb");
            Action renderWeb = null;
            renderWeb = () =>
            {
                web.Clear();
                bool on = LocalSettings.LoadSharing().Web;
                var toggle = new Toggle { text = "Open QuavaNex in a phone's or tablet's browser", value = on };
                toggle.name = "web-link-toggle";
                toggle.RegisterValueChangedCallback(evt => App.Guard(() => { LanHost.EnableWeb(evt.newValue); renderWeb(); }));
                web.Add(toggle);
                if (LanHost.WebError != null) web.Add(Ui.Notice("danger", "The browser link could not start: " + LanHost.WebError, null, "View"));
                // A link started for a test (-webServe) with the setting off shows no addresses.
                if (!on || !LanHost.WebRunning) return;
                var links = LanHost.WebLinks();
                web.Add(Ui.Text(links.Count > 0
                    ? "On a phone on the shop's Wi-Fi, open " + string.Join(" or ", links) + " and log in as at the counter."
                    : "This computer has no network address that a phone can reach yet.", "t-wrap mt"));
                string local = "http://127.0.0.1:" + LanHost.WebPort + "/";
                web.Add(Ui.El("row gap mt",
                    Ui.Button("Try it on this computer", () => Desktop.Open(local), "ghost", Icons.Forward).Cls("btn--sm"),
                    Ui.Text(local, "t-small t-muted")));
            };
            renderWeb();

            // Customer-app requests, answered on the main computer unless the owner lets them out.
            var elsewhere = new Toggle { text = "Show customer requests on the other computers too", value = Services.Requests.OnOtherComputers };
            elsewhere.name = "requests-elsewhere-toggle";
            elsewhere.RegisterValueChangedCallback(evt =>
            {
                try { Services.Requests.SetOnOtherComputers(evt.newValue); }
                catch (Exception error) { elsewhere.SetValueWithoutNotify(!evt.newValue); App.ShowError(error); }
            });

            card.Add(Ui.Text("OTHER COMPUTERS", "t-label mb"));
            card.Add(share);
            card.Add(Ui.Text("BROWSER LINK", "t-label mb"));
            card.Add(web);
            card.Add(Ui.Text("CUSTOMER REQUESTS", "t-label mb"));
            card.Add(elsewhere);
            card.Add(Ui.Text("When it is off, requests ring and are answered on this computer only.", "t-small t-muted t-wrap"));
            return card;
        }

        /// <summary>"AI reading of pack photos": saving and forgetting this computer's AI key.</summary>
        public static VisualElement AiReading()
        {
            var card = Ui.Card("AI reading of pack photos");
            var body = Ui.El(null);
            Action render = null;
            render = () =>
            {
                body.Clear();
                var form = new Form();
                bool saved = LocalSettings.LoadAiKey() != null;
                body.Add(Ui.Text(saved
                    ? "An AI key is saved on this computer. Pack photos taken on the Restock screen are read by AI, and by the built-in reader when AI cannot be reached."
                    : "Without a key, pack photos are read by the built-in reader. With an Anthropic API key, AI reads them and fills in more of the form.", "t-muted t-wrap mb"));
                body.Add(form.Text("ai_key", saved ? "Replace the AI key" : "Anthropic API key", "", "sk-ant-…", "Kept on this computer only.", password: true));
                var buttons = Ui.El("row gap mt", Ui.Button("Save key", () =>
                {
                    if (!form.Run(() =>
                    {
                        var key = form.Get("ai_key").Trim();
                        if (key.Length == 0) throw new AppException("Paste the key first.", "ai_key");
                        LocalSettings.SaveAiKey(key);
                    })) return;
                    Toast.Show("AI key saved.", "ok");
                    render();
                }, "secondary"));
                if (saved)
                    buttons.Add(Ui.Button("Forget the key", () =>
                    {
                        LocalSettings.ForgetAiKey();
                        Toast.Show("AI key forgotten.", "ok");
                        render();
                    }, "ghost"));
                body.Add(buttons);
            };
            render();
            card.Add(body);
            return card;
        }

        /// <summary>"Medicine list for quick entry": loading a list from a file, removing what was
        /// loaded, and how many entries there are.</summary>
        public static VisualElement MedicineList()
        {
            var card = Ui.Card("Medicine list for quick entry");
            var body = Ui.El(null);
            Action render = null;
            render = () =>
            {
                body.Clear();
                var stats = Services.Catalogue.Stats();
                body.Add(Ui.Text("When a product is added, its name is looked up here, and its composition, maker, form and schedule are filled in.", "t-muted t-wrap mb"));
                body.Add(Ui.El("kv kv--2",
                    Ui.KeyValue("BUILT IN", stats.BuiltIn.ToString("N0")),
                    Ui.KeyValue("LOADED FROM A FILE", stats.Loaded.ToString("N0"))));
                var buttons = Ui.El("row gap mt", Ui.Button("Load a list from an Excel or CSV file…", () =>
                {
                    string path = FileDialogs.PickFilePath("Choose a medicine list", "Excel and CSV files", new[] { "xls", "xlsx", "csv", "txt" });
                    if (path == null) return;
                    var result = Services.Catalogue.Import(Spreadsheet.Read(File.ReadAllBytes(path)));
                    Toast.Show(Fmt.Count(result.Loaded, "medicine") + " loaded" + (result.Skipped > 0 ? ", " + result.Skipped + " lines skipped." : "."), "ok");
                    render();
                }, "secondary", Icons.Upload));
                if (stats.Loaded > 0)
                    buttons.Add(Ui.Button("Remove the loaded list", () =>
                        Dialog.Confirm("Remove the loaded list?", "The " + stats.Loaded.ToString("N0") + " medicines loaded from a file are removed. The built-in list stays.", "Remove", () =>
                        {
                            var removed = Services.Catalogue.RemoveLoaded();
                            Toast.Show(Fmt.Count(removed, "medicine") + " removed.", "ok");
                            render();
                        }, true), "ghost"));
                body.Add(buttons);
                body.Add(Ui.Text("A list needs a column of names; composition, manufacturer, form, pack and schedule are taken when present. Loading a list replaces the one loaded before.", "t-small t-muted t-wrap mt"));
            };
            render();
            card.Add(body);
            return card;
        }

        /// <summary>"HSN codes": the code new products get, bringing shorter codes up to it, and
        /// replacing a code in use.</summary>
        public static VisualElement HsnCodes()
        {
            var card = Ui.Card("HSN codes");
            var body = Ui.El(null);
            Action render = null;
            render = () =>
            {
                body.Clear();
                var form = new Form();
                string standard = Services.Inventory.DefaultHsn;
                body.Add(form.Text("hsn_code", "HSN code for new products", standard, hint: "4, 6 or 8 digits. A product saved without its own code gets this one."));
                body.Add(Ui.Row(Ui.Button("Save HSN code", () =>
                {
                    if (!form.Run(() => Services.Inventory.SetDefaultHsn(form.Get("hsn_code")))) return;
                    Toast.Show("New products get HSN code " + Services.Inventory.DefaultHsn + ".", "ok");
                    render();
                }, "secondary")));

                var inUse = Services.Inventory.HsnCodesInUse();
                // The shorter codes that the full code begins with, such as 3004 for 30049099.
                var shorter = new List<string>();
                int products = 0;
                foreach (var code in inUse)
                    if (code.Key.Length > 0 && code.Key.Length < standard.Length && standard.StartsWith(code.Key, StringComparison.Ordinal))
                    {
                        shorter.Add(code.Key);
                        products += code.Value;
                    }
                if (shorter.Count > 0)
                {
                    body.Add(Ui.Notice("warn", Fmt.Count(products, "product") + (products == 1 ? " carries" : " carry") + " a shorter HSN code (" + string.Join(", ", shorter) + "). GST returns ask for the full code.", null, "View"));
                    body.Add(Ui.Row(Ui.Button("Change these to " + standard, () =>
                        Dialog.Confirm("Change the HSN codes?", Fmt.Count(products, "product") + " with the code " + string.Join(" or ", shorter) + " get " + standard + ".", "Change", () =>
                        {
                            int changed = 0;
                            foreach (var code in shorter) changed += Services.Inventory.ReplaceHsn(code, standard);
                            Toast.Show(Fmt.Count(changed, "product") + (changed == 1 ? " now carries" : " now carry") + " HSN code " + standard + ".", "ok");
                            render();
                        }), "primary")));
                }

                body.Add(Ui.Text("CODES IN USE", "t-label mt mb"));
                if (inUse.Count == 0) body.Add(Ui.Text("No products yet.", "t-small t-muted"));
                foreach (var code in inUse)
                {
                    string from = code.Key;
                    body.Add(Ui.El("row gap mb",
                        Ui.Text(from.Length > 0 ? from : "None", "grow"),
                        Ui.Text(Fmt.Count(code.Value, "product"), "t-small t-muted"),
                        Ui.Button("Replace…", () => Dialog.Prompt("Replace HSN code " + (from.Length > 0 ? from : "None"),
                            "Every product with this code gets the new one.", "New HSN code", "Replace", to =>
                            {
                                int changed = Services.Inventory.ReplaceHsn(from, to);
                                Toast.Show(Fmt.Count(changed, "product") + " changed.", "ok");
                                render();
                            }, false, false), "ghost").Cls("btn--sm")));
                }
            };
            render();
            card.Add(body);
            return card;
        }

        /// <summary>"Restock / intake form": which details must be filled in before stock is
        /// added. Each choice is saved as soon as it changes.</summary>
        public static VisualElement RestockForm()
        {
            var card = Ui.Card("Restock / intake form");
            card.Add(Ui.Text("A detail made compulsory must be filled in on the Restock screen before stock is added.", "t-muted t-wrap mb"));
            var form = new Form();
            var choices = new List<string> { "Optional", "Compulsory" };
            var required = Services.Inventory.RestockRequired();
            var grid = Ui.El("form-grid");
            var boxes = new List<DropdownField>();
            foreach (var field in InventoryService.RestockOptional)
            {
                var box = form.Select(field.Key, field.Value, choices, required.Contains(field.Key) ? "Compulsory" : "Optional");
                var drop = box.Q<DropdownField>();
                drop.name = "restock-required-" + field.Key;
                boxes.Add(drop);
                grid.Add(box);
            }
            // Every drop-down is read on each change, so the saved set always matches the form.
            foreach (var drop in boxes)
                drop.RegisterValueChangedCallback(evt => App.Guard(() =>
                {
                    var keys = new List<string>();
                    foreach (var field in InventoryService.RestockOptional)
                        if (form.Get(field.Key) == "Compulsory") keys.Add(field.Key);
                    Services.Inventory.SetRestockRequired(keys);
                    Toast.Show("The restock form is updated.", "ok");
                }));
            card.Add(grid);
            return card;
        }

        /// <summary>
        /// "QuavaNex cloud": the link's status, licence and price as CloudLinkService.Status gives
        /// them, and asking the cloud now. There is no address or code to type: the copy joins by
        /// itself.
        /// </summary>
        public static VisualElement Cloud()
        {
            var card = Ui.Card("QuavaNex cloud");
            var body = Ui.El(null);
            Action render = null;
            render = () =>
            {
                body.Clear();
                var status = Services.Cloud.Status();
                if (status.Refused != null) body.Add(Ui.Notice("danger", status.Refused, null, "View"));
                else if (status.Problem != null) body.Add(Ui.Notice("warn", status.Problem, null, "View"));
                if (status.PausedBecause != null) body.Add(Ui.Notice("danger", status.PausedBecause, null, "View"));
                Button ask = null;
                if (!status.Connected)
                {
                    body.Add(Ui.Text("This copy of QuavaNex has not joined the QuavaNex cloud yet. It joins by itself when this computer is on the internet, and gets its licence and free trial there.", "t-muted t-wrap mb"));
                    ask = Ui.Button("Try now", () =>
                    {
                        ask.SetEnabled(false);
                        CloudSync.JoinNow(error =>
                        {
                            Toast.Show(error ?? "This store has joined the QuavaNex cloud.", error == null ? "ok" : "danger");
                            render();
                        });
                    }, "secondary", Icons.Refresh);
                }
                else
                {
                    bool free = status.Billing == "free" || status.LicenceStatus == "free";
                    body.Add(Ui.El("kv kv--4",
                        Ui.KeyValue("LICENCE", SubscriptionScreen.StateName(status.LicenceStatus)),
                        Ui.KeyValue("PLAN", free ? "Free" : status.Plan),
                        Ui.KeyValue("VALID UNTIL", free ? "No end" : status.ValidUntil.Length > 0
                            ? Dates.Pretty(status.ValidUntil) + (status.DaysLeft > 0 ? " (" + Fmt.Count(status.DaysLeft, "day") + " left)" : "") : ""),
                        Ui.KeyValue("LAST CHECKED", status.LastReport != null ? Dates.PrettyStamp(status.LastReport) : "Not yet")));
                    if (status.Message.Length > 0) body.Add(Ui.Text(status.Message, "t-wrap mt"));
                    if (!free && status.PricePaise > 0)
                        body.Add(Ui.Text("QuavaNex costs " + Money.Format(status.PricePaise) + " a month. Payments are made under Subscription.", "t-wrap mt"));
                    ask = Ui.Button("Check now", () =>
                    {
                        ask.SetEnabled(false);
                        CloudSync.CheckNow(error =>
                        {
                            Toast.Show(error ?? "Checked with the QuavaNex cloud.", error == null ? "ok" : "danger");
                            render();
                        });
                    }, "secondary", Icons.Refresh);
                }
                body.Add(Ui.El("row gap mt", ask,
                    status.Connected ? Ui.Button("Subscription", () => Nav.Go("/subscription"), "ghost", Icons.Card) : null));
            };
            render();
            card.Add(body);
            return card;
        }

        /// <summary>"Software updates": where QuavaNex looks for new versions and whether it installs
        /// them by itself, above the given update panel (null when it sits elsewhere).</summary>
        public static VisualElement Updates(VisualElement updatePanel)
        {
            var card = Ui.Card("Software updates");
            var form = new Form();
            card.Add(form.Text("update_feed", "Update address", Services.Updates.FeedUrl, UpdateService.PublisherFeed,
                "The https address of the release file. Leave it empty for QuavaNex's own."));
            card.Add(form.Switch("auto", "Install new versions by themselves when QuavaNex starts", Services.Updates.InstallByItself));
            card.Add(Ui.Row(Ui.Button("Save update settings", () =>
            {
                if (form.Run(() =>
                {
                    Services.Updates.SetFeedUrl(form.Get("update_feed"));
                    Services.Updates.SetInstallByItself(form.GetBool("auto"));
                }))
                    Toast.Show("Update settings saved.", "ok");
            }, "secondary")));
            if (updatePanel != null) card.Add(updatePanel);
            return card;
        }

        /// <summary>"Erase this store": after the owner's password, removes the store's data, keeping
        /// a copy in the backups folder, and starts again as on a new computer.</summary>
        public static VisualElement EraseStore()
        {
            var card = Ui.Card("Erase this store");
            card.Add(Ui.Text("Removes every product, bill, customer and setting of this store from this computer. A copy is kept in the backups folder, from which it can be restored.", "t-muted t-wrap mb"));
            card.Add(Ui.Row(Ui.Button("Erase everything…", () =>
            {
                VisualElement scrim = null;
                var form = new Form();
                Action submit = () =>
                {
                    if (!form.Run(() => Services.Auth.ConfirmPassword(form.Get("password"), "password"))) return;
                    Dialog.Close(scrim);
                    Reopen(clock => BackupService.Erase(AppPaths.DataDirectory, true, clock), "The store is erased. A copy is kept in the backups folder.");
                };
                form.OnSubmit = submit;
                var body = Ui.El(null,
                    Ui.Notice("danger", "Everything in this store is removed from this computer. QuavaNex then starts as on a new computer.", null, "View"),
                    form.Text("password", "Your password", password: true),
                    Dialog.Actions(Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                        Ui.Button("Erase everything", submit, "danger")));
                form.WireEnter(body);
                scrim = Dialog.Show("Erase this store?", body);
                form.Focus("password");
            }, "danger", Icons.Delete)));
            return card;
        }
    }
}
