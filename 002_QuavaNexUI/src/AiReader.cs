/*
 * Turns a label photo into a LabelGuess with one AI call, and holds the app root that every screen
 * and callback shares. Read runs Prepare, which checks the file's real type and shrinks the photo
 * when it is too large. LabelAi builds the request, and the reply comes back through ParseResponse
 * or ErrorMessage. App must be mounted before anything is scheduled, and OpenServices fills
 * Services for the rest of the run. App's Guard sends every caught exception to ShowError as a
 * toast.
 */
using System;
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Reads a label photo with AI.
    /// <para>The request is the <see cref="LabelAi"/> contract as raw bytes over
    /// UnityWebRequest. A photo within the side and size limits is sent as it is; a larger
    /// one is decoded, scaled and <b>re-encoded as JPEG</b>, and the declared media type is
    /// always what is really sent, never whatever the file extension said.</para></summary>
    internal static class AiReader
    {
        /// <summary>
        /// A photo may keep its bytes only if its longest side is at most 1568 pixels and its file
        /// is at most 3 MiB (3,145,728 bytes). The timeout covers the whole request, in seconds.
        /// </summary>
        const int LongestSide = 1568, LargestUpload = 3 * 1024 * 1024, TimeoutSeconds = 90;

        /// <summary>When set, replaces the API address (a stand-in service).</summary>
        internal static string EndpointOverride;

        /// <summary>Reads the photograph and calls back on the main thread with the result, or
        /// with why there is none.</summary>
        public static void Read(string photoPath, string recognisedText, string key,
                                Action<LabelGuess, string> done)
        {
            // The request is built inside the try, so a photo that cannot be read ends in a
            // message rather than an exception. Any other exception type still reaches the caller.
            string request;
            try
            {
                var image = Prepare(photoPath, out var mediaType);
                // On this path done runs synchronously, inside the Read call itself, and no
                // request is ever sent.
                if (image == null) { done(null, "AI reading needs a JPG or PNG photo."); return; }
                request = LabelAi.BuildRequest(image, mediaType, recognisedText);
            }
            catch (Exception error) when (error is System.IO.IOException
                || error is UnauthorizedAccessException || error is AppException)
            {
                done(null, "The photo could not be opened for AI reading.");
                return;
            }
            // With useHttpContinue off, the body is sent at once instead of waiting for a
            // 100-continue reply.
            var web = new UnityWebRequest(EndpointOverride ?? "https://api.anthropic.com/v1/messages", "POST")
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(request)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = TimeoutSeconds,
                useHttpContinue = false
            };
            web.SetRequestHeader("content-type", "application/json");
            web.SetRequestHeader("x-api-key", key);
            web.SetRequestHeader("anthropic-version", "2023-06-01");
            web.SetRequestHeader("anthropic-beta", "server-side-fallback-2026-07-01");
            // Unity raises completed on the main thread, so done may touch the UI directly.
            web.SendWebRequest().completed += _ =>
            {
                LabelGuess guess = null;
                string problem = null;
                try
                {
                    // The body is read here because Dispose runs in the finally block, before done
                    // is called.
                    var body = web.downloadHandler != null ? web.downloadHandler.text : "";
                    // Only a ProtocolError passes on its HTTP status. Connection and
                    // data-processing failures pass 0 in its place.
                    if (web.result == UnityWebRequest.Result.Success)
                        guess = LabelAi.ParseResponse(body);
                    else
                        problem = LabelAi.ErrorMessage(
                            web.result == UnityWebRequest.Result.ProtocolError
                                ? web.responseCode : 0, body);
                }
                catch (AppException error) { problem = error.Message; }
                finally { web.Dispose(); }
                done(guess, problem);
            };
        }

        /// <summary>The bytes to send, and the media type they really are. A photo within the
        /// side and size limits goes out untouched; a larger one is decoded, scaled to fit the
        /// side limit and re-encoded as JPEG.</summary>
        internal static byte[] Prepare(string photoPath, out string mediaType)
        {
            // A missing or locked file throws IOException or UnauthorizedAccessException here, and
            // Read turns either into its "could not be opened" message.
            var original = System.IO.File.ReadAllBytes(photoPath);
            // The type comes from the bytes, not the extension. Anything but JPEG or PNG returns
            // null, and bytes that will not decode return null too.
            mediaType = Check.DetectImageType(original);
            if (mediaType != "image/jpeg" && mediaType != "image/png") return null;
            var decoded = Ui.LoadTexture(original);
            if (decoded == null) return null;
            try
            {
                var longest = Mathf.Max(decoded.width, decoded.height);
                // Both limits must hold for the bytes to go out untouched. For example, a 1200×900
                // JPEG of 2 MB is sent as read, with its detected type.
                if (longest <= LongestSide && original.Length <= LargestUpload) return original;
                // Min keeps the scale at 1 when only the byte limit is broken, so such a file is
                // re-encoded at its own size and never enlarged. For 4032×3024 the scale is
                // 1568/4032 ≈ 0.389, which gives 1568×1176.
                var scale = Mathf.Min(1f, (float)LongestSide / longest);
                // Max(1, …) stops a very thin image from rounding one side down to zero pixels.
                var width = Mathf.Max(1, Mathf.RoundToInt(decoded.width * scale));
                var height = Mathf.Max(1, Mathf.RoundToInt(decoded.height * scale));
                var small = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                // ReadPixels reads from whichever render texture is active, so the current one is
                // saved here and restored in the finally block.
                var previous = RenderTexture.active;
                // RGB24 has no alpha channel, which JPEG could not carry anyway.
                var flat = new Texture2D(width, height, TextureFormat.RGB24, false);
                try
                {
                    Graphics.Blit(decoded, small);
                    RenderTexture.active = small;
                    flat.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    flat.Apply();
                    // The media type changes only once JPEG bytes are certain, so it always names
                    // what is sent. The 88 below is the JPEG quality on Unity's 1–100 scale.
                    mediaType = "image/jpeg";
                    return flat.EncodeToJPG(88);
                }
                finally
                {
                    // This cleanup runs even if encoding throws. The temporary target goes back to
                    // its pool and the CPU texture is destroyed; the decoded texture goes in the
                    // outer finally.
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(small);
                    UnityEngine.Object.Destroy(flat);
                }
            }
            finally { UnityEngine.Object.Destroy(decoded); }
        }
    }

    /// <summary>The app's root: the screen and overlay hosts, the shared services, and error
    /// reporting.</summary>
    public static class App
    {
        /// <summary>The app's version.</summary>
        public const string Version = "2.5.1";

        /// <summary>
        /// Services is null until OpenServices runs and null again after CloseServices. User is
        /// null whenever Services is null or has no current user.
        /// </summary>
        public static AppServices Services { get; private set; }
        public static UserInfo User => Services?.CurrentUser;

        /// <summary>Screens are mounted here.</summary>
        public static VisualElement ScreenHost { get; private set; }

        /// <summary>Modals, menus, tooltips and toasts are mounted here on top of the screens.</summary>
        public static VisualElement OverlayHost { get; private set; }

        /// <summary>The panel descendant — anything scheduled or queried goes through this.</summary>
        public static VisualElement Root { get; private set; }

        /// <summary>
        /// ScreenHost is added before OverlayHost, so overlays draw on top. Mount must run before
        /// Later, because Later schedules through Root.
        /// </summary>
        internal static void Mount(VisualElement documentRoot)
        {
            Root = new VisualElement();
            Root.AddToClassList("app-root");
            ScreenHost = new VisualElement { name = "screen-host" };
            ScreenHost.style.flexGrow = 1;
            // Ignore applies to the host element itself only. Clicks on its empty space fall
            // through to the screens below, while its children can still be picked.
            OverlayHost = new VisualElement { name = "overlay-host", pickingMode = PickingMode.Ignore };
            OverlayHost.AddToClassList("overlay");
            Root.Add(ScreenHost);
            Root.Add(OverlayHost);
            documentRoot.Add(Root);
            documentRoot.style.flexGrow = 1;

            // At 1150 px wide only w-tight is set. At 1000 px both classes are set, and at 1300 px
            // neither is.
            Root.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // The layout tightens as the window gets narrow, with no restart.
                Root.EnableInClassList("w-tight", e.newRect.width < 1240f);
                Root.EnableInClassList("w-compact", e.newRect.width < 1100f);
            });
            // Using TrickleDown catches keys before the focused element sees them, so the
            // shortcuts work whichever field has focus.
            Root.RegisterCallback<KeyDownEvent>(e =>
            {
                // Escape is consumed only when a dialog was actually closed. Otherwise it travels
                // on to the focused element.
                if (e.keyCode == KeyCode.Escape && Dialog.CloseTop()) e.StopPropagation();
                // F2 opens billing. Ignored while a modal is up.
                else if (e.keyCode == KeyCode.F2 && User != null && !Dialog.IsOpen)
                    Guard(() => Nav.Go("/billing"));
                else if (e.ctrlKey && ChangeTextSize(e.keyCode)) e.StopPropagation();
            }, TrickleDown.TrickleDown);
            Orders.Start(Root);
        }

        /// <summary>Ctrl+plus / Ctrl+minus / Ctrl+0 change the text size.</summary>
        static bool ChangeTextSize(KeyCode key)
        {
            // Plus, Equals and the numpad plus step the size up, and the two minus keys step it
            // down. Zero sets it to 110%. Every recognised key returns true and stops the event,
            // even when Percent does not change; the toast appears only when it does.
            var before = TextSize.Percent;
            if (key == KeyCode.Equals || key == KeyCode.Plus || key == KeyCode.KeypadPlus)
                TextSize.Step(1);
            else if (key == KeyCode.Minus || key == KeyCode.KeypadMinus)
                TextSize.Step(-1);
            else if (key == KeyCode.Alpha0 || key == KeyCode.Keypad0)
                TextSize.Set(110);
            else return false;
            if (TextSize.Percent != before)
                Toast.Show($"Text size {TextSize.Percent}%", "ok");
            return true;
        }

        /// <summary>Opens the data folder or connects to the main computer on the LAN. Called
        /// once the window is up.</summary>
        public static void OpenServices()
        {
            // A second call does nothing while services are open.
            if (Services != null) return;
            var main = Platform.LocalSettings.LoadMainComputer();
            var lan = Platform.AppPaths.GetArg("lanConnect");   // "host:port"
            if (!string.IsNullOrEmpty(lan))
            {
                // The text is split at its last colon. "desk2:5000" gives host desk2 and port
                // 5000. With no colon, or a colon only at the start, the whole text is the host
                // and the port is 47815.
                int colon = lan.LastIndexOf(':');
                main = new Platform.LocalSettings.MainComputer
                {
                    Host = colon > 0 ? lan.Substring(0, colon) : lan,
                    Port = colon > 0 ? int.Parse(lan.Substring(colon + 1)) : 47815,
                    Code = Platform.AppPaths.GetArg("lanCode")
                };
            }

            // A secondary computer returns here. It seeds no demo, starts no LAN host, chooses no
            // cloud and schedules no update check.
            if (main != null)
            {
                // This computer is a secondary: the main computer does this computer's work.
                Services = AppServices.Connect(
                    RemoteLink.Connect(main.Host, main.Port, main.Code, 5000),
                    Platform.AppPaths.DataDirectory);
                return;
            }

            // Demo data is seeded before the folder is opened, so the services that open next see
            // it, and after the cloud is chosen, so a demo's trial is never paused.
            ChooseCloud();
            if (Platform.AppPaths.HasFlag("demo"))
            {
                try { DemoData.Seed(Platform.AppPaths.DataDirectory, null); }
                catch (AppException) { }       // a demo that cannot seed still opens the app
            }
            Services = AppServices.Open(Platform.AppPaths.DataDirectory);
            Platform.LocalSettings.TidyUp();
            LanHost.StartIfEnabled();  // open to this computer's colleagues (default: off)
            // The update check runs guarded, 1.5 seconds after start-up.
            Later(Updater.AtStart, 1500);
        }

        /// <summary>A `cloud` argument names another cloud address; a demo or a tour runs with
        /// no cloud at all.</summary>
        static void ChooseCloud()
        {
            var address = Platform.AppPaths.GetArg("cloud");
            if (!string.IsNullOrEmpty(address))
            {
                // An explicit address wins over both demo and tour. Spaces and trailing slashes
                // are removed, so " host/api/ " becomes "host/api".
                CloudLinkService.CloudAddress = address.Trim().TrimEnd('/');
            }
            else if (Platform.AppPaths.HasFlag("demo") || !string.IsNullOrEmpty(
                     Platform.AppPaths.GetArg("tour")))
            {
                CloudLinkService.CloudAddress = "";
                CloudLinkService.CloudRequired = false;
            }
        }

        public static void CloseServices()
        {
            // The LAN host stops before the services it serves are disposed.
            LanHost.Stop();
            Services?.Dispose();
            Services = null;
        }

        /// <summary>
        /// Holds the Today value the automatic backup last ran for. It lives only in memory, so
        /// each start of the app allows one new attempt.
        /// </summary>
        static string backedUpOn;

        /// <summary>The copy off this computer, then the automatic backup at most once a day —
        /// best effort.</summary>
        internal static void DailyBackup()
        {
            if (Services == null || Services.IsRemote) return;   // the main backs the folder up
            // The off-computer copy is tried on every call while there is a user; backedUpOn does
            // not limit it.
            try { if (User != null) Services.Backups.DailyOffsite(); }
            catch (Exception error)
            {
                Debug.LogWarning("QuavaNex: the copy outside this computer could not be made: "
                    + error.Message);
            }
            if (backedUpOn == Services.Today) return;
            // backedUpOn is set before the attempt, so a backup that throws is not tried again
            // until Today changes.
            backedUpOn = Services.Today;
            try { Services.Backups.AutoBackup(); }
            catch (Exception error)   // best-effort
            {
                Debug.LogWarning("QuavaNex: the daily backup could not be made: "
                    + error.Message);
            }
        }

        /// <summary>Runs an action, turning any exception into a single Toast so a bad
        /// value can never escape into the panel's input pipeline.</summary>
        public static void Guard(Action action)
        {
            try { action(); }
            catch (Exception error) { ShowError(error); }
        }

        /// <summary>A delegate-shaped Guard for event handlers that ignore their argument.</summary>
        public static Action Safe(Action action) => () => Guard(action);

        public static void ShowError(Exception error)
        {
            if (error is AppException app)
            {
                // A Locked error with no current user goes to the welcome screen instead of
                // showing a toast. Validation errors show as warnings, and other AppExceptions
                // show as danger.
                if (app.Kind == ErrorKind.Locked && User == null)
                    Nav.Go("/welcome");   // a kicked-out screen just landed here
                else Toast.Show(app.Message, app.Kind == ErrorKind.Validation ? "warn" : "danger");
                return;
            }
            Debug.LogException(error);
            Toast.Show("Something went wrong. Please try again.", "danger");
        }

        /// <summary>
        /// The action runs guarded on the panel's scheduler after delayMs. A delay of 0 means the
        /// scheduler's next pass.
        /// </summary>
        public static void Later(Action action, long delayMs = 0)
            => Root.schedule.Execute(Safe(action)).StartingIn(delayMs);
    }
}
