namespace App.Interfaces
{
    public interface IWindowsServicePathService
    {
        string WindowsServicesPath { get; }

        string GetWindowsServicePath(string serviceFolderName);

        string GetWindowsServiceExePath(string serviceFolderName);

        string GetWindowsServiceZipPath(string serviceFolderName);
    }
}
