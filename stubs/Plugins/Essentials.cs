// Stand-in for Xamarin.Essentials: Launcher, Permissions, MainThread, DeviceInfo, VersionTracking and TextToSpeech
// (the Android-side Platform.Init/OnRequestPermissionsResult/CurrentActivity are in the Android stand-in).
//
// Stub-only API (for tests and the example):
//   Launcher.Opened                          every address the app asked to open, in order.
//   Permissions.SetStatus<TPermission>(s)    what the device answers for that permission (Check and Request);
//                                            Granted unless set. Permissions.ResetStatuses() grants all again.
//                                            Camera, Phone, Speech and StorageWrite share their answer with
//                                            Plugin.Permissions' Camera, Phone, Speech and Storage, and
//                                            LocationWhenInUse with its Location: it is the same device.
//   TextToSpeech.Spoken                      every text spoken, in order.
//   DeviceInfo.Version and VersionTracking.CurrentVersion come from Plugin.DeviceInfo's CrossDeviceInfo.Device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.DeviceInfo;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        static readonly List<string> opened = new List<string>();

        public static IReadOnlyList<string> Opened
        {
            get { lock (opened) { return opened.ToArray(); } }
        }

        public static Task OpenAsync(string uri)
        {
            lock (opened)
            {
                opened.Add(uri);
            }
            Console.WriteLine("[launcher] open " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri)
        {
            return OpenAsync(uri.AbsoluteUri);
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }

    public static class Permissions
    {
        // The device's answers, keyed by the permission's name; a name not present is granted.
        static readonly ConcurrentDictionary<string, PermissionStatus> statuses = new ConcurrentDictionary<string, PermissionStatus>();

        public static void SetStatus<TPermission>(PermissionStatus status) where TPermission : BasePermission, new()
        {
            statuses[new TPermission().Name] = status;
        }

        public static void ResetStatuses()
        {
            statuses.Clear();
        }

        internal static PermissionStatus StatusOf(string name)
        {
            return statuses.TryGetValue(name, out var status) ? status : PermissionStatus.Granted;
        }

        internal static void SetStatusOf(string name, PermissionStatus status)
        {
            statuses[name] = status;
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(StatusOf(new TPermission().Name));
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            var name = new TPermission().Name;
            var status = StatusOf(name);
            Console.WriteLine("[permission] request " + name + " -> " + status);
            return Task.FromResult(status);
        }

        public abstract class BasePermission
        {
            internal abstract string Name { get; }
        }

        public class Camera : BasePermission
        {
            internal override string Name => "camera";
        }

        public class StorageWrite : BasePermission
        {
            internal override string Name => "storage";
        }

        public class LocationWhenInUse : BasePermission
        {
            internal override string Name => "location";
        }

        public class LocationAlways : BasePermission
        {
            internal override string Name => "location-always";
        }

        public class Phone : BasePermission
        {
            internal override string Name => "phone";
        }

        public class Speech : BasePermission
        {
            internal override string Name => "speech";
        }
    }

    public static class MainThread
    {
        // The thread that runs the Forms main loop; the stand-in has no other main thread.
        public static bool IsMainThread => Xamarin.Forms.Internals.HeadlessPlatform.IsMainThread;
    }

    public static class DeviceInfo
    {
        public static Version Version
        {
            get
            {
                var text = CrossDeviceInfo.Device.Version ?? "";
                if (int.TryParse(text, out int major))
                {
                    return new Version(major, 0);
                }
                return Version.TryParse(text, out var version) ? version : new Version(0, 0);
            }
        }
    }

    public static class VersionTracking
    {
        public static string CurrentVersion => CrossDeviceInfo.Device.AppVersion;
    }

    public static class TextToSpeech
    {
        static readonly List<string> spoken = new List<string>();

        public static IReadOnlyList<string> Spoken
        {
            get { lock (spoken) { return spoken.ToArray(); } }
        }

        public static Task SpeakAsync(string text)
        {
            lock (spoken)
            {
                spoken.Add(text);
            }
            Console.WriteLine("[speech] " + text);
            return Task.CompletedTask;
        }
    }
}
