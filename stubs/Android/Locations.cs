// Stand-in for Mono.Android's Android.Locations: Location, LocationManager with its listeners, Criteria. The GPS is
// a device whose fixes a test or the example supplies; each fix goes to every LocationManager listener and every
// fused-location callback (Gms.cs) registered at that moment, on the caller's thread.
//
// Stub-only API (for tests and the example):
//   AndroidHost.SupplyLocation(latitude, longitude, speed = 0, bearing = 0, time = null)
//                                  a GPS fix (time: when it was taken, now unless given; Location.Time is its Unix
//                                  milliseconds). Returns the Location delivered. It is also the last known location.
//   AndroidHost.LocationEnabled    whether the GPS provider is on (true): off, GetBestProvider(criteria, true) is
//                                  null and no fix is delivered.
//   AndroidHost.LocationListeners  how many LocationManager listeners and fused callbacks are registered now.
using System;
using System.Collections.Generic;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Android.Runtime;

namespace Android.Locations
{
    public class Location : Java.Lang.Object, IParcelable
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public float Speed { get; set; }

        public float Bearing { get; set; }

        public long Time { get; set; }

        public override string ToString()
        {
            return "Location[" + Provider + " " + Latitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + ","
                + Longitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " et=" + Time + " vel=" + Speed + " bear=" + Bearing + "]";
        }
    }

    public interface ILocationListener : IJavaObject
    {
        void OnLocationChanged(Location location);

        void OnProviderDisabled(string provider);

        void OnProviderEnabled(string provider);

        void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras);
    }

    public enum Availability
    {
        OutOfService = 0
    }

    public enum Accuracy
    {
        Fine = 1,
        High = 3
    }

    public enum Power
    {
        Medium = 2
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }

        public Power PowerRequirement { get; set; }

        public Accuracy HorizontalAccuracy { get; set; }

        public Accuracy VerticalAccuracy { get; set; }
    }

    public class LocationManager : Java.Lang.Object
    {
        internal LocationManager()
        {
        }

        /// <summary>
        /// The criteria are ignored here: the answer is "gps", or null when enabledOnly is set and
        /// AndroidHost.LocationEnabled is off. Android chooses among its providers by the criteria.
        /// </summary>
        public string GetBestProvider(Criteria criteria, bool enabledOnly)
        {
            return !enabledOnly || AndroidHost.LocationEnabled ? "gps" : null;
        }

        /// <summary>
        /// Here provider, minTime and minDistance are ignored, so every supplied fix reaches the
        /// listener. Android delivers only the named provider's updates and filters them by the
        /// minimum time and distance.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            AndroidHost.AddLocationListener(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            AndroidHost.RemoveLocationListener(listener);
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly object locationGate = new object();
        static readonly List<ILocationListener> locationListeners = new List<ILocationListener>();
        static readonly List<LocationCallback> fusedCallbacks = new List<LocationCallback>();

        internal static LocationManager LocationManager { get; } = new LocationManager();

        public static bool LocationEnabled { get; set; } = true;

        internal static Location LastLocation { get; private set; }

        public static int LocationListeners
        {
            get { lock (locationGate) { return locationListeners.Count + fusedCallbacks.Count; } }
        }

        public static Location SupplyLocation(double latitude, double longitude, float speed = 0, float bearing = 0, DateTime? time = null)
        {
            var taken = (time ?? DateTime.Now).ToUniversalTime();
            var location = new Location("gps")
            {
                Latitude = latitude,
                Longitude = longitude,
                Speed = speed,
                Bearing = bearing,
                Time = (long)(taken - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
            };
            if (!LocationEnabled)
            {
                return location;
            }
            ILocationListener[] listeners;
            LocationCallback[] callbacks;
            lock (locationGate)
            {
                LastLocation = location;
                listeners = locationListeners.ToArray();
                callbacks = fusedCallbacks.ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.OnLocationChanged(location);
            }
            foreach (var callback in callbacks)
            {
                callback.OnLocationResult(new LocationResult(location));
            }
            return location;
        }

        internal static void AddLocationListener(ILocationListener listener)
        {
            lock (locationGate)
            {
                if (!locationListeners.Contains(listener))
                {
                    locationListeners.Add(listener);
                }
            }
        }

        internal static void RemoveLocationListener(ILocationListener listener)
        {
            lock (locationGate)
            {
                locationListeners.Remove(listener);
            }
        }

        internal static void AddFusedCallback(LocationCallback callback)
        {
            lock (locationGate)
            {
                if (!fusedCallbacks.Contains(callback))
                {
                    fusedCallbacks.Add(callback);
                }
            }
        }

        internal static void RemoveFusedCallback(LocationCallback callback)
        {
            lock (locationGate)
            {
                fusedCallbacks.Remove(callback);
            }
        }

        static void ResetLocation()
        {
            lock (locationGate)
            {
                locationListeners.Clear();
                fusedCallbacks.Clear();
                LastLocation = null;
            }
            LocationEnabled = true;
        }
    }
}
