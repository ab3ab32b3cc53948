/*
 * Shows the no-delivery screen for one order and appends a small thumbnail to the optional photos
 * list for each image source string announced through MessagingCenter.
 */
using System;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Order_Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderNonDeliverPage : ContentPage
    {
        private OrderNoDeliveryViewModel viewModel;
        public OrderNonDeliverPage(Order order)
        {
            InitializeComponent();

            // If the view model constructor throws, the exception text is shown in an alert and
            // the page keeps no binding context.
            try
            {
                viewModel = new OrderNoDeliveryViewModel(order);
                BindingContext = viewModel;
            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.ToString(), "error","OK");
            }

            MessagingCenter.Subscribe<String>(this, "NewImageAddedAtNoDelivery", (s) =>
            {
                Image image = new Image() { Source = s, HeightRequest = 60, WidthRequest = 40, BackgroundColor = Color.Black };
                // Adding to the layout is moved to the UI thread because the thread the message
                // arrives on is not known here.
                Device.BeginInvokeOnMainThread(()=> {
                    OptionalPhotosSL.Children.Add(image);
                    }
                );
            });

        }
    }
}
