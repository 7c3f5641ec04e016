/*
 * The built-in reader of pack photos (LabelReader): the lines the OCR engine reads off the test
 * photo Data/dolo650.png, and a pack that prints its details the other common ways.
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

        /// <summary>The lines and heights tesseract 5 reads off Data/dolo650.png.</summary>
        [Fact]
        public void ThePackPhotosLinesFillNameBatchAndManufacturer()
        {
            LabelGuess guess = LabelReader.Parse(Lines(
                (51, "Dolo 650"), (31, "Paracetamol IP 650 mg"), (15, "15 Tablets"), (20, "Micro Labs Limited"),
                (17, "B.No. DOB2451"), (21, "MFG. 08/2025 EXP. 07/2028"), (24, "M.R.P. Rs. 33.60 (Incl. of all taxes)")));

            Assert.Equal("Dolo 650", guess.Name);
            Assert.Equal("DOB2451", guess.BatchNo);
            Assert.Equal("Micro Labs Limited", guess.Manufacturer);
            Assert.Equal("Paracetamol IP 650 mg", guess.GenericName);
            Assert.Equal("2028-07", guess.Expiry);
            Assert.Equal("33.60", guess.Mrp);
            Assert.Equal("15", guess.UnitsPerPack);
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
