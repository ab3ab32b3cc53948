/*
 * Sign-up page bound to a new SignUpPageViewModel, with XAML compilation skipped.
 */
using MelsaTix.ViewModel;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.SignUp
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class SignUpPage
    {
        public SignUpPage()
        {
            InitializeComponent();
            BindingContext = new SignUpPageViewModel();
        }

        private void PasswordImageButton_Clicked(object sender, EventArgs e)
        {
            // Each tap flips the masking, so one button both reveals and hides the password. The
            // re-entry field below has its own independent toggle.
            Password.IsPassword = !Password.IsPassword;
        }

        private void RePasswordImageButton_Clicked(object sender, EventArgs e)
        {
            RePassword.IsPassword = !RePassword.IsPassword;
        }
    }
}
