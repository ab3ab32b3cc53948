/*
 * Drives the one-time-code step that follows a contractor registration. The constructor keeps the
 * registration, wires the finish and back commands and starts a background verification check, but
 * only when the registration is not null; otherwise both commands stay null. Finishing sends the
 * entered code with the registration id to the signup service. On success it pops modal pages down
 * to the login page and shows the new credentials. The static `StopTimer` flag on
 * `CheckUserVerificationInBackground` is shared: it is set false just before background checking
 * starts, and set true when the user goes back or verification yields a contractor id.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Acr.UserDialogs;
using MelsaTix.Helper;
using MelsaTix.Model;
using MelsaTix.Services;
using MelsaTix.ViewPages;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class OTPVerificationPageViewModel : BaseViewModel
    {
        string _VerificationCode;
        public string VerificationCode { get { return _VerificationCode; } set { if (value != _VerificationCode) { _VerificationCode = value; OnPropertyChanged("VerificationCode"); } } }

        public ICommand FinishCommand { get; set; }
        public ICommand GoBackCommand { get; set; }

        NewContractorRegistration newContractor;
        NewContractorVerification newContractorVerification;

        /// <summary>
        /// Any exception during setup is logged and turns into an alert asking the user to register
        /// again.
        /// </summary>
        public OTPVerificationPageViewModel(NewContractorRegistration createdUserdata)
        {
            try
            {
                if (createdUserdata != null)
                {

                    newContractor = createdUserdata;
                    FinishCommand = new Command(FinishFunction);
                    GoBackCommand = new Command(GoBackFunction);
                    
                    StartBackgroundCall();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                UserDialogs.Instance.Alert("Something went wrong, please try again to register.", "Info", "Retry");
            }
        }

        public async void FinishFunction()
        {
            try
            {
                newContractorVerification = new NewContractorVerification()
                {
                    RegistrationId = newContractor.UserRegistrationId,
                    VerificationCode = VerificationCode,
                    Verified = false
                };

                // A fresh verification request is built on every tap with `Verified` false, so
                // only the returned object's `Verified` value decides success.
                NewContractorVerification newContractorVerifired = await SignupService.Instance.VerifyNewUserAsync(newContractorVerification);

                if (newContractorVerifired != null)
                {
                    if (newContractorVerifired.Verified)
                    {
                        // Pops modals one at a time until the stack is empty or its top page is a
                        // `LoginPage`, so the user lands back on login.
                        while (Application.Current.MainPage.Navigation.ModalStack.Count > 0 && !(Application.Current.MainPage.Navigation.ModalStack.Last() is LoginPage))
                        {
                            await Application.Current.MainPage.Navigation.PopModalAsync(true);
                        }

                        // Without a contractor id the modals are still popped, but the timer flag
                        // stays unchanged and no message is shown.
                        if (!string.IsNullOrEmpty(newContractorVerifired.ContractorId))
                        {
                            CheckUserVerificationInBackground.StopTimer = true;
                            UserDialogs.Instance.Alert("You will receive an email with your user credentials." + Environment.NewLine + " " + Environment.NewLine + 
                                "Username : " + newContractorVerifired.ContractorId + " " + Environment.NewLine + "Password : " + newContractor.ContractorPassword + " " + Environment.NewLine , "Verification Successful.", "Login with username");
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.Alert("The verification code you have entered is incorrect, Please try again", "Error", "Retry");
                    }
                }
                else
                {
                    // A null reply from the service is treated as a failed registration rather
                    // than as a wrong code.
                    UserDialogs.Instance.Alert("Something went wrong, please try again to register.", "Info", "Retry");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Stops the background check before leaving, so it is not left running for a screen that
        /// has been closed.
        /// </summary>
        public async void GoBackFunction()
        {
            try
            {
                CheckUserVerificationInBackground.StopTimer = true;
                await Navigation.PopModalAsync(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public void StartBackgroundCall()
        {
            try
            {
                // The request uses the current `VerificationCode`, which no binding has set yet
                // during construction, so it goes out null. The password is passed alongside it.
                CheckUserVerificationInBackground cuvib = new CheckUserVerificationInBackground(new NewContractorVerification()
                {
                    RegistrationId = newContractor.UserRegistrationId,
                    VerificationCode = VerificationCode,
                    Verified = false
                }, newContractor.ContractorPassword);

                // The flag is reset before starting, because finishing or going back may have left
                // it true from an earlier visit.
                CheckUserVerificationInBackground.StopTimer = false;
                CheckUserVerificationInBackground.StartBackGroundChecking();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }  
    }
}
