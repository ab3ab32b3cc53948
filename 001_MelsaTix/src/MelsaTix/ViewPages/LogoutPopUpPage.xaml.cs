/*
 * Popup page that builds its markup and binds it to a fresh LogoutPageViewModel.
 */
using Rg.Plugins.Popup.Pages;
using MelsaTix.ViewModel;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages
{ 
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LogoutPopUpPage : PopupPage
	{
		public LogoutPopUpPage ()
		{
			InitializeComponent ();
			BindingContext = new LogoutPageViewModel();
		}
	}
}
