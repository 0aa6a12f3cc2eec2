/*
 * Extracts a zip file's contents into a target folder.
 */
namespace App.Interfaces
{
    public interface IZipArchiveService
    {
        void Unzip(string zipFilePath, string folderPath);
    }
}
