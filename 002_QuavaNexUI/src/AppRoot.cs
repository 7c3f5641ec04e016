/*
 * Brings the app up with no scene wiring. Boot makes one persistent object, and Awake sets frame
 * pacing, a camera, the bell, fonts and a UIDocument before mounting App. Start then hands control
 * to a tour or the splash screen, and quitting closes the services.
 */
using QuavaNex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Creates the UI host on its own, mounts a UIDocument, and applies styling,
    /// font and route table. No inspector wiring exists, so no scene or prefab file is
    /// needed: one object with this component is the app.</summary>
    public sealed class AppRoot : MonoBehaviour
    {
        /// <summary>
        /// Boot runs after the first scene loads. The existing-object check stops a later load from
        /// adding a second UI.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Idempotent: entering play mode again, or loading another scene, must not stack
            // a second UI.
            if (FindAnyObjectByType<AppRoot>() != null) return;
            var host = new GameObject("QuavaNex");
            DontDestroyOnLoad(host);
            host.AddComponent<AppRoot>();
        }

        void Awake()
        {
            // Frames are capped at 60 with vSync on every blank. runInBackground keeps scheduled
            // panel work and the bell running while the window is unfocused.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 1;
            Application.runInBackground = true;

            // The UI draws itself, so the camera renders nothing; it carries the audio
            // listener for the bell.
            var camera = new GameObject("Camera");
            camera.transform.SetParent(transform, false);
            var cam = camera.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Background;
            // A culling mask of 0 draws no objects, so the camera only clears the screen to
            // Background.
            cam.cullingMask = 0;
            cam.orthographic = true;
            camera.AddComponent<AudioListener>();
            Bell.Attach(gameObject);

            Fonts.Load();

            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = CreatePanelSettings();

            var root = document.rootVisualElement;
            // Fonts are applied to the panel's visual tree when the root is already on a panel,
            // and always to the root itself.
            Fonts.Apply(root.panel != null ? root.panel.visualTree : root);
            Fonts.Apply(root);
            RouteTable.Reset();
            App.Mount(root);
        }

        void Start()
        {
            Platform.WindowAlert.Capture();
            // A worked tour owns the window from here and never shows a splash.
            var tour = Platform.AppPaths.GetArg("tour");
            if (!string.IsNullOrEmpty(tour))
                gameObject.AddComponent<TourRunner>().OutputDirectory = tour;
            else
                Nav.Go("/splash");
        }

        void OnApplicationQuit() => App.CloseServices();

        static PanelSettings CreatePanelSettings()
        {
            var shared = Resources.Load<PanelSettings>("QuavaNex/QuavaNexPanel");
            // Instantiate copies the loaded asset, so the scale changes below stay in this run.
            // With no asset found, a blank PanelSettings is created instead.
            var panel = shared != null ? UnityEngine.Object.Instantiate(shared)
                                       : ScriptableObject.CreateInstance<PanelSettings>();
            if (panel.themeStyleSheet == null)
                panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("QuavaNex/QuavaNexTheme");
            // A `uiScale` argument sets a constant pixel scale; without it the panel keeps a
            // constant physical size at 96 DPI.
            float uiScale = Platform.AppPaths.GetFloatArg("uiScale", 0f);
            // A uiScale of 1.25 draws everything at 1.25 times at any DPI. A value of 0 or a
            // missing argument falls back to physical sizing.
            if (uiScale > 0f)
            {
                panel.scaleMode = PanelScaleMode.ConstantPixelSize;
                panel.scale = uiScale;
            }
            else
            {
                panel.scaleMode = PanelScaleMode.ConstantPhysicalSize;
                panel.referenceDpi = 96f;
                panel.fallbackDpi = 96f;
            }
            TextSize.Attach(panel, uiScale);   // the reading preference
            return panel;
        }

        static readonly Color Background = new Color32(242, 245, 245, 255);
    }
}
