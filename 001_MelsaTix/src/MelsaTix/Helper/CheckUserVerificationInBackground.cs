/*
 * Polls the signup service every five seconds until a contractor registration is reported
 * verified. It then shows the contractor id and password in an alert and pops modal pages back to
 * the login page. All state is static, so the constructor only loads the registration and password
 * into shared fields, and it has to run before StartBackGroundChecking for a fresh poll. Each tick
 * either starts a status request whose result sets ShouldContinue for a later tick or, once that
 * flag is true, shows the alert and ends the timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MelsaTix.Model;
using MelsaTix.Services;
using MelsaTix.ViewPages;
using Xamarin.Forms;

namespace MelsaTix.Helper
{
    public class CheckUserVerificationInBackground
    {
        

        static NewContractorVerification newContractorVerificationStatic = new NewContractorVerification();
        /// <summary>
        /// Checked on every tick; when true, the tick returns false and the timer ends. Nothing in
        /// this class clears it.
        /// </summary>
        public static bool StopTimer;
        /// <summary>
        /// Set from the Verified flag of each status response and cleared by the constructor; while
        /// it stays true, a new StartBackGroundChecking shows the alert on its first tick.
        /// </summary>
        static bool ShouldContinue;
        static string contractorPasswordStatic;

        public CheckUserVerificationInBackground(NewContractorVerification newContractorVerification, string contractorPassword)
        {
            ShouldContinue = false;
            newContractorVerificationStatic = newContractorVerification;
            contractorPasswordStatic = contractorPassword;
        }

        public static void StartBackGroundChecking()
        {
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                System.Console.WriteLine($"Log StopTimer: {StopTimer}");
                if (!StopTimer)
                {
                    if (ShouldContinue)
                    {
                        System.Console.WriteLine($"Log ShouldContinue: {ShouldContinue}");

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await UserDialogs.Instance.AlertAsync(
                            "You will receive an email with your user credentials."
                            + Environment.NewLine + " " + Environment.NewLine
                            + "Username : " + newContractorVerificationStatic.ContractorId + " "
                            + Environment.NewLine
                            + "Password : " + contractorPasswordStatic + " "
                            + Environment.NewLine,
                            "Verification Successful.", "Login with username", null);
                            await SendBackToLoginPage();
                        });
                    }
                    else
                    {
                        System.Console.WriteLine($"Log ShouldContinue: {ShouldContinue}");
                        // Not awaited, so the result lands on a later tick, and a request slower
                        // than five seconds can overlap the next one.
                        CheckVerificationStatus();
                    }
                    // Returning false stops the Device timer, so the timer ends once the alert is
                    // queued and otherwise keeps ticking.
                    return !ShouldContinue;
                }
                else
                {
                    return !StopTimer;
                }
            });
        }

        private static async void CheckVerificationStatus()
        {
            try
            {
                if (newContractorVerificationStatic == null)
                {
                    newContractorVerificationStatic = new NewContractorVerification();
                }
                var verificationStatus = await SignupService.Instance.GetContractorVerificationStatus(newContractorVerificationStatic.RegistrationId);
                // A null response leaves the flag unchanged, so polling continues; exceptions are
                // only logged.
                if (verificationStatus != null)
                {
                    newContractorVerificationStatic = verificationStatus;
                    ShouldContinue = newContractorVerificationStatic.Verified;
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private static async Task SendBackToLoginPage()
        {
            // Pops until a LoginPage is on top or the stack is empty; for example, a stack of
            // LoginPage followed by two signup pages loses its top two pages.
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 0 && !(Application.Current.MainPage.Navigation.ModalStack.Last() is LoginPage))
            {
                
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
        }
        public static void StopStatusTimer()
        {
            
        }

    }
}
