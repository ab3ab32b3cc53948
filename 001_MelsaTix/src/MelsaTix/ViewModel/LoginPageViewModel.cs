/*
 * Drives the login screen: it validates the driver number and password, sends a login request with
 * device details and interprets the server's reply. From that reply it either reports an error,
 * offers an app update, or completes login and closes the modal page. LoginGet builds a
 * LoginResult, TryLoginGet turns thrown exceptions into error results, and CommandLogin branches
 * on that result before TryLoginPost hands the response to LoginService. Server selection uses the
 * app-wide ServerConfigData, which setServerStrings turns into on-screen labels;
 * SwitchServerCommand and a hidden five-tap UpdateServerAddressCommand change it. The update path
 * opens an install link in the system launcher.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Windows.Input;
using Acr.UserDialogs;
using DraviLin.Services;
using Xamarin.Forms;
using System.Threading.Tasks;
using Plugin.DeviceInfo.Abstractions;
using DraviLin.Model.Request;
using System.Linq;

using DraviLin.DataStore;
using DraviLin.Model;
using System.Net.Http.Headers;
using SQLite;

using MelsaTix.ViewPages.SignUp;
using MelsaTix.ViewPages;

using Xamarin.Essentials;

namespace MelsaTix.ViewModel
{
    public class LoginPageViewModel : BaseViewModel
    {

        string usingServerName = "";
        public string AppVersion { get; set; }
        string switchToServerName = "";
        string version = "";

        #region PROPERTIES
        /// <summary>
        /// Holds the driver number with every "CS" removed; LoginGet appends "CS" to it to form the
        /// secondary user name it sends.
        /// </summary>
        string _UserName { get; set; }
        string _SecondaryUserName { get; set; }
        string _Password { get; set; }
        /// <summary>
        /// Opens the URL passed as the command parameter with the system launcher, without awaiting
        /// it.
        /// </summary>
        public Command PrivacyCommand => new Command<string>(url =>
        {
            Launcher.OpenAsync(url);
        });
        public string PrivacyLocationStatement => "This app sends current location data in the background.  Tap here for more information:" + Environment.NewLine;
        public string PrivacyLocationUrl => "https://www.mobileapp.example/mobileprivacypolicy";

        public string UserName
        {
            get { return _UserName; }
            set
            {
                if (value != _UserName)
                {
                    // Every occurrence of "CS" is removed, so "123CS" is stored as "123". The
                    // inequality check runs on the raw value, so setting "123CS" over a stored
                    // "123" still raises a change. The value must not be null because Replace is
                    // called on it.
                    _UserName = value.Replace("CS", "");
                    OnPropertyChanged("UserName");
                }
            }
        }
        public string SecondaryUserName
        {
            get { return _SecondaryUserName; }
            set
            {
                if (value != _SecondaryUserName)
                {
                    _SecondaryUserName = value;
                    OnPropertyChanged("SecondaryUserName");
                }
            }
        }
        public string Password
        {
            get { return _Password; }
            set
            {
                if (value != _Password)
                {
                    _Password = value;
                    OnPropertyChanged("Password");
                }
            }
        }
        /// <summary>
        /// Counts invocations of the hidden server-address command; UpdateServerAddressFunction
        /// acts on the fifth one and resets the count.
        /// </summary>
        int changeServerAddressHitCount = 0;
        bool availableForDispatch;
        public bool AvailableForDispatch
        {
            get => availableForDispatch;
            set
            {
                if (availableForDispatch != value)
                {
                    availableForDispatch = value;
                    OnPropertyChanged("AvailableForDispatch");
                }
            }
        }
        public string UsingServerName
        {
            get => usingServerName;
            set
            {
                if (value != usingServerName)
                {
                    usingServerName = value;
                    OnPropertyChanged("UsingServerName");
                }
            }
        }
        public string SwitchToServerName
        {
            get => switchToServerName;
            set
            {
                if (value != switchToServerName)
                {
                    switchToServerName = value;
                    OnPropertyChanged("SwitchToServerName");
                }
            }
        }
        public string Version
        {
            get => version;
            set
            {
                if (value != version)
                {
                    version = value;
                    OnPropertyChanged("Version");
                }
            }
        }

        public ICommand CommandLogin { get; set; }
        public ICommand SignupCommand { get; set; }
        public ICommand SwitchServerCommand { get; set; }
        public ICommand UpdateServerAddressCommand { get; set; }
        /// <summary>
        /// Taken from App.ServerConfigData by GetLoginData; UpdateServerAddressFunction edits this
        /// object and saves it to the database.
        /// </summary>
        public ServerConfigData ServerConfigData { get; set; }
        #endregion

        /// <summary>
        /// Carries LoginGet's outcome to CommandLogin in one of three forms: Error with a dialog
        /// title and message, PendingUpdate with the response, or just the response for a normal
        /// login. Each builder method mutates and returns the same instance, so it can end a return
        /// statement.
        /// </summary>
        public class LoginResult
        {
            public bool Error;
            public string DialogTitle;
            public string DialogMessage;
            public bool PendingUpdate;
            public LoginResponse LoginResponse;

            public LoginResult ReturnError(string title, string message)
            {
                Error = true;
                DialogTitle = title;
                DialogMessage = message;
                return this;
            }

            /// <summary>
            /// Leaves Error false and keeps the response, so a user who declines the update can
            /// still log in with it through TryLoginPost.
            /// </summary>
            public LoginResult NeedsUpdate(LoginResponse response)
            {
                PendingUpdate = true;
                LoginResponse = response;
                return this;
            }

            public LoginResult ReturnLoginResponse(LoginResponse response)
            {
                LoginResponse = response;
                return this;
            }
        }

        public LoginPageViewModel()
        {

            // A non-empty App.StartError is shown each time this view model is created.
            if (!string.IsNullOrEmpty(App.StartError))
            {
                UserDialogs.Instance.Alert(App.StartError, "Start Exception", "Ok");
            }

            CommandLogin = new Command(async () => {

                var dialogs = UserDialogs.Instance;
                dialogs.ShowLoading("Loggin In...");
                LoginResult result = await TryLoginGet();
                dialogs.HideLoading();

                // Branch order matters. Errors stop here, and an update is offered only while
                // updateAbort is false. Otherwise any response proceeds to login, which is also
                // where a pending update goes once the user has declined one before.
                if (result.Error)
                {
                    await dialogs.AlertAsync(result.DialogMessage, result.DialogTitle, "OK");
                }
                else if (!updateAbort && result.PendingUpdate)
                {
                    // PromptAsync is used as a yes/no question; r.Ok is true when Yes is chosen.
                    PromptResult r = await dialogs.PromptAsync("Version " + result.LoginResponse.Settings.Version + " has been released.  Do you want to install it?", "Install New Version?", "Yes", "No");
                    if (r.Ok)
                    {
                        // Accepting opens the install link through handleUpdate and does not log
                        // in.
                        updateDialog = dialogs.Progress("Downloading...", cancelUpdate, null);
                        await handleUpdate(result.LoginResponse, updateDialog);
                        updateDialog.Dispose();
                    }
                    else
                    {
                        // Declining sets updateAbort for the life of this view model, so later
                        // logins skip the prompt and go straight through the last branch.
                        updateAbort = true;
                        await TryLoginPost(result.LoginResponse);
                    }


                }
                else if (result.LoginResponse != null)
                {
                    await TryLoginPost(result.LoginResponse);
                }

            });

            SwitchServerCommand = new Command(SwitchServerFunction);
            UpdateServerAddressCommand = new Command(UpdateServerAddressFunction);
            SignupCommand = new Command(SignupFunction);
            // Fills the server labels, version text and remembered user before any command runs.
            GetLoginData();
        }


        /// <summary>
        /// Converts any exception from LoginGet into an error result, so CommandLogin always
        /// receives a LoginResult and always hides the loading dialog.
        /// </summary>
        private async Task<LoginResult> TryLoginGet()
        {
            try
            {
                return await LoginGet();
            }
            catch (HttpListenerException h)
            {
                return new LoginResult().ReturnError("Network Error", h.Message);
            }
            catch (Exception e)
            {
                return new LoginResult().ReturnError("Error", e.Message);
            }
        }


        public void GetLoginData()
        {
            ServerConfigData = App.ServerConfigData;
            setServerStrings();
            // The text is the app version, then the build in parentheses, then the ServerConfig
            // build date in short date form; version 2.3 with build 45 begins "2.3(45) ".
            Version = string.Format("{0}({1}) {2}", App.DeviceInfo.AppVersion, App.DeviceInfo.AppBuild, new ServerConfig().BuildDate.ToShortDateString());

            // The stored user loads asynchronously. Only a completed, non-faulted, non-cancelled,
            // non-null result fills the fields, and the id passes through the UserName setter that
            // strips "CS".
            LoginService.Instance.GetUser().ContinueWith((usertask) =>
            {
                if (usertask.IsCompleted)
                {
                    if (!usertask.IsFaulted && !usertask.IsCanceled && usertask.Result != null)
                    {
                        ContractorData user = usertask.Result;
                        UserName = user.Id;
                        AvailableForDispatch = user.AvailableForDispatch;
                    }
                }
            });

        }

        public async void SwitchServerFunction()
        {

            // The question names the server opposite to the one in use: with UseSecondary true it
            // offers the primary.
            string msg = "Are you sure you want to go to the: " + (ServerConfigData.UseSecondary ? " Main Primary Server?" : "Backup Secondary Server?");
            ConfirmConfig cc = new ConfirmConfig()
            {
                Message = msg,
                OkText = "Yes",
                CancelText = "No",
                Title = "Switch Server?"
            };
            if (await UserDialogs.Instance.ConfirmAsync(cc))
            {
                await LoginService.Instance.SwitchServer();
                // The labels are rebuilt from ServerConfigData after the switch, so the screen
                // shows the current choice.
                setServerStrings();
            }
        }

        public async void SignupFunction()
        {
            try
            {

                // Sign-up is pushed modally over the login page; any failure is shown in full and
                // written to the console.
                await Navigation.PushModalAsync(new SignUpPage());
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.ToString());
                Console.WriteLine(ex);
            }


        }

        public async void UpdateServerAddressFunction()
        {
            changeServerAddressHitCount++;
            // Acts only on exactly the fifth invocation. The counter is reset before the
            // confirmation, so a cancelled attempt needs five more taps.
            if (changeServerAddressHitCount == 5)
            {
                string msg = "This will change the address of the " + (ServerConfigData.UseSecondary ? "Secondary Server." : "Primary Server.") + "  Do you want to continue?";
                ConfirmConfig cc = new ConfirmConfig()
                {
                    Message = msg,
                    Title = "Are you sure?",
                    OkText = "OK",
                    CancelText = "Cancel"
                };
                changeServerAddressHitCount = 0;
                if (await UserDialogs.Instance.ConfirmAsync(cc))
                {
                    // The address edited is the one currently in use, chosen by UseSecondary.
                    string promptMessage = "Enter a new " + (ServerConfigData.UseSecondary ? " Secondary Server Address" : "Primary Server Address");
                    PromptConfig pc = new PromptConfig()
                    {
                        Message = promptMessage,
                        OkText = "OK",
                        CancelText = "Cancel",
                        Title = "Server Address:"
                    };
                    var r = await UserDialogs.Instance.PromptAsync(pc);
                    // Empty input leaves both addresses and the stored row unchanged.
                    if (!string.IsNullOrEmpty(r.Text))
                    {
                        // Entering "default" in any letter case restores both URLs from a fresh
                        // ServerConfig, not just the active one.
                        if (r.Text.Equals("default", StringComparison.CurrentCultureIgnoreCase))
                        {
                            ServerConfig sc = new ServerConfig();
                            ServerConfigData.PrimaryUrl = sc.PrimaryUrl;
                            ServerConfigData.SecondaryUrl = sc.SecondaryUrl;
                        }
                        else
                        {
                            if (ServerConfigData.UseSecondary)
                            {
                                ServerConfigData.SecondaryUrl = r.Text;
                            }
                            else
                            {
                                ServerConfigData.PrimaryUrl = r.Text;
                            }
                        }
                        // The row is saved before the labels are rebuilt, so the stored and
                        // displayed addresses match.
                        await MelsaTixDatabase.Instance.Database.UpdateAsync(ServerConfigData);
                        BaseService.BaseURL = "";
                        setServerStrings();
                    }
                }
            }
        }

        void setServerStrings()
        {
            if (ServerConfigData.UseSecondary)
            {
                UsingServerName = "Using Secondary (" + ServerConfigData.SecondaryUrl + ")";
                SwitchToServerName = "Switch to Primary Server";
            }
            else
            {
                UsingServerName = "Using Primary (" + ServerConfigData.PrimaryUrl + ")";
                SwitchToServerName = "Switch to Secondary Server";
            }
            UsingServerName = UsingServerName.Replace("http://www.", "").Replace(".com", "");
        }


        /// <summary>
        /// Validates input, builds the request, calls the login web service and maps the reply to a
        /// LoginResult. Exceptions raised here reach TryLoginGet, which turns them into error
        /// results.
        /// </summary>
        private async Task<LoginResult> LoginGet()
        {
            LoginResult result = new LoginResult() { DialogMessage = "", DialogTitle = "" };

            //Validation
            if (string.IsNullOrEmpty(UserName))
            {
                // Validation stops at the first empty field, so only one message is shown.
                return result.ReturnError("Driver #", "Please enter your driver number");
            }
            if (string.IsNullOrEmpty(Password))
            {
                return result.ReturnError("Password", "Please enter your password");
            }

            //Build Request
            LoginRequest loginRequest = new LoginRequest
            {
                UserName = UserName,
                SecondaryUserName = UserName + "CS",
                Password = Password,
                AvailableForDispatch = AvailableForDispatch
            };

            IDeviceInfo device = App.DeviceInfo;
            string number = "";

            // The phone number is optional: any failure in the lookup is logged, and DeviceId is
            // sent as an empty string.
            try
            {
                number = Xamarin.Forms.DependencyService.Get<MelsaTix.DependencyService.ITelephonyManager>().GetPhoneNumber();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error getting phone number: " + e.Message);
            }

            LoginRequest.DeviceInfo deviceInfo = new LoginRequest.DeviceInfo()
            {
                AppId = device.GenerateAppId(true),
                DeviceId = number,
                Model = device.Model,
                Manufacturer = device.Manufacturer,
                AppVersion = device.AppVersion,
                Version = device.Version,
                Idiom = device.Idiom.ToString(),
                Platform = device.Platform.ToString(),
                AppBuild = device.AppBuild
            };
            DraviLin.Services.LoginService.Instance.OSVersion = device.Version;
            loginRequest.DeviceInformation = deviceInfo;



            // A null response is reported as a connection problem; a non-empty WebServiceError is
            // mapped by its prefix.
            LoginResponse loginResponse = await LoginService.Instance.WSLoginServiceCall(loginRequest);
            if (loginResponse != null)
            {
                if (!string.IsNullOrEmpty(loginResponse.WebServiceError))
                {
                    // Known prefixes choose the dialog title and are removed from the message, so
                    // "LOCKOUT: reason" shows "reason" under "Contractor Locked Out". Any other
                    // text is shown unchanged under "Web Service Error".
                    if (loginResponse.WebServiceError.StartsWith("INVALID: "))
                    {
                        return result.ReturnError("Invalid Contractor Number", loginResponse.WebServiceError.Replace("INVALID: ", ""));
                    }
                    else if (loginResponse.WebServiceError.StartsWith("LOCKOUT: "))
                    {
                        return result.ReturnError("Contractor Locked Out", loginResponse.WebServiceError.Replace("LOCKOUT: ", ""));
                    }
                    else if (loginResponse.WebServiceError.StartsWith("TERMINATED: "))
                    {
                        return result.ReturnError("Contractor has been Terminated", loginResponse.WebServiceError.Replace("TERMINATED: ", ""));
                    }
                    else
                    {
                        return result.ReturnError("Web Service Error", loginResponse.WebServiceError);
                    }
                }
                else
                {
                    var contractors = loginResponse.Contractors;
                    // With one contractor, its password must match exactly (ordinal,
                    // case-sensitive); with two, both must match.
                    if (contractors.Count == 0)
                    {
                        return result.ReturnError("Invalid Contractors", "No contractors returned");
                    }
                    else if (contractors.Count == 1)
                    {
                        var c1 = contractors.First();
                        if (!c1.Password.Equals(Password, StringComparison.Ordinal))
                        {
                            return result.ReturnError("Enter Password", "The password you entered was incorrect.  Please Re-enter your password");
                        }
                    }
                    else if (contractors.Count == 2)
                    {
                        var c1 = contractors.First();
                        var c2 = contractors.Last();
                        if (!c1.Password.Equals(Password, StringComparison.Ordinal) || !c2.Password.Equals(Password, StringComparison.Ordinal))
                        {
                            return result.ReturnError("Error", "Incorrect Password on one of the Contractor Numbers");
                        }
                    }

                    // The update check applies only when the settings title starts with MelsaTix,
                    // ignoring case. An update is offered when the server version does not start
                    // with "1" and differs from the device AppVersion: server "2.1" against device
                    // "2.0" asks, "1.9" never asks, and "2.0" against "2.0" does not. Version must
                    // be non-empty because its first character is read.
                    if (loginResponse.Settings.Title.StartsWith("MelsaTix", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (loginResponse.Settings.Version.Substring(0, 1) != "1" && loginResponse.Settings.Version != deviceInfo.AppVersion)
                        {
                            return result.NeedsUpdate(loginResponse);
                        }
                    }

                    return result.ReturnLoginResponse(loginResponse);
                }
            }
            else
            {
                return result.ReturnError("Error", "Invalid Web Service Response.  Check your internet connection and Try Again");
            }



        }

        /// <summary>
        /// Completes login with the accepted response and starts services through the home page
        /// view model. It fills the dashboard only if that start succeeds, then closes the login
        /// modal. Any exception is shown with its full text, and an exception before the pop leaves
        /// the modal open.
        /// </summary>
        private async Task TryLoginPost(LoginResponse resp)
        {
            try
            {
                await LoginService.Instance.Login(resp, AvailableForDispatch);
                if (await HomePage.HomePageViewModel.EnsureLoggedInAndStartServices())
                {
                    await HomePage.HomePageViewModel.SetDashboardGridItems(false);
                }
                await Navigation.PopModalAsync();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.ToString(), "Database Error", "OK");
            }
        }


        /// <summary>
        /// Set when the user declines an update; CommandLogin reads it.
        /// </summary>
        private bool updateAbort;
        private const int updateBuffer = 1024 * 100; //100K chunk
        /// <summary>
        /// Progress dialog for the update. CommandLogin creates and disposes it, and the download
        /// handlers update and dispose it when it is set.
        /// </summary>
        private IProgressDialog updateDialog;
        private string updateFile;
        private WebClient updateClient;

        /// <summary>
        /// Resolves the install link. With no WebServiceUrl in the settings, it is the active
        /// server address plus "appinstall/" and then "android" or "apple" by platform; a primary
        /// address without a trailing slash gets "/appinstall/android" on Android. Otherwise
        /// WebServiceUrl is used as given. The link opens in the system launcher.
        /// </summary>
        private async Task handleUpdate(LoginResponse userResp, IProgressDialog dlg)
        {

            // Reads the first stored server config row; FirstAsync needs the table to contain one.
            ServerConfigData serverSettings = await MelsaTixDatabase.Instance.Database.Table<ServerConfigData>().FirstAsync();
            string url = "";

            string service = userResp.Settings.WebServiceUrl;
            if (string.IsNullOrEmpty(service))
            {
                url = (serverSettings.UseSecondary ? serverSettings.SecondaryUrl : serverSettings.PrimaryUrl);
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                url += "appinstall/";
                // Other platforms keep a URL ending in "appinstall/".
                if (Device.RuntimePlatform == "Android")
                {
                    url += "android";
                }
                else if (Device.RuntimePlatform == "iOS")
                {
                    url += "apple";
                }
            }
            else
            {
                if (service.Contains(".apk"))
                {
                    Console.WriteLine("manually updating apk");
                    url = service;
                }
                else
                {
                    url = service;
                }

            }
            // Skipped when no URL was resolved.
            if (!string.IsNullOrEmpty(url))
            {
                await Launcher.OpenAsync(new Uri(url));
            }
        }

        /// <summary>
        /// Passed as the progress dialog's cancel action; it cancels the WebClient download when
        /// updateClient holds one.
        /// </summary>
        private void cancelUpdate()
        {
            if (updateClient != null)
            {
                updateClient.CancelAsync();
            }
        }

        /// <summary>
        /// Closes the progress dialog, then prompts on success or logs the error. A cancelled
        /// download with no error shows nothing.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (updateDialog != null)
            {
                updateDialog.Dispose();
            }

            if (!e.Cancelled && e.Error == null)
            {
                UserDialogs.Instance.Alert("File download complete.  Hit OK to Install It", "Installation", "OK");
            }
            else if (e.Error != null)
            {
                Console.WriteLine("Manual Update Error: " + e.Error.Message);
            }
        }

        /// <summary>
        /// Copies the WebClient progress percentage, 0 to 100, into the dialog.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (updateDialog != null)
            {
                updateDialog.PercentComplete = e.ProgressPercentage;
            }
        }

    }
}
