/*
 * Tests CsvParser against real files written to a temporary folder that belongs to one test
 * instance and that Dispose deletes. The cases cover rows keyed by header with case-insensitive
 * lookup, trimmed cells, the semicolon delimiter, quoted fields, skipped blank lines, padded short
 * rows, BOM and code page 1252 decoding, and the exceptions for missing, empty and headerless
 * files.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace KitFlow.Tests
{
    public class CsvParserTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and the
        /// random name keeps that folder apart from others.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kitflow-csv-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private string Write(string content, Encoding encoding)
        {
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(path, content, encoding);
            return path;
        }

        /// <summary>
        /// This writes UTF-8 without a byte order mark, so the BOM case in
        /// Utf8BomAndWindows1252AreDecoded is the only file that has one.
        /// </summary>
        private string Write(string content) => Write(content, new UTF8Encoding(false));

        [Fact]
        public void LoadingACsvGivesHeaderKeyedRowsAndHeaders()
        {
            // The second row has spaces around ANDI and 7, so the expected "7" shows that cells
            // are trimmed, and "NAMA" finding "BUDI" under the header "nama" shows that keys
            // ignore case.
            string path = Write("nama,nomor,size\r\nBUDI,10,M\r\nANDI , 7 ,XL\r\n");

            var rows = CsvParser.Parse(path);

            Assert.Equal(2, rows.Count);
            Assert.Equal("BUDI", rows[0]["NAMA"]);
            Assert.Equal("7", rows[1]["nomor"]);
            Assert.Equal("XL", rows[1]["size"]);
            Assert.Equal(new[] { "nama", "nomor", "size" }, CsvParser.GetHeaders(path));
        }

        [Fact]
        public void SemicolonQuotesBlankAndShortRows()
        {
            // After the header come a row with a doubled quote and a quoted semicolon, then an
            // empty line, a line of spaces and the short row SITI;X. The two blank lines add no
            // rows, and the missing size cell reads as "".
            string path = Write("nama;\"club; name\";size\n\"O\"\"BRIEN\";\"A;B\";L\n\n  \nSITI;X\n");

            var rows = CsvParser.Parse(path);

            Assert.Equal(new[] { "nama", "club; name", "size" }, CsvParser.GetHeaders(path));
            Assert.Equal(2, rows.Count);
            Assert.Equal("O\"BRIEN", rows[0]["nama"]);
            Assert.Equal("A;B", rows[0]["club; name"]);
            Assert.Equal("SITI", rows[1]["nama"]);
            Assert.Equal("", rows[1]["size"]);
        }

        [Fact]
        public void Utf8BomAndWindows1252AreDecoded()
        {
            string bom = Write("nama,size\nJOSÉ,M\n", new UTF8Encoding(true));
            // The same text saved in code page 1252 has no BOM, yet it must still decode to the
            // same "JOSÉ".
            string ansi = Write("nama,size\nJOSÉ,M\n", Encoding.GetEncoding(1252));

            Assert.Equal("JOSÉ", CsvParser.Parse(bom)[0]["nama"]);
            Assert.Equal("nama", CsvParser.GetHeaders(bom)[0]);
            Assert.Equal("JOSÉ", CsvParser.Parse(ansi)[0]["nama"]);
        }

        [Fact]
        public void MissingEmptyAndHeaderlessFilesAreRejected()
        {
            string missing = Path.Combine(_dir, "missing.csv");
            Assert.Throws<FileNotFoundException>(() => CsvParser.Parse(missing));
            Assert.Throws<FileNotFoundException>(() => CsvParser.GetHeaders(missing));

            string empty = Write("");
            Assert.Throws<InvalidOperationException>(() => CsvParser.Parse(empty));
            Assert.Throws<InvalidOperationException>(() => CsvParser.GetHeaders(empty));

            // A blank first line counts as a missing header, not as a line to skip.
            string noHeader = Write("\nBUDI,10\n");
            Assert.Equal("Invalid CSV header.", Assert.Throws<InvalidOperationException>(() => CsvParser.Parse(noHeader)).Message);
            Assert.Throws<InvalidOperationException>(() => CsvParser.GetHeaders(noHeader));
        }
    }
}
