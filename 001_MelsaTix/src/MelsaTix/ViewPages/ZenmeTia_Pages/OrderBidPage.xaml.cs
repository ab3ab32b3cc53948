/*
 * Shows one order bid: the constructor builds an OrderBidPageViewModel from the passed
 * OrderBidLineDisplay and binds the page to it.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.ZenmeTiaPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderBidPage : ContentPage
    {
        public OrderBidPage(OrderBidLineDisplay orderBid)
        {
            InitializeComponent();
            BindingContext = new OrderBidPageViewModel(orderBid);
        }
    }
}
