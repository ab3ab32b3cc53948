/*
 * Loads the compiled XAML and binds a new BaseManifestViewModel, so the page itself holds no logic
 * or state.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.ManifestPages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseManifestViewPage : ContentPage {
        public BaseManifestViewPage() {
            InitializeComponent();
            BindingContext = new BaseManifestViewModel();
        }
    }
}
