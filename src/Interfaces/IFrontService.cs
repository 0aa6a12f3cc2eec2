namespace App.Interfaces
{
    public interface IFrontService
    {
        bool IsFrontRun { get; }
    }
}
