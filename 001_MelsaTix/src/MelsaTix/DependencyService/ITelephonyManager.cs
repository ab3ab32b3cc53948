namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Telephony manager.
    /// </summary>
    public interface ITelephonyManager
    {
        string GetPhoneNumber();
    }
}
