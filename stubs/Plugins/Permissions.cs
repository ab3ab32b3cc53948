// Stand-in for Plugin.Permissions: the device grants every permission unless a test says otherwise.
//
// Stub-only API (for tests and the example):
//   CrossPermissions.SetStatus(Permission, PermissionStatus)   what the device answers for that permission (Check and
//                                                              Request); Granted unless set. The answer is shared
//                                                              with Xamarin.Essentials' Permissions (same device):
//                                                              Camera, Phone, Speech, Storage <-> Camera, Phone,
//                                                              Speech, StorageWrite; Location <-> LocationWhenInUse.
//   Xamarin.Essentials.Permissions.ResetStatuses() grants all again.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Essentials = Xamarin.Essentials;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Location,
        Phone,
        Speech,
        Storage
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public static void SetStatus(Permission permission, PermissionStatus status)
        {
            Essentials.Permissions.SetStatusOf(NameOf(permission), ToEssentials(status));
        }

        internal static string NameOf(Permission permission)
        {
            switch (permission)
            {
                case Permission.Camera: return "camera";
                case Permission.Location: return "location";
                case Permission.Phone: return "phone";
                case Permission.Speech: return "speech";
                default: return "storage";
            }
        }

        internal static PermissionStatus StatusOf(Permission permission)
        {
            switch (Essentials.Permissions.StatusOf(NameOf(permission)))
            {
                case Essentials.PermissionStatus.Granted: return PermissionStatus.Granted;
                case Essentials.PermissionStatus.Denied: return PermissionStatus.Denied;
                default: return PermissionStatus.Unknown;
            }
        }

        static Essentials.PermissionStatus ToEssentials(PermissionStatus status)
        {
            switch (status)
            {
                case PermissionStatus.Granted: return Essentials.PermissionStatus.Granted;
                case PermissionStatus.Denied: return Essentials.PermissionStatus.Denied;
                default: return Essentials.PermissionStatus.Unknown;
            }
        }
    }

    public class PermissionsImplementation
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(CrossPermissions.StatusOf(permission));
        }

        /// <summary>
        /// Unlike Plugin.Permissions, which shows the system dialog for a permission not yet
        /// decided, this stub asks no one and changes nothing: each permission gets the answer
        /// already stored for it in Xamarin.Essentials' table, Granted when none is set.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                results[permission] = CrossPermissions.StatusOf(permission);
                Console.WriteLine("[permission] request " + permission + " -> " + results[permission]);
            }
            return Task.FromResult(results);
        }

        // Android asks for a rationale once the user has denied the permission.
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(CrossPermissions.StatusOf(permission) == PermissionStatus.Denied);
        }
    }
}
