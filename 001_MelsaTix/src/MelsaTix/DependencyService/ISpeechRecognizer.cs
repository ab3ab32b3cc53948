using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Permissions.Abstractions;

namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Background service message start.
    /// </summary>
	public class BackgroundServiceMessageStart
	{
		public BackgroundServiceMessageStart()
		{
		}

		public string ContractorId { get; set; }
	}

    /// <summary>
    /// Background service message stop.
    /// </summary>
	public class BackgroundServiceMessageStop
	{
		public BackgroundServiceMessageStop()
		{
		}
	}

    /// <summary>
    /// Bluetooth extensions.
    /// </summary>
    public static class BluetoothExtensions
	{
        /// <summary>
        /// Statics the scanner setup.
        /// </summary>
        /// <param name="btProvider">Bluetooth provider.</param>
        /// <param name="scannerDelegate">Scanner delegate.</param>
        public static void StaticScannerSetup(this IBluetoothProvider btProvider, BluetoothTalkScannerDelegate scannerDelegate)
		{
			var address = DraviLin.Services.LoginService.Instance.Settings.BluetoothScanner;
			// With no scanner address configured, nothing is initialized or subscribed.
			if (string.IsNullOrEmpty(address))
				return;
			
			if (btProvider.Initialize(address))
			{
				if (scannerDelegate != null)
				{
					// Each setup call adds the delegate again, so calling setup twice delivers
					// each read twice. Pair every setup with one release.
					btProvider.ReadDelegate += scannerDelegate;
				}


                if (!btProvider.IsConnected)
				{
                    // The connect is started but not awaited, so the scanner may not be connected
                    // yet when this method returns.
                    btProvider.AsyncConnect();
				}
			}
		}

        /// <summary>
        /// Statics the scanner release.
        /// </summary>
        /// <param name="btProvider">Bluetooth provider.</param>
        /// <param name="scannerDelegate">Scanner delegate.</param>
        public static void StaticScannerRelease(this IBluetoothProvider btProvider, BluetoothTalkScannerDelegate scannerDelegate)
		{


			var address = DraviLin.Services.LoginService.Instance.Settings.BluetoothScanner;
			if (string.IsNullOrEmpty(address))
				return;

			// Release initializes the provider again with the same address before unsubscribing.
			// If Initialize returns false, the delegate stays attached.
			if (btProvider.Initialize(address))
			{
				btProvider.ReadDelegate -= scannerDelegate;
			}

		}
	}

    /// <summary>
    /// I speech extensions.
    /// </summary>
    public static class ISpeechExtensions
	{
        /// <summary>
        /// Checks the permissions.
        /// </summary>
        /// <param name="listener">Listener.</param>
        public static async Task<PermissionStatus> CheckPermissions(this ISpeechListener listener)
		{
			// This requests the permission rather than only reading it, so the user may be
			// prompted.
			var perms = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Permission.Speech);
			return perms[Permission.Speech];
		}
	}
}
