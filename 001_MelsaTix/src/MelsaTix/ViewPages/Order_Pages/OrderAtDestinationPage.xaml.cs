/*
 * Delivery page for one order at its destination, with the work done by an
 * OrderAtDestinationViewModel. The scanner follows the page's visibility: it is set up on
 * appearing, and on disappearing it is released and the delivery request is saved. Each finished
 * signature stroke is passed to the view model as a PNG stream, and manual barcode entry is
 * forwarded to it. A thumbnail is added to OptionalPhotosSL each time a "NewImageAdded" message
 * arrives.
 */
using System;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderAtDestinationPage : ContentPage
    {
        OrderAtDestinationViewModel objOrderAtDestinationViewModel;
        String orderNumber;
        public OrderAtDestinationPage(Order order)
        {
            try
            {
                InitializeComponent();
                orderNumber = order.OrderNumber;
                // If InitializeComponent or the view model constructor throws, the error is
                // alerted and the field stays null, so the lifecycle handlers below check for
                // null.
                BindingContext = objOrderAtDestinationViewModel = new OrderAtDestinationViewModel(order);
                AddnextImage();
            }
            catch(Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");
            }
        }

        /// <summary>
        /// Runs after every stroke and replaces SignatureStream with a PNG of the whole pad, so the
        /// view model always holds the latest signature.
        /// </summary>
        async void SignaturePadView_Handle_StrokeCompletedAsync(object sender, EventArgs e)
        {
            objOrderAtDestinationViewModel.SignatureStream = await (sender as SignaturePad.Forms.SignaturePadView).GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            objOrderAtDestinationViewModel?.ScannerSetup();

            // Only when the page returns from viewing an attachment does the view model check that
            // attachment for modifications.
            if (objOrderAtDestinationViewModel?.ViewingDocument == true)
            {
                objOrderAtDestinationViewModel.CheckAttachmentForModifications();
            }
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            if (objOrderAtDestinationViewModel == null)
            {
                return;
            }
            objOrderAtDestinationViewModel.ScannerRelease();
            // The scanner is released before the save starts; because the method is async void,
            // the caller does not wait for the save to finish.
            await objOrderAtDestinationViewModel.SaveDeliveryRequest();
        }
        void Entry_Completed(object sender, System.EventArgs e)
        {
            try
            {
                objOrderAtDestinationViewModel.ProcessManualScan();
            }
            catch (Exception ex)
            {
                objOrderAtDestinationViewModel.Log("SCAN", ex.ToString());
                // The alert repeats the barcode text that failed so the user can see what was
                // entered.
                UserDialogs.Instance.AlertAsync("Error scanning: " + objOrderAtDestinationViewModel.ManualBarcode + Environment.NewLine + ex.Message, "OK");
            }
        }
        public void AddnextImage()
        {

            // Subscribes with this page as the subscriber and ignores the message payload. The
            // image source is read from ClickedImageSource when the message arrives, so the view
            // model must set it before sending.
            MessagingCenter.Subscribe<string>(this, "NewImageAdded", delegate (string s)
            {
                var image = new Image
                {
                    Source = objOrderAtDestinationViewModel.ClickedImageSource,
                    HeightRequest = 60,
                    WidthRequest = 40,
                    BackgroundColor = Color.Black
                };
                // Only adding the image to the layout is moved to the main thread, because the
                // message may arrive on another thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OptionalPhotosSL.Children.Add(image);
                });
            });
        }
    }
}
