/*
 * Holds server connection settings as one SQLite row; MelsaTixDatabase inserts or loads it at
 * startup and corrects its URLs and build date.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class ServerConfigData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string PrimaryUrl { get; set; }

        public string SecondaryUrl { get; set; }

        public bool UseSecondary { get; set; }

        public string WebFormatGet { get; set; }

        public string WebFormatPost { get; set; }

        public DateTime BuildDate { get; set; }
    }
}
