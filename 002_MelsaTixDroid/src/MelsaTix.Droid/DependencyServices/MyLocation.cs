/*
 * Supplies GPS positions to shared code through IMyLocation: ObtainMyLocation subscribes this
 * object to GPS updates, and each update is copied into a LocationEventArgs and raised through
 * locationObtained. Finish unsubscribes it, and the provider status callbacks do nothing.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using MelsaTix.DependencyService;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.GetMyLocation))]
namespace MelsaTix.Droid.DependencyServices
{
    // Android version of the Location Data for Android
    public class GetMyLocation : Activity, IMyLocation, Android.Locations.ILocationListener
    {

        LocationManager lm;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            lm = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
        }

        public override void Finish()
        {
            lm.RemoveUpdates(this);
            base.Finish();
        }



        public event EventHandler<ILocationEventArgs> locationObtained;
        public void ObtainMyLocation()
        {
            // OnCreate sets lm only when this object runs as a started activity, so the manager is
            // fetched here when lm is still null.
            lm = lm ?? (LocationManager)Application.Context.GetSystemService(Context.LocationService);
            // Asks the GPS provider for updates at most every 10000 ms (10 s), with a minimum
            // distance of 0 so no update is held back for lack of movement.
            lm.RequestLocationUpdates("gps", 10000, 0, this);
        }

        // called when the location is changed
        public void OnLocationChanged(Android.Locations.Location location)
        {
            // timestamp is the local time at which this callback ran, not the time stored in the
            // fix.
            LocationEventArgs e = new LocationEventArgs()
            {
                lat = location.Latitude,
                lng = location.Longitude,
                speed = location.Speed,
                timestamp = DateTime.Now
            };
            locationObtained?.Invoke(this, e);
        }

        public void OnProviderDisabled(string provider)
        {
        }


        public void OnProviderEnabled(string provider)
        {

        }

        public void OnStatusChanged(string provider, [Android.Runtime.GeneratedEnum] Availability status, Bundle extras)
        {

        }

    }
}
