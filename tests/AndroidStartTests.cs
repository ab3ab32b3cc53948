using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android;
using MelsaTix.Droid;
using MelsaTix.Droid.Renderer;
using MelsaTix.ViewPages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using EssentialsPermissions = Xamarin.Essentials.Permissions;

namespace MelsaTix.Tests
{
    // The job "the app starts on Android": the launcher icon starts MainApplication, SplashScreen and MainActivity,
    // which loads the shared app.
    public class AndroidStartTests
    {
        /// <summary>
        /// With background location denied at start, the login page shows over the home page, and
        /// MainActivity's permission dialogs follow once the page is up.
        /// </summary>
        [Fact]
        public Task LaunchShowsLoginOverHome() => Isolated.Run(async () =>
        {
            await Driver.Prepare();
            // Set before Launch so the denial is already in place when the app starts.
            EssentialsPermissions.SetStatus<EssentialsPermissions.LocationAlways>(Xamarin.Essentials.PermissionStatus.Denied);

            AndroidHost.Launch(typeof(MainActivity).Assembly);

            var login = await Driver.OnTop<LoginPage>();
            Assert.IsType<MainActivity>(AndroidHost.TopActivity);
            Assert.IsType<HomePage>(Application.Current.MainPage.Navigation.NavigationStack[0]);
            // MainApplication's three channels (the bound LocationUpdatesService adds its own).
            Assert.Subset(AndroidHost.NotificationChannels.Keys.ToHashSet(),
                new[] { "melsatix_order_channel", "melsatix_msg_channel", "melsatix_loc_channel" }.ToHashSet());
            // Taken once, so renderers are matched only against elements of this login page and
            // not of pages shown later.
            var onLogin = HeadlessPlatform.Descendants(login).ToList();
            // The renderers are made once the page has been shown, just after it comes on top.
            await Wait.Until(() => AndroidHost.Renderers.Any(r => r is BorderLessEntryRenderer && onLogin.Contains(r.Element)));
            // Both kinds are checked: the entry and the button on the login page each need their
            // own borderless renderer.
            await Wait.Until(() => AndroidHost.Renderers.Any(r => r is BorderLessButtonRenderer && onLogin.Contains(r.Element)));
            // Background location denied (Android 10): MainActivity explains, asks again, then says what it needs.
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Invalid Location Permissions"));
            Assert.Contains(UserDialogs.Shown, d => d.Message.StartsWith("MelsaTix needs to access your current location in the background"));
            AndroidHost.Reset();
        });

        [Fact]
        public Task LoginSendsThePhoneNumber() => Isolated.Run(async () =>
        {
            await Driver.Prepare(Seeds.Basic);
            // Sent at login as the device id. In the query it is URL-encoded, so the leading +
            // shows as %2B.
            AndroidHost.PhoneNumber = "+15555550123";

            AndroidHost.Launch(typeof(MainActivity).Assembly);

            await Driver.OnTop<LoginPage>();
            Driver.Type("Driver #", "D123");
            Driver.Type("Password", "pw");
            Driver.Press("Login");
            await Wait.Until(() => Driver.Server.Received.Any(r => r.Path.EndsWith("/loginservice/login.json/get") && r.Query.Contains("deviceid=%2B15555550123")));
            AndroidHost.Reset();
        });
    }
}
