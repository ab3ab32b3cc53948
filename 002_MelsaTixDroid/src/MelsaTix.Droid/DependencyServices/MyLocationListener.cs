/*
 * Defines LocationEventArgs, the position payload that GetMyLocation raises, and
 * MyLocationListener, whose listener callbacks all do nothing, so its LocationChanged event is
 * never raised.
 */
using System;
using Android.Locations;
using Android.OS;
using MelsaTix.DependencyService;

namespace MelsaTix.Droid.DependencyServices
{
    public class LocationEventArgs : EventArgs , ILocationEventArgs
    {
        public double lat { get; set; }
        public double lng { get; set; }
        /// <summary>
        /// Copied from Android's Location.Speed, which is in metres per second.
        /// </summary>
        public double speed { get; set; }
        public DateTime timestamp { get; set; }
    }

    public class MyLocationListener : Java.Lang.Object, ILocationListener
    {


        public event EventHandler<LocationEventArgs> LocationChanged;
        public void OnLocationChanged(Location location) { }
        public void OnProviderDisabled(string provider) { }
        public void OnProviderEnabled(string provider) { }
        public void OnStatusChanged(string provider, [Android.Runtime.GeneratedEnum] Availability status, Bundle extras) { }

    }
}
