// Stand-in for Mono.Android's Android.Telephony: the TelephonyManager, whose phone number (the SIM's line 1) a test
// or the example supplies.
//
// Stub-only API (for tests and the example):
//   AndroidHost.PhoneNumber   what TelephonyManager.Line1Number answers; null (no number on the SIM) unless set.
namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        internal TelephonyManager()
        {
        }

        public string Line1Number
        {
            get { return AndroidHost.PhoneNumber; }
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        internal static Android.Telephony.TelephonyManager TelephonyManager { get; } = new Android.Telephony.TelephonyManager();

        public static string PhoneNumber { get; set; }

        static void ResetTelephony()
        {
            PhoneNumber = null;
        }
    }
}
