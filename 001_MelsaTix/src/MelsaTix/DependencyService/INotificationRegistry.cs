namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Push notification registration and local notifications.
    /// </summary>
    public interface INotificationRegistry
    {
        void RegisterName(string userName, string secondaryUserName);

        void UnregisterAll();

        void CreateNotification(string message);
    }
}
