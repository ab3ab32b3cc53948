/*
 * Holds the main menu's title, options, queue length and related data. MenuArray derives the text
 * labels from MenuOptions, and the finalizer releases the references it holds.
 */
using System.Collections.Generic;

using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class MainMenu
    {
        /// <summary>
        /// Cache for MenuArray. It stays null until MenuArray is first read.
        /// </summary>
        private string[] menuArray;
        public string Title { get; set; }
        public long QueueLength { get; set; }
        public List<MainMenuOption> MenuOptions { get; set; }
        public CurrentUsers CurrentUsers { get; set; }
        public ServiceData ServiceData { get; set; }

        public string AppVersion { get; set; }

        /// <summary>
        /// The array is built from OptionText once, on the first read. Options added or removed
        /// later are not reflected. With three options it holds three labels in list order.
        /// </summary>
        public string[] MenuArray
        {
            get 
            {
                if ( menuArray == null)
                {
                    menuArray = new string[MenuOptions.Count];
                    for ( int i = 0; i < MenuOptions.Count; i++)
                    {
                        menuArray[i] = MenuOptions[i].OptionText;
                    }
                }
                return menuArray; 
            }
        }

        public MainMenu()
        {
            this.MenuOptions = new List<MainMenuOption>();
        }

        ~MainMenu()
        {
            this.MenuOptions.Clear();
            this.MenuOptions.TrimExcess();
            this.menuArray = null;
            this.MenuOptions = null;
            this.CurrentUsers = null;
            this.ServiceData = null;
        }
    }
}
