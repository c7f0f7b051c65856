/*
 * Feeds a small tab-separated download, made of a header line and two records, through each target
 * file type and checks the file that each type writes. It also checks that an unknown type is
 * refused. The last test checks that fixed-width upload lines are cut into fields by a layout and
 * written as a tab-separated file, whose name is built from the machine name and the time of day.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using ELVAZO.NetworkClient.ElvazoImport;
using ELVAZO.NetworkClient.FileMaker;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class FileMakerTests
    {
        /// <summary>
        /// The target file is disposed inside the using block before its path is returned, so the
        /// tests read it only after the writer is done with it.
        /// </summary>
        private static string Export(string type)
        {
            var folder = TestEnvironment.NewFolder();
            var temp = Path.Combine(folder, "download.tmp");
            // The semicolon in "Muster; AG" is the CSV separator, so the CSV check also covers
            // quoting.
            File.WriteAllLines(temp, new[] { "NR\tNAME", "1000\tMuster; AG", "1001\tBeispiel" }, Encoding.Default);
            var target = Path.Combine(folder, "liste." + type);
            using (var file = TargetFileFactory.GetInstance(type))
            {
                file.Init(target, "KUNDEN0001", "@A");
                FileConverter.ConvertFile(temp, file);
            }
            return target;
        }

        [Fact]
        public void EachFormatWritesTheDownloadedRecords()
        {
            var ansi = Encoding.GetEncoding(1252);
            // CSV joins fields with ';' and quotes the field that contains one. txt pads each
            // column to its widest value with no gap: NR is 4 wide, set by "1000", and NAME is 10
            // wide, set by "Muster; AG". prn uses the same widths with one space between columns.
            // DAT keeps the tabs and drops the header line.
            Assert.Equal(new[] { "NR;NAME", "1000;\"Muster; AG\"", "1001;Beispiel" }, File.ReadAllLines(Export("CSV"), ansi));
            Assert.Equal(new[] { "NR  NAME      ", "1000Muster; AG", "1001Beispiel  " }, File.ReadAllLines(Export("txt"), ansi));
            Assert.Equal(new[] { "NR   NAME      ", "1000 Muster; AG", "1001 Beispiel  " }, File.ReadAllLines(Export("prn"), ansi));
            Assert.Equal(new[] { "1000\tMuster; AG", "1001\tBeispiel" }, File.ReadAllLines(Export("DAT"), ansi));

            // Each record becomes a Datensatz element with one child per header name.
            var xml = XDocument.Load(Export("xml"));
            Assert.Equal(new[] { "Muster; AG", "Beispiel" }, xml.Root.Elements("Datensatz").Select(x => x.Element("NAME").Value));

            using (var document = SpreadsheetDocument.Open(Export("xlsx"), false))
            {
                // The workbook has a single sheet, and its cells come in row order, header first.
                var cells = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(x => x.InnerText).ToArray();
                Assert.Equal(new[] { "NR", "NAME", "1000", "Muster; AG", "1001", "Beispiel" }, cells);
            }
        }

        [Fact]
        public void UnknownFormatIsRefused()
        {
            Assert.Throws<NotSupportedException>(() => TargetFileFactory.GetInstance("pdf"));
        }

        [Fact]
        public void UploadIsCutIntoTheFieldsOfTheLayout()
        {
            var folder = TestEnvironment.NewFolder();
            var source = Path.Combine(folder, "upload.txt");
            File.WriteAllLines(source, new[] { "1000Muster AG   Bern", "1001Beispiel" });

            // Each layout line gives a field name, its 1-based start and its length. Tracing the
            // first line: NR covers chars 1-4, "1000"; NAME covers chars 5-16, "Muster AG" without
            // its padding; ORT starts at char 17, "Bern". The second line ends after "Beispiel",
            // so ORT is empty.
            var names = ElvazoPlusFileConverter.ConvertFile(new[] { "* Layout", "NR 1 4", "NAME 5 12", "ORT 17 10" }, source, folder, "pc-01", new DateTime(2026, 1, 2, 13, 14, 15));

            // The file name is "pc-01" in upper case without the hyphen, followed by 131415 for
            // the time 13:14:15.
            Assert.Equal(new[] { "PC01131415" }, names);
            Assert.Equal(new[] { "NR\tNAME\tORT", "1000\tMuster AG\tBern", "1001\tBeispiel\t" }, File.ReadAllLines(Path.Combine(folder, names[0])));
        }
    }
}
