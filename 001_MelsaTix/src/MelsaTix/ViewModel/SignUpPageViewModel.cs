/*
 * Collects a contractor's sign-up details through bound properties, checks them, and submits them
 * as a new registration. ContinueCommand runs ContinueFunction, which shows a loading indicator
 * and runs ValidateUserData. Only when that succeeds does it build a NewContractorRegistration and
 * send it through SignupService. The reply decides between opening the OTP verification page and
 * showing an alert. GoBackCommand closes the modal page, and each property setter raises
 * PropertyChanged only when the value actually changes.
 */
using System;
using System.Windows.Input;
using Acr.UserDialogs;
using MelsaTix.Model;
using MelsaTix.Services;
using MelsaTix.ViewPages.SignUp;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace MelsaTix.ViewModel
{
    public class SignUpPageViewModel : BaseViewModel
    {
        private string _FirstName;
        private string _LastName;
        private string _Email;
        private string _MobileNumber;
        private string _ContractorPassword;
        private string _ReContractorPassword;
        private string _VehicleType;
        private NewContractorRegistration newContractorRegistration;

        /// <summary>
        /// Used in ValidateUserData with IgnoreCase and a 250 ms match timeout.
        /// </summary>
        private string emailRegex = @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";
        /// <summary>
        /// Allows an optional bracketed three-digit group, then three and four digits with optional
        /// dashes or spaces. "555-123-4567", "(555) 123 4567" and "5551234567" all match, while
        /// letters or a leading "+1" do not.
        /// </summary>
        private string mobileRegex = @"^\(?\d{3}\)?-? *\d{3}-? *-?\d{4}$";
        /// <summary>
        /// Comparing before assigning skips redundant change notifications when the view writes
        /// back the same text.
        /// </summary>
        public string FirstName
        {
            set
            {
                if (value != _FirstName)
                {
                    _FirstName = value;
                    OnPropertyChanged("FirstName");
                }
            }
            get
            {
                return _FirstName;
            }
        }
        public string LastName
        {
            set
            {
                if (value != _LastName)
                {
                    _LastName = value;
                    OnPropertyChanged("LastName");
                }
            }
            get
            {
                return _LastName;
            }
        }
        public string Email
        {
            set
            {
                if (value != _Email)
                {
                    _Email = value;
                    OnPropertyChanged("Email");
                }
            }
            get
            {
                return _Email;
            }
        }
        public string MobileNumber
        {
            set
            {
                if (value != _MobileNumber)
                {
                    _MobileNumber = value;
                    OnPropertyChanged("MobileNumber");
                }
            }
            get
            {
                return _MobileNumber;
            }
        }
        public string ContractorPassword
        {
            set
            {
                if (value != _ContractorPassword)
                {
                    _ContractorPassword = value;
                    OnPropertyChanged("ContractorPassword");
                }
            }
            get
            {
                return _ContractorPassword;
            }
        }

        public string ReContractorPassword
        {
            set
            {
                if (value != _ReContractorPassword)
                {
                    _ReContractorPassword = value;
                    OnPropertyChanged("ReContractorPassword");
                }
            }
            get
            {
                return _ReContractorPassword;
            }
        }

        public string VehicleType
        {
            set
            {
                if (value != _VehicleType)
                {
                    _VehicleType = value;
                    OnPropertyChanged("VehicleType");
                }
            }
            get
            {
                return _VehicleType;
            }
        }
        public ICommand ContinueCommand { get; set; }
        public ICommand GoBackCommand { get; set; }

        /// <summary>
        /// Command wraps each method as a parameterless action. An exception here is only written
        /// to the console and leaves the remaining commands null.
        /// </summary>
        public SignUpPageViewModel()
        {
            try{
                ContinueCommand = new Command(ContinueFunction);
                GoBackCommand = new Command(GoBackFunction);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// Declared async void so it can back a Command. Nothing awaits it, so exceptions are
        /// caught here, where they are only written to the console.
        /// </summary>
        public async void ContinueFunction()
        {
            try
            {                                
                // Marshalled to the main thread because dialog calls act on the UI.
                Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.ShowLoading();
                });

                // A failed check has already shown its own alert inside ValidateUserData. This
                // branch then skips the request and falls through to hide the loading indicator.
                if (ValidateUserData())
                {
                    newContractorRegistration = new NewContractorRegistration()
                    {
                        FirstName = this.FirstName,
                        LastName = this.LastName,
                        Email = this.Email,                        
                        MobileNumber = this.MobileNumber,
                        ContractorPassword = this.ContractorPassword,
                        VehicleType = this.VehicleType
                    };
                    // A null response is treated as a failed request. Otherwise IsVerified
                    // separates a new unverified account, which goes on to verification, from an
                    // email that is already registered.
                    var response = await SignupService.Instance.CreateNewUserAsync(newContractorRegistration);
                    if (response != null)
                    {
                        if (response.IsVerified == false)
                        {
                            // The response object itself is handed to the verification page, which
                            // opens modally with animation.
                            await Navigation.PushModalAsync(new OTPVerificationPage(response), true);
                        }
                        else
                        {
                            UserDialogs.Instance.Alert("This email has already been registered. ", "Info", "Retry");
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.Alert("Something went wrong, please try again to register.", "Info", "Retry");
                    }
                }

                // Also reached after a validation failure, so the indicator is hidden whether or
                // not the request was sent.
                Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.HideLoading();
                });
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// Checks fields in a fixed order and stops at the first problem, showing one alert for it:
        /// names, email presence, email format, mobile number, both passwords, password match, then
        /// vehicle type. For example, an empty LastName together with a bad email reports only the
        /// name. Returns true only when every check passes.
        /// </summary>
        public bool ValidateUserData()
        {
            try
            {
                if (string.IsNullOrEmpty(FirstName) || string.IsNullOrEmpty(LastName))
                {
                    UserDialogs.Instance.Alert("Enter complete name.", "Info", "Ok");
                    return false;
                }
                
                if (string.IsNullOrEmpty(Email))
                {
                    UserDialogs.Instance.Alert("Enter valid email.", "Info", "Ok");
                    return false;
                }
                // If matching runs past 250 ms, Regex throws RegexMatchTimeoutException, which the
                // catch below turns into a false result with no alert.
                if (!Regex.IsMatch(Email, emailRegex, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)))
                {
                    UserDialogs.Instance.Alert("Enter valid email in ***@***.** format", "Info", "Ok");
                    return false;
                }
                
                // IsNullOrEmpty runs first so Regex.IsMatch never receives null, which would
                // throw.
                if (string.IsNullOrEmpty(MobileNumber) || !Regex.IsMatch(MobileNumber, mobileRegex))
                {
                    UserDialogs.Instance.Alert("Enter valid mobile number.", "Info", "Ok");
                    return false;
                }
                if (string.IsNullOrEmpty(ContractorPassword) || string.IsNullOrEmpty(ReContractorPassword))
                {
                    UserDialogs.Instance.Alert("Enter valid password.", "Info", "Ok");
                    return false;
                }
                // String.Equals here is an ordinal, case-sensitive comparison, so "Secret" and
                // "secret" do not match.
                if (!String.Equals(ContractorPassword, ReContractorPassword))
                {
                    UserDialogs.Instance.Alert("Password doesn't match", "Info", "Ok");
                    return false;
                }
                if (string.IsNullOrEmpty(VehicleType))
                {
                    UserDialogs.Instance.Alert("Enter Vehicle Type.", "Info", "Ok");
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                return false;
            }
        }

        /// <summary>
        /// Removes the current modal page with animation; any navigation error is only written to
        /// the console.
        /// </summary>
        public async void GoBackFunction()
        {
            try
            {
                await Navigation.PopModalAsync(true);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }
    }
}
