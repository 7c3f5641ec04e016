/*
 * Reads the printed text on a photo with the tesseract engine. Recognize starts the engine on a
 * background thread, reads its tab-separated word list from standard output, groups the words
 * into lines (block, paragraph and line number together name a line) and keeps each line's text
 * and height in pixels. The answer is handed back through the engine's main-thread queue, so the
 * callback may touch the UI; a file the engine cannot read, or a computer without the engine,
 * calls back with no lines and a message for the user. A file is taken for a picture by its first
 * bytes (PNG, JPEG or BMP) before the engine sees it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using QuavaNex.Core;

namespace QuavaNex.Platform
{
    /// <summary>Text recognition on a photo of a pack.</summary>
    public static class Ocr
    {
        /// <summary>The engine is stopped when it has not answered in this many milliseconds.</summary>
        const int TimeoutMs = 120000;

        /// <summary>Reads the photo and calls done on the main thread, once, with the lines read
        /// (top to bottom) and null, or with null and why nothing could be read.</summary>
        public static void Recognize(string photoPath, Action<List<OcrLine>, string> done)
        {
            var worker = new Thread(() =>
            {
                List<OcrLine> lines = null;
                string error = null;
                try { lines = Read(photoPath, out error); }
                catch (Win32Exception) { error = "The text reader (tesseract) is not installed on this computer."; }
                catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
                {
                    error = "The photo file could not be opened.";
                }
                catch (InvalidOperationException) { error = "The text reader could not be started."; }
                UnityEngine.EngineLoop.Post(() => done(lines, error));
            }) { IsBackground = true, Name = "QuavaNex OCR" };
            worker.Start();
        }

        /// <summary>Runs tesseract on one file; null lines and an error when it could not read
        /// the file.</summary>
        static List<OcrLine> Read(string photoPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(photoPath) || !File.Exists(photoPath))
            {
                error = "The photo file could not be found.";
                return null;
            }
            // Told by its first bytes, never its name: tesseract would take a text file for a
            // list of other files to read. The picker offers BMP besides PNG and JPEG.
            byte[] head = new byte[8];
            using (var file = File.OpenRead(photoPath)) file.ReadAtLeast(head, head.Length, false);
            if (Check.DetectImageType(head) == null && !(head[0] == (byte)'B' && head[1] == (byte)'M'))
            {
                error = "This file could not be read as a photo. Choose a JPG or PNG picture of the pack.";
                return null;
            }
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // One thread: tesseract's OpenMP threads spin while they wait, and on a busy computer
            // that turns a half-second reading into minutes.
            start.Environment["OMP_THREAD_LIMIT"] = "1";
            start.ArgumentList.Add(photoPath);
            start.ArgumentList.Add("stdout");
            start.ArgumentList.Add("tsv");
            using (var engine = Process.Start(start))
            {
                // Standard error is drained on its own task so a chatty engine cannot block on a
                // full pipe while standard output is read.
                var messages = engine.StandardError.ReadToEndAsync();
                var output = engine.StandardOutput.ReadToEndAsync();
                if (!engine.WaitForExit(TimeoutMs))
                {
                    try { engine.Kill(true); } catch (InvalidOperationException) { }
                    error = "Reading the photo took too long.";
                    return null;
                }
                engine.WaitForExit();
                if (engine.ExitCode != 0)
                {
                    error = "This file could not be read as a photo. Choose a JPG or PNG picture of the pack.";
                    return null;
                }
                return Lines(output.Result);
            }
        }

        /// <summary>Groups tesseract's word rows (level 5) into lines; a line's height is the
        /// height of its line row (level 4), or of its tallest word.</summary>
        static List<OcrLine> Lines(string tsv)
        {
            var lines = new List<OcrLine>();
            var byKey = new Dictionary<string, OcrLine>();
            foreach (string row in tsv.Split('\n'))
            {
                // level page block par line word left top width height conf text
                string[] cells = row.TrimEnd('\r').Split('\t');
                if (cells.Length < 12 || (cells[0] != "4" && cells[0] != "5")) continue;
                string key = cells[1] + "/" + cells[2] + "/" + cells[3] + "/" + cells[4];
                int height;
                int.TryParse(cells[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out height);
                OcrLine line;
                if (!byKey.TryGetValue(key, out line))
                {
                    line = new OcrLine { Text = "", Height = 0 };
                    byKey[key] = line;
                    lines.Add(line);
                }
                if (cells[0] == "4") { line.Height = Math.Max(line.Height, height); continue; }
                string word = cells[11].Trim();
                if (word.Length == 0) continue;
                line.Text = line.Text.Length == 0 ? word : line.Text + " " + word;
                line.Height = Math.Max(line.Height, height);
            }
            lines.RemoveAll(each => each.Text.Length == 0);
            return lines;
        }
    }
}
