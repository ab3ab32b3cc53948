/*
 * Carries an order attachment between the app and its stored AttachmentData row. Both conversions
 * copy all ten fields one-to-one.
 */
using DraviLin.DataStore;
namespace DraviLin.Model
{
    public class Attachment
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Blob is passed by reference in both conversions, so the model and the data row share one
        /// array and a change to its contents shows in both.
        /// </summary>
        public byte[] Blob { get; set; }
        public string Action { get; set; }
        public int OriginalFileSize { get; set; }
        public bool MarkedUp { get; set; }
        public bool InUse { get; set; }
        public string WebServiceError { get; set; }

        public AttachmentData ToAttachmentData()
        {
            return new AttachmentData
            {
                Id = Id,
                OrderNumber= OrderNumber,
                Description = Description,
                FileName = FileName,
                Blob = Blob,
                Action = Action,
                OriginalFileSize = OriginalFileSize,
                MarkedUp = MarkedUp,
                InUse = InUse,
                WebServiceError = WebServiceError
            };
        }

        /// <summary>
        /// Text fields start empty rather than null. Blob stays null, and the size and flags keep
        /// their defaults.
        /// </summary>
        public Attachment()
        {
            OrderNumber = "";
            Description = "";
            FileName = "";
            Action = "";
            WebServiceError = "";
        }

        /// <summary>
        /// Values are taken exactly as stored, so a null string in the row stays null here instead
        /// of becoming empty.
        /// </summary>
        public Attachment(AttachmentData data)
        {
            Id = data.Id;
            OrderNumber = data.OrderNumber;
            Description = data.Description;
            FileName = data.FileName;
            Blob = data.Blob;
            Action = data.Action;
            OriginalFileSize = data.OriginalFileSize;
            MarkedUp = data.MarkedUp;
            InUse = data.InUse;
            WebServiceError = data.WebServiceError;
        }
    }
}
