/*
 * Verification page that passes the just-created contractor registration to a new
 * OTPVerificationPageViewModel, which becomes the binding context.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MelsaTix.Model;

namespace MelsaTix.ViewPages.SignUp
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class OTPVerificationPage
    {
        public OTPVerificationPage(NewContractorRegistration createdUserdata)
        {
            InitializeComponent();
            BindingContext = new OTPVerificationPageViewModel(createdUserdata);
        }
    }
}
