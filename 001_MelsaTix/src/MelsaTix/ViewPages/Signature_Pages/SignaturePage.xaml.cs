/*
 * Modal page that captures a signature. Save turns a non-blank pad into PNG bytes, raises
 * SignatureSaved with them and closes the modal. Cancel closes the modal without raising the
 * event.
 */
using System;
using System.IO;
using Acr.UserDialogs;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.Signature_Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : ContentPage
    {
        public event EventHandler<SignatureEventArgs> SignatureSaved;

        public SignaturePage()
        {
            InitializeComponent();
        }

        public void SetSignatureLabel(string text)
        {
            SignatureLabel.Text = text;
        }

        private async void Save_Clicked(object sender, EventArgs e)
        {
            try
            {
                // A blank pad only shows an alert and keeps the page open, so SignatureSaved never
                // fires for an empty drawing.
                if (SignatureView.IsBlank)
                {
                    await UserDialogs.Instance.AlertAsync("Please sign before saving", "Signature", "OK");
                    return;
                }

                byte[] signature;
                using (Stream image = await SignatureView.GetImageStreamAsync(SignatureImageFormat.Png))
                using (MemoryStream bytes = new MemoryStream())
                {
                    await image.CopyToAsync(bytes);
                    signature = bytes.ToArray();
                }

                // The event fires before the modal is popped, so handlers run while this page is
                // still on the modal stack. A handler that throws stops the pop.
                SignatureSaved?.Invoke(this, new SignatureEventArgs(signature));
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                // Any failure, whether in capturing, in a handler or in closing, is shown as an
                // alert with the exception message.
                await UserDialogs.Instance.AlertAsync(ex.Message, "Signature Error", "OK");
            }
        }

        private async void Cancel_Clicked(object sender, EventArgs e)
        {
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
