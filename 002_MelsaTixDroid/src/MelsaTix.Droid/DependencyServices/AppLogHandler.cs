/*
 * Registers two Xamarin.Forms dependency services. The first writes an attachment's bytes to a
 * file in the public Downloads folder, reads that file back, reports its size and opens it in an
 * external viewer. The second forwards log lines to the Android log at Info level. SetAttachment
 * must run first, because it stores the attachment and the resolved file path that every other
 * AttachmentHandler method reads.
 */
using System;
using Xamarin.Forms;
using MelsaTix.DependencyService;
using MelsaTix.Droid;
using MelsaTix.Droid.DependencyServices;
using Android.Telephony;
using Android.App;
using Android.Content;
using ModernHttpClient;
using Java.IO;


[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.AttachmentHandler))]
[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.LogHandler))]
namespace MelsaTix.Droid.DependencyServices
{
    public class AttachmentHandler : MelsaTix.DependencyService.IAttachmentHandler
    {
        string fullFileName;
        DraviLin.Model.Attachment attachment;
        public string FullFileName { get { return fullFileName; } }


        public void SetAttachment(DraviLin.Model.Attachment attachment)
        {
            this.attachment = attachment;
            
            String rootPath = Android.OS.Environment.ExternalStorageDirectory?.ToString() + "/" + Android.OS.Environment.DirectoryDownloads;
            File root = new File(rootPath);

            File file = new File(root, attachment.FileName);
            // Canonical paths resolve ".." segments, so a file name such as "../other.txt"
            // resolves outside the root and fails the prefix check below.
            string filePath = file.CanonicalPath;
            string rootCanonical = root.CanonicalPath;
            // A separator is appended before the prefix test so that a sibling folder whose name
            // only starts with the root name, such as "Download2" next to "Download", does not
            // pass.
            string rootPrefix = rootCanonical.EndsWith(File.Separator, StringComparison.Ordinal) ? rootCanonical : rootCanonical + File.Separator;
            if (!filePath.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                throw new ArgumentException("Attachment file name must refer to a file inside the downloads folder");
            }
            // Only a path that passed the check is stored, so a rejected name leaves any earlier
            // fullFileName and attachment pairing out of step.
            fullFileName = filePath;
        }

        public void CreateBinaryFile()
        {
            File file = new File(fullFileName);

            // Any file already at this path is deleted first, so the new Blob fully replaces the
            // old content.
            if (file.Exists())
            {
                file.Delete();
            }

            using (FileOutputStream outStream = new FileOutputStream(file))
            {
                outStream.Write(attachment.Blob);
                outStream.Close();
            }
        }

        public byte[] GetBinaryData()
        {
            File file = new File(fullFileName);
            // The buffer is sized from the file's current length, cast to int.
            byte[] buffer = new byte[(int)file.Length()];

            using (FileInputStream stream = new FileInputStream(file))
            {
                stream.Read(buffer);
                stream.Close();
            }

            return buffer;
         }

        public long GetFileSize()
        {
            File file = new File(fullFileName);
            return file.Length();
        }
        

        public void LaunchAttachment()
        {
            Intent intent = new Intent(Intent.ActionView);
            // The absolute path already begins with "/", so appending it straight after the
            // provider authority forms the content URI path.
            Android.Net.Uri data = Android.Net.Uri.Parse("content://com.MelsaTix.TalnoVio.MelsaTix.fileprovider" + fullFileName);
            
            // The read-permission flag lets the viewer app open the content URI that this app
            // exposes.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission);
            // The attachment's Action value is passed as the MIME type of the view intent.
            intent.SetDataAndType(data, attachment.Action);
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(intent);
        }
    }
    

    public class LogHandler : MelsaTix.DependencyService.ILogHandler
    {
        public void Log(string tag, string message)
        {
            Android.Util.Log.Info(tag, message);
           
        }
    }
}
