/*
 * Messaging page with two tabs, outgoing and incoming, of which exactly one is shown at a time.
 * Each tab button calls a helper that sets the header backgrounds, button text and underline
 * colours from two fixed colour sets, then toggles which content stack is visible. The outgoing
 * tab is selected on construction.
 */
using MelsaTix.ViewModel;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagingPage : ContentPage
    {

        private MessagingPageViewModel viewModel = new MessagingPageViewModel();
        /// <summary>
        /// The enabled and disabled sets are inverses. A selected tab gets a #1a5280 background
        /// with white text and underline; an unselected tab gets a white background with #1a5280
        /// text and underline.
        /// </summary>
        Color EnableStackColor = Color.FromHex("#1a5280");
        Color EnableButtonTextColor = Color.FromHex("#ffffff");
        Color EnableBoxviewColor = Color.FromHex("#ffffff");

        Color DisableStackColor = Color.FromHex("#ffffff");
        Color DisableButtonTextColor = Color.FromHex("#1a5280");
        Color DisableBoxviewColor = Color.FromHex("#1a5280");

        public MessagingPage()
        {
            InitializeComponent();
            BindingContext = viewModel;
            enableOutgoing();

        }
        private void enableOutgoing()
        {
            OutgoingStackView.BackgroundColor = EnableStackColor;
            IncomingStackView.BackgroundColor = DisableStackColor;

            OutgoingButton.TextColor = EnableButtonTextColor;
            IncomingButton.TextColor = DisableButtonTextColor;

            OutgoingBoxView.Color = EnableBoxviewColor;
            IncomingBoxView.Color = DisableBoxviewColor;

            OutgoingStack.IsVisible = true;
            IncomingStack.IsVisible = false;
        }

        /// <summary>
        /// Mirror image of enableOutgoing. Any tab element added later must be set in both helpers,
        /// or the two tabs will drift out of step.
        /// </summary>
        private void enableIncoming()
        {

            OutgoingStackView.BackgroundColor = DisableStackColor;
            IncomingStackView.BackgroundColor = EnableStackColor;

            OutgoingButton.TextColor = DisableButtonTextColor;
            IncomingButton.TextColor = EnableButtonTextColor;

            OutgoingBoxView.Color = DisableBoxviewColor;
            IncomingBoxView.Color = EnableBoxviewColor;

            OutgoingStack.IsVisible = false;
            IncomingStack.IsVisible = true;
        }

        private void OutgoingButton_Clicked(object sender, EventArgs e)
        {
            enableOutgoing();

        }

        private void IncomingButton_Clicked(object sender, EventArgs e)
        {
            enableIncoming();

        }

    }
}
