/*
 * Holds a contractor's compliance photo both as raw bytes and as a Base64 string, and converts to
 * and from the stored CompliancePhotoData row, which keeps only the bytes.
 */
using DraviLin.DataStore;
using System;

namespace DraviLin.Model
{
    public class CompliancePhoto
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Photo { get; set; }
        public string MessageText { get; set; }
        public string FileName { get; set; }
        public string WebServiceError { get; set; }

        /// <summary>
        /// Kept in step with Photo only through SetPhotoBytes. Assigning Photo directly leaves
        /// these bytes unchanged.
        /// </summary>
        private byte[] photoBytes;

        public byte[] GetPhotoBytes()
        {
            return photoBytes;
        }

        /// <summary>
        /// Encodes the bytes as Base64 into Photo; for example, three bytes give four characters. A
        /// null array makes Convert.ToBase64String throw.
        /// </summary>
        public void SetPhotoBytes(byte[] bytes)
        {
            photoBytes = bytes;
            Photo = Convert.ToBase64String(bytes);
        }

        public CompliancePhoto()
        {
            UserId = "";
            MessageText = "";
            Photo = "";
            WebServiceError = "";
        }

        /// <summary>
        /// Goes through SetPhotoBytes so that Photo is rebuilt from the stored bytes. A row with
        /// null Photo therefore makes this constructor throw.
        /// </summary>
        public CompliancePhoto(CompliancePhotoData data)
        {
            Id = data.Id;
            UserId = data.UserId;
            MessageText = data.MessageText;
            WebServiceError = data.WebServiceError;
            SetPhotoBytes(data.Photo);
            FileName = data.FileName;
        }

        public CompliancePhotoData ToCompliancePhotoData()
        {
            return new CompliancePhotoData
            {
                Id = Id,
                UserId = UserId,
                MessageText = MessageText,
                FileName = FileName,
                Photo = photoBytes,
                WebServiceError = WebServiceError
            };
        }
    }
}
