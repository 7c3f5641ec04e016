/*
 * Plays a short launch animation while the local services are opened, then moves on to the welcome
 * page. Build schedules every step on the view's scheduler. The emblem, capsule, letters and tag
 * appear on fixed delays, the first status step comes at 250 ms, and OpenDatabase runs at 800 ms.
 * OpenDatabase opens the services, waits, checks the database with a status query, and only then
 * navigates. Any exception at either stage goes to Fail, which closes the services and shows a
 * retry panel that reloads this same route.
 */
namespace QuavaNex.UI
{
    using QuavaNex.Core;
    using QuavaNex.Platform;
    using System;
    using UnityEngine;
    using UnityEngine.UIElements;
    using Debug = UnityEngine.Debug;
    using Object = UnityEngine.Object;

    [Route("/splash", Public = true)]
    public sealed class SplashScreen : Screen
    {
        private const string Product = "QuavaNex";
        private VisualElement bar;
        private Label status;
        private VisualElement stage;

        public override void Build(VisualElement view, RouteArgs args)
        {
            var mark = Ui.Mark("splash__mark");
            var capsule = Ui.El("splash__capsule", Ui.El("splash__capsule-a"), Ui.El("splash__capsule-b"));
            var emblem = Ui.El(null, mark, capsule);

            // The word assembles itself, letter by letter — a small bit of ceremony on launch.
            var word = Ui.El("splash__word");
            var letters = new Label[Product.Length];
            for (int i = 0; i < Product.Length; i++)
            {
                letters[i] = Ui.Text(Product[i].ToString(), "splash__letter");
                word.Add(letters[i]);
            }
            Fonts.Apply(word, FontWeight.Bold);

            var tag = Ui.Text("Pharmacy store management", "splash__tag");
            bar = Ui.El("splash__bar");
            status = Ui.Text("Starting…", "splash__status");

            stage = Ui.El("splash__stage", emblem, word, tag, Ui.El("splash__progress", bar), status);

            view.Add(Ui.Gradient(Ui.El("splash", Ui.El("splash__ring"), Ui.El("splash__ring splash__ring--2"),
                stage, Ui.Text("Version 2.5.1", "splash__version")),
                new Color32(17, 128, 117, 255), new Color32(7, 69, 64, 255)));

            view.schedule.Execute(() => mark.AddToClassList("splash__mark--in")).StartingIn(80);
            view.schedule.Execute(() => capsule.AddToClassList("splash__capsule--in")).StartingIn(420);

            var angle = -30f;
            view.schedule.Execute(() =>
            {
                // The capsule turns 2.4 degrees every 16 ms, about 150 degrees a second, starting
                // from -30. It keeps turning for as long as the view stays.
                angle += 2.4f;
                capsule.style.rotate = new UnityEngine.UIElements.Rotate(UnityEngine.UIElements.Angle.Degrees(angle));
            }).Every(16);

            for (int i = 0; i < letters.Length; i++)
            {
                // The label is copied into a loop-local variable so that each callback reveals its
                // own letter. The delay is worked out now: the tenth letter appears at 520 + 9 ×
                // 55 = 1015 ms.
                var letter = letters[i];
                view.schedule.Execute(() => letter.AddToClassList("splash__letter--in")).StartingIn(520 + i * 55);
            }
            view.schedule.Execute(() => tag.AddToClassList("splash__tag--in")).StartingIn(1150);
            view.schedule.Execute(() => Step("Opening pharmacy database…", 34)).StartingIn(250);
            view.schedule.Execute(OpenDatabase).StartingIn(800);
        }

        private void Step(string text, float percent)
        {
            status.text = text;
            // percent is a share of the progress track, so 34, 72 and 100 fill it by those
            // fractions.
            bar.style.width = Length.Percent(percent);
        }

        private void OpenDatabase()
        {
            try
            {
                App.OpenServices();
                Step("Checking stock and expiry…", 72);
                // The status check runs as a second scheduled step, 750 ms later. It has its own
                // try block because the outer catch has already finished by the time the callback
                // runs.
                stage.schedule.Execute(() =>
                {
                    try
                    {
                        App.Services.Auth.Status();        // proves the database answers
                        Step("Ready", 100);
                        stage.schedule.Execute(() => Nav.Replace("/welcome")).StartingIn(650);
                    }
                    catch (Exception e) { Fail(e); }
                }).StartingIn(750);
            }
            catch (Exception e) { Fail(e); }
        }

        private void Fail(Exception error)
        {
            Debug.LogException(error);
            // The services are closed so that Try again, which reloads this route, runs
            // OpenDatabase from the start.
            App.CloseServices();
            status.text = "";
            var main = LocalSettings.LoadMainComputer();
            if (main != null)
            {
                // A second till was pointed at a main computer it cannot reach. Say so, and let it stop.
                stage.Add(Ui.El("splash__error", Ui.Text(
                        "QuavaNex could not reach the store's main computer at " + main.Host + ".\n\n" + error.Message),
                    Ui.Row(Ui.Button("Try again", () => Nav.Replace("/splash"), "secondary"),
                        Ui.Button("Stop using the main computer", () =>
                        {
                            // Once the saved main computer is forgotten, the reloaded splash finds
                            // none. If the launch fails again, the error names the local data
                            // folder instead.
                            LocalSettings.ForgetMainComputer();
                            Nav.Replace("/splash");
                        }, "glass"))));
                return;
            }
            stage.Add(Ui.El("splash__error",
                Ui.Text("QuavaNex could not open its database in\n" + AppPaths.DataDirectory + "\n\n" + error.Message),
                Ui.Button("Try again", () => Nav.Replace("/splash"), "secondary")));
        }
    }
}
