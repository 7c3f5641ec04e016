/*
 * The built-in reader of a pack's printed text. It takes the lines the OCR engine read off a photo
 * (each with its height in pixels) and fills a LabelGuess: the batch number, expiry, MRP and
 * schedule come from the words printed before them ("B.No.", "Exp.", "M.R.P.", "Schedule"), the
 * manufacturer from the line that names a company, the generic name from the lines that give a
 * strength (650 mg), the form and the count in a pack from words like "15 Tablets", and the brand
 * name is the biggest line left over. Nothing is looked up here; the caller matches the name
 * against the medicine list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    /// <summary>Reads a LabelGuess out of the text lines of a pack photo.</summary>
    public static class LabelReader
    {
        static readonly Regex BatchPattern = new Regex(
            @"(?:\bB\.?\s*No|\bBatch(?:\s*No)?|\bLot(?:\s*No)?)\.?\s*[:#\-]?\s*((?=[A-Z\-/]*\d)[A-Z0-9][A-Z0-9\-/]{2,15})",
            RegexOptions.IgnoreCase);

        static readonly Regex ExpiryPattern = new Regex(
            @"\b(?:EXP(?:IRY)?|Use\s*before)\.?\s*(?:DATE|DT)?\.?\s*[:\-]?\s*(?:(\d{1,2})\s*[/\-.]\s*(\d{4}|\d{2})\b|([A-Z]{3})[A-Z]*\.?\s*[\-/.]?\s*(\d{4}|\d{2})\b)",
            RegexOptions.IgnoreCase);

        static readonly Regex MrpPattern = new Regex(
            @"\bM\.?\s*R\.?\s*P\.?[^0-9]{0,30}?(\d{1,6}(?:[.,]\d{1,2})?)", RegexOptions.IgnoreCase);

        /// <summary>The date of making ("Mfg. 08/2025"), which is neither the expiry nor a company.</summary>
        static readonly Regex MadePattern = new Regex(
            @"\bM(?:FG|fd)\.?\s*(?:DATE|DT)?\.?\s*[:\-]?\s*(?:\d{1,2}|[A-Z]{3})[A-Z]*\s*[/\-.]?\s*\d{2,4}\b", RegexOptions.IgnoreCase);

        static readonly Regex SchedulePattern = new Regex(@"\bSch(?:edule)?\.?\s*(H1|H|X)\b", RegexOptions.IgnoreCase);

        static readonly Regex CompanyPattern = new Regex(
            @"\b(?:Limited|Ltd|Pvt|Private|Laboratories|Labs?|Pharma\w*|Healthcare|Remedies|Life\s*sciences|Biotech|Industries|Inc|Corporation|Formulations)\b",
            RegexOptions.IgnoreCase);

        /// <summary>"Mfd. by:", "Manufactured by", "Marketed by" and the like, before a company.</summary>
        static readonly Regex MakerPrefix = new Regex(
            @"^(?:Mfd|Mfg|Mkd|Manufactured|Marketed|Mfr)\.?\s*(?:by)?\s*[:\-]?\s*", RegexOptions.IgnoreCase);

        static readonly Regex StrengthPattern = new Regex(
            @"[A-Za-z]{4,}.*?\d+(?:\.\d+)?\s*(?:mg|mcg|µg|g|ml|iu|%)(?![A-Za-z])", RegexOptions.IgnoreCase);

        static readonly Regex CountPattern = new Regex(
            @"\b(?:strip\s*of\s*(\d{1,4})|(\d{1,4})\s*(?:x\s*)?(?:tablets|tabs|capsules|caps)\b)", RegexOptions.IgnoreCase);

        /// <summary>Words that name a form, each with the form it is written as in the medicine list.</summary>
        static readonly string[][] FormWords =
        {
            new[] { "tablets?|tabs?", "Tablet" }, new[] { "capsules?|caps?", "Capsule" },
            new[] { "syrup", "Syrup" }, new[] { "suspension", "Suspension" },
            new[] { "injection", "Injection" }, new[] { "ointment", "Ointment" },
            new[] { "cream", "Cream" }, new[] { "gel", "Gel" }, new[] { "drops", "Drops" },
            new[] { "inhaler", "Inhaler" }, new[] { "powder", "Powder" }, new[] { "solution", "Solution" },
        };

        static readonly string[] Months =
        {
            "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC",
        };

        /// <summary>Reads the lines of one photo, top to bottom. Lines that carry a batch number,
        /// expiry, MRP, schedule, company or strength are never taken for the brand name.</summary>
        public static LabelGuess Parse(List<OcrLine> lines)
        {
            var guess = new LabelGuess();
            var texts = new List<string>();
            var heights = new List<int>();
            foreach (OcrLine line in lines ?? new List<OcrLine>())
            {
                string text = line == null ? "" : Regex.Replace(line.Text ?? "", @"\s+", " ").Trim();
                if (text.Length == 0) continue;
                texts.Add(text);
                heights.Add(line.Height);
            }
            guess.RawText = string.Join("\n", texts);
            var taken = new bool[texts.Count];
            var salts = new List<string>();

            for (int i = 0; i < texts.Count; i++)
            {
                string text = texts[i];
                Match match = BatchPattern.Match(text);
                if (match.Success)
                {
                    taken[i] = true;
                    if (guess.BatchNo.Length == 0) guess.BatchNo = match.Groups[1].Value.ToUpperInvariant();
                }
                match = ExpiryPattern.Match(text);
                if (match.Success)
                {
                    taken[i] = true;
                    if (guess.Expiry.Length == 0) guess.Expiry = Month(match);
                }
                match = MrpPattern.Match(text);
                if (match.Success)
                {
                    taken[i] = true;
                    decimal mrp;
                    if (guess.Mrp.Length == 0 && decimal.TryParse(match.Groups[1].Value.Replace(',', '.'),
                            NumberStyles.Number, CultureInfo.InvariantCulture, out mrp) && mrp > 0)
                        guess.Mrp = mrp.ToString("0.00", CultureInfo.InvariantCulture);
                }
                match = SchedulePattern.Match(text);
                if (match.Success)
                {
                    taken[i] = true;
                    if (guess.Schedule.Length == 0) guess.Schedule = match.Groups[1].Value.ToUpperInvariant();
                }
                if (MadePattern.IsMatch(text)) taken[i] = true;
                if (taken[i]) continue;

                // A "Manufactured by:" line alone names the company on the next line.
                string maker = MakerPrefix.Replace(text, "");
                if (maker.Length == 0 && MakerPrefix.IsMatch(text) && i + 1 < texts.Count) maker = texts[i + 1];
                if (CompanyPattern.IsMatch(maker))
                {
                    taken[i] = true;
                    // The address after the name ("…Limited, Bengaluru") is left out.
                    if (guess.Manufacturer.Length == 0) guess.Manufacturer = maker.Split(',')[0].Trim(' ', '.', ':', '-');
                    continue;
                }
                match = StrengthPattern.Match(text);
                if (match.Success)
                {
                    taken[i] = true;
                    // "Each uncoated tablet contains: Paracetamol IP 650 mg" keeps what follows the colon.
                    int colon = text.LastIndexOf(':');
                    salts.Add((colon >= 0 ? text.Substring(colon + 1) : text).Trim());
                }
            }
            guess.GenericName = string.Join(" + ", salts);

            foreach (string text in texts)
            {
                foreach (string[] word in FormWords)
                {
                    if (guess.Form.Length > 0) break;
                    if (Regex.IsMatch(text, @"\b(?:" + word[0] + @")\b", RegexOptions.IgnoreCase)) guess.Form = word[1];
                }
                Match count = CountPattern.Match(text);
                if (count.Success && guess.UnitsPerPack.Length == 0)
                {
                    int units = int.Parse(count.Groups[1].Success ? count.Groups[1].Value : count.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (units > 1)
                    {
                        guess.UnitsPerPack = units.ToString(CultureInfo.InvariantCulture);
                        guess.Pack = "Strip of " + guess.UnitsPerPack;
                    }
                }
            }

            // The brand is printed biggest; the first of equally big lines wins.
            int best = -1;
            for (int i = 0; i < texts.Count; i++)
            {
                if (taken[i] || Regex.Matches(texts[i], @"[A-Za-z]").Count < 2) continue;
                if (best < 0 || heights[i] > heights[best]) best = i;
            }
            if (best >= 0) guess.Name = Brand(texts[best]);
            return guess;
        }

        /// <summary>The brand line without trademark signs, stray punctuation or a trailing form
        /// word: "Dolo-650® Tablets" gives "Dolo-650".</summary>
        static string Brand(string text)
        {
            string name = Regex.Replace(text, @"[®™©|]", " ");
            name = Regex.Replace(name, @"\s+(?:tablets?|capsules?)(?:\s+(?:IP|BP|USP))?\s*$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(name, @"\s+", " ").Trim(' ', '.', ',', ':', ';', '-', '_', '*', '"', '\'');
        }

        /// <summary>The expiry as YYYY-MM, from "07/2028", "07-28" or "JUL 2028"; "" when the
        /// month is not a month.</summary>
        static string Month(Match match)
        {
            int month;
            string year;
            if (match.Groups[1].Success)
            {
                month = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                year = match.Groups[2].Value;
            }
            else
            {
                month = Array.IndexOf(Months, match.Groups[3].Value.ToUpperInvariant()) + 1;
                year = match.Groups[4].Value;
            }
            if (month < 1 || month > 12) return "";
            if (year.Length == 2) year = "20" + year;
            return year + "-" + month.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
