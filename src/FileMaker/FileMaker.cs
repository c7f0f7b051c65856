/*
 * Writes a downloaded list to a file in the format the user chose. FileConverter reads the
 * temporary tab-separated download, whose first line holds the column names, splits each line at
 * tabs and passes names and records to an ITargetFile picked by TargetFileFactory from the file
 * extension. Init must be called with the target path before ConvertFile, because every Write
 * opens the path stored by Init. Records can have fewer fields than the header; the XML,
 * fixed-length and Access writers fill the missing fields with empty text.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ELVAZO.NetworkClient.FileMaker
{
    /// <summary>
    /// Eine Zieldatei des File Makers (F12-Download).
    /// </summary>
    public interface ITargetFile : IDisposable
    {
        void Init(string file, string programName, string listenvariante);

        void Write(string[] columnNames, IList<string[]> records);
    }

    /// <summary>
    /// Liefert die Zieldatei zum Dateityp (Endung ohne Punkt, oder "DAT" für die Listen @C und @D).
    /// </summary>
    public static class TargetFileFactory
    {
        public static ITargetFile GetInstance(string fileType)
        {
            // Matching ignores case, so "XLSX" selects the xlsx writer; a null type becomes "" and
            // reaches the default branch, which throws.
            switch ((fileType ?? "").ToLowerInvariant())
            {
                case "csv": return new CsvTargetFile();
                case "xml": return new XmlTargetFile();
                // Both formats use the same writer: txt joins the padded columns with no
                // separator, and prn puts a space between them.
                case "txt": return new FixedLengthTargetFile(false);
                case "prn": return new FixedLengthTargetFile(true);
                case "dat": return new DatTargetFile();
                case "xlsx": return new XlsxTargetFile();
                case "accdb": return new AccessTargetFile();
                default: throw new NotSupportedException(string.Format("Das Dateiformat '{0}' wird nicht unterstützt.", fileType));
            }
        }
    }

    /// <summary>
    /// Schreibt die temporäre Downloaddatei (erste Zeile die Spaltennamen, dann ein Datensatz je Zeile,
    /// Felder durch Tabulator getrennt) in die Zieldatei.
    /// </summary>
    public static class FileConverter
    {
        public static void ConvertFile(string tempFile, ITargetFile target)
        {
            var lines = File.ReadAllLines(tempFile, Encoding.Default);
            // An empty file gives no column names and no records; every later line becomes one
            // record, even when it is empty.
            var columnNames = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            target.Write(columnNames, lines.Skip(1).Select(x => x.Split('\t')).ToList());
        }
    }

    internal abstract class TargetFileBase : ITargetFile
    {
        /// <summary>
        /// CSV, fixed-length and DAT output always use Windows-1252, whatever the machine's default
        /// code page, while the temporary file is read with Encoding.Default.
        /// </summary>
        protected static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        protected string File { get; private set; }
        protected string ProgramName { get; private set; }
        protected string Listenvariante { get; private set; }

        /// <summary>
        /// Only stores the values and checks nothing; a null file fails later, when Write opens it.
        /// </summary>
        public void Init(string file, string programName, string listenvariante)
        {
            File = file;
            ProgramName = programName;
            Listenvariante = listenvariante;
        }

        public abstract void Write(string[] columnNames, IList<string[]> records);

        /// <summary>
        /// None of the writers shown here override this, because each Write opens and closes its
        /// own file.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    internal class CsvTargetFile : TargetFileBase
    {
        public override void Write(string[] columnNames, IList<string[]> records)
        {
            // Passing false overwrites an existing file instead of appending to it.
            using (var writer = new StreamWriter(File, false, Ansi))
            {
                foreach (var row in new[] { columnNames }.Concat(records))
                {
                    writer.WriteLine(string.Join(";", row.Select(Quote)));
                }
            }
        }

        private static string Quote(string value)
        {
            // A value is quoted only when it contains ';', '"' or a line break, and inner quotes
            // are doubled: x"y becomes "x""y", while abc stays as it is.
            return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }

    internal class XmlTargetFile : TargetFileBase
    {
        public override void Write(string[] columnNames, IList<string[]> records)
        {
            var settings = new XmlWriterSettings { Encoding = Encoding.GetEncoding("ISO-8859-1"), Indent = true };
            using (var writer = XmlWriter.Create(File, settings))
            {
                writer.WriteStartElement("Liste");
                writer.WriteAttributeString("Programm", ProgramName ?? "");
                writer.WriteAttributeString("Listenvariante", Listenvariante ?? "");
                foreach (var record in records)
                {
                    writer.WriteStartElement("Datensatz");
                    for (int i = 0; i < columnNames.Length; i++)
                    {
                        // Column names are trimmed and encoded into valid element names, so "Art
                        // Nr" becomes Art_x0020_Nr. Fields beyond the header's column count are
                        // not written.
                        writer.WriteElementString(XmlConvert.EncodeLocalName(columnNames[i].Trim()), i < record.Length ? record[i] : "");
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// txt: jede Spalte so breit wie ihr längster Wert; prn: dazu durch Leerzeichen getrennt.
    /// </summary>
    internal class FixedLengthTargetFile : TargetFileBase
    {
        private readonly bool separated;

        public FixedLengthTargetFile(bool separated)
        {
            this.separated = separated;
        }

        public override void Write(string[] columnNames, IList<string[]> records)
        {
            var rows = new[] { columnNames }.Concat(records).ToList();
            // Only the header's columns count; each width is the longest value of that column over
            // the header and all records. Example: header Nr, Name and record 1, Meier give widths
            // 2 and 5, so txt writes "1 Meier" and prn writes "1  Meier".
            var widths = columnNames.Select((x, i) => rows.Max(r => i < r.Length ? r[i].Length : 0)).ToArray();
            using (var writer = new StreamWriter(File, false, Ansi))
            {
                foreach (var row in rows)
                {
                    var fields = widths.Select((w, i) => (i < row.Length ? row[i] : "").PadRight(w));
                    writer.WriteLine(string.Join(separated ? " " : "", fields));
                }
            }
        }
    }

    /// <summary>
    /// DAT (Listen @C und @D): die Datensätze so, wie sie empfangen wurden.
    /// </summary>
    internal class DatTargetFile : TargetFileBase
    {
        public override void Write(string[] columnNames, IList<string[]> records)
        {
            // Writes only the records; the header row is not written to DAT output.
            System.IO.File.WriteAllLines(File, records.Select(x => string.Join("\t", x)), Ansi);
        }
    }

    internal class XlsxTargetFile : TargetFileBase
    {
        public override void Write(string[] columnNames, IList<string[]> records)
        {
            using (var document = SpreadsheetDocument.Create(File, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                foreach (var row in new[] { columnNames }.Concat(records))
                {
                    // Every cell, the header row included, is an inline string, so numbers and
                    // dates arrive in the sheet as text.
                    sheetData.AppendChild(new Row(row.Select(x => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(x)) })));
                }
                worksheetPart.Worksheet = new Worksheet(sheetData);
                // The only sheet takes ProgramName as its name, or "Liste" when ProgramName is
                // null.
                workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = ProgramName ?? "Liste" }));
                workbookPart.Workbook.Save();
            }
        }
    }

    /// <summary>
    /// Access-Datenbank über ADOX (Anlegen) und OLE DB mit dem Access-Provider (Windows).
    /// </summary>
    internal class AccessTargetFile : TargetFileBase
    {
        public override void Write(string[] columnNames, IList<string[]> records)
        {
            var connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + File;
            var catalogType = Type.GetTypeFromProgID("ADOX.Catalog");
            if (catalogType == null)
            {
                throw new NotSupportedException("Der Microsoft Access Datenbankprovider ist nicht installiert.");
            }
            var catalog = Activator.CreateInstance(catalogType);
            // Creates the database file at File through ADOX before the table can be made over OLE
            // DB.
            catalogType.InvokeMember("Create", System.Reflection.BindingFlags.InvokeMethod, null, catalog, new object[] { connectionString });

            var table = "[" + (ProgramName ?? "Liste") + "]";
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();
                var columns = columnNames.Select(x => "[" + x.Trim() + "]").ToArray();
                // Every column is created as MEMO, so all values are stored as text.
                using (var create = new OleDbCommand("CREATE TABLE " + table + " (" + string.Join(", ", columns.Select(x => x + " MEMO")) + ")", connection))
                {
                    create.ExecuteNonQuery();
                }
                // OLE DB binds '?' by position, so the values must be added in column order; the
                // names p0, p1 and so on are only labels.
                var insertSql = "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(x => "?")) + ")";
                foreach (var record in records)
                {
                    // Builds a new command with its own parameters for each record.
                    using (var insert = new OleDbCommand(insertSql, connection))
                    {
                        for (int i = 0; i < columns.Length; i++)
                        {
                            insert.Parameters.AddWithValue("p" + i, i < record.Length ? record[i] : "");
                        }
                        insert.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
