using System;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using MelsaTix.ViewPages.ZenmeTiaPages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZenmeTiaViewPage : ContentPage
    {
        private ZenmetiaViewModel viewModel;

        public ZenmeTiaViewPage()
        {
            try
            {
                InitializeComponent();
                viewModel = new ZenmetiaViewModel();
                BindingContext = viewModel;
            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "Zenmetia Exception", "Ok");
            }
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var listview = (ListView)sender;
            listview.SelectedItem = null;

        }
        void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            viewModel?.FilterVehicleTypeFunction();
        }
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            OrderBidLineDisplay someOl = e.Item as OrderBidLineDisplay;

            someOl.BidMade += (object o, EventArgs e1) =>
            {
                    Device.BeginInvokeOnMainThread(
                        async () =>
                        {
                            await viewModel.RefreshZenmetia();
                        });
            };

            viewModel.StopTimer();

            OrderBidPage myORderBidPage = new OrderBidPage(someOl);
            Navigation.PushAsync(myORderBidPage);
        }
        private async void ListView_Refreshing(object sender, EventArgs e)
        {
            var some = sender as ListView;
            await viewModel.RefreshZenmetia();
            some.EndRefresh();          
        }

        protected override void OnDisappearing()
        {
            viewModel?.StopTimer();
        }
        protected override void OnAppearing()
        {
            if (viewModel != null)
            {
                viewModel.StartTimer();
            }
        }
    }
}
