/*
 * Loads the compiled XAML and binds a new OrderManifestViewModel, leaving all behaviour to the
 * view model.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.ManifestPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderManifestViewPage : ContentPage
    {
        public OrderManifestViewPage()
        {
            InitializeComponent();
            BindingContext = new OrderManifestViewModel();
        }
    }
}
