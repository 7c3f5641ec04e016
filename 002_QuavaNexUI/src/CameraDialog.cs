/*
 * Runs the whole camera dialog from local variables shared by closures. The camera texture and the
 * captured shot belong to stop and discard, which destroy them. showLive and showTaken swap the
 * picture and the buttons between the live view and the taken photo. The camera is released when a
 * photo is taken, when the device is switched and when the dialog leaves the panel. Use this photo
 * writes a JPEG to the temp folder and passes its path to onPhoto.
 */
using System;
using System.IO;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;


namespace QuavaNex.UI
{
    /// <summary>
    /// Takes one picture with the computer's camera and gives its file to the caller. The picture
    /// can be looked at and taken again before it is used.
    /// The camera is not on when this dialog is not open.
    /// </summary>
    static class CameraDialog
    {
        /// <summary>hint is shown above the camera picture.</summary>
        public static void Capture(string title, string hint, Action<string> onPhoto)
        {
            var devices = WebCamTexture.devices;
            if (devices == null || devices.Length == 0)
            {
                Toast.Show("No camera was found on this computer. Choose a photo file instead.", "warn");
                return;
            }
            var index = 0;
            WebCamTexture camera = null;
            Texture2D shot = null;
            VisualElement scrim = null;
            var view = new Image { scaleMode = ScaleMode.ScaleToFit }.Cls("camera__view");
            var status = Ui.Text("Starting the camera…", "t-small t-muted");
            var actions = Ui.El(null);

            Action stop = () =>
            {
                // WebCamTexture is a Unity object, so it is stopped and destroyed explicitly and
                // the reference is cleared, which lets stop be called any number of times.
                if (camera != null) { camera.Stop(); UnityEngine.Object.Destroy(camera); camera = null; }
            };
            Action discard = () =>
            {
                if (shot != null) UnityEngine.Object.Destroy(shot);
                shot = null;
            };
            Action start = () =>
            {
                stop();
                // 1920×1080 is only a request. The device may deliver another size, so the shot
                // takes camera.width and camera.height.
                camera = new WebCamTexture(devices[index].name, 1920, 1080);
                view.image = camera;
                camera.Play();
                status.text = devices.Length > 1 ? "Camera: " + devices[index].name : "";
            };

            // Both are declared null first so that each lambda can refer to the other: showTaken
            // offers Take it again, which calls showLive.
            Action showLive = null;
            Action showTaken = null;
            showLive = () =>
            {
                // An earlier shot is dropped before the live view restarts, so at most one
                // captured texture exists at a time.
                discard();
                start();
                actions.Clear();
                var live = Dialog.Actions(
                    Ui.Button("Cancel", () => Dialog.Close(scrim), "secondary"),
                    Ui.Button("Take photo", () =>
                    {
                        // Until frames arrive, the texture reports a tiny size, so a width under
                        // 32 counts as not ready.
                        if (camera == null || !camera.isPlaying || camera.width < 32)
                        {
                            status.text = "The camera is not ready yet. Try again in a moment.";
                            return;
                        }
                        // The current frame is copied into a texture of its own, so the picture
                        // survives the camera being stopped and destroyed next.
                        shot = new Texture2D(camera.width, camera.height, TextureFormat.RGBA32, false);
                        shot.SetPixels32(camera.GetPixels32());
                        shot.Apply();
                        stop();
                        showTaken();
                    }, "primary", "\uE91B"));
                if (devices.Length > 1)
                    live.Insert(0, Ui.Button("Switch camera", () =>
                    {
                        // Wraps around. With three cameras, index 2 goes back to 0.
                        index = (index + 1) % devices.Length;
                        start();
                    }, "ghost", "\uE72C"));
                actions.Add(live);
            };
            showTaken = () =>
            {
                view.image = shot;
                status.text = "Can you read the small print in this picture? If not, take it again: " +
                              "closer, steadier, without glare.";
                actions.Clear();
                actions.Add(Dialog.Actions(
                    Ui.Button("Take it again", showLive, "secondary", "\uE72C"),
                    Ui.Button("Use this photo", () =>
                    {
                        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                            "QuavaNex-photo-" + DateTime.Now.ToString("HHmmssfff") + ".jpg");
                        File.WriteAllBytes(path, shot.EncodeToJPG(92));
                        Dialog.Close(scrim);
                        onPhoto(path);
                    }, "primary", "\uE73E")));
            };

            var body = Ui.El(null,
                string.IsNullOrEmpty(hint) ? null : Ui.Text(hint, "dialog__message"),
                view,
                status,
                actions);
            // Detaching happens however the dialog closes, so the camera and the shot are released
            // on Cancel too.
            view.RegisterCallback<DetachFromPanelEvent>(evt => { stop(); discard(); });
            scrim = Dialog.Show(title, body, true);
            showLive();
        }
    }
}
