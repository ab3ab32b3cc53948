/*
 * One checked item of an inspection as a SQLite row: the item's name and whether it passed, linked
 * by three int ids.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class InspectionDetailItemData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int InspectionDetailId { get; set; }

        public int InspectionId { get; set; }

        public int InspectionItemId { get; set; }

        public string ItemName { get; set; }

        public bool Passed { get; set; }
    }
}
