/*
 * One photo for an order as a SQLite row, with its bytes, counter, stop type, image type and file
 * name. Id is the key, so an order can have many photos.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderPhotoData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public byte[] Photo { get; set; }

        public int Counter { get; set; }

        public string StopType { get; set; }

        public int ImageType { get; set; }

        public string FileName { get; set; }

        public string WebServiceError { get; set; }
    }
}
