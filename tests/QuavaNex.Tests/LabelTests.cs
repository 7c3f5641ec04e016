/*
 * The built-in reader of pack photos (LabelReader) on a pack that prints its details the other
 * common ways; the test photo Data/dolo650.png is read through the OCR engine in OcrTests.
 */
using System.Collections.Generic;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class LabelTests
    {
        static List<OcrLine> Lines(params (int Height, string Text)[] lines)
        {
            var list = new List<OcrLine>();
            foreach (var (height, text) in lines) list.Add(new OcrLine { Text = text, Height = height });
            return list;
        }

        [Fact]
        public void TheBiggestLineLeftIsTheBrandAndLabelledLinesAreRead()
        {
            LabelGuess guess = LabelReader.Parse(Lines(
                (20, "Rx Schedule H1 Drug - Warning"), (60, "AUGMENTIN® 625 DUO Tablets"),
                (18, "Each film coated tablet contains: Amoxycillin 500 mg"), (18, "Clavulanic Acid 125 mg"),
                (70, "Manufactured by:"), (16, "GlaxoSmithKline Pharmaceuticals Ltd., Mumbai"),
                (16, "Batch No.: b12x45 Mfg.Dt.: JAN.2025"), (16, "Exp.Dt.: DEC.26")));

            Assert.Equal("AUGMENTIN 625 DUO", guess.Name);
            Assert.Equal("H1", guess.Schedule);
            Assert.Equal("Amoxycillin 500 mg + Clavulanic Acid 125 mg", guess.GenericName);
            Assert.Equal("GlaxoSmithKline Pharmaceuticals Ltd", guess.Manufacturer);
            Assert.Equal("B12X45", guess.BatchNo);
            Assert.Equal("2026-12", guess.Expiry);
            Assert.Equal("Tablet", guess.Form);
        }
    }
}
