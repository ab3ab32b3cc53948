/*
 * Holds prompt text with the navigation targets for a yes and a no answer.
 */
namespace DraviLin.Model
{
    public class Prompt
    {
        public string PromptText { get; set; }
        public string YesNavigation { get; set; }
        public string NoNavigation { get; set; }
        public Prompt ()
        {
        }
    }
}
