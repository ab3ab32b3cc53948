/*
 * Stores one user's compliance photo as a SQLite row, with its image bytes, message text and file
 * name, under an auto-incremented Id.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class CompliancePhotoData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string UserId { get; set; }

        public byte[] Photo { get; set; }

        public string MessageText { get; set; }

        public string FileName { get; set; }

        public string WebServiceError { get; set; }
    }
}
