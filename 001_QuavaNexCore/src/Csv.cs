/*
 * Comma-separated text for spreadsheets. Write puts a header line and then one line per row, every
 * line ended with CRLF, quoting a cell that holds a comma, a quote or a line break (inner quotes
 * doubled). Parse reads such text back into rows of cells, quoted cells with doubled quotes and
 * line breaks included; rows may have different lengths.
 */
using System.Collections.Generic;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>
    /// Reads and writes CSV (RFC 4180 quoting).
    /// </summary>
    public static class Csv
    {
        /// <summary>
        /// The header line, then each row, each ended with "\r\n". Null cells are written empty.
        /// </summary>
        public static string Write(IList<string> headers, IEnumerable<IList<string>> rows)
        {
            StringBuilder text = new StringBuilder();
            Line(text, headers);
            foreach (IList<string> row in rows) Line(text, row);
            return text.ToString();
        }

        /// <summary>
        /// Rows of cells from CSV text. A leading byte-order mark is skipped, blank lines are left
        /// out, and a line may end with CRLF, LF or CR.
        /// </summary>
        public static List<string[]> Parse(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            text = text ?? "";
            int i = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
            bool quoted = false, rowStarted = false;
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                    continue;
                }
                if (c == '"') { quoted = true; rowStarted = true; }
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); rowStarted = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    if (rowStarted || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
                    row.Clear(); cell.Clear(); rowStarted = false;
                }
                else { cell.Append(c); rowStarted = true; }
            }
            if (rowStarted || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }

        private static void Line(StringBuilder text, IList<string> cells)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                if (i > 0) text.Append(',');
                string cell = cells[i] ?? "";
                if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) text.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
                else text.Append(cell);
            }
            text.Append("\r\n");
        }
    }
}
