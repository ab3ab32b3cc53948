/*
 * Master page whose binding context is set before InitializeComponent, so XAML bindings resolve
 * against OrderMasterPageViewModel as they load.
 */
using DraviLin.Model;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderMasterPage : ContentPage
    {
        public OrderMasterPage()
        {
            BindingContext = new ViewModel.OrderMasterPageViewModel();
            InitializeComponent();
        }
    }
}
