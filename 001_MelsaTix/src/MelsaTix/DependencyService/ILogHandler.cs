namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Log handler.
    /// </summary>
    public interface ILogHandler
    {
        void Log(string tag, string message);
    }
}
