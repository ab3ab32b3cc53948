/*
 * Launcher activity drawn with the splash theme that immediately starts MainActivity. NoHistory
 * drops it from the back stack once the user leaves it, so pressing Back does not return to the
 * splash.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace MelsaTix.Droid
{
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashScreen : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);                      
            StartActivity(typeof(MainActivity));
        }
    }
}
