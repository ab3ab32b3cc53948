/*
 * Sets up the home page by creating its view model and exposing it through a static property. It
 * then checks login on the main thread. If the check succeeds, the dashboard grid is filled before
 * binding; otherwise a login page is pushed modally. The back button is consumed while the user is
 * logged in.
 */
using System;
using MelsaTix.ViewModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace MelsaTix.ViewPages
{
    public partial class HomePage
    {
        /// <summary>
        /// Holds the view model of the most recently constructed HomePage; each new instance
        /// overwrites it.
        /// </summary>
        public static HomePageViewModel HomePageViewModel { get; private set; }
        private HomePageViewModel homePageViewModel;
        public HomePage()
        {
            try
            {
                InitializeComponent();
                
                homePageViewModel = HomePageViewModel.Create();
                HomePageViewModel = homePageViewModel;
                
                Task.Run(
                    async() => 
                    {
                        try
                        {
                            await Device.InvokeOnMainThreadAsync(
                            async () =>
                            {
                                // In both branches BindingContext is assigned only after the
                                // awaited work finishes, so on success the bindings first see
                                // populated dashboard items.
                                if (await homePageViewModel.EnsureLoggedInAndStartServices())
                                {
                                    await homePageViewModel.SetDashboardGridItems(loginCancelled: false);
                                    BindingContext = homePageViewModel;
                                }
                                else
                                {
                                    await Navigation.PushModalAsync(new LoginPage());
                                    BindingContext = homePageViewModel;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            await UserDialogs.Instance.AlertAsync(ex.ToString(), "Error", "OK");
                        }
                    }
                );
            }
            catch (Exception ex2)
            {
                UserDialogs.Instance.Alert(ex2.Message, "Unhandled Exception", "Ok");
            }

         }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, which keeps a logged-in user on this
            // page.
            if (homePageViewModel.LoggedIn)
            {
                return true;
            }
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

    }
}
