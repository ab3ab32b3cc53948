/*
 * Exposes the line-1 phone number reported by the system TelephonyManager to shared code through
 * the Xamarin.Forms dependency registration.
 */
using Xamarin.Forms;
using MelsaTix.DependencyService;
using Android.Content;
using MelsaTix.Droid;
using MelsaTix.Droid.DependencyServices;
using Android.Telephony;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.AppTelephonyManager))]
namespace MelsaTix.Droid.DependencyServices
{
    public class AppTelephonyManager : MelsaTix.DependencyService.ITelephonyManager
    {
        public string GetPhoneNumber()
        {
            TelephonyManager telephonyManager = (TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
            // Android returns null for Line1Number when the number is unavailable, so callers must
            // handle null or empty results.
            return telephonyManager.Line1Number;
        }
    }
}
