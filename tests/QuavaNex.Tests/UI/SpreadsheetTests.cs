/*
 * Reading an import file by its content (Spreadsheet.Read): an .xlsx workbook made here with the
 * template's columns imports through Inventory.ImportTable like the CSV does, the same rows as
 * CSV text are read too, and a file that is neither is refused with a message.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using QuavaNex.Core;
using QuavaNex.UI;
using Xunit;

namespace QuavaNex.Tests
{
    /// <summary>
    /// Each test hands raw bytes to Spreadsheet.Read and checks the table of string rows it
    /// returns, header first. The workbook case also sends that table through Inventory.ImportTable
    /// on a store made by ImportTests.
    /// </summary>
    public class SpreadsheetTests
    {
        /// <summary>The smallest workbook a spreadsheet program opens: one sheet, text cells written
        /// inline and number cells as numbers.</summary>
        static byte[] Xlsx(List<string[]> rows)
        {
            // Every cell goes into this one worksheet part. No shared strings part is written, so
            // each text cell carries its own text.
            var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                // Row numbers in the sheet are one-based, so list row 0 is written as r="1".
                sheet.Append("<row r=\"").Append(r + 1).Append("\">");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // The reference is a column letter plus the row number; c=2, r=0 gives "C1".
                    // Letters come from adding c to 'A', so this naming covers columns A to Z.
                    string at = (char)('A' + c) + (r + 1).ToString();
                    // A value that parses as an invariant-culture decimal, such as "118.5", is
                    // written as a number cell with its text unchanged. Anything else becomes an
                    // inline string, escaped so characters like & and < keep the XML valid.
                    if (decimal.TryParse(rows[r][c], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
                        sheet.Append("<c r=\"").Append(at).Append("\"><v>").Append(rows[r][c]).Append("</v></c>");
                    else
                        sheet.Append("<c r=\"").Append(at).Append("\" t=\"inlineStr\"><is><t>").Append(SecurityElement.Escape(rows[r][c])).Append("</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            // The root relationship points to the workbook. The workbook's rId1 links its one
            // sheet, Products, to sheet1.xml, and the content types name both XML parts.
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Products\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = sheet.ToString(),
            };
            using var file = new MemoryStream();
            // The archive is opened with leaveOpen true and disposed before ToArray. That way its
            // central directory is written into the MemoryStream and the stream is still usable
            // afterwards.
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open())) writer.Write(part.Value);
            return file.ToArray();
        }

        [Fact]
        public void AnXlsxWithTheTemplatesColumnsImports()
        {
            using AppServices app = ImportTests.NewStore();
            // The header is the first row of the parsed template CSV, so the workbook has exactly
            // the columns the CSV import expects. The two product rows from ImportTests follow it.
            var rows = new List<string[]> { Csv.Parse(ImportTests.TemplateCsv())[0] };
            rows.AddRange(ImportTests.TwoProducts);

            List<string[]> table = Spreadsheet.Read(Xlsx(rows));
            // Column 15 of the first product comes back as the text "118.5", so a number cell is
            // read in the same form it was written.
            Assert.Equal("118.5", table[1][15]);

            // Both rows are created, and AssertImported then checks the store the way the CSV
            // import test does.
            ImportResult done = app.Inventory.ImportTable(table, false);
            Assert.Equal(2, done.Created);
            ImportTests.AssertImported(app);
        }

        [Fact]
        public void CsvTextIsToldByItsContentAndOtherFilesAreRefused()
        {
            // A UTF-8 byte order mark goes in front of the CSV text. Read must still tell that
            // this is CSV and give "Name" as the first cell, with no mark stuck to it.
            byte[] csv = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(ImportTests.TemplateCsv("Limcee 500,Vitamin C 500 mg"))).ToArray();
            List<string[]> table = Spreadsheet.Read(csv);
            Assert.Equal("Name", table[0][0]);
            Assert.Equal("Limcee 500", table[1][0]);

            // The bytes of ImportTests.Pixel are neither a workbook nor CSV text, so Read throws
            // an AppException with this phrase in its message.
            Assert.Contains("not an Excel or CSV file", Assert.Throws<AppException>(() => Spreadsheet.Read(ImportTests.Pixel)).Message);
        }
    }
}
