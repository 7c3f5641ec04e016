/*
 * Builds three shared overlay pieces: an image chooser, toast notices and stacked modal dialogs.
 * ImagePicker checks a chosen file's size, then its format, and only then stores it, redraws the
 * preview and raises Changed; a rejection goes through Warn, which shows the inline warning and
 * also raises a Toast. Toast and Dialog both put their elements into App.OverlayHost, but only
 * Toast quietly does nothing when it is missing. Dialog keeps a static stack of open scrims so the
 * newest can be closed first, and Confirm and Prompt build their bodies before Show and close
 * their own scrim through closures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>
    /// Image upload: the user chooses a file, gets a preview and a size/format line,
    /// and the bytes are checked before they are accepted.
    /// </summary>
    public sealed class ImagePicker
    {
        /// <summary>
        /// Preview box; ShowPreview always clears it first, so it holds exactly one image or one
        /// fallback icon.
        /// </summary>
        private readonly VisualElement preview;
        private readonly Label info;
        private readonly Label warning;
        private readonly string dialogTitle;

        /// <summary>
        /// Set only after a chosen file passes both checks, so a rejected file leaves the previous
        /// Value, preview and info text in place. It stays null until then, even when existing
        /// bytes were passed in for the preview.
        /// </summary>
        public ImageData Value { get; private set; }
        public Action<ImageData> Changed;
        public VisualElement Element { get; }

        /// <summary>document is another name for wide, and icon for emptyIcon.</summary>
        public ImagePicker(string dialogTitle, string buttonText, byte[] existing = null, bool wide = false, string emptyIcon = "\uE91B",
                           bool document = false, string icon = null)
        {
            wide |= document;
            emptyIcon = icon ?? emptyIcon;
            this.dialogTitle = dialogTitle;
            preview = Ui.El(wide ? "picker__preview picker__preview--wide" : "picker__preview");
            info = Ui.Text("PNG or JPG, up to 1 MB", "t-small t-muted mt-s");
            warning = Ui.Text("", "field__error");
            // Hidden until Warn shows it, and hidden again by the next accepted file.
            warning.style.display = DisplayStyle.None;
            // Existing bytes only feed the preview; when Ui.LoadTexture gives no texture for them,
            // emptyIcon is shown instead.
            ShowPreview(existing, emptyIcon);

            var buttons = Ui.Button(buttonText, Choose, "secondary", "\uE898").Cls("btn--sm");
            buttons.style.alignSelf = Align.FlexStart;
            Element = Ui.El("picker", preview, Ui.El("grow", buttons, info, warning));
        }

        private void Choose()
        {
            var image = FileDialogs.PickImage(dialogTitle);
            // A null result is treated as the user cancelling: nothing changes and no warning
            // appears.
            if (image == null) return;

            var size = FileSize(image.Bytes.Length);
            // The limit is exclusive: exactly 1048576 bytes passes and shows as "1.0 MB", one byte
            // more is refused. Size is checked before format, so an oversized file is reported as
            // too large whatever its type.
            if (image.Bytes.Length > 1048576)
            {
                Warn(image.FileName + " is " + size + ". Files larger than 1 MB are not accepted — please choose a smaller image.");
                return;
            }
            // A null result from Check.DetectImageType means the bytes were not recognised as PNG
            // or JPG.
            if (Check.DetectImageType(image.Bytes) == null)
            {
                Warn(image.FileName + " is not a PNG or JPG image.");
                return;
            }

            // Value, info and preview are all updated before Changed fires, so a handler reading
            // Value already sees the new image.
            warning.style.display = DisplayStyle.None;
            Value = image;
            info.text = image.FileName + " · " + size;
            ShowPreview(image.Bytes, "\uE91B");
            Changed?.Invoke(image);
        }

        private void Warn(string message)
        {
            warning.text = message;
            warning.style.display = DisplayStyle.Flex;
            // The same message goes to both the inline label and a warn-toned toast.
            Toast.Show(message, "warn");
        }

        private void ShowPreview(byte[] bytes, string emptyIcon)
        {
            preview.Clear();
            var texture = Ui.LoadTexture(bytes);
            if (texture != null)
            {
                preview.Add(new Image { image = texture, scaleMode = ScaleMode.ScaleToFit }.Cls("picker__image"));
                return;
            }
            preview.Add(Ui.Icon(emptyIcon, null));
        }

        /// <summary>
        /// From 1048576 up the size is shown in MB with one decimal, e.g. 1536000 / 1048576 = 1.46
        /// gives "1.5 MB"; below that it is whole KB rounded down with a floor of 1, so 500 bytes
        /// gives 0 and then "1 KB", and 1048575 gives "1023 KB". InvariantCulture keeps the decimal
        /// point a dot.
        /// </summary>
        public static string FileSize(int bytes)
        {
            if (bytes >= 1048576) return (bytes / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1, bytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
        }
    }

    /// <summary>Small messages that slide up from the bottom corner. Does not steal clicks.</summary>
    public static class Toast
    {
        /// <summary>
        /// Shared container for all toasts; recreated whenever it is missing or no longer sits in
        /// the current App.OverlayHost.
        /// </summary>
        private static VisualElement host;

        public static void Show(string text, string tone = "ok")
        {
            // With no overlay host, or with empty text, nothing is shown at all.
            if (App.OverlayHost == null || string.IsNullOrEmpty(text)) return;
            if (host == null || host.parent != App.OverlayHost)
            {
                host = Ui.El("toasts");
                // Ignoring picking lets clicks pass through the container to whatever lies under
                // it.
                host.pickingMode = PickingMode.Ignore;
                App.OverlayHost.Add(host);
            }
            // Keeps the toasts above anything added to the overlay host after the container, such
            // as dialogs.
            host.BringToFront();

            // Only "ok" gets the first icon; every other tone gets the second.
            var icon = tone == "ok" ? "\uE73E" : "\uE7BA";
            var toast = Ui.El("toast toast--" + tone, Ui.Icon(icon, null), Ui.Text(text, "toast__text"));
            host.Add(toast);
            // The "in" class is added 20 ms later rather than at once, so the toast is first laid
            // out without it. For an "ok" toast: added at 0, "in" at 20 ms, "in" removed at 3200
            // ms, element removed at 3450 ms; other tones stay 5500 ms.
            toast.schedule.Execute(() => toast.AddToClassList("toast--in")).StartingIn(20);
            long shownMs = tone == "ok" ? 3200 : 5500;
            toast.schedule.Execute(() => toast.RemoveFromClassList("toast--in")).StartingIn(shownMs);
            toast.schedule.Execute(toast.RemoveFromHierarchy).StartingIn(shownMs + 250);
        }
    }

    /// <summary>
    /// A dialog is a scrim plus a panel. Forms pass a body; simple questions pass a message.
    /// Dialogs are stacked in <see cref="Open"/> so the most recent one can be closed first.
    /// </summary>
    public static class Dialog
    {
        /// <summary>
        /// Scrims in opening order, newest last; only Show adds to it and only Close removes.
        /// </summary>
        private static readonly List<VisualElement> Open = new List<VisualElement>();
        public static bool IsOpen => Open.Count > 0;

        /// <summary>Closes the most recent dialog.</summary>
        public static bool CloseTop()
        {
            if (Open.Count == 0) return false;
            Close(Open[Open.Count - 1]);
            return true;
        }

        public static void CloseAll()
        {
            while (Open.Count > 0) Close(Open[Open.Count - 1]);
        }

        /// <summary>
        /// Removes the scrim wherever it sits in the stack, not only at the top; a scrim that is
        /// not in the list is still taken out of the hierarchy.
        /// </summary>
        public static void Close(VisualElement scrim)
        {
            Open.Remove(scrim);
            scrim.RemoveFromHierarchy();
        }

        /// <summary>
        /// Needs App.OverlayHost to be set. The returned scrim is the handle callers pass to Close.
        /// With closeOnScrim, a click on the scrim outside the panel closes the dialog.
        /// </summary>
        public static VisualElement Show(string title, VisualElement body, bool wide = false, bool closeOnScrim = false)
        {
            var panel = Ui.El(wide ? "dialog dialog--wide" : "dialog", Ui.Text(title, "dialog__title"), body);
            var scrim = Ui.El("scrim", panel);
            if (closeOnScrim) scrim.RegisterCallback<ClickEvent>(e => { if (e.target == scrim) Close(scrim); });
            App.OverlayHost.Add(scrim);
            Open.Add(scrim);
            return scrim;
        }

        public static VisualElement Actions(params VisualElement[] buttons) { return Ui.El("dialog__actions", buttons); }

        public static void Confirm(string title, string message, string confirmText, Action onConfirm, bool danger = false)
        {
            // Declared before the buttons so their closures can close it; Show assigns it before
            // any button can be clicked.
            VisualElement scrim = null;
            // The dialog closes before onConfirm runs, so a dialog opened by onConfirm becomes the
            // new top of the stack instead of being closed along with this one.
            var confirm = Ui.Button(confirmText, () => { Close(scrim); onConfirm(); }, danger ? "danger" : "primary", null);
            var body = Ui.El(null,
                Ui.Text(message, "dialog__message"),
                Actions(Ui.Button("Cancel", () => Close(scrim), "secondary", null), confirm));
            scrim = Show(title, body);
            // Focus waits 30 ms, until after Show has added the dialog to the overlay host.
            confirm.schedule.Execute(confirm.Focus).StartingIn(30);
        }

        /// <summary>
        /// Asks for a text value. The dialog closes once <paramref name="onSubmit"/> accepts it;
        /// an <see cref="AppException"/> is shown under the field instead.
        /// </summary>
        public static void Prompt(string title, string message, string label, string confirmText,
            Action<string> onSubmit, bool danger = false, bool multiline = true, string value = "")
        {
            VisualElement scrim = null;
            var form = new Form();
            var entry = form.Text("value", label, value, null, null, false, multiline, 0, null);
            // Shared by the confirm button and form.OnSubmit. Old errors are cleared first; the
            // dialog closes only if onSubmit returns normally. An AppException keeps it open with
            // the message under the field; any other exception is not caught here.
            Action submit = () =>
            {
                var text = form.Get("value");
                var done = false;
                form.ClearErrors();
                try { onSubmit(text); done = true; }
                catch (AppException ex) { form.SetError("value", ex.Message); }
                if (done) Close(scrim);
            };
            form.OnSubmit = submit;
            var body = Ui.El(null,
                string.IsNullOrEmpty(message) ? null : Ui.Text(message, "dialog__message"),
                entry,
                Actions(Ui.Button("Cancel", () => Close(scrim), "secondary", null),
                    Ui.Button(confirmText, submit, danger ? "danger" : "primary", null)));
            form.WireEnter(body);
            scrim = Show(title, body);
            form.Focus("value");
        }
    }
}
