/*
 * Handles the logout popup. Logging out stops background services through MessagingCenter, logs
 * out the data store, unregisters notifications and tells the server the contractor is off duty,
 * then resets the home page. When the off-duty post fails, an OffDutyTimer retries it every minute
 * until a post succeeds. Cancelling just closes the popup.
 */
using MelsaTix.ViewPages;
using MelsaTix.DependencyService;
using Rg.Plugins.Popup.Services;
using DraviLin.Services;
using DraviLin.Model.Request;
using System;
using System.Windows.Input;
using Xamarin.Forms;

using Acr.UserDialogs;
using System.Threading.Tasks;

using DraviLin.Model;

namespace MelsaTix.ViewModel
{
    /// <summary>
    /// A timer that carries the contractor id, so its Elapsed handler knows which contractor to
    /// mark off duty.
    /// </summary>
    public class OffDutyTimer : System.Timers.Timer
    {
        public string ContractorId { get; set; }
    }

    public class LogoutPageViewModel : BaseViewModel
    {

        #region Commands and Public Properties
        public ICommand CommandLogout { get; set; }
        public ICommand CommandCancel { get; set; }
        #endregion

        #region Constructors
        public LogoutPageViewModel() : base()
        {
            CommandLogout = new Command(async () =>
            {
                await LogoutCommandMethod();
            });

            CommandCancel = new Command(async () =>
            {
                await CancelMethod();
            });



        }
        #endregion

        #region CommandCalbackMethods
        /// <summary>
        /// HideLoading runs in finally, so the loading dialog closes however LogoutMethod ends. The
        /// top popup is then closed only if one is open.
        /// </summary>
        public async Task LogoutCommandMethod()
        {
            try
            {
                UserDialogs.Instance.ShowLoading("Logging Out...");
                await LogoutMethod();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(e.Message, "Logout Exception", "Ok");
            }
            finally
            {
                UserDialogs.Instance.HideLoading();
            }

            if (PopupNavigation.Instance.PopupStack.Count > 0)
                await PopupNavigation.Instance.PopAsync(true);
        }

        public async Task LogoutMethod()
        {
            // The id is read before anything is logged out and is reused by every retry.
            string user = LoginService.Instance.CurrentUser.Id;
            MessagingCenter.Send<BackgroundServiceMessageStop>(new BackgroundServiceMessageStop(), "STOP");
            await LoginService.Instance.LogoutDataStore();
            Xamarin.Forms.DependencyService.Get<INotificationRegistry>().UnregisterAll();
            try
            {
                await LoginService.Instance.WSLoginPostOffduty(user);
            }
            catch (Exception)
            {
                // Retries every 60000 ms, that is once a minute. A failed attempt is swallowed and
                // the timer keeps firing; only a successful post stops it. Logout continues
                // meanwhile.
                offdutyTimer = new OffDutyTimer() { Interval = 60000, ContractorId = user };
                offdutyTimer.Elapsed += async (o, e) =>
                {
                    try
                    {
                        var timer = o as OffDutyTimer;
                        await LoginService.Instance.WSLoginPostOffduty(timer.ContractorId);
                        timer.Stop();
                    }
                    catch (Exception ex)
                    {
                        //kepp trying until we can log off
                    }
                };
                offdutyTimer.Start();

            }


            HomePage.HomePageViewModel.Logout();
        }


        OffDutyTimer offdutyTimer;

        /// <summary>
        /// Closes the popup without logging out; errors are shown in an alert after the loading
        /// dialog is hidden.
        /// </summary>
        public async Task CancelMethod()
        {
            try
            {
                UserDialogs.Instance.ShowLoading();
                await PopupNavigation.Instance.PopAsync(true);
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(e.Message, "LogoutPageViewModel.Cancel Exception", "Ok");
            }
        }

        #endregion

    }
}
