/*
 * Builds the page from its markup and binds it to a new SendMessageToDispatchPageViewModel. Any
 * exception during that setup is caught and shown to the user in an alert, so construction does
 * not fail.
 */
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;

using MelsaTix.Model;
using MelsaTix.ViewModel;
using MelsaTix.ViewModel.Deprecated;

namespace MelsaTix.ViewPages
{
    public partial class SendMessageToDispatchPage : ContentPage
    {
        
        public SendMessageToDispatchPage()
        {
            try
            {
                InitializeComponent();

                BindingContext = new SendMessageToDispatchPageViewModel();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Unhandled Exception", "Ok");
            }
        }
    }

   
    
}
