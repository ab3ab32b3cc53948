/*
 * Order detail page bound to an OrderDetailPageViewModel for the given order. It sets up the
 * scanner on appearing and releases it on disappearing, rechecks an attachment the user is
 * returning from, and sends manual barcode entry to the view model. Unlike the delivery and pickup
 * pages, leaving this page saves nothing.
 */
using System;

using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderDetailPage : ContentPage
    {
        OrderDetailPageViewModel viewModel;
        String orderNumber = "";
        public OrderDetailPage(Order order)
        {
            try
            {
                InitializeComponent();
                orderNumber = order.OrderNumber;
                viewModel = new OrderDetailPageViewModel(order);
                BindingContext = viewModel;
            }
            catch (Exception e)
            {
                // Hides any loading indicator before showing the error. On failure viewModel stays
                // null, and the lifecycle handlers skip it.
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            viewModel?.ScannerSetup();

            if (viewModel?.ViewingDocument == true)
            {
                viewModel.CheckAttachmentForModifications();
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel?.ScannerRelease();
        }
        /// <summary>
        /// Greys the tapped button as visual feedback; the sender is cast to Button.
        /// </summary>
        private void AccpetButton_Clicked(object sender, EventArgs e)
        {
            (sender as Button).BackgroundColor = Color.LightGray;
        }
        private void Entry_Completed()
        {

        }
        void Entry_Completed_1(object sender, System.EventArgs e)
        {
            try
            {
                viewModel.ProcessManualScan();
            }
            catch (Exception ex)
            {
                // The full exception is logged under "Scan", and the alert shows the entered
                // barcode with the message.
                viewModel.Log("Scan", ex.ToString());
                UserDialogs.Instance.AlertAsync("Error processing scan: " + viewModel.ManualBarcode + Environment.NewLine + ex.Message, "OK");
            }
        }
    }
}
