/*
 * Popup that loads its XAML and binds it to a new OrderAcceptAllPromptPageViewModel, which carries
 * all of its behaviour.
 */
using Rg.Plugins.Popup.Pages;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderAcceptAllPromptPage : PopupPage
    {
        public OrderAcceptAllPromptPage()
        {
            InitializeComponent();
            BindingContext = new OrderAcceptAllPromptPageViewModel();
        }
    }
}
