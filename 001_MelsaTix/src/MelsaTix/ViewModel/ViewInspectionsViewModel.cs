/*
 * Backs the inspection page in two modes: filling in a new pre-trip or post-trip inspection, or
 * showing an existing one read-only. The constructor copies the Inspection into display properties
 * and calls SetInspection to pick which sections are shown and which inputs are enabled.
 * SignatureCommand collects a signature on a modal page and stores its bytes on the inspection.
 * CompleteCommand writes the edited odometer and repairs flag back, validates, saves through
 * InspectionService, refreshes the home dashboard and returns to the root page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Acr.UserDialogs;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Signature_Pages;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class ViewInspectionsViewModel : BaseViewModel
    {
        /// <summary>
        /// Points at the most recently constructed view model; each construction overwrites it.
        /// </summary>
        public static ViewInspectionsViewModel Instance { get; set; }
        /// <summary>
        /// Setting this backing property directly raises no change notification; only StackColor
        /// does.
        /// </summary>
        public Color _StackColor { get; set; }
        public Color StackColor
        {
            get
            {
                return _StackColor;
            }
            set
            {
                if (value != _StackColor)
                {
                    _StackColor = value;
                    OnPropertyChanged(nameof(StackColor));
                }
            }
        }

        /// <summary>
        /// Starts as Complete; CompleteMethod switches it to Working once validation passes and
        /// before the save.
        /// </summary>
        private string completeLabel = "Complete";
        public string CompleteLabel
        {
            get
            {
                return completeLabel;
            }
            set
            {
                if (value != completeLabel)
                {
                    completeLabel = value;
                    OnPropertyChanged(nameof(CompleteLabel));
                }
            }
        }

        private Stream _SignatureStream;
        public Stream SignatureStream
        {
            get
            {
                return _SignatureStream;
            }
            set
            {
                if (value != _SignatureStream)
                {
                    _SignatureStream = value;
                    OnPropertyChanged(nameof(SignatureStream));
                }
            }
        }

        private ImageSource signatureImage;

        /// <summary>
        /// Raises a change on every set, even for the same value; each signature load assigns a new
        /// ImageSource.
        /// </summary>
        public ImageSource SignatureImage
        {
            get { return signatureImage; }
            set 
            { 
                signatureImage = value;
                OnPropertyChanged(nameof(SignatureImage));
            }
        }

        private List<InspectionDetailItem> inspectionDetailItemList;
        public List<InspectionDetailItem> InspectionDetailItemList
        {
            get
            { return inspectionDetailItemList; }
            set
            {
                if (value != inspectionDetailItemList)
                {
                    inspectionDetailItemList = value;
                    OnPropertyChanged(nameof(InspectionDetailItemList));
                }
            }
        }

        bool lastPostTripRepairsVerified = false;
        /// <summary>
        /// Starts from the inspection's own flag and is copied back into it by CompleteMethod.
        /// </summary>
        public bool LastPostTripRepairsVerified
        {
            get
            {
                return lastPostTripRepairsVerified;
            }
            set
            {
                if (value != lastPostTripRepairsVerified)
                {
                    lastPostTripRepairsVerified = value;
                    OnPropertyChanged(nameof(LastPostTripRepairsVerified));
                }
            }
        }

        /// <summary>
        /// These plain auto-properties raise no change notification, so later changes would not
        /// reach a bound view; SetInspection fills them during construction.
        /// </summary>
        public bool SignatureStack { get; set; } = true;
        public List<InspectionDetailItem> InspectionDetailItems { get; set; }

        public bool LastPostTripStack { get; set; } = true;

        public string TripStatus { get; set; }
        public string VehicleId { get; set; }
        public string VINLast6 { get; set; }
        public string MakeModel { get; set; }
        public DateTime TimeStamp { get; set; }
        public InspectionType InspectionType { get; set; }
        public string SignatureVerification { get; set; }
        public byte[] Signature { get; set; }
        public string Odometer { get; set; }
        public bool Downloaded { get; set; }
        public string ErrorMessage { get; set; }
        public byte[] LastPostTripReviewedSignature { get; set; }
        public Inspection CurrentInspectionData { get; set; }
        public bool OdometerEntryEnabled { get; set; } = true;
        public bool LastPostTripRepairsVerifiedEnabled{ get; set; } = true;
        public bool ListViewEnabled { get; set; } = true;
        public bool SignatureBtnVisible { get; set; } = true;
        public bool SignatureImageVisible { get; set; } = true;
        public bool OkBtnVisible { get; set; }
        public bool IsCreateInspection { get; set; }
        public System.Windows.Input.ICommand OkCommand { get; set; }
        public System.Windows.Input.ICommand SignatureCommand { get; set; }
        public System.Windows.Input.ICommand CompleteCommand { get; set; }
        public System.Windows.Input.ICommand ViewInspectionListCommand { get; set; }

        /// <summary>
        /// Constructor method.
        /// </summary>
        /// <param name="inspection"></param>
        /// <param name="CreateInspection">If <c>false</c>, then this page is used to view selected existing inspection.</param>
        public ViewInspectionsViewModel(Inspection inspection, bool CreateInspection)
        {
            // InspectionType and IsCreateInspection are set before SetInspection because it
            // branches on both.
            InspectionType = inspection.InspectionType;
            CurrentInspectionData = inspection;
            IsCreateInspection = CreateInspection;
            LastPostTripRepairsVerified = CurrentInspectionData.LastPostTripRepairsVerified;

            SetInspection();

            if (CurrentInspectionData != null)
            {
                // Assigns the inspection's own list object, not a copy.
                InspectionDetailItemList = CurrentInspectionData.InspectionDetailItems;
            }
            Instance = this;
            #region Command Method
            SignatureCommand = new Command(async () =>
            {
                await GetSignature();
            });
            OkCommand = new Command(async () =>
            {
                await GoBackMethod();
            });
            CompleteCommand = new Command(async () =>
            {
                await CompleteMethod();
            });
            ViewInspectionListCommand = new Command(async (object obj) =>
            {
                await ViewInspectionListMethod(obj);
            });
            #endregion
        }
        /// <summary>
        /// Sets the inspection.
        /// </summary>

        private void SetInspection()
        {
            // In create mode, PreTrip hides the signature section and shows the last post-trip
            // section, and PostTrip does the reverse; any other type keeps both shown.
            if (IsCreateInspection)
            {
                switch (InspectionType)
                {
                    case InspectionType.PreTrip:
                        SignatureStack = false;
                        LastPostTripStack = true;
                        break;
                    case InspectionType.PostTrip:
                        SignatureStack = true;
                        LastPostTripStack = false;
                        break;
                }
            }
            else
            {
                // View mode disables the odometer, list and repairs-verified inputs, hides the
                // signature button and shows the OK button; SignatureStack keeps its default of
                // shown.
                OdometerEntryEnabled = false;
                ListViewEnabled = false;
                SignatureBtnVisible = false;
                LastPostTripRepairsVerifiedEnabled = false;
                OkBtnVisible = true;
                switch (InspectionType)
                {
                    case InspectionType.PreTrip:
                        LastPostTripStack = true;
                        break;
                    case InspectionType.PostTrip:
                        LastPostTripStack = false;
                        break;
                }
            }

            VehicleId = CurrentInspectionData.VehicleId;
            // Reads like "PostTrip Inspection: " followed by month/day and 24-hour time; the slash
            // follows the current culture's date separator.
            TripStatus = $"{CurrentInspectionData.InspectionType} Inspection: {CurrentInspectionData.TimeStamp.ToString("MM/dd HH:mm")}";
            TimeStamp = CurrentInspectionData.TimeStamp;
            Odometer = CurrentInspectionData.Odometer;
            SignatureVerification = CurrentInspectionData.SignatureVerification;
            MakeModel = CurrentInspectionData.MakeModel;

            // The inspection's own signature wins. The last post-trip reviewed signature is shown
            // only when that is null, and with neither the image stays unset.
            if (CurrentInspectionData.Signature != null)
            {
                // The factory opens a fresh MemoryStream over the byte array each time the image
                // is loaded.
                SignatureImage = ImageSource.FromStream(() => new MemoryStream(CurrentInspectionData.Signature));
            }
            else if (CurrentInspectionData.Signature == null && CurrentInspectionData.LastPostTripReviewedSignature != null)
            {
                SignatureImage = ImageSource.FromStream(() => new MemoryStream(CurrentInspectionData.LastPostTripReviewedSignature));
            }
        }

        #region Method
        private async System.Threading.Tasks.Task GoBackMethod()
        {
            await Navigation.PopAsync();
        }

        private async System.Threading.Tasks.Task CompleteMethod()
        {
            try
            {
                // Copied before validation because ValidatePage checks the inspection, not these
                // view-model properties.
                CurrentInspectionData.Odometer = Odometer;
                CurrentInspectionData.LastPostTripRepairsVerified = LastPostTripRepairsVerified;
                // CanSetInprogress runs only if the page validates, because of short-circuit
                // evaluation.
                if (ValidatePage() && CurrentInspectionData.CanSetInprogress())
                {
                    CompleteLabel = "Working";
                    // The save, dashboard refresh and PopToRootAsync run in order; a throw at any
                    // step skips the rest and shows the message in an alert.
                    await InspectionService.Instance.SaveNewInspection(CurrentInspectionData);
                    await HomePage.HomePageViewModel.ResetDashboardGridItems();
                    await Navigation.PopToRootAsync();
                }
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, "Inspection Error", "OK");
            }
        }

        private async System.Threading.Tasks.Task ViewInspectionListMethod(object obj)
        {
        }
        #endregion

        #region Signature Method
        public async System.Threading.Tasks.Task GetSignature()
        {
            var signaturePage = new SignaturePage();
            // Each save replaces the inspection's signature bytes and rebuilds the image;
            // exceptions inside the handler are discarded.
            signaturePage.SignatureSaved += (o, e) =>
            {
                try
                {
                    CurrentInspectionData.Signature = e.Signature;
                    SignatureImage = ImageSource.FromStream(() => new MemoryStream(e.Signature));
                }
                catch (Exception)
                {
                }
            };
            // A new page is pushed per call, with the handler attached before the push.
            await Navigation.PushModalAsync(signaturePage);
        }
        #endregion

        private bool ValidatePage()
        {
            // Checks run in order and stop at the first failure, whose alert is shown without
            // waiting; a null or empty odometer fails first.
            if (string.IsNullOrEmpty(CurrentInspectionData.Odometer))
            {
                UserDialogs.Instance.Alert("Please enter your odometer miles", "Info.", "Ok");
                return false;
            }

            // Only post-trip inspections require a signature; pre-trip ones pass without one.
            if (CurrentInspectionData.InspectionType == InspectionType.PostTrip && CurrentInspectionData.Signature == null)
            {
                UserDialogs.Instance.Alert("Please tap the pencil and sign your name", "Info.", "Ok");
                return false;
            }

            return true;
        }

    }
}
