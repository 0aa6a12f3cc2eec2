// Stand-in for the update system's client library: instead of the maker's update server,
// a folder holds what the server would serve, <folder>/<path>/version.txt and <folder>/<path>/<version>.zip.
using System.IO;
using Clients.UpdateSystem.Interfaces;

namespace Clients.UpdateSystem
{
    public class ComponentClient : IComponentClient
    {
        private readonly string _folderPath;

        public ComponentClient(string folderPath)
        {
            _folderPath = folderPath;
        }

        public string GetComponentVersion(string path)
        {
            var versionFilePath = Path.Combine(_folderPath, path, "version.txt");
            return File.Exists(versionFilePath) ? File.ReadAllText(versionFilePath).Trim() : null;
        }

        public byte[] GetComponentData(string path, string version) => Read(path, version + ".zip");

        public byte[] GetServiceUpdaterData(string path) => Read(path, "Services.Updater.exe");

        public byte[] GetServiceUpdaterPackagesData(string path) => Read(path, "Services.UpdaterPackages.zip");

        public byte[] GetComponentUpdaterData(string path) => Read(path, "Services.ComponentsUpdater.exe");

        public byte[] GetComponentUpdaterPackagesData(string path) => Read(path, "Services.ComponentsUpdaterPackages.zip");

        private byte[] Read(string path, string fileName)
        {
            var filePath = Path.Combine(_folderPath, path, fileName);
            return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
        }
    }
}
