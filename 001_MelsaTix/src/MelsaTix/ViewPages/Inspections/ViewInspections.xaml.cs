/*
 * Binds one inspection's view model and broadcasts a notice each time the page leaves the screen.
 */
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Inspections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewInspections : ContentPage
    {
        ViewInspectionsViewModel viewInspectionsViewModel;
        public ViewInspections(Inspection inspection, bool CreateInspection)
        {
            InitializeComponent();
            BindingContext = viewInspectionsViewModel = new ViewInspectionsViewModel(inspection, CreateInspection);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Fires on every disappearance, including when another page is pushed on top;
            // listeners need sender type string and this exact message name.
            MessagingCenter.Send<string>("Notify", "ChangeValueOfLastPostTripRepairsVerified");
        }
    }
}
