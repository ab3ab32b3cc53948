/*
 * Runs the screen where a driver picks up one order: it copies the order's display values into
 * bindable properties, takes barcode scans from the camera, a typed entry or a Bluetooth scanner,
 * lets the driver change weight, pieces and delivery address, and takes general and BOL photos.
 * All of these work on one Order and its PickupRequest, and storeToModelPickup copies the screen's
 * values into that request before a save or a pickup. A pickup goes from TryPickupOrder
 * (validation) to PickupOrder (optional instructions) to PickupAction (submit and return to the
 * manifest). Two timers share the wait state: one refreshes the waiting minutes every five
 * seconds, and the other applies a typed reset after a two-second pause.
 */
using DraviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Xamarin.Forms;
using DraviLin.Services;
using DraviLin.Model;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using Acr.UserDialogs;
using System.IO;
using MelsaTix.ViewPages;
using DraviLin.DataStore;
using MelsaTix.DependencyService;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;


namespace MelsaTix.ViewModel
{
	/// <summary>
	/// One instance per order; the constructor reads the current user and the order's
	/// PickupRequest, Dest and LineItems directly.
	/// </summary>
	public class PickUpOrderPageViewModel : BaseViewModel
	{
		/// <summary>
		/// Order number captured in SetOrder; cameraMethod uses it as the prefix of each photo file
		/// name.
		/// </summary>
		string _OrderNumberAtPickupOrder;

		public Color _StackColor { get; set; }
		/// <summary>
		/// Raises a change only when the colour differs, so assigning the same colour again does
		/// not refresh the view; most bindable properties below follow the same pattern.
		/// </summary>
		public Color StackColor
		{
			get { return _StackColor; }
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
		/// <summary>
		/// Holds a one-letter stop code chosen in SetOrder: P for a pick, D for a drop, W for an
		/// order in the warehouse.
		/// </summary>
		public string OrderInformationText
		{
			get { return _OrderInformationText; }
			set
			{
				if (value != _OrderInformationText)
				{
					_OrderInformationText = value;
					OnPropertyChanged("OrderInformationText");
				}
			}
		}

		public bool _OrderInformationTextVisible { get; set; }
		/// <summary>
		/// Shown only when SetOrder picked a letter; a waiting order leaves it false and sets
		/// TimeImage instead.
		/// </summary>
		public bool OrderInformationTextVisible
		{
			get { return _OrderInformationTextVisible; }
			set
			{
				if (value != _OrderInformationTextVisible)
				{
					_OrderInformationTextVisible = value;
					OnPropertyChanged("OrderInformationTextVisible");
				}
			}
		}

		public string _PickupTimeHeader { get; set; }
		/// <summary>
		/// Set once in the constructor to the creation time in the current culture's format;
		/// nothing here updates it afterwards.
		/// </summary>
		public string PickupTimeHeader
		{
			get { return _PickupTimeHeader; }
			set
			{
				if (value != _PickupTimeHeader)
				{
					_PickupTimeHeader = value;
					OnPropertyChanged("PickupTimeHeader");
				}
			}
		}
		public string _OrderPickupTime { get; set; }
		/// <summary>
		/// Copied from order.OrderTime in SetOrder.
		/// </summary>
		public string OrderPickupTime
		{
			get { return _OrderPickupTime; }
			set
			{
				if (value != _OrderPickupTime)
				{
					_OrderPickupTime = value;
					OnPropertyChanged("OrderPickupTime");
				}
			}
		}

		public DateTime _ETA { get; set; }
		/// <summary>
		/// Only the time of day reaches the model, because storeToModelPickup writes
		/// ETA.ToLongTimeString() into DriverEtaToDrop.
		/// </summary>
		public DateTime ETA
		{
			get { return _ETA; }
			set
			{
				if (value != _ETA)
				{
					_ETA = value;
					OnPropertyChanged("ETA");
				}
			}
		}

		string _DriverNotes = "";
		/// <summary>
		/// Starts from PickupRequest.Notes in the constructor and is written back to Notes by
		/// storeToModelPickup.
		/// </summary>
		public string DriverNotes
		{
			get { return _DriverNotes; }
			set
			{
				if (value != _DriverNotes)
				{
					_DriverNotes = value;
					OnPropertyChanged("DriverNotes");
				}
			}
		}

		public string _OrderInformation { get; set; }
		public string OrderInformation
		{
			get { return _OrderInformation; }
			set
			{
				if (value != _OrderInformation)
				{
					_OrderInformation = value;
					OnPropertyChanged("OrderInformation");
				}
			}
		}
		public bool _TimeImage { get; set; }
		/// <summary>
		/// True for a waiting order; SetOrder only ever sets it to true.
		/// </summary>
		public bool TimeImage
		{
			get { return _TimeImage; }
			set
			{
				if (value != _TimeImage)
				{
					_TimeImage = value;
					OnPropertyChanged("TimeImage");
				}
			}
		}

		private double waitMinutes = 0;
		/// <summary>
		/// Minutes spent waiting at the pickup. The setter also raises WaitMinutesString because
		/// that text is computed from this value; after 7 minutes 30 seconds it holds 7.5 and the
		/// label reads "Waiting at Pick: 7.5 Minutes".
		/// </summary>
		public double WaitMinutes
		{
			get { return waitMinutes; }
			set
			{
				if (waitMinutes != value)
				{
					waitMinutes = value;
					OnPropertyChanged("WaitMinutes");
					OnPropertyChanged("WaitMinutesString");
				}
			}
		}

		public string WaitMinutesString
		{
			get { return "Waiting at Pick: " + WaitMinutes.ToString("F1") + " Minutes"; }
		}

		/// <summary>
		/// Two spaces count as blank, so neither this starting value nor the same value put back
		/// after a reset starts the reset timer.
		/// </summary>
		private string waitMinutesReset = "  ";
		/// <summary>
		/// Text the driver types to reset the wait. Unlike the other setters, it raises a change on
		/// every assignment. A non-blank value stops the refresh timer so it cannot overwrite
		/// WaitMinutes, and starts the reset timer that applies the value.
		/// </summary>
		public string WaitMinutesReset
		{
			get { return waitMinutesReset; }
			set
			{
				waitMinutesReset = value;
				OnPropertyChanged("WaitMinutesReset");
				
				if (!string.IsNullOrWhiteSpace(value))
				{
					waitResetTimer.Start();
					waitTimer.Stop();
				}
			}
		}
			
		public string _lineItemText = "";
		/// <summary>
		/// Refreshed from order.LineItemText in SetOrder and after every scan and undo.
		/// </summary>
		public string LineItemText
		{
			get { return _lineItemText; }
			set
			{
				if (_lineItemText != value)
				{
					_lineItemText = value;
					OnPropertyChanged("LineItemText");
				}
			}
		}

		/// <summary>
		/// True when there are line items to scan or the order expects add-on scans. It is computed
		/// on each read, and no change is raised for it here.
		/// </summary>
		public bool ScanningOptionsAvailable
		{
			get { return order.LineItems.Count > 0 || order.ExpectAddOnScan; }
		}

		OrderService orderService = OrderService.Instance;
		/// <summary>
		/// Assigned once through SetOrder in the constructor; every command and timer works on this
		/// same object.
		/// </summary>
		Order order;
		/// <summary>
		/// Refreshes WaitMinutes every five seconds; waitResetTimer pauses it while a typed reset
		/// is pending.
		/// </summary>
		Timer waitTimer;
		Timer waitResetTimer;
		string manualBarcode = "";
		string newDeliveryAddress = "";
		string deliveryAddress = "";
		int pieces = 0;
		int weight = 0;
		/// <summary>
		/// Default label, replaced in the constructor when the order supplies its own BOL label.
		/// </summary>
		string bolPhotoLabel = "BOL Photo Required";
		bool isVisibleGeneralPhoto = false;

		public string ManualBarcode
		{
			get { return manualBarcode; }
			set
			{
				if (value != manualBarcode)
				{
					manualBarcode = value;
					OnPropertyChanged("ManualBarcode");
				}
			}
		}

		public string NewDeliveryAddress
		{
			get { return newDeliveryAddress; }
			set
			{
				if (newDeliveryAddress != value)
				{
					newDeliveryAddress = value;
					OnPropertyChanged("NewDeliveryAddress");
				}
			}
		}

		public string DeliveryAddress
		{
			get { return deliveryAddress; }
			set
			{
				if (deliveryAddress != value)
				{
					deliveryAddress = value;
					OnPropertyChanged("DeliveryAddress");
				}
			}
		}

		/// <summary>
		/// Also writes the value into both Pieces and NewPieces on the PickupRequest, so the actual
		/// and requested counts stay equal. For example, entering 4 through ChangePieceFunction
		/// makes all three 4. The order must already be set, and SetOrder assigns it before its
		/// first call here.
		/// </summary>
		public int Pieces
		{
			get { return pieces; }
			set
			{
				if (pieces != value)
				{
					pieces = value;
					// Actual Pieces set to Desired Pieces
					order.PickupRequest.Pieces = value;
					order.PickupRequest.NewPieces = value;
					OnPropertyChanged("Pieces");
				}
			}
		}

		/// <summary>
		/// Mirrors Pieces: the new value goes into both Weight and NewWeight on the PickupRequest.
		/// </summary>
		public int Weight
		{
			get { return weight; }
			set
			{
				if (weight != value)
				{
					weight = value;
					// Actual Weight set to Desired weight
					order.PickupRequest.Weight = value;
					order.PickupRequest.NewWeight = value;
					OnPropertyChanged("Weight");
				}
			}
		}

		string _ClickedBOLImageSource { get; set; }

		/// <summary>
		/// Path of the BOL photo, taken from the saved BolPhoto in the constructor or returned by
		/// cameraMethod; it is empty after a cancelled or failed photo.
		/// </summary>
		public string ClickedBOLImageSource
		{
			get
			{
				return _ClickedBOLImageSource;
			}
			set
			{
				if (value != _ClickedBOLImageSource)
				{
					_ClickedBOLImageSource = value;
					OnPropertyChanged("ClickedBOLImageSource");
				}
			}
		}

		string _ClickedImageSource { get; set; }
		/// <summary>
		/// Path of the latest general pickup photo, or empty when the last attempt gave none.
		/// </summary>
		public string ClickedImageSource
		{
			get
			{
				return _ClickedImageSource;
			}
			set
			{
				if (value != _ClickedImageSource)
				{
					_ClickedImageSource = value;
					OnPropertyChanged("ClickedImageSource");
				}
			}
		}

		/// <summary>
		/// These three flags are fixed in the constructor; as plain auto-properties they raise no
		/// change, so their values are the ones the view finds when it binds.
		/// </summary>
		public bool CanEditWeight
		{
			get; set;
		}

		public bool CanEditPieces
		{
			get; set;
		}

		public bool CanEditDeliveryAddress
		{
			get; set;
		}

		/// <summary>
		/// Read straight from the order on each access.
		/// </summary>
		public bool IsVisibleBOLPhotoRequired
		{
			get { return order.BolRequiredOnPickup; }
		}

		public string BolPhotoLabel
		{
			get { return bolPhotoLabel; }
			set
			{
				if (value != bolPhotoLabel)
				{
					bolPhotoLabel = value;
					OnPropertyChanged("BolPhotoLabel");
				}
			}
		}

		/// <summary>
		/// Hidden while a BOL photo is required but not yet taken; CameraBOLMethod shows it again
		/// after a BOL attempt.
		/// </summary>
		public bool IsVisibleGeneralPhoto
		{
			get { return isVisibleGeneralPhoto; }
			set
			{
				if (value != isVisibleGeneralPhoto)
				{
					isVisibleGeneralPhoto = value;
					OnPropertyChanged("IsVisibleGeneralPhoto");
				}
			}
		}


		#region - Commands -

		/// <summary>
		/// Each command is created in the constructor and bound to one method of this class.
		/// </summary>
		public ICommand PickupOrderCommand { get; set; }

		public ICommand ScanItemCommand { get; set; }

		public ICommand ManualBarcodeCommand { get; set; }

		public ICommand UndoLastScanCommand { get; set; }

		public ICommand ChangeWeightCommand { get; set; }

		public ICommand ChangePieceCommand { get; set; }

		public ICommand ChangeDeliveryAddressCommand { get; set; }

		public ICommand CameraCommand { get; set; }

		public ICommand CameraBOLCommand { get; set; }

		#endregion

		/// <summary>
		/// Any error during setup is shown in an alert instead of being thrown, so steps after the
		/// failing one, such as commands or timers, stay unset.
		/// </summary>
		public PickUpOrderPageViewModel(Order thisorder)
		{
			LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
			try
			{
				var user = LoginService.Instance.CurrentUser;

				CanEditDeliveryAddress = user.CanEditOrder;
				// Pieces and weight stay editable only when the order has no line items, or one
				// item with an empty barcode. Any item with a barcode, or more than one item,
				// locks both. For example, a single unbarcoded item with a user who can edit
				// leaves both editable, but two unbarcoded items lock them.
				if (thisorder.LineItems.Count(x => x.Barcode != "") > 0 || thisorder.LineItems.Count > 1)
				{
					CanEditPieces = false;
					CanEditWeight = false;
				}
				else
				{
					CanEditPieces = user.CanEditOrder;
					CanEditWeight = user.CanEditOrder;
				}

				PickupTimeHeader = DateTime.Now.ToString();
				// Must run before the steps below, since they read the order field that SetOrder
				// assigns.
				SetOrder(thisorder);
				DriverNotes = order.PickupRequest.Notes;

				PickupOrderCommand = new Command(TryPickupOrder);
				ScanItemCommand = new Command(CameraScanItem);
				ManualBarcodeCommand = new Command(ProcessManualScan);
				UndoLastScanCommand = new Command(UndoLastScan);
				ChangeWeightCommand = new Command(ChangeWeightFunction);
				ChangePieceCommand = new Command(ChangePieceFunction);
				ChangeDeliveryAddressCommand = new Command(ChangeAddressFunction);
				CameraCommand = new Command(CameraMethod);
				CameraBOLCommand = new Command(CameraBOLMethod);

				IsVisibleGeneralPhoto = true;
				//For BOL Photo
				if (order.BolRequiredOnPickup)
				{
					if (order.PickupRequest.BolPhoto == null)
					{
						IsVisibleGeneralPhoto = false;
					}
					else
					{
						ClickedBOLImageSource = order.PickupRequest.BolPhoto.FileName;
					}
					// A custom label such as "Receipt" becomes "Receipt Photo Required"; a blank
					// one keeps the default.
					if (!string.IsNullOrWhiteSpace(order.BolPickupLabel))
					{
						BolPhotoLabel = order.BolPickupLabel + " Photo Required";
					}
				}

				//For CameraCommand
				for (int i = 0; i < order.PickupRequest.Photos.Count; i++)
				{
					var orderPhoto = order.PickupRequest.Photos[i];
					string fileName = orderPhoto.FileName;
					if (!string.IsNullOrEmpty(fileName) && !File.Exists(fileName))
					{
						File.WriteAllBytes(fileName, orderPhoto.GetPhotoBytes());
					}
				}

				// The saved wait time shows only until the first tick, because each tick
				// recomputes the minutes from StartWaiting.
				WaitMinutes = (double)order.PickupRequest.WaitTime;
				waitTimer = new Timer(5000);
				waitTimer.Elapsed += (o, e) => this.WaitMinutes = (DateTime.Now - order.PickupRequest.StartWaiting).TotalMinutes;
				waitTimer.Start();

				// Applies a typed reset once, since the handler stops its own timer. A whole
				// number below the current minutes moves StartWaiting back by that amount, so the
				// refresh timer keeps counting from there. At 12.3 minutes, typing 5 sets
				// StartWaiting to now minus 5 minutes and WaitMinutes to 5. A larger or
				// non-numeric entry is ignored and the text stays, and the refresh timer restarts
				// either way.
				waitResetTimer = new Timer(2000);
				waitResetTimer.Elapsed += (o1, e1) =>
				{
					(o1 as Timer).Stop();
					if (!string.IsNullOrWhiteSpace(WaitMinutesReset))
					{
						int minutes;
						if (int.TryParse(WaitMinutesReset, out minutes) && minutes < this.WaitMinutes)
						{
							order.PickupRequest.StartWaiting = DateTime.Now.AddMinutes(minutes * -1);
							WaitMinutes = Convert.ToDouble(minutes);
							WaitMinutesReset = "  ";
						}
					}
					waitTimer.Start();
				};
			}
			catch (Exception ex)
			{
				UserDialogs.Instance.Alert(ex.ToString(), "PickupOrderPageViewModel.Constructor Exception", "Ok");
			}
		}

		/// <summary>
		/// Copies the screen's values into the request first so that validation sees them. A
		/// failure whose message contains "SCAN" counts as missing scans: if no mandatory item is
		/// unscanned, the driver may choose Short, which flags a short exception and picks up
		/// anyway; otherwise only an alert appears. Any other failure shows its message, and a
		/// valid order goes straight to PickupOrder.
		/// </summary>
		public async void TryPickupOrder()
		{
			try
			{
				storeToModelPickup();

				SettingsData settings = LoginService.Instance.Settings;
				var currentLocation = LocationService.Instance.LastLocation;
				string errorMessage = "";
				if (!order.PickupIsValid(settings, out errorMessage))
				{
					if (errorMessage.ToUpper().Contains("SCAN"))
					{
						string message = errorMessage + Environment.NewLine + "Press Back to go back and scan the missing items.";
						if (!order.ContainsMandatoryScanItemsNotScanned)
						{
							message += Environment.NewLine + "OR Press Short to Mark Picked Up with Short Exception";
							bool shortAnswer = await App.Current.MainPage.DisplayAlert(
								"Missing Scans",
								message,
								"Short", "Back");
							if(shortAnswer) 
							{
								order.PickupRequest.ShortException = true;
								await PickupOrder();
							}
						}
						else
						{
							await UserDialogs.Instance.AlertAsync(message, "Missing Scans");
						}
					}
					else
					{
						await UserDialogs.Instance.AlertAsync(errorMessage, "Invalid");
					}
				}
				else
				{
					await PickupOrder();
				}
			}
			catch (Exception ex)
			{
				UserDialogs.Instance.Alert(ex.Message, "Try Pickup Exception", "OK");
			}
		}

		public async Task PickupOrder()
		{
			// Shows the instruction prompt when the order has pickup instructions, or when
			// FlashInstructions is on and the destination has comments; in that case the pickup
			// runs only if the driver accepts. Otherwise it picks up directly.
			SettingsData settings = LoginService.Instance.Settings;

			if (!string.IsNullOrEmpty(order.InstructionsForPickup) || (settings.FlashInstructions && !string.IsNullOrEmpty(order.Dest.Comments)))
			{
				var result = await PickupPrompt();
				if (result)
					await PickupAction();
				return;
			}
			await PickupAction();
		}

		/// <summary>
		/// Builds one message from up to two sections: the pickup instructions, and the destination
		/// comments when FlashInstructions is on. A missing section leaves its header and text
		/// empty, so the message can begin with blank lines. Returns true for "I Accept These
		/// Instructions" and false for "Back".
		/// </summary>
		public async Task<bool> PickupPrompt()
		{
			string headerPickup = "";
			string messagePickup = "";
			string headerDeliver = "";
			string messageDeliver = "";
			SettingsData settings = LoginService.Instance.Settings;

			if (!string.IsNullOrEmpty(order.InstructionsForPickup) && !string.IsNullOrEmpty(order.Dest.Comments))
			{
				headerPickup = "Customer Instructions:";
				messagePickup = order.InstructionsForPickup;
				if (settings.FlashInstructions)
				{
					headerDeliver = "Delivery Instructions For This Stop:";
					messageDeliver = order.Dest.Comments;
				}
			}
			else if (!string.IsNullOrEmpty(order.InstructionsForPickup))
			{
				headerPickup = "Customer Instructions:";
				messagePickup = order.InstructionsForPickup;
			}
			else if (!string.IsNullOrEmpty(order.Dest.Comments))
			{
				if (settings.FlashInstructions)
				{
					headerDeliver = "Delivery Instructions For This Stop:";
					messageDeliver = order.Dest.Comments;
				}
			}
			string message = headerPickup.ToUpper() + Environment.NewLine + Environment.NewLine +
				messagePickup + Environment.NewLine + Environment.NewLine +
				headerDeliver.ToUpper() + Environment.NewLine + Environment.NewLine +
				messageDeliver;

			return await UserDialogs.Instance.ConfirmAsync(message, "Instructions", "I Accept These Instructions", "Back");
		}

		/// <summary>
		/// Stamps the request with the current time, submits it and returns to the manifest, hiding
		/// the loading indicator on success and on failure.
		/// </summary>
		public async Task PickupAction()
		{
			UserDialogs.Instance.ShowLoading(message: null);
			try
			{
				order.PickupRequest.Timestamp = DateTime.Now;
				await orderService.PickupOrder(order.PickupRequest);
				await HomePage.HomePageViewModel.PopToManifest();
				UserDialogs.Instance.HideLoading();
			}
			catch (Exception e)
			{
				UserDialogs.Instance.HideLoading();
				UserDialogs.Instance.Alert(e.Message, "Pickup Exception", "Ok");
			}
			finally
			{
				// Runs on both outcomes and empties orderService.LogMessages into this screen's
				// log.
				while (orderService.LogMessages.Count > 0)
				{
					Log("Pickup", orderService.LogMessages.Dequeue());
				}
			}
		}

		/// <summary>
		/// After the permission check, pushes a scanner page on the main thread that reads only
		/// Code 128 and Code 39 barcodes. Nothing happens when permission is not granted.
		/// </summary>
		public void CameraScanItem()
		{
			CheckRequestCameraPermission()
				.ContinueWith(
				t =>
				{
					var permissionResult = t.Result;

					if (permissionResult == PermissionStatus.Granted)
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							try
							{
								var options = new MobileBarcodeScanningOptions()
								{
									TryHarder = true,
									AutoRotate = true,
									UseCode39ExtendedMode = true,
									PossibleFormats = new System.Collections.Generic.List<ZXing.BarcodeFormat>
										{
											ZXing.BarcodeFormat.CODE_128,
											ZXing.BarcodeFormat.CODE_39
										}
								};

								var scanPage = new ZXingScannerPage(options);
								scanPage.OnScanResult += (result) =>
								{
									// Turns scanning off first so that more frames do not raise
									// further results while the page closes; the page is then
									// popped and the text passed to ProcessReceiveScan.
									scanPage.IsScanning = false;
									Device.BeginInvokeOnMainThread(async () =>
									{
										await Navigation.PopAsync();
										string scanText = result.Text;
										await ProcessReceiveScan(scanText);
									});
								};

								await Navigation.PushAsync(scanPage);
							}
							catch (Exception ex)
							{
								UserDialogs.Instance.Alert(ex.Message, "CaneraScanItem", "OK");
							}
						});
					}
				});
		}

		/// <summary>
		/// Matches the scan to a line item by barcode, ignoring case, and saves a match after
		/// receiving it with the item's full quantity. An unknown barcode that belongs to another
		/// order on the device is refused. Otherwise AddOnScanRules decides: None alerts, Prompt
		/// asks before adding, and NoPrompt adds at once. Adding creates a line item, raises the
		/// request's piece count by one and inserts a new database row.
		/// </summary>
		public async Task ProcessReceiveScan(string scantext)
		{
			LineItem lineitem = order.LineItems.Where(x => x.Barcode.Equals(scantext, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
			if (lineitem != null)
			{
				// ReceiveBarcode hands the received item back through lineitem, and that item is
				// the one written to the database.
				order.ReceiveBarcode(scantext, lineitem.Quantity, out lineitem);
				await MelsaTixDatabase.Instance.Database.UpdateAsync(lineitem.ToLineItemData());
			}
			else
			{
				// Determine if barcode exists on different order
				var checkbarcode = await orderService.GetLineItemByBarcode(scantext);
				if (checkbarcode != null && checkbarcode.OrderNumber != order.OrderNumber)
				{
					await UserDialogs.Instance.AlertAsync("This barcode is on another job on your device and cannot be scanned on this job.", "Barcode on a different job");
				}
				else if (order.AddOnScanRules == AddOnScanRules.None)
				{
					await UserDialogs.Instance.AlertAsync("Barcode not found", scantext);
				}
				else if (order.AddOnScanRules == AddOnScanRules.Prompt)
				{
					string message = "Barcode not found, would you like to add this barcode to the order?" +
						Environment.NewLine + "YES to add to order, NO to re-scan barcode";
					bool yesOrNo = await App.Current.MainPage.DisplayAlert("Add new barcode?", message, "Yes", "No");
					if (yesOrNo)
					{
						LineItem new_item = ModelWithLineItemFunctions.ModelAddBarCode(order, scantext, order.OrderNumber, false);
						order.PickupRequest.Pieces = order.PickupRequest.Pieces + 1;
						var new_row = new_item.ToLineItemData();
						await MelsaTixDatabase.Instance.Database.InsertAsync(new_row);
						// InsertAsync fills new_row.Id, and copying it links the in-memory item to
						// its stored row.
						new_item.Id = new_row.Id;
					}
				}
				else if (order.AddOnScanRules == AddOnScanRules.NoPrompt)
				{
					LineItem new_item = ModelWithLineItemFunctions.ModelAddBarCode(order, scantext, order.OrderNumber, false);
					order.PickupRequest.Pieces = order.PickupRequest.Pieces + 1;
					var new_row = new_item.ToLineItemData();
					await MelsaTixDatabase.Instance.Database.InsertAsync(new_row);
					new_item.Id = new_row.Id;
				}
			}
			// Runs on every path, including the alert-only ones, so the summary text always
			// reflects the order.
			LineItemText = order.LineItemText;
		}

		/// <summary>
		/// Logs the typed code and marks a contained newline as &lt;CR&gt;. The code is processed
		/// only for pick orders, but the entry is cleared for any order so the next code starts
		/// empty.
		/// </summary>
		public async void ProcessManualScan()
		{
			Log("Scan", "ProcessManualScan " + ManualBarcode + (ManualBarcode.Contains(Environment.NewLine) ? "<CR>" : ""));

			if (!string.IsNullOrEmpty(ManualBarcode))
			{
				if (order.IsPick)
				{
					await ProcessReceiveScan(ManualBarcode);
				}
				ManualBarcode = "";
			}
		}

		/// <summary>
		/// Ignores the three connection status strings and treats any other text as a barcode,
		/// which is processed on the main thread.
		/// </summary>
		public void BluetoothScannerDelegate(string scantext)
		{
			Log("Scan", "BluetoothScan " + scantext + (scantext.Contains(Environment.NewLine) ? "<CR>" : ""));

			switch (scantext)
			{
				case "CONNECTED":
				case "DISCONNECTED":
				case "UNABLE_TO_CONNECT":
					break;

				default:
					Device.BeginInvokeOnMainThread(async () =>
					{
						await ProcessReceiveScan(scantext);
					});
					break;
			}
		}

		/// <summary>
		/// Registers this screen's delegate with the app's Bluetooth provider; ScannerRelease
		/// removes the same delegate so scans stop reaching this screen.
		/// </summary>
		public void ScannerSetup()
		{
			BluetoothExtensions.StaticScannerSetup(App.BluetoothProvider, BluetoothScannerDelegate);
		}

		public void ScannerRelease()
		{
			BluetoothExtensions.StaticScannerRelease(App.BluetoothProvider, BluetoothScannerDelegate);
		}

		/// <summary>
		/// Undoes the last received barcode for a pick and the last delivered one otherwise, then
		/// saves every line item instead of only the changed one.
		/// </summary>
		public async void UndoLastScan()
		{
			if (order.IsPick)
			{
				order.UndoLastBarcodeReceived();
			}
			else
			{
				order.UndoLastBarcodeDelivered();
			}
			LineItemText = order.LineItemText;
			foreach (LineItem lineitem in order.LineItems)
				await MelsaTixDatabase.Instance.Database.UpdateAsync(lineitem.ToLineItemData());
		}

		/// <summary>
		/// Copies the order's display values into the bindable properties; a null order leaves them
		/// at their defaults. The destination lines are trimmed and joined with spaces, so an empty
		/// second line gives a double space, as in "12 Main St  Springfield".
		/// </summary>
		void SetOrder(Order thisorder)
		{
			order = thisorder;
			if (order != null)
			{
				_OrderNumberAtPickupOrder = order.OrderNumber;
				OrderInformation = order.OrderInfo;
				StackColor = AppColor.GetAppColor(order.Color);
				OrderPickupTime = order.OrderTime;

				DeliveryAddress = string.Format("{0} {1} {2}", order.Dest.Addr1.Trim(), order.Dest.Addr2.Trim(), order.Dest.City.Trim());

				if (order.IsWaiting)
				{
					TimeImage = true;
				}
				else
				{
					if (order.IsPick)
					{
						OrderInformationText = "P";
						OrderInformationTextVisible = true;
					}
					else if (order.IsDrop)
					{
						OrderInformationText = "D";
						OrderInformationTextVisible = true;
					}
					else if (order.InWarehouse)
					{
						OrderInformationText = "W";
						OrderInformationTextVisible = true;
					}
					else
					{
						OrderInformationTextVisible = false;
					}
				}

				LineItemText = order.LineItemText;
				// Goes through the setters, which also copy the values into NewWeight and
				// NewPieces. A value of 0 equals the field's starting value, so the setter does
				// nothing and those two fields keep their values.
				Weight = order.PickupRequest.Weight;
				Pieces = order.PickupRequest.Pieces;
			}
		}

		#region - Details - Save, Data, Validation, etc. -

		/// <summary>
		/// Saves without validation, after copying the screen's values into the request.
		/// </summary>
		public async Task SavePickupRequest()
		{
			storeToModelPickup();
			await OrderService.Instance.SavePickupRequest(order.PickupRequest);
		}

		/// <summary>
		/// promptIntegerAsync returns -1 on cancel, so only positive entries change the weight;
		/// zero and negative values are ignored.
		/// </summary>
		public async void ChangeWeightFunction()
		{
			try
			{
				int result = await promptIntegerAsync("Enter New Weight Value:");
				if (result > 0)
				{
					Weight = result;
				}
			}
			catch (Exception e)
			{
				await UserDialogs.Instance.AlertAsync(e.Message, "Exception");
			}
		}

		/// <summary>
		/// Same rule as for weight: only a positive entry changes Pieces.
		/// </summary>
		public async void ChangePieceFunction()
		{
			try
			{
				int result = await promptIntegerAsync("Enter New Piece Value:");
				if (result > 0)
				{
					Pieces = result;
				}
			}
			catch (Exception e)
			{
				await UserDialogs.Instance.AlertAsync(e.Message, "Exception");
			}
		}

		/// <summary>
		/// The cancel button reads "Reset to Default": cancelling clears the new address and
		/// rebuilds the destination address the same way SetOrder does. Pressing OK with empty text
		/// changes nothing.
		/// </summary>
		public async void ChangeAddressFunction()
		{
			try
			{
				var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
					.SetInputMode(InputType.Default)
					.SetMessage("Enter New Delivery Address:")
					.SetCancellable(true)
					.SetCancelText("Reset to Default")
					.SetText(NewDeliveryAddress));
				if (result.Ok)
				{
					if (!string.IsNullOrEmpty(result.Text))
					{
						NewDeliveryAddress = result.Text;
						DeliveryAddress = result.Text;
					}
				}
				else
				{
					NewDeliveryAddress = "";
					DeliveryAddress = string.Format("{0} {1} {2}", order.Dest.Addr1.Trim(), order.Dest.Addr2.Trim(), order.Dest.City.Trim());
				}
			}
			catch (Exception e)
			{
				await UserDialogs.Instance.AlertAsync(e.Message, "Exception");
			}
		}

		/// <summary>
		/// Copies the ETA time, notes, elapsed wait and new address into the request. WaitTime is
		/// recomputed from StartWaiting, so a wait that began 14.5 minutes ago gives 14.5. Line
		/// items with LoadKey 0 are queued in ItemsToAdd, and the Contains check keeps repeated
		/// calls, such as a save followed by a pickup, from adding the same item twice.
		/// </summary>
		public void storeToModelPickup()
		{
			var item2Update = order.PickupRequest;
			item2Update.DriverEtaToDrop.SetTime(ETA.ToLongTimeString());
			item2Update.Notes = DriverNotes;
			item2Update.WaitTime = (decimal)(DateTime.Now - order.PickupRequest.StartWaiting).TotalMinutes;
			item2Update.NewDeliveryAddress = NewDeliveryAddress;

			foreach (var item in order.LineItems)
			{
				if (item.LoadKey == 0 && !item2Update.ItemsToAdd.Contains(item))
				{
					item2Update.ItemsToAdd.Add(item);
				}
			}
		}

		/// <summary>
		/// The OK button is valid only while the text parses as an int, so Convert.ToInt32 receives
		/// a whole number; "2.5" fails TryParse and keeps OK invalid. Cancelling returns -1.
		/// </summary>
		private async Task<int> promptIntegerAsync(string message)
		{
			int returnvalue = -1;

			var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
				.SetInputMode(InputType.DecimalNumber)
				.SetMessage(message)
				.SetCancellable(true)
				.SetOnTextChanged((val) => val.IsValid = int.TryParse(val.Value, out int x))
				);

			if (result.Ok)
			{
				returnvalue = Convert.ToInt32(result.Text);
			}
			return returnvalue;
		}

		/// <summary>
		/// Takes a small photo named from the order number followed by the current minute and
		/// second; at 14:07:05 the name ends in 75.jpg. The bytes are read into memory and stored
		/// on a new pickup OrderPhoto together with the file path, which is returned. No camera, a
		/// cancel or an error gives an empty string.
		/// </summary>
		private async Task<string> cameraMethod(ImageType imagetype)
		{
			await CrossMedia.Current.Initialize();
			if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
			{
				await Application.Current.MainPage.DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
				return "";
			}
			var targetFile = _OrderNumberAtPickupOrder + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".jpg";
			try
			{
				var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
				{
					PhotoSize = PhotoSize.Small,
					Directory = "Sample",
					Name = targetFile
				});
				if (file == null)
				{
					return "";
				}
				var stream = new MemoryStream();
				file.GetStream().CopyTo(stream);
				// Now keep track of the file and bytes
				OrderPhoto newPhoto = new OrderPhoto()
				{
					OrderNumber = order.OrderNumber,
					StopType = 'P',
					ImageType = imagetype,
					FileName = file.Path
				};
				newPhoto.SetPhotoBytes(stream.ToArray());
				order.PickupRequest.Photos.Add(newPhoto);
				return file.Path;
			}
			catch (System.Exception ex)
			{
				await UserDialogs.Instance.AlertAsync(ex.Message, "Camera Error");
			}
			return "";
		}

		/// <summary>
		/// After the camera and storage permission check, takes a general pickup photo on the main
		/// thread. When a path comes back, it sends NewImageAddedAtPickup so subscribers can
		/// refresh.
		/// </summary>
		public void CameraMethod()
		{
			CheckRequestCameraStoragePermission()
				.ContinueWith(
				t =>
				{
					var permissionResult = t.Result;

					if (permissionResult == PermissionStatus.Granted)
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							try
							{
								ClickedImageSource = await cameraMethod(ImageType.PickupPhoto);
								if (!string.IsNullOrEmpty(ClickedImageSource))
								{
									MessagingCenter.Send<string>("Notify", "NewImageAddedAtPickup");
								}
							}
							catch (Exception ex)
							{
								UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
							}
						});
					}
				});
		}

		public void CameraBOLMethod()
		{
			CheckRequestCameraStoragePermission()
				.ContinueWith(
				t =>
				{
					var permissionResult = t.Result;

					if (permissionResult == PermissionStatus.Granted)
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							try
							{
								ClickedBOLImageSource = await cameraMethod(ImageType.PickupBolPhoto);
								// Shows the general photo control after any BOL attempt, even when
								// the attempt was cancelled and the path is empty.
								IsVisibleGeneralPhoto = true;
							}
							catch (Exception ex)
							{
								UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
							}
						});
					}
				});
		}

		#endregion

	}

	public class PromptIntResult
	{
	}
}
