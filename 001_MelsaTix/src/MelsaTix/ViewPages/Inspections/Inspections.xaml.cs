/*
 * Loads the compiled XAML and binds a fresh InspectionsViewModel, so each page instance starts
 * with its own view model.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Inspections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Inspections : ContentPage
    {
        public Inspections()
        {
            InitializeComponent();
            BindingContext = new InspectionsViewModel();
        }
    }
}
