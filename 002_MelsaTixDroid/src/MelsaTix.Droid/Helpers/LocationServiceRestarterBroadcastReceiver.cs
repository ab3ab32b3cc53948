/*
 * Declares an enabled broadcast receiver whose OnReceive does nothing with any broadcast it
 * receives.
 */
using Android.Content;
using Android.Util;

namespace MelsaTix.Droid.Helpers
{
    [BroadcastReceiver(Enabled = true)]
    public class LocationServiceRestarterBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {

        }
    }
}
