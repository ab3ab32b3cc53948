/*
 * Lists stored inspections and starts the next pre-trip or post-trip inspection. On construction
 * it loads the list, picks the next type from the last inspection's type, sets the button label
 * and starts downloading a blank form of that type without awaiting it. The start command later
 * takes that download's result, stamps it with the type and a link to a preceding pre-trip, and
 * pushes either InspectionLayerPage or ViewInspections. Tapping a list item opens that stored
 * inspection with the create flag false.
 */
using System;
using DraviLin.Model;
using Xamarin.Forms;
using MelsaTix.ViewPages.Inspections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraviLin.Services;
using System.Windows.Input;
using System.Linq;
using Acr.UserDialogs;

namespace MelsaTix.ViewModel
{
    public class InspectionsViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the form download started in GetStartedAsync. It stays null until the inspection
        /// list has loaded, so the start command does nothing before then. It is replaced by a
        /// fresh download after a failure.
        /// </summary>
        private Task<Inspection> inspectionDownloadTask;
        private Inspection lastInspection;

        /// <summary>
        /// Gets or sets the inspections.
        /// </summary>
        /// <value>The inspections.</value>
        private List<Inspection> inspectionsList;
        public List<Inspection> InspectionsList
        {
            get
            {
                return inspectionsList;
            }
            set
            {
                if (value != inspectionsList)
                {
                    inspectionsList = value;
                    OnPropertyChanged("InspectionsList");
                }
            }
        }

        private string tripStartButton;

        public string TripStartButton
        {
            get { return tripStartButton; }
            set
            {
                if (value != tripStartButton)
                {
                    tripStartButton = value;
                    OnPropertyChanged("TripStartButton");
                }
            }
        }
        Command _InspectionsListItemClickCommand;

        public Command InspectionsListItemClickCommand
        {
            // Created on the first get and reused after that.
            get { return _InspectionsListItemClickCommand ?? (_InspectionsListItemClickCommand = new Command(InspectionsListItemClickMethodAsync)); }
        }

        public string DeclarationText { get; set; }

        public bool CreateInspection { get; set; }

        public InspectionType TripInspectionFormType { get; set; }

        public Inspection SelectedInspection { get; set; }

        public ICommand StartTripCommand { get; set; }
        public ICommand BackCommand { get; set; }

        public InspectionsViewModel()
        {
            SelectedInspection = new Inspection();

            // An async void call that is not awaited: the constructor returns before the list has
            // loaded.
            GetStartedAsync();

            StartTripCommand = new Command(async () => { await TripCommandMethodAsync(); });
            BackCommand = new Command(async (obj) => { await BackMethodAsync(); });
        }

        private async void GetStartedAsync()
        {
            // The empty list gives bindings a list to show while the service call runs.
            InspectionsList = new List<Inspection>();
            InspectionsList = await InspectionService.Instance.getInspectionsAsync();
            lastInspection = InspectionsList.LastOrDefault();

            // Example: if the last inspection is PreTrip, the next one is PostTrip. If the last is
            // PostTrip, or there are no inspections, the next one is PreTrip.
            if (lastInspection != null && lastInspection.InspectionType == InspectionType.PreTrip)
            {
                TripInspectionFormType = InspectionType.PostTrip;
                TripStartButton = "Start Post Trip";
            }
            else
            {
                TripInspectionFormType = InspectionType.PreTrip;
                TripStartButton = "Start Pre Trip";
            }

            // Started but not awaited, so the download runs while the user looks at the list.
            // TripCommandMethodAsync consumes it.
            inspectionDownloadTask = InspectionService.Instance.WSGetInspectionFormAsync(TripInspectionFormType);
        }

        private async Task TripCommandMethodAsync()
        {
            Inspection inspectionForCurrentEntry = null;
            // Returns silently if the tap comes before GetStartedAsync has reached the download.
            if (inspectionDownloadTask == null)
            {
                return;
            }

            //// when downloaded page and button click happns together
            //// or if there is an error pre downloading the inspection
            //// or there is no network connection
            try
            {
                // If the task has faulted, Result throws here. If it is still running, the Result
                // read inside the continuation throws instead, and the await rethrows it. Either
                // way control lands in the catch.
                if (inspectionDownloadTask.IsCompleted)
                {
                    inspectionForCurrentEntry = inspectionDownloadTask.Result;
                }
                else
                {
                    await inspectionDownloadTask.ContinueWith(x =>
                    {
                        inspectionForCurrentEntry = x.Result;
                    });
                }
            }
            catch (Exception)
            {
                // if error ::: rerun the download for the next attempt and show error
                inspectionDownloadTask = InspectionService.Instance.WSGetInspectionFormAsync(TripInspectionFormType);
                // The failed download is replaced so the next tap retries.
                // inspectionForCurrentEntry stays null, so no navigation follows.
                var msg = "Could not download inspection form.  Check your network connection and try again";
                UserDialogs.Instance.Alert(msg, "Network Error", "OK");
            }

            if (inspectionForCurrentEntry != null)
            {

                // The type chosen by this view model overwrites whatever the downloaded form
                // carried.
                inspectionForCurrentEntry.InspectionType = TripInspectionFormType;

                if (lastInspection != null && lastInspection.InspectionType == InspectionType.PreTrip)
                {
                    // This is the same condition that chose PostTrip, so only post-trips get
                    // linked, through the pre-trip's ExternalId.
                    inspectionForCurrentEntry.InspectionLinkId = lastInspection.ExternalId;
                }

                // The gate page is used only for a pre-trip that follows an earlier inspection.
                // Example: last is PostTrip, so InspectionLayerPage. An empty list or a post-trip
                // goes straight to ViewInspections.
                if (TripInspectionFormType == InspectionType.PreTrip && lastInspection != null)
                {
                    await Navigation.PushAsync(new InspectionLayerPage(inspectionForCurrentEntry, true));
                }
                else
                {
                    await Navigation.PushAsync(new ViewInspections(inspectionForCurrentEntry, true));
                }
            }
        }

        /// <summary>
        /// Inspections the list item click method.
        /// </summary>
        /// <param name="obj">Inspection.</param>
        private async void InspectionsListItemClickMethodAsync(object obj)
        {
            // Tapped stored inspections open with the create flag false.
            CreateInspection = false;
            SelectedInspection = obj as Inspection;
            if (SelectedInspection.InspectionType == InspectionType.PreTrip)
            {
                await Navigation.PushAsync(new ViewInspections(SelectedInspection, this.CreateInspection));
            }
            else
            {
                await Navigation.PushAsync(new ViewInspections(SelectedInspection, this.CreateInspection));
            }
        }

        private async Task BackMethodAsync()
        {
            await Navigation.PopAsync();
        }
    }
}
