/*
 * Opens an order's first attachment with a platform file handler and later detects whether the
 * user changed it. ViewDocument loads attachments on demand, writes the first one to a file,
 * records the file's byte size in OriginalFileSize, saves it to the local database and launches
 * it. CheckAttachmentForModifications compares the file's current size with that recorded value,
 * so ViewDocument must have run first for the same attachment.
 */
using Acr.UserDialogs;
using MelsaTix.DependencyService;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{

    public static class AttachmentExtensions
    {

        public static async Task ViewDocument(this IAttachmentViewModel vm)
        {
            try
            {
                // Attachments are fetched only when the order reports some but none are loaded
                // yet; a failed download is shown in an alert and the finally block still hides
                // the loading indicator.
                if (vm.HasAttachments && vm.Attachments.Count == 0)
                {
                    try
                    {
                        UserDialogs.Instance.ShowLoading("Downloading Attachment...");
                        var attachments = await OrderService.Instance.GetOrderAttachments(vm.OrderNumber);
                        vm.SetAttachments(attachments);
                    }
                    catch (Exception e) { await UserDialogs.Instance.AlertAsync("Unable to download order attachments" + Environment.NewLine + e.Message, "OK"); }
                    finally
                    {
                        UserDialogs.Instance.HideLoading();
                    }
                }

                // Also reached after a failed or empty download, so this return keeps First()
                // below from throwing on an empty list.
                if (vm.Attachments.Count == 0) return;
                Attachment doc = vm.Attachments.First();


                IAttachmentHandler fileHandler = Xamarin.Forms.DependencyService.Get<IAttachmentHandler>();
                fileHandler.SetAttachment(doc);
                fileHandler.CreateBinaryFile();
                doc.InUse = true;
                // The size of the freshly written file becomes the baseline that
                // CheckAttachmentForModifications compares against.
                doc.OriginalFileSize = (int)fileHandler.GetFileSize();
                await MelsaTixDatabase.Instance.Database.UpdateAsync(doc.ToAttachmentData());
                vm.ViewingDocument = true;
                fileHandler.LaunchAttachment();

            }
            catch (Exception exc)
            {
                await UserDialogs.Instance.AlertAsync(exc.ToString(), "Error", "OK");
            }
        }
        public static async void CheckAttachmentForModifications(this IAttachmentViewModel vm)
        {
            var doc = vm.Attachments.First();
            if (doc.MarkedUp)
                return;
            var fileHandler = Xamarin.Forms.DependencyService.Get<IAttachmentHandler>();
            fileHandler.SetAttachment(doc);
            // A size change counts as a modification: a recorded 1000 bytes against 1200 now
            // reloads the bytes into Blob and sets MarkedUp, so the early return above skips this
            // attachment on later checks.
            if (fileHandler.GetFileSize() != doc.OriginalFileSize)
            {
                doc.Blob = fileHandler.GetBinaryData();
                doc.MarkedUp = true;
                vm.DocumentButtonText = "View Document (Modified)";
                await MelsaTixDatabase.Instance.Database.UpdateAsync(doc.ToAttachmentData());
            }


        }
    }
}
