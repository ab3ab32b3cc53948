/*
 * One main-menu entry as a SQLite row: its text, navigation target and image name.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class MainMenuOptionData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OptionText { get; set; }

        public string OptionNavigation { get; set; }

        public string ImageName { get; set; }
    }
}
