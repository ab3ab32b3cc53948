/*
 * Lets an attachment view read an order's attachments, toggle document viewing and its button
 * text, and replace the list.
 */
using System.Collections.Generic;
using DraviLin.Model;

namespace MelsaTix.ViewModel
{
    public interface IAttachmentViewModel
    {
        string OrderNumber { get; }
        IList<Attachment> Attachments { get; }
        bool HasAttachments { get; }
        bool ViewingDocument { get; set; }
        string DocumentButtonText { get; set; }

        void SetAttachments(List<Attachment> attachments);
    }
}
