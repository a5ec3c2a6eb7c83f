/*
 * Reads a delimited text file either into a list of dictionaries keyed by trimmed header names, or
 * just into its trimmed header names. Both entry points first pick a text encoding from a
 * byte-order mark or a strict UTF-8 check. They then choose ',' or ';' by counting unquoted
 * occurrences in the header line. Parse runs the whole content through a quote-aware state machine
 * that splits rows on CR, LF or CRLF outside quotes, while GetHeaders reads only the first
 * physical line and splits it with a single-line variant of the same rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KitFlow
{
    /// <summary>
    /// CSV reading: whole-file parsing into header-keyed rows and header probing.
    /// Delimiter (',' or ';') is detected from the header line.
    /// </summary>
    public static class CsvParser
    {
        /// <summary>
        /// Parses CSV file content into rows of dictionaries (keyed by header, case-insensitive):
        /// first line = header, then data rows; blank rows are skipped; returns dictionary "Header" => cell value.
        /// </summary>
        public static List<Dictionary<string, string>> Parse(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("CSV file not found: " + filePath);

            // The encoding probe opens the file on its own, and without a BOM it reads every byte
            // once more, so the file is read at least twice. Delimiter detection sees only the
            // text before the first CR or LF.
            string content = File.ReadAllText(filePath, DetectEncoding(filePath));
            var rows = ParseCsv(content, DetectDelimiter(FirstLine(content)));

            if (rows.Count == 0) throw new InvalidOperationException("The CSV file is empty.");
            string[] headers = rows[0].ToArray();
            for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
            // Empty content still parses to one row holding one empty cell, so an empty file is
            // rejected here as an invalid header.
            if (headers.Length == 0 || (headers.Length == 1 && headers[0].Length == 0))
                throw new InvalidOperationException("Invalid CSV header.");

            var result = new List<Dictionary<string, string>>();
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // A blank or whitespace-only line parses as a single cell and is skipped, but a
                // line of only delimiters such as ";;" has several cells and becomes a row of
                // empty values.
                if (row.Count == 1 && string.IsNullOrWhiteSpace(row[0])) continue;
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keys compare case-insensitively, so duplicate headers collapse to one key with
                // the rightmost column winning. Example: headers "A;B;a" and row "1;2;3" give A=3,
                // B=2. Missing trailing cells become empty strings, and cells beyond the header
                // count are dropped.
                for (int i = 0; i < headers.Length; i++)
                {
                    string val = i < row.Count ? row[i].Trim() : string.Empty;
                    dict[headers[i]] = val;
                }
                result.Add(dict);
            }
            return result;
        }

        private static string FirstLine(string content)
        {
            // Cuts at whichever break comes first, so a CRLF file stops at the CR; content with no
            // break is returned whole.
            int lf = content.IndexOfAny(new[] { '\r', '\n' });
            return lf < 0 ? content : content.Substring(0, lf);
        }

        /// <summary>
        /// State-machine CSV parser: handles quotes, delimiter, embedded line breaks, and drops an empty trailing line.
        /// </summary>
        private static List<List<string>> ParseCsv(string content, char delimiter)
        {
            var rows = new List<List<string>>();
            var current = new List<string>();
            var cell = new StringBuilder();
            bool inQuotes = false;

            // Outside quotes, any quote enters quoted mode, even in mid-cell: x"y;z"w yields the
            // single cell xy;zw. Inside quotes, a doubled quote appends one literal quote and a
            // lone quote ends quoted mode.
            for (int i = 0; i < content.Length; i++)
            {
                char ch = content[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < content.Length && content[i + 1] == '"') { cell.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else cell.Append(ch);
                    continue;
                }

                if (ch == '"') { inQuotes = true; continue; }
                if (ch == delimiter) { current.Add(cell.ToString()); cell.Clear(); continue; }
                if (ch == '\r' || ch == '\n')
                {
                    current.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(current);
                    current = new List<string>();
                    // CRLF counts as one break, and a lone CR or LF ends a row too. So
                    // "a\r\n\r\nb" gives rows [a], [""], [b], and Parse later skips the blank
                    // middle row.
                    if (ch == '\r' && i + 1 < content.Length && content[i + 1] == '\n') i++;
                    continue;
                }
                cell.Append(ch);
            }

            current.Add(cell.ToString());
            // A trailing line break leaves an empty final row, which is dropped only if an earlier
            // row exists. Text after an unclosed quote, line breaks included, ends up in this last
            // cell.
            bool emptyTail = current.Count == 1 && current[0].Length == 0 && rows.Count > 0;
            if (!emptyTail) rows.Add(current);
            return rows;
        }

        /// <summary>
        /// Reads the first line and splits it into headers, trimming whitespace around each. Uses a proper CSV parser
        /// (does NOT split on ";" inside quoted cells).
        /// </summary>
        public static string[] GetHeaders(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("CSV file not found: " + filePath);
            string firstLine;
            // Read only the first line with a streaming reader.
            using (var e = File.ReadLines(filePath, DetectEncoding(filePath)).GetEnumerator())
                firstLine = e.MoveNext() ? e.Current : string.Empty;
            // Only a blank first line is checked, so a file whose header line is empty is rejected
            // even if later lines hold data.
            if (string.IsNullOrWhiteSpace(firstLine)) throw new InvalidOperationException("CSV header not found.");
            string[] headers = ParseLine(firstLine, DetectDelimiter(firstLine));
            for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
            return headers;
        }

        /// <summary>
        /// BOM first (UTF-8, UTF-16 LE/BE); otherwise the whole file is checked as strict UTF-8,
        /// falling back to Windows-1252 when it is not valid UTF-8.
        /// </summary>
        private static Encoding DetectEncoding(string filePath)
        {
            // At most four bytes are read, and the array shrinks for shorter files so the BOM
            // tests below never index past what was read.
            byte[] head;
            using (var fs = File.OpenRead(filePath))
            {
                head = new byte[4];
                int got = fs.Read(head, 0, 4);
                if (got < 4) Array.Resize(ref head, got);
            }
            if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);   // EF BB BF
            if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE)
                return Encoding.Unicode;                                           // FF FE
            if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF)
                return Encoding.BigEndianUnicode;                                  // FE FF

            try
            {
                // throwOnInvalidBytes makes this decode throw on any invalid sequence, so the
                // whole file is the test. Pure ASCII passes as UTF-8. The encoding returned for
                // real reading does not throw.
                var strict = new UTF8Encoding(false, true);
                strict.GetString(File.ReadAllBytes(filePath));
                return new UTF8Encoding(false);
            }
            catch
            {
                // If code page 1252 cannot be obtained, plain UTF-8 is used instead.
                try { return Encoding.GetEncoding(1252); }
                catch { return Encoding.UTF8; }
            }
        }

        private static char DetectDelimiter(string headerLine)
        {
            int comma = 0, semi = 0;
            bool inQuotes = false;
            foreach (char ch in headerLine)
            {
                // Every quote flips the state, so a doubled "" flips twice and changes nothing.
                // Ties, including none of either, choose comma: "a;b,c" gives ',' and "a;b;c,d"
                // gives ';'.
                if (ch == '"') { inQuotes = !inQuotes; continue; }
                if (inQuotes) continue;
                if (ch == ',') comma++;
                else if (ch == ';') semi++;
            }
            return semi > comma ? ';' : ',';
        }

        /// <summary>
        /// Same quote rules as ParseCsv but with no row splitting; it always returns at least one
        /// cell, and an empty line gives one empty string.
        /// </summary>
        private static string[] ParseLine(string line, char delimiter)
        {
            var result = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cell.Append(ch);
                    continue;
                }
                if (ch == '"') { quoted = true; continue; }
                if (ch == delimiter) { result.Add(cell.ToString()); cell.Clear(); continue; }
                cell.Append(ch);
            }
            result.Add(cell.ToString());
            return result.ToArray();
        }
    }
}
