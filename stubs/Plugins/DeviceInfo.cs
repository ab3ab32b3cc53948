// Stand-in for Plugin.DeviceInfo: the phone the app runs on, whose values a test or the example may set.
//
// Stub-only API (for tests and the example):
//   CrossDeviceInfo.Device   the same object as CrossDeviceInfo.Current, with setters: AppVersion ("1.0"), AppBuild
//                            ("1"), Version (OS version, "10"), Model, Manufacturer, Id (the device id that
//                            GenerateAppId(true) puts in the app id). Set them before the app reads them (App() reads
//                            AppVersion). Xamarin.Essentials' DeviceInfo.Version and VersionTracking read them too.
using System;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform
    {
        Android
    }

    public enum Idiom
    {
        Phone
    }

    public interface IDeviceInfo
    {
        string AppVersion { get; }
        string AppBuild { get; }
        string Version { get; }
        string Model { get; }
        string Manufacturer { get; }
        Idiom Idiom { get; }
        Platform Platform { get; }

        string GenerateAppId(bool usingPhoneId = false, string prefix = null, string suffix = null);
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static StandInDevice Device { get; } = new StandInDevice();

        public static IDeviceInfo Current => Device;
    }

    public class StandInDevice : IDeviceInfo
    {
        public string AppVersion { get; set; } = "1.0";
        public string AppBuild { get; set; } = "1";
        public string Version { get; set; } = "10";
        public string Model { get; set; } = "Headless Phone";
        public string Manufacturer { get; set; } = "MelsaTix Stand-in";
        public string Id { get; set; } = "0000000000000000";
        public Idiom Idiom => Idiom.Phone;
        public Platform Platform => Platform.Android;

        // An id for this installation: [prefix] [device id] new-guid [suffix], joined with '-'.
        public string GenerateAppId(bool usingPhoneId = false, string prefix = null, string suffix = null)
        {
            var id = string.IsNullOrEmpty(prefix) ? "" : prefix + "-";
            if (usingPhoneId)
            {
                id += Id + "-";
            }
            id += Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(suffix))
            {
                id += "-" + suffix;
            }
            return id;
        }
    }
}
