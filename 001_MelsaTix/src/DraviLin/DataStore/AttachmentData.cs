/*
 * Holds one order attachment as a SQLite row: the file's bytes sit in Blob, keyed by an
 * auto-incremented Id and tied to an order through OrderNumber.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class AttachmentData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public string Description { get; set; }

        public string FileName { get; set; }

        public byte[] Blob { get; set; }

        public string Action { get; set; }

        public int OriginalFileSize { get; set; }

        public bool MarkedUp { get; set; }

        public bool InUse { get; set; }

        public string WebServiceError { get; set; }
    }
}
