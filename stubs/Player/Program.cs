/*
 * Stand-in for the Unity player that starts QuavaNex, headless. It boots the engine stand-in (which
 * calls the program's [RuntimeInitializeOnLoadMethod] start-up), then runs frames at the
 * program's target frame rate (60 a second) until Application.Quit ends the process with its code.
 * It is also the screen and keyboard: each line typed on standard input is one command, taken one
 * a frame, at least two frames after the previous one finished:
 *   show                     the screen as indented text
 *   click <text>             presses the button (or clickable element) with that text
 *   fill <label> = <value>   sets the field with that label
 *   key [ctrl+]<KeyCode name> sends a key press (with Ctrl held) to the focused element
 *   go <url>                 opens a screen through the program's router
 *   wait <seconds>           lets frames run that long before the next command (a frame in
 *                            which the program was busy counts a quarter second at most, so the
 *                            wait is time the program was running, not stalled)
 *   quit                     Application.Quit(0)
 * The end of standard input is not a quit. While the program shows a file dialog, the next line
 * typed is the dialog's answer instead (see HostDesktop.FileDialog); in a script, a dialog the
 * program opens on its own is answered by a line that follows a long enough `wait`.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using HostDesktop;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.Player
{
    /// <summary>The player: frames and typed commands.</summary>
    public static class Program
    {
        /// <summary>Boots the program and runs frames until it quits.</summary>
        public static void Main(string[] args)
        {
            ConsoleInput.Start();
            EngineLoop.Boot(args);
            var clock = Stopwatch.StartNew();
            int nextCommandFrame = 2;
            double waitLeft = 0, lastFrameStart = 0;
            while (true)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                waitLeft -= Math.Min(frameStart - lastFrameStart, LongestFrame);
                lastFrameStart = frameStart;
                if (EngineLoop.FrameCount >= nextCommandFrame && waitLeft <= 0 && ConsoleInput.TryTake(out var line))
                {
                    waitLeft = Run(line.Trim());
                    nextCommandFrame = EngineLoop.FrameCount + 2;
                }
                EngineLoop.RunFrame();
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double rest = frameStart + 1.0 / rate - clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        /// <summary>The most one frame counts towards a wait, in seconds.</summary>
        const double LongestFrame = 0.25;

        /// <summary>Runs one typed command; returns the seconds to wait before the next one.</summary>
        static double Run(string line)
        {
            if (line.Length == 0) return 0;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb.ToLowerInvariant())
                {
                    case "show":
                        Console.WriteLine(ScreenText.Dump());
                        break;
                    case "click":
                        Report(ScreenText.Click(rest));
                        break;
                    case "fill":
                        int equals = rest.IndexOf('=');
                        if (equals < 0) Report("fill needs <label> = <value>");
                        else Report(ScreenText.Fill(rest.Substring(0, equals).Trim(), rest.Substring(equals + 1).Trim()));
                        break;
                    case "key":
                        bool ctrl = rest.StartsWith("ctrl+", StringComparison.OrdinalIgnoreCase);
                        if (ctrl) rest = rest.Substring(5);
                        if (Enum.TryParse(rest, true, out KeyCode key) && Enum.IsDefined(key)) Report(ScreenText.Key(key, ctrl ? EventModifiers.Control : EventModifiers.None));
                        else Report("no key \"" + rest + "\"");
                        break;
                    case "go":
                        QuavaNex.UI.Nav.Go(rest);
                        break;
                    case "wait":
                        if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0) return seconds;
                        Report("wait needs a number of seconds");
                        break;
                    case "quit":
                        Application.Quit(0);
                        break;
                    default:
                        Report("unknown command \"" + verb + "\" (show, click, fill, key, go, wait, quit)");
                        break;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
            return 0;
        }

        /// <summary>Prints a command's error, if any.</summary>
        static void Report(string error)
        {
            if (error != null) Console.WriteLine("! " + error);
        }
    }
}
