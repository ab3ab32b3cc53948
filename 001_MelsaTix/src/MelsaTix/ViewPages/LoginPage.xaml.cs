/*
 * Shows the login page and reports any failure while building it in an alert. Its back-button
 * override returns false, which leaves the press unhandled so the default platform behaviour
 * applies.
 */
using MelsaTix.Services;
using MelsaTix.ViewModel;
using System;
using Xamarin.Forms;
using Acr.UserDialogs;
using MelsaTix.Model;

namespace MelsaTix.ViewPages
{
    public partial class LoginPage
    {


        public LoginPage()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e2)
            {
                UserDialogs.Instance.Alert(e2.Message, "Unhandeled Exception", "Ok");
            }

            
        }
        protected override bool OnBackButtonPressed()
        {
            return false;
        }


    }
}
