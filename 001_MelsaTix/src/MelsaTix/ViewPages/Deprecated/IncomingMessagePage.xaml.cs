/*
 * Builds the compiled XAML layout, then binds it to a new MessagesPageViewModel; back presses keep
 * the default handling.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MelsaTix.ViewModel;
using Acr.UserDialogs;
using System.Runtime;

namespace MelsaTix.ViewPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncomingMessagePage : ContentPage
    {
        public IncomingMessagePage()
        {
            InitializeComponent();
            // Each page instance gets its own view model instance.
            this.BindingContext = new MessagesPageViewModel();
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }
    }
}
