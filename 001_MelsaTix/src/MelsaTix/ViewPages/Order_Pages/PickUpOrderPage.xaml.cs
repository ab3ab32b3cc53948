/*
 * Pickup page for one order, driven by a PickUpOrderPageViewModel. It follows the same scanner
 * lifecycle as the other order pages and saves the pickup request when it disappears. When the
 * hardware back button is pressed it stores the page state to the model. It adds a photo thumbnail
 * for each "NewImageAddedAtPickup" message.
 */
using System;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class PickUpOrderPage : Xamarin.Forms.ContentPage
    {
        PickUpOrderPageViewModel viewModel;
        public PickUpOrderPage(Order order)
        {
            try
            {
                InitializeComponent();
                BindingContext = viewModel = new PickUpOrderPageViewModel(order);
                AddnextImage();

            }
            catch(Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");
            }
        }
        /// <summary>
        /// Back navigation always goes ahead: a failure in storeToModelPickup is only alerted, and
        /// the base result is returned either way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try { 

                (this.BindingContext as PickUpOrderPageViewModel).storeToModelPickup();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");

            }
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // viewModel is null if the constructor failed, in which case scanner setup is skipped.
            if (viewModel != null)
            {
                viewModel.ScannerSetup();
            }
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            if (viewModel != null)
            {
                viewModel.ScannerRelease();
                // The scanner is released before the awaited save; as an async void override, the
                // page's caller does not wait for the save.
                await viewModel.SavePickupRequest();
            }
        }
        void Entry_Completed(object sender, System.EventArgs e)
        {
            try
            {
                viewModel.ProcessManualScan();
            }
            catch (Exception ex)
            {
                viewModel.Log("SCAN", ex.ToString());
                UserDialogs.Instance.AlertAsync("Error scanning: " + viewModel.ManualBarcode + Environment.NewLine + ex.Message, "OK");
            }
        }

        public void AddnextImage()
        {
            // Uses a message name different from the delivery page's, so each page reacts only to
            // its own photo events. The thumbnail source is read from ClickedImageSource when the
            // message arrives.
            MessagingCenter.Subscribe<string>(this, "NewImageAddedAtPickup", delegate (string s)
            {
                var image = new Image
                {
                    Source = viewModel.ClickedImageSource,
                    HeightRequest = 60,
                    WidthRequest = 40,
                    BackgroundColor = Color.Black
                };
                Device.BeginInvokeOnMainThread(() =>
                {
                    OptionalPhotosSL.Children.Add(image);
                });

            });
        }
    }
}
