// Stand-in for Mono.Android's Android.OS (Bundle, Build.VERSION, binders, handlers, PowerManager, Environment)
// and Android.Net (ConnectivityManager, Uri).
//
// Stub-only API (for tests and the example):
//   Build.VERSION.SdkInt (settable)          the Android version the phone runs; 29 (Android 10) unless set.
//   AndroidHost.PowerSaveMode                 PowerManager.IsPowerSaveMode (false unless set).
//   AndroidHost.IgnoringBatteryOptimizations  PowerManager.IsIgnoringBatteryOptimizations(own package) (false).
//   AndroidHost.BackgroundDataRestricted      ConnectivityManager.RestrictBackgroundStatus == Enabled (false).
//   AndroidHost.ExternalStorageRoot (Host.cs) is Environment.ExternalStorageDirectory; its Download folder is
//   created on first use.
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.OS
{
    public interface IParcelable : IJavaObject
    {
    }

    public interface IBinder : IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void PutStringArrayList(string key, IList<string> value)
        {
            values[key] = value;
        }

        public IList<string> GetStringArrayList(string key)
        {
            return values.TryGetValue(key, out var value) ? value as IList<string> : null;
        }
    }

    public enum BuildVersionCodes
    {
        O = 26
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = DefaultSdk;

            internal const BuildVersionCodes DefaultSdk = (BuildVersionCodes)29;
        }
    }

    // Nothing in the app posts to a Handler: it only keeps one to clear it.
    public class Looper : Java.Lang.Object
    {
        internal Looper()
        {
        }

        // The calling thread's looper: no thread of the stand-in runs one, so there is none.
        public static Looper MyLooper()
        {
            return null;
        }

        // The main thread's looper.
        public static Looper MainLooper { get; } = new Looper();
    }

    public class HandlerThread : Java.Lang.Object
    {
        readonly string name;

        public HandlerThread(string name)
        {
            this.name = name;
        }

        public Looper Looper { get; private set; }

        public void Start()
        {
            // Start only gives the thread a new looper: unlike Android's HandlerThread, no thread
            // is started and nothing ever runs on that looper.
            Looper = new Looper();
        }

        public override string ToString()
        {
            return "Thread[" + name + "]";
        }
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper)
        {
        }

        public void RemoveCallbacksAndMessages(Java.Lang.Object token)
        {
        }
    }

    public class PowerManager : Java.Lang.Object
    {
        internal PowerManager()
        {
        }

        public bool IsPowerSaveMode
        {
            get { return AndroidHost.PowerSaveMode; }
        }

        public bool IsIgnoringBatteryOptimizations(string packageName)
        {
            return packageName == AndroidHost.PackageName && AndroidHost.IgnoringBatteryOptimizations;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AndroidHost.ExternalStorageRoot, DirectoryDownloads));
                return new Java.IO.File(AndroidHost.ExternalStorageRoot);
            }
        }
    }
}

namespace Android.Net
{
    public enum RestrictBackgroundStatus
    {
        Disabled = 1,
        Enabled = 3
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager()
        {
        }

        public RestrictBackgroundStatus RestrictBackgroundStatus
        {
            get { return AndroidHost.BackgroundDataRestricted ? RestrictBackgroundStatus.Enabled : RestrictBackgroundStatus.Disabled; }
        }
    }

    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        public static bool PowerSaveMode { get; set; }

        public static bool IgnoringBatteryOptimizations { get; set; }

        public static bool BackgroundDataRestricted { get; set; }

        internal static Android.OS.PowerManager PowerManager { get; } = new Android.OS.PowerManager();

        internal static Android.Net.ConnectivityManager ConnectivityManager { get; } = new Android.Net.ConnectivityManager();

        internal static ActivityManager ActivityManager { get; } = new ActivityManager();

        internal static DownloadManager DownloadManager { get; private set; } = new DownloadManager();

        static void ResetOs()
        {
            Build.VERSION.SdkInt = Build.VERSION.DefaultSdk;
            PowerSaveMode = false;
            IgnoringBatteryOptimizations = false;
            BackgroundDataRestricted = false;
            DownloadManager = new DownloadManager();
        }
    }
}
