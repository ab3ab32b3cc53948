using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android;
using Android.OS;
using DraviLin.DataStore;
using DraviLin.Services;
using MelsaTix.Droid;
using MelsaTix.Droid.LocationServices;
using Xunit;
using EssentialsPermissions = Xamarin.Essentials.Permissions;
using PermissionStatus = Xamarin.Essentials.PermissionStatus;

namespace MelsaTix.Tests
{
    // Location tracking in the background, in the app started through the Android head: after login the shared app
    // sends "START" and MainActivity starts the location service that fits the Android version; GPS fixes come from
    // AndroidHost.SupplyLocation, and the services' 60 s timers are fired by the tests.
    public class LocationTests
    {
        // A driver with a dispatch message waiting for the notification poll.
        const string Seed = @"{ ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"",
  ""Notifications"": [ ""Call dispatch about the pallet"" ] } ] }";

        static async Task LaunchAndLogIn(BuildVersionCodes sdk)
        {
            await Driver.Prepare(Seed);
            // Set before Launch, because MainActivity picks the location service by this version.
            Build.VERSION.SdkInt = sdk;
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.LogIn();
        }

        /// <summary>
        /// Waits until the server holds a fix from D123 with exactly this latitude.
        /// </summary>
        static Task Posted(decimal latitude) => Wait.Until(() => Driver.OnServer(s => s.Locations.Any(l => l.Latitude == latitude && l.ContractorId == "D123")));

        // What the service's 60 s timer does when its interval has passed.
        static async Task Fire(object service)
        {
            var timer = await Driver.TimerOf(service, "backgroundTimer");
            // 60000 ms is the 60 s interval; the test fires the timer rather than waiting it out.
            Assert.Equal(60000, timer.Interval);
            Driver.Fire(timer);
        }

        // Android 8 and 9: the bound LocationUpdatesService is started with GPS; each fix (at most one per 30 s) is posted
        // to the configured server and sent on to the app; its timer posts the upload queue and polls for messages.
        [Fact]
        public Task Android9TracksThroughTheBoundService() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn((BuildVersionCodes)28);
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
            var service = AndroidHost.FindService<LocationUpdatesService>();
            Assert.Same(service, AndroidHost.FindActivity<MainActivity>().ForegroundLocationService);
            // Fix times are taken from one start time, so the 30 s spacing does not depend on the
            // clock.
            var start = DateTime.Now;
            AndroidHost.SupplyLocation(40.7, -74.1, time: start);
            await Posted(40.7m);
            Assert.Equal(40.7m, LocationService.Instance.LastLocation.Latitude);
            // A fix within 30 s of the last one used is dropped; the next after that is used.
            AndroidHost.SupplyLocation(40.8, -74.1, time: start.AddSeconds(20));
            AndroidHost.SupplyLocation(40.9, -74.1, time: start.AddSeconds(31));
            await Posted(40.9m);
            Assert.Equal(40.9m, LocationService.Instance.LastLocation.Latitude);
            // The fix 20 s after the first one was never posted.
            Assert.DoesNotContain(Driver.Server.State.Locations, l => l.Latitude == 40.8m);

            await Fire(service);
            // The seed's one waiting notification gives "1 new messages".
            await Wait.Until(() => AndroidHost.Notifications.Any(n => n.Notification.Text == "You have 1 new messages"));
            Assert.Equal("melsatix_order_channel", AndroidHost.Notifications.Last().Notification.ChannelId);
            // Every test ends by clearing what the Android host recorded.
            AndroidHost.Reset();
        });

        [Fact]
        public Task Android10WithAlwaysPermissionTracksThroughTheService() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn((BuildVersionCodes)29);
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
            Assert.NotNull(AndroidHost.FindActivity<MainActivity>().ForegroundLocationService);
            AndroidHost.SupplyLocation(40.7, -74.1);
            await Posted(40.7m);
            AndroidHost.Reset();
        });

        // Android 10 with location "while in use" only: MainActivity requests fused updates for the app itself (the
        // service runs without GPS); each fix is sent on to the app.
        [Fact]
        public Task Android10WhileInUseGetsInAppUpdates() => Isolated.Run(async () =>
        {
            // Set before launch, so MainActivity finds only the while-in-use permission.
            EssentialsPermissions.SetStatus<EssentialsPermissions.LocationAlways>(PermissionStatus.Denied);
            await LaunchAndLogIn((BuildVersionCodes)29);
            await Wait.Until(() => AndroidHost.LocationListeners == 1 && AndroidHost.FindActivity<MainActivity>().ForegroundLocationService != null);
            AndroidHost.SupplyLocation(41.5, -73.2);
            await Wait.Until(() => LocationService.Instance.LastLocation?.Latitude == 41.5m);
            Assert.Equal("D123", LocationService.Instance.LastLocation.ContractorId);
            Assert.Equal(2, LocationService.Instance.LastLocation.Accuracy);
            await Posted(41.5m);
            // Logout sends "STOP": the in-app updates end with the service's.
            await Driver.TapTile("Logout.png");
            await Driver.OnTop<MelsaTix.ViewPages.LogoutPopUpPage>();
            Driver.Press("Logout");
            await Driver.OnTop<MelsaTix.ViewPages.LoginPage>();
            // No listener is left after logout, so the in-app updates were removed too.
            Assert.Equal(0, AndroidHost.LocationListeners);
            AndroidHost.Reset();
        });

        // The location dependency the shared app can resolve hands on each GPS fix once asked for it.
        [Fact]
        public Task TheLocationDependencyHandsOnFixes() => Isolated.Run(async () =>
        {
            await Driver.Prepare();
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.OnTop<MelsaTix.ViewPages.LoginPage>();
            var location = Xamarin.Forms.DependencyService.Get<MelsaTix.DependencyService.IMyLocation>();
            // Starts at 0, so the assert shows whether the event fired.
            double latitude = 0;
            location.locationObtained += (sender, e) => latitude = e.lat;
            location.ObtainMyLocation();
            AndroidHost.SupplyLocation(40.7, -74.1);
            // Checked with no wait: the fix reaches the handler during SupplyLocation.
            Assert.Equal(40.7, latitude);
            AndroidHost.Reset();
        });

        // Before Android 8 MainActivity starts SFLocationService with the driver's id; logout stops it and its updates.
        [Fact]
        public Task Android7TracksThroughTheStartedService() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn((BuildVersionCodes)25);
            var service = await Driver.WaitFor(() => AndroidHost.FindService<SFLocationService>());
            // The fix is supplied only once the service has its server config and has registered
            // for updates.
            await Wait.Until(() => service.ServerConfig != null && AndroidHost.LocationListeners == 1);
            AndroidHost.SupplyLocation(40.7, -74.1);
            await Posted(40.7m);
            Assert.Equal(40.7m, LocationService.Instance.LastLocation.Latitude);
            await Fire(service);
            await Wait.Until(() => AndroidHost.Notifications.Any(n => n.Notification.Text == "You have 1 new messages"));

            await Driver.TapTile("Logout.png");
            await Driver.OnTop<MelsaTix.ViewPages.LogoutPopUpPage>();
            Driver.Press("Logout");
            await Wait.Until(() => AndroidHost.FindService<SFLocationService>() == null);
            Assert.Equal(0, AndroidHost.LocationListeners);
            AndroidHost.Reset();
        });

        // A fix posted while the server is down is kept, and the service's timer posts it through the upload queue.
        [Fact]
        public Task AFixThatFailsIsPostedByTheQueue() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn((BuildVersionCodes)28);
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
            // The server goes down before the fix, so posting it fails.
            Driver.Server.Stop();
            AndroidHost.SupplyLocation(40.7, -74.1);
            var db = MelsaTixDatabase.Instance.Database;
            // The failed fix waits in the local GeoLocationData table.
            await Wait.Until(async () => (await db.Table<GeoLocationData>().FirstOrDefaultAsync())?.Latitude == 40.7m);

            // A new server on the same port and seed stands for the restarted one, and it is
            // disposed at the end of the block.
            using (var server = MelsaTixServer.Server.Start(Path.Combine(Driver.DataDir, "seed.json"), Driver.Server.Port, MelsaTixServer.Server.DefaultCertPath))
            {
                await Fire(AndroidHost.FindService<LocationUpdatesService>());
                // The fix is posted and removed from the queue.
                await Wait.Until(async () => server.State.Locations.Any(l => l.Latitude == 40.7m) && await db.Table<GeoLocationData>().CountAsync() == 0);
            }
            AndroidHost.Reset();
        });

        // Logout sends "STOP": the bound service removes its location updates and stops its timer.
        [Fact]
        public Task StopEndsTheServiceAndItsUpdates() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn((BuildVersionCodes)28);
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
            var service = AndroidHost.FindService<LocationUpdatesService>();
            await Driver.TapTile("Logout.png");
            await Driver.OnTop<MelsaTix.ViewPages.LogoutPopUpPage>();
            Driver.Press("Logout");
            await Driver.OnTop<MelsaTix.ViewPages.LoginPage>();

            Assert.Equal(0, AndroidHost.LocationListeners);
            // The service's private timer must be stopped after logout.
            Assert.False(((System.Timers.Timer)typeof(LocationUpdatesService).GetField("backgroundTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).Enabled);
            AndroidHost.Reset();
        });
    }
}
