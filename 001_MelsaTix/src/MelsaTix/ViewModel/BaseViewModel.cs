/*
 * Base view model that supplies property-change notification, camera and storage permission
 * checks, a modal barcode scan that returns the scanned text, and console logging.
 * GetCameraScannerResult clears CameraScanResult, pushes a scanner page, stores the trimmed scan
 * text when a code is read, and hands that value back through a TaskCompletionSource that
 * completes when the page disappears.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using MelsaTix.DependencyService;
using Xamarin.Essentials;
using ZXing.Net.Mobile.Forms;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Permission = Plugin.Permissions.Abstractions.Permission;
using PermissionStatus = Xamarin.Essentials.PermissionStatus;

namespace MelsaTix.ViewModel {
    public class BaseViewModel : INotifyPropertyChanged {
        string cameraScanResult = "";
        /// <summary>
        /// The setter raises no PropertyChanged, so bound views are not told when a scan result
        /// arrives.
        /// </summary>
        public string CameraScanResult { 
            get { 
                return cameraScanResult; 
            } 
            set {
                cameraScanResult = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Resolved on every access against whatever page is Application.Current.MainPage at that
        /// moment.
        /// </summary>
        public INavigation Navigation => Application.Current.MainPage.Navigation;
        private ILogHandler logHandler;
        public bool IsBusy = false;

        /// <summary>
        /// Returns Granted at once if already granted; otherwise prompts the user and returns the
        /// outcome of that request.
        /// </summary>
        public async Task<PermissionStatus> CheckRequestCameraPermission() {
            var check = PermissionStatus.Denied;
            check = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (check != PermissionStatus.Granted) {
                return await Permissions.RequestAsync<Permissions.Camera>();
            }
            return check;
        }

        public async Task<PermissionStatus> CheckRequestCameraStoragePermission() {
            var check = PermissionStatus.Denied;
            // Storage write is only checked or requested once the camera is granted; otherwise the
            // camera status is returned and storage is left untouched.
            check = await this.CheckRequestCameraPermission();
            if (check == PermissionStatus.Granted) {
                check = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (check != PermissionStatus.Granted) {
                    return await Permissions.RequestAsync<Permissions.StorageWrite>();
                }
                return check;
            }
            return check;
        }
        

        public async Task<string> GetCameraScannerResult() {
            CameraScanResult = "";
            // Only checks and never requests, so callers must obtain camera permission first;
            // without it the method returns an empty string.
            var cameraPermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera); 
            if(cameraPermissionStatus != Plugin.Permissions.Abstractions.PermissionStatus.Granted) {
                return "";
            }
            var scanned = new TaskCompletionSource<string>();
            var scanPage = new ZXingScannerPage();

            scanPage.OnScanResult += (result) => {
                // Stops scanning so further frames raise no more results while the page is
                // closing.
                scanPage.IsScanning = false;
                this.CameraScanResult = result.Text.Trim();
                this.Navigation.PopModalAsync();
            };
            // Completing on Disappearing covers both a successful scan and the user backing out,
            // which yields the empty string set above; TrySetResult ignores any later
            // Disappearing.
            scanPage.Disappearing += (s, e) => scanned.TrySetResult(CameraScanResult);
            await this.Navigation.PushModalAsync(scanPage);
            return await scanned.Task;
        }

        public void Log(string tag, string message) {
            Console.WriteLine($"MELSATIX {DateTime.Now.ToString()} {tag} {message}" );
        }

    }
}
