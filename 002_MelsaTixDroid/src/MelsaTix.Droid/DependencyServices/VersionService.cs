/*
 * Reports the installed app version, and downloads and installs an update package. ManageUpdate
 * downloads with WebClient into the app's external Downloads folder and, on success, opens the
 * file through a FileProvider content URI with the package-archive MIME type so that the system
 * installer handles it. ManageUpdateWithDownloadManager hands the download to the system
 * DownloadManager. It then registers a DownloadBroadcastReceiver that opens the file on a
 * download-complete broadcast, unregisters itself and finishes the activity. Both paths catch
 * exceptions and either show them in a dialog or log them.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Util;
using MelsaTix.DependencyService;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.VersionService))]
namespace MelsaTix.Droid.DependencyServices
{
    public class VersionService : IVersionService
    {
        public string GetVersion()
        {
            var context = Application.Context;
            var pactkageManager = context.PackageManager;
            // Flags 0 asks for the basic package info; VersionName is the version string taken
            // from the app manifest.
            string versionName = pactkageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            return versionName;
        }
        public void ManageUpdate(string url, string fileName)
        {
            try
            {
                // Only exceptions raised while the download is being started reach this catch; a
                // failed or cancelled download is handled in the completion handler.
                DownloadFileExternal(url, fileName);
            }
            catch (Exception ex)
            {
                // AlertAsync is not awaited, so ManageUpdate returns while the dialog is still
                // showing.
                UserDialogs.Instance.AlertAsync(ex.ToString(),"VersionService 1");
            }
        }
        
        public void DownloadFileExternal(string url, string shortFileName)
        {

            Activity currentActivity = Platform.CurrentActivity;            
            // The file goes into the app's own external Downloads folder; for "update.apk" that is
            // <that folder>/update.apk. Any file already there under that name is deleted first.
            var longFileName = Path.Combine(currentActivity.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath, shortFileName);
            if (System.IO.File.Exists(longFileName))
            {
                System.IO.File.Delete(longFileName);
            }
            WebClient webClient = new WebClient();
            webClient.DownloadFileCompleted += (object o, AsyncCompletedEventArgs e) =>
            {
                // A cancelled or failed download ends here without any message; only a completed
                // file is handed to the installer.
                if (!e.Cancelled && e.Error == null)
                {
                    try
                    {
                        Intent intent = new Intent(Android.Content.Intent.ActionView);
                        // GrantReadUriPermission lets the installing app read the content URI. The
                        // authority passed below must match a FileProvider declared for this app.
                        intent.SetFlags(ActivityFlags.GrantReadUriPermission);
                        intent.AddFlags(ActivityFlags.NewTask);
                        var androidFile = new Java.IO.File(longFileName);
                        var apkUri = Android.Support.V4.Content.FileProvider.GetUriForFile(currentActivity, "com.MelsaTix.TalnoVio.MelsaTix.fileprovider", androidFile);
                        intent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                        Platform.CurrentActivity.StartActivity(intent);                                                
                    }
                    catch (Exception ex)
                    {
                        UserDialogs.Instance.AlertAsync(ex.ToString(),"VersionService 2");
                    }

                }

            };
            webClient.DownloadProgressChanged += (object o, DownloadProgressChangedEventArgs e) =>
            {
                int i = e.ProgressPercentage;
                // Each range holds only one whole number, so progress is logged at 11, 21, 31 and
                // so on up to 91 percent, once for each progress event reporting that value.
                if (i > 10 && i < 12)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 20 && i < 22)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 30 && i < 32)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 40 && i < 42)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 50 && i < 52)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 60 && i < 62)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 70 && i < 72)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 80 && i < 82)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }
                else if (i > 90 && i < 92)
                {
                    Android.Util.Log.Info("SFUPDATE", string.Format("...download {0} %", i));
                }

            };
            // Returns immediately; the two handlers above do the remaining work as the download
            // proceeds.
            webClient.DownloadFileAsync(new System.Uri(url), longFileName);

        }

        public void ManageUpdateWithDownloadManager(string url, string fileName)
        {
            try
            {
                Activity context = Platform.CurrentActivity;

                DownloadManager.Request request = new DownloadManager.Request(Android.Net.Uri.Parse(url));

                request.SetDescription("MelsaTix Update");
                request.SetTitle("MelsaTix Update");
                request.SetDestinationInExternalFilesDir(context, Android.OS.Environment.DirectoryDownloads, fileName);
                // Builds the same path the request writes to, so that the receiver can open the
                // finished file.
                string destination = Path.Combine(context.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath, fileName);
                DownloadManager dls = (DownloadManager)context.GetSystemService(Context.DownloadService);

                // Enqueue returns the download id, which the receiver uses to ask DownloadManager
                // for the file's MIME type.
                var enqueue = dls.Enqueue(request);
                var downloadReceiver = new DownloadBroadcastReceiver()
                {
                    File = destination,
                    Manager = dls,
                    DownloadId = enqueue,
                    CurrentActivity = context
                };
                // The receiver stays registered on this activity until its OnReceive unregisters
                // it.
                context.RegisterReceiver(downloadReceiver, new IntentFilter(DownloadManager.ActionDownloadComplete));

            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("SFUPDATE.ManageUpdate", ex.ToString());
            }
        }

        /// <summary>
        /// Holds the state of one enqueued download in public fields, which must be set before the
        /// receiver is registered. OnReceive opens the file, unregisters itself and finishes the
        /// activity, and logs any error.
        /// </summary>
        public class DownloadBroadcastReceiver : BroadcastReceiver
        {
            public string File;
            public DownloadManager Manager;
            public long DownloadId;
            public Activity CurrentActivity;
            public override void OnReceive(Context context, Intent intent)
            {
                try
                {
                    Intent openIntent = new Intent(Android.Content.Intent.ActionView);
                    openIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.GrantReadUriPermission);
                    var f = new Java.IO.File(File);
                    openIntent.SetDataAndType(Android.Support.V4.Content.FileProvider.GetUriForFile(CurrentActivity, "com.MelsaTix.TalnoVio.MelsaTix.fileprovider", f), Manager.GetMimeTypeForDownloadedFile(DownloadId));
                    CurrentActivity.StartActivity(openIntent);
                    CurrentActivity.UnregisterReceiver(this);
                    // Closes the activity that started the update, after the installer has been
                    // launched.
                    CurrentActivity.Finish();
                }
                catch (Exception ex)
                {
                    Log.Error("SFUPDATE.OnReceive", ex.ToString());
                }
            }
        }
    }
}
