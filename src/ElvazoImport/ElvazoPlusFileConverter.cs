using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ELVAZO.NetworkClient.ElvazoImport
{
    /// <summary>
    /// Wandelt eine hochzuladende Datei nach der ELVAZO Plus Layoutdatei (DIASPLUS.TXT) um.
    /// Jede Zeile des Layouts nennt ein Feld: Name, Startposition (ab 1) und Länge, durch Leerraum
    /// getrennt; leere Zeilen und Zeilen mit '*' am Anfang zählen nicht. Jede Zeile der Quelldatei
    /// wird in diese Felder zerlegt und in eine Datei im Zielordner geschrieben: erste Zeile die
    /// Feldnamen, dann ein Datensatz je Zeile, Felder durch Tabulator getrennt.
    /// </summary>
    public static class ElvazoPlusFileConverter
    {
        public static string[] ConvertFile(string[] layoutLines, string sourceFile, string tempFolder, string machineName, DateTime now)
        {
            var fields = new List<Tuple<string, int, int>>();
            foreach (var line in layoutLines.Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("*")))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                {
                    throw new NotSupportedException(string.Format("Die Zeile '{0}' der ELVAZO Plus Layout Datei ist ungültig.", line));
                }
                fields.Add(Tuple.Create(parts[0], int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture)));
            }

            // Dateiname: die ersten 4 Zeichen des Rechnernamens und die Uhrzeit, zusammen 10 Zeichen
            var outputName = (new string(machineName.Where(char.IsLetterOrDigit).ToArray()) + "____").Substring(0, 4).ToUpperInvariant() + now.ToString("HHmmss", CultureInfo.InvariantCulture);

            var output = new List<string> { string.Join("\t", fields.Select(x => x.Item1)) };
            foreach (var line in File.ReadAllLines(sourceFile, Encoding.Default))
            {
                output.Add(string.Join("\t", fields.Select(x => x.Item2 - 1 < line.Length ? line.Substring(x.Item2 - 1, Math.Min(x.Item3, line.Length - x.Item2 + 1)).Trim() : "")));
            }
            File.WriteAllLines(Path.Combine(tempFolder, outputName), output, Encoding.Default);

            return new[] { outputName };
        }
    }
}
