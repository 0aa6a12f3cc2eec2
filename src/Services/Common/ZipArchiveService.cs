/*
 * Extracts every entry of a zip archive under a target folder, recreating the archive's folder
 * structure and overwriting existing files.
 */
using System.IO;
using System.IO.Compression;
using App.Interfaces;

namespace App.Services.Common
{
    public class ZipArchiveService : IZipArchiveService
    {
        public void Unzip(string zipFilePath, string folderPath)
        {
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.Combine(folderPath, entry.FullName);
                    // An entry with an empty Name, such as "bin/", is a folder and is created as
                    // one; a file such as "bin/a.dll" gets its parent folder created first.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }
        }
    }
}
