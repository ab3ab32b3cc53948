/*
 * Lists bid lines and controls a view-model timer that runs only while the page is showing. The
 * timer starts on appearing and stops on disappearing or when a line is tapped. Tapping a line
 * hooks its BidMade event to a main-thread refresh and then opens OrderBidPage for that line.
 * Pull-to-refresh reloads the list before ending the spinner, and the picker reapplies the
 * vehicle-type filter.
 */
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
            // Clearing the selection at once leaves no row highlighted and lets the same row be
            // selected again.
            listview.SelectedItem = null;

        }
        void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            viewModel?.FilterVehicleTypeFunction();
        }
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            OrderBidLineDisplay bidLine = e.Item as OrderBidLineDisplay;

            bidLine.BidMade += (object o, EventArgs e1) =>
            {
                    Device.BeginInvokeOnMainThread(
                        async () =>
                        {
                            await viewModel.RefreshZenmetia();
                        });
            };

            viewModel.StopTimer();

            OrderBidPage orderBidPage = new OrderBidPage(bidLine);
            Navigation.PushAsync(orderBidPage);
        }
        private async void ListView_Refreshing(object sender, EventArgs e)
        {
            var listView = sender as ListView;
            await viewModel.RefreshZenmetia();
            // EndRefresh is called only after the reload completes, so the refresh indicator stays
            // visible while the data loads.
            listView.EndRefresh();          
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
