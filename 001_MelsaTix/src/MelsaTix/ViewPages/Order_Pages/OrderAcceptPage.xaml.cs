/*
 * Shows one order for acceptance. Its XAML is bound to an OrderAcceptPageViewModel built from that
 * order, and on iOS the content is kept inside the safe area so the notch and home indicator do
 * not cover it.
 */
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderAcceptPage : ContentPage
    {
        public OrderAcceptPage (Order order)
        {
            InitializeComponent();
            BindingContext = new OrderAcceptPageViewModel(order);
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }
    }
}
