/*
 * Reads and writes mask files in a plain text layout: a header line "[program/mask]" followed by
 * "key=value" lines. ReadNcm checks the header, fills a MaskFile, and reports every failure as one
 * exception that carries the line it stopped at. WriteNcm writes the same layout back out.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.Resources
{
    public static class MaskFileProvider
    {
        public static MaskFile ReadNcm(string ncmFile)
        {
            MaskFile result = null;
            int row = 1;
            try
            {
                using (StreamReader streamReader = new StreamReader(ncmFile))
                {
                    string header = streamReader.ReadLine();
                    if (header.Length > 13 && header.StartsWith("[PG") && header[11] == '/' && header.EndsWith("]"))
                    {
                        result = new MaskFile();
                        result.ProgramName = header.Substring(1, 10);
                        result.MaskName = header.Substring(12, header.Length - 13);

                        while (!streamReader.EndOfStream)
                        {
                            row++;
                            // Lines with no '=' or with more than one '=' do not split into
                            // exactly two parts and are skipped, so a value that contains '=' is
                            // lost.
                            string[] parts = streamReader.ReadLine().Split(new char[] { '=' });
                            if (parts.Length != 2) continue;
                            result.FieldData.Add(parts[0], parts[1]);
                        }
                    }
                }

                // A bad header leaves `result` null, and this exception is then wrapped by the
                // catch below with row 1.
                if (result == null)
                    throw new Exception("Die Bildschirmmaskendatei ist ungültig.");
            }
            catch (Exception ex)
            {
                // Every error, including a missing file, is rethrown with the current row and the
                // original exception as InnerException.
                throw new Exception(String.Format("Fehler beim Einlesen der Bildschirmmaskendatei, Zeile: {0}", row), ex);
            }
            return result;
        }

        public static void WriteNcm(MaskFile ncm, string ncmFile)
        {
            using (StreamWriter streamWriter = new StreamWriter(ncmFile))
            {
                // The header is not validated here, so ReadNcm reads the file back only if
                // ProgramName is ten characters long and starts with "PG".
                streamWriter.WriteLine(String.Format("[{0}/{1}]", ncm.ProgramName, ncm.MaskName));
                foreach (var field in ncm.FieldData)
                {
                    streamWriter.WriteLine(String.Format("{0}={1}", field.Key, field.Value));
                }
            }
        }
    }
}
