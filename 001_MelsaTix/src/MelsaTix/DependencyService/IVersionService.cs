namespace MelsaTix.DependencyService
{
    /// <summary>
    /// App version and update download.
    /// </summary>
    public interface IVersionService
    {
        string GetVersion();

        void ManageUpdate(string url, string fileName);
    }
}
