// Stand-in for Google Play services' Android.Gms.Common (GoogleApiAvailability), Android.Gms.Location (the fused
// location provider) and Android.Gms.Tasks (completed tasks). Fused updates come from the same supplied GPS fixes as
// LocationManager's (Locations.cs: AndroidHost.SupplyLocation); a new callback is first told whether location is
// available. A task is complete when returned and calls its listener at once.
//
// Stub-only API (for tests and the example):
//   AndroidHost.PlayServicesStatus   what IsGooglePlayServicesAvailable answers (ConnectionResult.Success = 0 unless
//                                    set; 1 service missing, 2 update required, 3 disabled, 9 invalid).
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability()
        {
        }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return AndroidHost.PlayServicesStatus;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            return errorCode == 1 || errorCode == 2 || errorCode == 3 || errorCode == 9;
        }

        public string GetErrorString(int errorCode)
        {
            switch (errorCode)
            {
                case ConnectionResult.Success:
                    return "SUCCESS";
                case 1:
                    return "SERVICE_MISSING";
                case 2:
                    return "SERVICE_VERSION_UPDATE_REQUIRED";
                case 3:
                    return "SERVICE_DISABLED";
                case 9:
                    return "SERVICE_INVALID";
                default:
                    return "UNKNOWN_ERROR_CODE(" + errorCode + ")";
            }
        }
    }
}

namespace Android.Gms.Location
{
    public static class LocationServices
    {
        public static FusedLocationProviderClient GetFusedLocationProviderClient(Context context)
        {
            return new FusedLocationProviderClient();
        }
    }

    public class FusedLocationProviderClient : Java.Lang.Object
    {
        internal FusedLocationProviderClient()
        {
        }

        // The last fix supplied, or a successful task with no result when there was none.
        public Android.Gms.Tasks.Task LastLocation
        {
            get { return new Android.Gms.Tasks.Task(AndroidHost.LastLocation); }
        }

        public Android.Gms.Tasks.Task RequestLocationUpdates(LocationRequest request, LocationCallback callback, Looper looper)
        {
            // This stub ignores the request's intervals and priority and the looper, whereas Play
            // services paces and filters updates by the request.
            AndroidHost.AddFusedCallback(callback);
            callback.OnLocationAvailability(new LocationAvailability(AndroidHost.LocationEnabled));
            return new Android.Gms.Tasks.Task(null);
        }

        public Android.Gms.Tasks.Task RemoveLocationUpdates(LocationCallback callback)
        {
            AndroidHost.RemoveFusedCallback(callback);
            return new Android.Gms.Tasks.Task(null);
        }
    }

    public class LocationRequest : Java.Lang.Object
    {
        public const int PriorityHighAccuracy = 100;

        internal long Interval { get; private set; }

        internal long FastestInterval { get; private set; }

        internal int Priority { get; private set; }

        public LocationRequest SetInterval(long millis)
        {
            Interval = millis;
            return this;
        }

        public LocationRequest SetFastestInterval(long millis)
        {
            FastestInterval = millis;
            return this;
        }

        public LocationRequest SetPriority(int priority)
        {
            Priority = priority;
            return this;
        }
    }

    public abstract class LocationCallback : Java.Lang.Object
    {
        public virtual void OnLocationResult(LocationResult result)
        {
        }

        public virtual void OnLocationAvailability(LocationAvailability locationAvailability)
        {
        }
    }

    public sealed class LocationResult : Java.Lang.Object
    {
        internal LocationResult(Android.Locations.Location location)
        {
            Locations = new List<Android.Locations.Location> { location };
        }

        public Android.Locations.Location LastLocation
        {
            get { return Locations[Locations.Count - 1]; }
        }

        public IList<Android.Locations.Location> Locations { get; }
    }

    public sealed class LocationAvailability : Java.Lang.Object
    {
        internal LocationAvailability(bool available)
        {
            IsLocationAvailable = available;
        }

        public bool IsLocationAvailable { get; }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnCompleteListener : IJavaObject
    {
        void OnComplete(Task task);
    }

    public class Task : Java.Lang.Object
    {
        internal Task(Java.Lang.Object result)
        {
            Result = result;
        }

        public bool IsSuccessful
        {
            // This stub always answers true; a Play services task can also fail or be canceled.
            get { return true; }
        }

        public Java.Lang.Object Result { get; }

        public Task AddOnCompleteListener(IOnCompleteListener listener)
        {
            // This stub calls the listener at once on the caller's thread, whereas Play services
            // calls it later on the main thread.
            listener.OnComplete(this);
            return this;
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        public static int PlayServicesStatus { get; set; }

        static void ResetPlayServices()
        {
            PlayServicesStatus = Android.Gms.Common.ConnectionResult.Success;
        }
    }
}
