/*
 * Carries the fields sent to sign in: a user name, a second user name, a password and the
 * AvailableForDispatch flag. A nested DeviceInfo adds plain string fields that describe the app
 * build and the handset.
 */
namespace DraviLin.Model.Request
{
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string SecondaryUserName { get; set; }
        public string Password { get; set; }
        public bool AvailableForDispatch { get; set; }
        public DeviceInfo DeviceInformation { get; set; }

        public class DeviceInfo
        {
            public string AppId { get; set; }
            public string DeviceId { get; set; }
            public string Model { get; set; }
            public string Manufacturer { get; set; }
            public string AppVersion { get; set; }
            public string Version { get; set; }
            public string Idiom { get; set; }
            public string Platform { get; set; }
            public string AppBuild { get; set; }
        }
    }
}
