/*
 * Records a failed delivery for one order. The constructor takes the order's delivery exceptions
 * for that customer that do not allow a drop and offers their descriptions, sorted, behind a
 * leading "(None)" entry. Picking a description finds the matching exception and copies its key
 * onto the order's `NoDelivery` record. Taking a photo adds it to that record's photo list and
 * announces the file path through `MessagingCenter`. Completing checks that a reason has been
 * chosen and that the notes and photo that reason demands are present. It then stamps the user and
 * time, submits the record through `OrderService` and returns to the manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MelsaTix.ViewPages;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class OrderNoDeliveryViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Holds only the exceptions for this order's customer where `DropAllowed` is false. Their
        /// descriptions fill the picker, and it backs `HasCustomerExceptions`.
        /// </summary>
        List<CustomerDeliveryExceptionData> customerExceptions = new List<CustomerDeliveryExceptionData>();
        /// <summary>
        /// The placeholder shown first in the picker. Choosing it is turned into an empty
        /// selection.
        /// </summary>
        readonly string NONE_STRING = "(None)";
        private CustomerDeliveryExceptionData selectedException;
        string selectedExceptionString = string.Empty;
        string driverNotes = string.Empty;
        DraviLin.Model.Order orderData;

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
                    OnPropertyChanged("StackColor");
                }
            }
        }

        public string _OrderInformationText { get; set; }
        public string OrderInformationText
        {
            get
            {
                return _OrderInformationText;
            }
            set
            {
                if (value != _OrderInformationText)
                {
                    _OrderInformationText = value;
                    OnPropertyChanged("OrderInformationText");
                }
            }
        }

        public string _OrderInformation { get; set; }
        public string OrderInformation { get { return _OrderInformation; } set { if (value != _OrderInformation) { _OrderInformation = value; OnPropertyChanged("OrderInformation"); } } }

        public ICommand BackCommand { get; set; }
        public ICommand NoDeliveryCommand { get; set; }
        public ICommand CameraCommand { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<string> CustomerExceptionStringList { get; set; }
        /// <summary>
        /// The picker binds its selected text here, and the setter keeps `selectedException` and
        /// `orderData.NoDelivery.SystemPkey` in step with it. "(None)" becomes an empty string, so
        /// the lookup finds an exception only if one has an empty description; otherwise the key
        /// falls back to 0. A null or blank value clears all three values but raises no change
        /// notification.
        /// </summary>
        public string SelectedExceptionString
        {
            get
            {
                return selectedExceptionString;
            }
            set
            {
                if (!String.IsNullOrWhiteSpace(value))
                {
                    selectedExceptionString = value;
                    if (selectedExceptionString.Equals(NONE_STRING))
                        selectedExceptionString = string.Empty;
                    OnPropertyChanged("SelectedExceptionString");
                    selectedException = customerExceptions.Where(x => x.Description.Equals(selectedExceptionString)).FirstOrDefault();
                    if (selectedException != null)
                    {
                        orderData.NoDelivery.SystemPkey = selectedException.SystemPkey;
                    }
                    else
                    {
                        orderData.NoDelivery.SystemPkey = 0;
                    }
                }
                else
                {
                    selectedExceptionString = string.Empty;
                    selectedException = null;
                    orderData.NoDelivery.SystemPkey = 0;
                }
            }
        }

        public string DriverNotes { get { return driverNotes; } set { driverNotes = value; OnPropertyChanged("DriverNotes"); } }

        public bool HasCustomerExceptions
        {
            get
            {
                return customerExceptions.Count > 0;
            }
        }

        public bool IsVisibleGeneralPhoto
        {
            get
            {
                return true;
            }
        }

        #endregion

        public OrderNoDeliveryViewModel(Order thisorder)
        {
            // The activity timestamp is refreshed before the try block, so it is updated even when
            // building the list fails.
            LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
            try
            {
                CustomerExceptionStringList = new System.Collections.ObjectModel.ObservableCollection<string>();

                SetOrder(thisorder);
                // For example, exceptions for customers 7 and 9, with the order's `CustomerId` 7,
                // keep only customer 7's rows that do not allow a drop, ordered by `Description`.
                customerExceptions = thisorder.Exceptions.Where(x => x.CustomerId.Equals(thisorder.CustomerId) && x.DropAllowed == false).OrderBy(x => x.Description).ToList();
                CustomerExceptionStringList.Clear();
                foreach (var customerException in customerExceptions)
                {
                    CustomerExceptionStringList.Add(customerException.Description);
                }
                // "(None)" is inserted at index 0 after the descriptions are added, so it always
                // heads the list, even when the list is otherwise empty.
                CustomerExceptionStringList.Insert(0, NONE_STRING);

                // `HasCustomerExceptions` has no setter, so it is re-announced by hand once
                // `customerExceptions` has been replaced.
                OnPropertyChanged("HasCustomerExceptions");

                BackCommand = new Command(async () => await GoBackMethod());
                NoDeliveryCommand = new Command(async () => await CompleteNoDelivery());
                CameraCommand = new Command(CameraMethod);
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "OrderNoDeliveryViewModel.Constructor Exception", "Ok");
            }
        }

        private void SetOrder(DraviLin.Model.Order thisorder)
        {
            orderData = thisorder;
            if (orderData != null)
            {
                OrderInformation = orderData.OrderInfo;
                StackColor = AppColor.GetAppColor(orderData.Color);
                OrderInformationText = "D";
            }
        }

        /// <summary>
        /// The checks run in order: a reason must be chosen, then notes if the reason requires
        /// them, then at least one photo if it requires one. The first failed check shows its alert
        /// and stops.
        /// </summary>
        public async Task CompleteNoDelivery()
        {
            if (selectedException == null)
            {
                await UserDialogs.Instance.AlertAsync("Please select a No Delivery Reason", "No Delivery Reason", "OK");
                return;
            }
            if (selectedException.RequireNotes && string.IsNullOrWhiteSpace(DriverNotes))
            {
                await UserDialogs.Instance.AlertAsync("Please enter notes to explain this exception", "Notes are Required" , "OK");
                return;
            }
            if (selectedException.RequirePhoto)
            {
                if (orderData.NoDelivery.Photos.Count() == 0)
                {
                    await UserDialogs.Instance.AlertAsync("Please take a picture to explain this exception", "Photo is Required", "OK");
                    return;
                }
            }

            try
            {
                UserDialogs.Instance.ShowLoading();
                // The key is copied again from `selectedException`, because the setter may have
                // written 0 on a later blank selection.
                orderData.NoDelivery.UserId = LoginService.Instance.CurrentUser.Id;
                orderData.NoDelivery.NoDeliveryTime = DateTime.Now;
                orderData.NoDelivery.SystemPkey = selectedException.SystemPkey;
                orderData.NoDelivery.DriverNotes = DriverNotes;
                await OrderService.Instance.NoDeliverOrder(orderData.NoDelivery);
                await HomePage.HomePageViewModel.PopToManifest();
                // The loading indicator is hidden on both the success path and the exception path,
                // so it does not stay on screen after a failed submit.
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(ex.Message, "No Delivery Exception", "OK");
            }
        }

        public async Task GoBackMethod()
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// The permission check's continuation can run off the UI thread, so the camera call is
        /// moved back to the main thread. Nothing happens unless permission is granted. A non-empty
        /// path is sent as "NewImageAddedAtNoDelivery" for any subscriber that shows the new image.
        /// </summary>
        public void CameraMethod()
        {
            CheckRequestCameraStoragePermission().ContinueWith(t =>
            {
                if (t.Result == Xamarin.Essentials.PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            string photoFileName = await cameraMethod(ImageType.NoDeliveryPhoto);
                            if (!string.IsNullOrEmpty(photoFileName))
                                MessagingCenter.Send<string>(photoFileName, "NewImageAddedAtNoDelivery");
                        }
                        catch (Exception ex)
                        {
                            UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Returns an empty string when no camera is available, when capture returns null, or when
        /// capture throws, so the caller sends a message only for a photo that was really added.
        /// </summary>
        async Task<String> cameraMethod(ImageType imagetype)
        {
            await Plugin.Media.CrossMedia.Current.Initialize();

            if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                return "";
            }

            // Minute and second are appended without padding. For example, order "A12" at 10:05:07
            // gives "A1257.jpg".
            string filename = orderData.OrderNumber + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".jpg";

            try
            {
                var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Directory = "Sample",
                    Name = filename,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Small
                });

                if (file == null)
                    return "";

                // The captured file is copied fully into memory, so the photo's bytes are stored
                // on the `OrderPhoto` instead of only its path.
                System.IO.MemoryStream thisimagestream = new System.IO.MemoryStream();
                file.GetStream().CopyTo(thisimagestream);
                OrderPhoto newphoto = new OrderPhoto
                {
                    OrderNumber = orderData.OrderNumber,
                    StopType = 'N',
                    ImageType = imagetype,
                    FileName = file.Path
                };
                newphoto.SetPhotoBytes(thisimagestream.ToArray());
                // Adding the photo to `NoDelivery.Photos` is what lets `CompleteNoDelivery` pass
                // its photo-required check.
                orderData.NoDelivery.Photos.Add(newphoto);

                return file.Path;
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, "Camera Error", "OK");
            }
            return "";
        }

    }
}
