/*
 * A menu entry with its text, navigation target and image name. ToMainMenuOptionData copies these
 * three fields into a storage record.
 */
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class MainMenuOption
    {
        public string OptionText { get; set; }
        public string OptionNavigation { get; set; }
        public string ImageName { get; set; }

        public MainMenuOptionData ToMainMenuOptionData()
        {
            return new MainMenuOptionData()
            {
                OptionNavigation = this.OptionNavigation,
                OptionText = this.OptionText,
                ImageName = this.ImageName
            };
        }
    }
}
