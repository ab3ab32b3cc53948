/*
 * Shows the open-order list through its own OpenOrderPageViewModel, which it creates and binds in
 * the constructor. Any error during construction appears as an alert instead of propagating. Its
 * two IManifestPage refresh methods pass DownloadIfNeeded or DonwnloadNone to GetManifest. Scanner
 * handling is set up when the page appears and released when it disappears.
 */
using System;
using System.Threading.Tasks;
using MelsaTix.CustomControl;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OpenOrderPage : ContentPage, IManifestPage
    {
        private OpenOrderPageViewModel viewModel;

        public OpenOrderPage()
        {
            try
            {
                InitializeComponent();
                this.viewModel = new OpenOrderPageViewModel();
                this.BindingContext = viewModel;
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "OpenOrderPage.Init", "OK");
            }

        }

        public async Task RefreshManifest()
        {
            await viewModel.GetManifest(ManifestDownLoadTask.DownloadIfNeeded);
        }


        public async Task RefreshManifestStatusChange()
        {
            await viewModel.GetManifest(ManifestDownLoadTask.DonwnloadNone);
        }


        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        protected override void OnDisappearing()
        {
            viewModel.ScannerRelease();
        }

        protected override void OnAppearing()
        {
            viewModel.ScannerSetup();
        }


    }
}
