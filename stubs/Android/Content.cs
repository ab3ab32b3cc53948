// Stand-in for Mono.Android's Android.Content (Context, Intent with extras, ComponentName, service connections,
// broadcast receivers), Android.Content.PM (package info, config changes), Android.Content.Res (Resources) and the
// support library's FileProvider.
// Every Context hands its requests to AndroidHost (Host.cs), which plays the OS.
//
// Intent.Action, Data, Type and Flags (real getters) are how a test reads AndroidHost.ExternalIntents.
// PackageInfo.VersionName is Plugin.DeviceInfo's CrossDeviceInfo.Device.AppVersion: one version for the device.
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string ConnectivityService = "connectivity";
        public const string LocationService = "location";
        public const string TelephonyService = "phone";
        public const string DownloadService = "download";
        public const string ActivityService = "activity";

        public string PackageName
        {
            get { return AndroidHost.PackageName; }
        }

        public PackageManager PackageManager
        {
            get { return new PackageManager(); }
        }

        public Context ApplicationContext
        {
            get { return (Context)AndroidHost.Application ?? this; }
        }

        public Resources Resources
        {
            get { return new Resources(); }
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            return AndroidHost.GetSystemService(name);
        }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public void StartActivity(Intent intent)
        {
            AndroidHost.StartActivity(this, intent);
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }

        public ComponentName StartService(Intent service)
        {
            return AndroidHost.StartService(service);
        }

        public virtual bool StopService(Intent name)
        {
            return AndroidHost.StopService(name);
        }

        public bool BindService(Intent service, IServiceConnection conn, [GeneratedEnum] Bind flags)
        {
            return AndroidHost.BindService(service, conn, flags);
        }

        public void UnbindService(IServiceConnection conn)
        {
            AndroidHost.UnbindService(conn);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidHost.RegisterReceiver(receiver, filter);
            // Always null in this stub, where Android returns the sticky broadcast intent that
            // matches the filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            AndroidHost.UnregisterReceiver(receiver);
        }

        // <external storage>/Android/data/<package>/files/<type>, created on first use as Android does.
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var path = System.IO.Path.Combine(AndroidHost.ExternalStorageRoot, "Android", "data", PackageName, "files");
            if (!string.IsNullOrEmpty(type))
            {
                path = System.IO.Path.Combine(path, type);
            }
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(Context packageContext, System.Type type)
        {
            // The context is ignored in this stub, where Android's Intent takes the package name
            // from it to build the component.
            ComponentType = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        internal System.Type ComponentType { get; }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent AddFlags([GeneratedEnum] ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags([GeneratedEnum] ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, bool value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, int value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, Java.IO.ISerializable value)
        {
            return Put(name, value);
        }

        public string GetStringExtra(string name)
        {
            return GetExtra(name) as string;
        }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            return GetExtra(name) is bool value ? value : defaultValue;
        }

        internal object GetExtra(string name)
        {
            lock (extras)
            {
                return extras.TryGetValue(name, out var value) ? value : null;
            }
        }

        internal Intent Put(string name, object value)
        {
            lock (extras)
            {
                extras[name] = value;
            }
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x00000001,
        ClearTop = 0x04000000,
        NewTask = 0x10000000
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1
    }

    public interface IServiceConnection : IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        internal string PackageName { get; }

        public string ClassName { get; }

        public override string ToString()
        {
            return "ComponentInfo{" + PackageName + "/" + ClassName + "}";
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        internal List<string> Actions { get; } = new List<string>();
    }
}

namespace Android.Support.V4.Content
{
    // The manifest's provider: a file in the app's external files folder or elsewhere on external storage is shared
    // under its path below that root, named as the app's file paths name it.
    public class FileProvider : Java.Lang.Object
    {
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
        {
            // The two roots and their names are fixed in this stub, where Android's FileProvider
            // reads them from the paths resource tied to the authority in the manifest; here the
            // authority is only copied into the URI.
            var roots = new[] { ("external_app_files", context.GetExternalFilesDir(null).CanonicalPath), ("external_files", new Java.IO.File(AndroidHost.ExternalStorageRoot).CanonicalPath) };
            foreach (var (name, root) in roots)
            {
                if (file.CanonicalPath.StartsWith(root + "/"))
                {
                    return Android.Net.Uri.Parse("content://" + authority + "/" + name + file.CanonicalPath.Substring(root.Length));
                }
            }
            throw new ArgumentException("Failed to find configured root that contains " + file.CanonicalPath);
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x0080,
        ScreenSize = 0x0400
    }

    public enum Permission
    {
        Granted = 0
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager()
        {
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            if (packageName != AndroidHost.PackageName)
            {
                // Android throws PackageManager.NameNotFoundException here, while this stub throws
                // InvalidOperationException with that name in its message; the flags are ignored.
                throw new InvalidOperationException("PackageManager.NameNotFoundException: " + packageName);
            }
            return new PackageInfo(Plugin.DeviceInfo.CrossDeviceInfo.Device.AppVersion);
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string versionName)
        {
            VersionName = versionName;
        }

        public string VersionName { get; }
    }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        internal Configuration()
        {
        }
    }

    public class Resources : Java.Lang.Object
    {
        internal Resources()
        {
        }

        public Android.Util.DisplayMetrics DisplayMetrics
        {
            get { return AndroidHost.DisplayMetrics; }
        }

        // AndroidHost.Strings, else the name of the app's Resource.String field with this id.
        internal string GetString(int id)
        {
            return AndroidHost.GetString(id);
        }
    }
}
