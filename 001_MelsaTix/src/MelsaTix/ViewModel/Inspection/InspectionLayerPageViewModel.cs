/*
 * Runs a gate page that comes before an inspection form: the user must open the most recent stored
 * inspection and sign before going on. The constructor stores the form, clears the static flag and
 * subscribes to a MessagingCenter message. Viewing the last inspection sets the static flag, and
 * when "ChangeValueOfLastPostTripRepairsVerified" arrives that flag is copied onto both this view
 * model and the form. The signature page's SignatureSaved event writes the signature bytes into
 * the form and builds a preview image. NextMethod checks both conditions on the form itself before
 * pushing ViewInspections with the same form.
 */
using System;
using DraviLin.Model;
using Xamarin.Forms;
using System.IO;
using System.Windows.Input;
using Acr.UserDialogs;
using System.Threading.Tasks;
using DraviLin.Services;
using System.Linq;
using Xamarin.Forms.Maps;
using MelsaTix.ViewPages.Inspections;
using MelsaTix.ViewPages.Signature_Pages;

namespace MelsaTix.ViewModel
{
    public class InspectionLayerPageViewModel : BaseViewModel
    {

        private Stream _SignatureStream;
        private ImageSource signatureImage;
        private bool lastPostTripRepairsVerified;
        private Inspection tripInspectionFormLocal;

        public Stream SignatureStream
        {
            get { return _SignatureStream; }
            set
            {
                if (value != _SignatureStream)
                {
                    _SignatureStream = value;
                    OnPropertyChanged("SignatureStream");
                }
            }
        }

        public string SignatureVerification { get; set; }

        public ImageSource SignatureImage
        {
            get { return signatureImage; }
            set
            {
                signatureImage = value;
                OnPropertyChanged("SignatureImage");
            }
        }

        public bool RequireLastTripVerification { get; set; }
        public bool LastPostTripRepairsVerified
        {
            get { return lastPostTripRepairsVerified; }
            set
            {
                if (value != lastPostTripRepairsVerified)
                {
                    lastPostTripRepairsVerified = value;
                    OnPropertyChanged("LastPostTripRepairsVerified");
                }
            }
        }
        public Inspection TripInspectionFormLocal
        {
            get { return tripInspectionFormLocal; }
            set
            {
                if (value != tripInspectionFormLocal)
                {
                    tripInspectionFormLocal = value;
                    OnPropertyChanged("TripInspectionFormLocal");
                }
            }
        }
        /// <summary>
        /// Static, so one value is shared by every instance. ViewLastPostInspectionMethod sets it
        /// and the message handler reads it.
        /// </summary>
        public static bool LastPostTripRepairsVerifiedLocal { get; set; }
        public bool CreateInspectionLocal { get; set; }

        public Inspection LastPostTrip { get; set; }

        public ICommand BackCommand { get; set; }

        public ICommand NextCommand { get; set; }
        public ICommand ViewLastPostInspectionButtonCommand { get; set; }
        public ICommand SignatureCommand { get; set; }

        public InspectionLayerPageViewModel(Inspection TripInspectionForm, bool CreateInspection)
        {
            this.TripInspectionFormLocal = TripInspectionForm;
            this.CreateInspectionLocal = CreateInspection;
            // Cleared on each construction, so a viewing that happened under an earlier instance
            // of this page does not count for this one.
            LastPostTripRepairsVerifiedLocal = false;
            GetPageReady();
            BackCommand = new Command(async () => { await BackMethod(); });
            NextCommand = new Command(async () => { await NextMethod(); });
            ViewLastPostInspectionButtonCommand = new Command(async () => { await ViewLastPostInspectionMethod(); });
            SignatureCommand = new Command(async () => { await GetSignature(); });
        }

        /// <summary>
        /// instead of subscribing for all events we subscribe ones and check if the current page has a pending request
        /// </summary>
        private void GetPageReady()
        {
            // The sender string is ignored. The handler acts only if the static flag is already
            // true, and then marks both the bound property and the form as verified. ValidatePage
            // reads the form's copy.
            MessagingCenter.Subscribe<string>(this, "ChangeValueOfLastPostTripRepairsVerified", (sender) =>
            {
                if (LastPostTripRepairsVerifiedLocal)
                {
                    // The assignment runs right to left: the form's flag is set to true first, and
                    // that value is then assigned to the bound property.
                    LastPostTripRepairsVerified = TripInspectionFormLocal.LastPostTripRepairsVerified = true;
                }
            });
        }

        private async Task BackMethod()
        {
            await Navigation.PopAsync();
        }

        private async Task ViewLastPostInspectionMethod()
        {
            var inspections = await InspectionService.Instance.getInspectionsAsync();
            // The last item of the service's list is treated as the previous inspection. If the
            // list is empty, null is passed on to ViewInspections.
            LastPostTrip = inspections.LastOrDefault();
            // False goes in the position where NextMethod passes the create flag.
            await Navigation.PushAsync(new ViewInspections(LastPostTrip, false));
            // Set only after the awaited push returns, so a push that throws leaves the flag
            // false.
            LastPostTripRepairsVerifiedLocal = true;
        }

        private async Task NextMethod()
        {
            if (ValidatePage())
            {
                // The same form object goes forward, along with the create flag given to the
                // constructor.
                await Navigation.PushAsync(new ViewInspections(TripInspectionFormLocal, CreateInspectionLocal));
            }
        }
        public async Task GetSignature()
        {
            var signaturePage = new SignaturePage();
            // The handler is attached before the modal push so the saved signature reaches this
            // form. FromStream takes a factory, so a new MemoryStream over the same bytes is made
            // each time the image loads.
            signaturePage.SignatureSaved += (o, e) =>
            {
                try
                {
                    TripInspectionFormLocal.Signature = e.Signature;
                    SignatureImage = ImageSource.FromStream(() => new MemoryStream(e.Signature));
                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.Alert(ex.ToString(), "Signature Error", "OK");
                }
            };
            await Navigation.PushModalAsync(signaturePage);
        }

        /// <summary>
        /// Verification is checked before the signature, so only the first failing message is
        /// shown. The method returns true only when both checks pass.
        /// </summary>
        private bool ValidatePage()
        {
            if (TripInspectionFormLocal.LastPostTripRepairsVerified == false)
            {
                UserDialogs.Instance.Alert("You need to view last post inspection", "Info.", "Ok");
                return false;
            }
            else if (TripInspectionFormLocal.Signature == null)
            {
                UserDialogs.Instance.Alert("Please tap the pencil and sign your name", "Info.", "Ok");
                return false;
            }
            return true;
        }
    }
}
