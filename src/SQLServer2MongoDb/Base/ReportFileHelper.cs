using System;
using System.IO;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Keeps the PDFs that the web server renders for a POST to a report's view URI, until they
    /// are fetched at /download?file=key. The key is the file name, "{queryId}_{random}.pdf", so
    /// it names the report whose access rules apply. MainWindow deletes the files after 12 hours.
    /// </summary>
    public static class ReportFileHelper
    {
        public static string DirectoryPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportFiles");

        public static string Save(Guid queryId, byte[] data)
        {
            Directory.CreateDirectory(DirectoryPath);
            var fileKey = queryId.ToString() + "_" + Guid.NewGuid().ToString("N") + ".pdf";
            File.WriteAllBytes(Path.Combine(DirectoryPath, fileKey), data);
            return fileKey;
        }

        /// <summary>
        /// Only the file-name part of the key is used, so a key cannot point outside the folder.
        /// </summary>
        public static bool TryGetFile(string fileKey, out Guid queryId, out string fileName)
        {
            fileName = null;
            var name = Path.GetFileName(fileKey ?? "");
            var separator = name.IndexOf('_');
            if (separator < 0 || !Guid.TryParse(name.Substring(0, separator), out queryId))
            {
                queryId = Guid.Empty;
                return false;
            }
            fileName = Path.Combine(DirectoryPath, name);
            return File.Exists(fileName);
        }
    }
}
