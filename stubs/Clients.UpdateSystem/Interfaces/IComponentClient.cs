// Stand-in for the update system's client library: the client of the maker's update server, which can't be had here.
namespace Clients.UpdateSystem.Interfaces
{
    public interface IComponentClient
    {
        string GetComponentVersion(string path);

        byte[] GetComponentData(string path, string version);

        byte[] GetServiceUpdaterData(string path);

        byte[] GetServiceUpdaterPackagesData(string path);

        byte[] GetComponentUpdaterData(string path);

        byte[] GetComponentUpdaterPackagesData(string path);
    }
}
