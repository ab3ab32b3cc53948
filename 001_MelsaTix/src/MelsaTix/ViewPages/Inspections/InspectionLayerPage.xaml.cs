/*
 * Builds the page from its compiled XAML and hands all behaviour to an
 * InspectionLayerPageViewModel created from the passed inspection and create flag.
 */
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Inspections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InspectionLayerPage : ContentPage
    {
        bool CreateInspectionTemp;
        Inspection TripInspectionFormTemp;
        public InspectionLayerPage(Inspection TripInspectionForm, bool CreateInspection)
        {
            InitializeComponent();
            
            // The view model receives both constructor arguments unchanged, and the page keeps no
            // reference to it.
            BindingContext = new InspectionLayerPageViewModel(TripInspectionForm, CreateInspection);

        }

        protected override void OnAppearing()
        {
        }
    }
}
