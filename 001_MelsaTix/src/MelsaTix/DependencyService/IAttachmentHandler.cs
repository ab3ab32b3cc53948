using DraviLin.Model;

namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Keeps an order attachment as a file on the device and opens it.
    /// </summary>
    public interface IAttachmentHandler
    {
        string FullFileName { get; }

        void SetAttachment(Attachment attachment);

        void CreateBinaryFile();

        byte[] GetBinaryData();

        long GetFileSize();

        void LaunchAttachment();
    }
}
