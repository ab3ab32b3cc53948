/*
 * Holds the prompt shown at logout, with one navigation target for yes and one for no, plus a
 * pending-updates flag.
 */
namespace DraviLin.Model
{
    public class LogoutRequest
    {
        public string LogoutPrompt { get; set; }
        public string YesNavigation { get; set; }
        public string NoNavigation { get; set; }
        public bool PendingUpdates { get; set; }

        public LogoutRequest()
        { 
        }
    }
}
