/*
 * Reads and writes screen mask files whose first line holds a bracketed program and mask name and
 * whose remaining lines are key=value pairs; WriteNcm produces the format that ReadNcm parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.Resources {
    /// <summary>
    /// Dient zum Lesen und Schreiben von Bildschirmmasken
    /// </summary>
    public static class MaskFileProvider {

        /// <summary>
        /// Liest die Werte einer Bildschirmmaske aus einer NCM-konvertierten Datei
        /// </summary>
        /// <param name="ncmFile">Die NCM-konvertierte Datei</param>
        /// <returns>Eine Bildschirmmaske</returns>
        public static MaskFile ReadNcm(string ncmFile) {
            MaskFile result = null;
            int currentLine=1;

            try {
                using (StreamReader reader = new StreamReader(ncmFile)) {
                    string line = reader.ReadLine();

                    if (line.Length > 13 && line.StartsWith("[PG") && line[11] == '/' && line.EndsWith("]")) {
                        result = new MaskFile();
                        result.ProgramName = line.Substring(1, 10);
                        result.MaskName = line.Substring(12, line.Length - 13);
                        while (!reader.EndOfStream) {
                            currentLine++;
                            // Splitting at the first '=' only lets values contain '='; lines
                            // without '=' are skipped.
                            string[] splittedLine = reader.ReadLine().Split(new[] { '=' }, 2);
                            if (splittedLine.Length == 2) {
                                result.FieldData.Add(splittedLine[0], splittedLine[1]);
                            }
                        }
                    }
                }
                if (result == null) {
                    throw new Exception("Die Bildschirmmaskendatei ist ungültig.");
                }
            }
            catch (Exception ex) {
                // Every failure, including the invalid-header exception above, is rethrown wrapped
                // together with the line count.
                throw new Exception(String.Format("Fehler beim Einlesen der Bildschirmmaskendatei, Zeile: {0}", currentLine), ex);
            }
            return result;
        }

        /// <summary>
        /// Schreibt die Werte einer Bildschirmmaske in einer NCM-konvertierten Datei
        /// </summary>
        /// <param name="ncm">Die Bildschirmmaskendaten</param>
        /// <param name="ncmFile">Die zu schreibende Datei</param>
        public static void WriteNcm(MaskFile ncm, string ncmFile) {
            // StreamWriter replaces any existing file at ncmFile.
            using (StreamWriter writer = new StreamWriter(ncmFile)) {
                // ReadNcm cuts this header at fixed positions, so it reads it back correctly only
                // when ProgramName is ten characters starting with "PG" and MaskName is not empty.
                writer.WriteLine(String.Format("[{0}/{1}]", ncm.ProgramName, ncm.MaskName));
                foreach (KeyValuePair<String, String> item in ncm.FieldData) {
                    writer.WriteLine(String.Format("{0}={1}", item.Key, item.Value));
                }
            }
        }
    }
}
