/*
 * Shows one location manifest item through a view model bound as the page's context, and ties that
 * view model's scanner to whether the page is visible.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Order_Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationManifestItemPage : ContentPage
    {
        MelsaTix.ViewModel.LocationManifestItemViewModel viewModel;

		public LocationManifestItemPage (DraviLin.Model.LocationManifestItem item)
		{
			InitializeComponent();

            viewModel = new ViewModel.LocationManifestItemViewModel(item);
            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.ScannerSetup();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with ScannerSetup, so each time the page appears its setup is released again
            // when the page leaves view.
            viewModel.ScannerRelease();
        }
    }
}
