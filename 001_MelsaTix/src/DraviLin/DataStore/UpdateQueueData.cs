/*
 * Holds a queue entry's processing flags as a SQLite row.
 */
using SQLite;

namespace DraviLin.DataStore
{
    public class UpdateQueueData
    {
        /// <summary>
        /// Not auto-incremented, so the caller must assign a unique Id before inserting.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public bool IsProcessing { get; set; }

        public bool LastProcessed { get; set; }
    }
}
