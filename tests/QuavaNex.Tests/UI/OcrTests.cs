/*
 * Reading a pack photo's text with the OCR engine (Platform.Ocr over Debian's tesseract): the test
 * photo Data/dolo650.png comes back as lines the built-in reader turns into the pack's details, and
 * a file that is not a picture comes back with the reader's message. The answer arrives through
 * the engine's main-thread queue, so the test runs frames until it does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine;
using Xunit;

namespace QuavaNex.Tests
{
    public class OcrTests
    {
        static (List<OcrLine> Lines, string Error) Recognize(string path)
        {
            List<OcrLine> lines = null;
            string error = null;
            bool done = false;
            Ocr.Recognize(path, (found, problem) => { lines = found; error = problem; done = true; });
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (!done && DateTime.UtcNow < until)
            {
                EngineLoop.RunFrame();
                Thread.Sleep(20);
            }
            Assert.True(done, "the OCR engine answered");
            return (lines, error);
        }

        [Fact]
        public void ThePackPhotoIsReadIntoNameBatchAndManufacturer()
        {
            var (lines, error) = Recognize(Path.Combine(AppContext.BaseDirectory, "Data", "dolo650.png"));

            Assert.Null(error);
            LabelGuess guess = LabelReader.Parse(lines);
            Assert.Equal("Dolo 650", guess.Name);
            Assert.Equal("DOB2451", guess.BatchNo);
            Assert.Equal("Micro Labs Limited", guess.Manufacturer);
            Assert.Equal("Paracetamol IP 650 mg", guess.GenericName);
            Assert.Equal("2028-07", guess.Expiry);
            Assert.Equal("33.60", guess.Mrp);
            Assert.Equal("15", guess.UnitsPerPack);
        }

        [Fact]
        public void AFileThatIsNotAPictureGivesTheReadersMessage()
        {
            string path = Path.Combine(Path.GetTempPath(), "quavanex-not-a-photo-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllText(path, "Dolo 650\n");

            var (lines, error) = Recognize(path);

            Assert.Null(lines);
            Assert.Contains("could not be read as a photo", error);
        }
    }
}
