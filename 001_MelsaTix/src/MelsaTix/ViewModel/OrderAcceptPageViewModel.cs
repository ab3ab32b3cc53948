/*
 * Shows the acceptance details of a single order and records the driver's confirmations before
 * accepting it. The constructor reads the order once to fill display strings and visibility flags
 * and to build SpecialInstructionsLog, the text later sent as the request's special instructions.
 * AcceptOrder requires either the amount or the hourly-rate confirmation, together with the
 * special-instructions confirmation. It then fills the order's accept request, sends it through
 * OrderService and returns to the manifest. Unchecking special instructions also clears both
 * payment confirmations.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MelsaTix.ViewPages;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class OrderAcceptPageViewModel : BaseViewModel
    {


        #region Properties
        private bool _IsSpecialInstructionsAccept;
        private bool _IsAmountAccept;
        private bool _isHourlyRateAccepted;
        /// <summary>
        /// The order passed to the constructor; AcceptOrder and CreateAcceptOrderRequest write its
        /// AcceptRequest.
        /// </summary>
        private Order order;
        public bool IsSpecialInstructionsAccept
        {
            get => _IsSpecialInstructionsAccept;
            set
            {
                if (value != _IsSpecialInstructionsAccept)
                {
                    _IsSpecialInstructionsAccept = value;
                    // Clearing this confirmation also clears both payment confirmations, so the
                    // driver must re-confirm payment after re-checking it. Setting it to true
                    // leaves them unchanged.
                    if (!_IsSpecialInstructionsAccept)
                    {
                        IsAmountAccept = false;
                        IsHourlyRateAccepted = false;
                    }
                    OnPropertyChanged(nameof(IsSpecialInstructionsAccept));
                }
            }
        }

        public bool IsAmountAccept
        {
            get => _IsAmountAccept;
            set
            {
                if (value != _IsAmountAccept)
                {
                    _IsAmountAccept = value;
                    OnPropertyChanged(nameof(IsAmountAccept));
                }
            }
        }
        public bool IsHourlyRateAccepted
        {
            get => _isHourlyRateAccepted;
            set
            {
                // Unlike the other setters, this raises a change notification on every set, even
                // when the value is unchanged.
                _isHourlyRateAccepted = value;
                OnPropertyChanged(nameof(IsHourlyRateAccepted));
            }
        }
        public string Amount { get; set; }
        public string HourlyRate { get; set; }

        /// <summary>
        /// Labelled lines in the order accept, COD, customer, pickup, delivery. The delivery line
        /// is last and gets no trailing newline.
        /// </summary>
        public string SpecialInstructionsLog { get; set; }

        #region is visible
        public string AcceptInstructions { get; set; }
        public string COLLECTCOD { get; set; }
        public string PickupInstructions { get; set; }
        public string DeliveryInstructions { get; set; }
        public string CustomerInstructions { get; set; }

        /// <summary>
        /// These display values are plain auto-properties without change notification. They are
        /// meant to be set once in the constructor, before binding reads them.
        /// </summary>
        public bool AcceptInstructionsIsVisible { get; set; } = false;
        public bool COLLECTCODIsVisible { get; set; } = false;
        public bool PickupInstructionsIsVisible { get; set; } = false;
        public bool DeliveryInstructionsIsVisible { get; set; } = false;
        public bool CustomerInstructionsIsVisible { get; set; } = false;
        public bool SpecialInstructionsIsVisible { get; set; } = false;
        public bool IsHourlyRate { get; set; } = false;
        public bool IsDriverSettlementAmount
        {
            get => !IsHourlyRate;
        }
        #endregion is visible
        /// <summary>
        /// Static, so it is shared by every instance. It is set to true on a confirmed accept and
        /// is never reset here.
        /// </summary>
        public static bool NeedsAcceptConfirmationVerifiedLocal { get; set; }

        public ICommand AcceptCommand { get; set; }
        public ICommand GoBackCommand { get; set; }
        #endregion Properties

        public OrderAcceptPageViewModel(Order thisOrder)
        {
            try
            {
                order = thisOrder;

                SpecialInstructionsLog = string.Empty;

                AcceptInstructionsIsVisible = !string.IsNullOrEmpty(order.InstructionsForAccept);

                if (AcceptInstructionsIsVisible)
                {
                    AcceptInstructions = order.InstructionsForAccept;
                    SpecialInstructionsLog += "Accept Instructions: " + AcceptInstructions + Environment.NewLine;
                }

                // COD is shown only for a positive amount and is formatted as currency for the
                // current culture. It is logged but does not count toward
                // SpecialInstructionsIsVisible.
                COLLECTCODIsVisible = order.CodAmount > 0;

                if (COLLECTCODIsVisible)
                {
                    COLLECTCOD = order.CodAmount.ToString("C");
                    SpecialInstructionsLog += "Collect COD: " + COLLECTCOD + Environment.NewLine;
                }

                CustomerInstructionsIsVisible = !string.IsNullOrEmpty(order?.CustomerDriverInstructions);

                if (CustomerInstructionsIsVisible)
                {
                    CustomerInstructions = order.CustomerDriverInstructions;
                    SpecialInstructionsLog += "Customer Instructions: " + CustomerInstructions + Environment.NewLine;
                }

                PickupInstructionsIsVisible = !string.IsNullOrEmpty(order?.Origin?.Comments);

                if (PickupInstructionsIsVisible)
                {
                    PickupInstructions = order.Origin.Comments;
                    SpecialInstructionsLog += "Pickup Instructions: " + PickupInstructions + Environment.NewLine;
                }

                DeliveryInstructionsIsVisible = !string.IsNullOrEmpty(order?.Dest?.Comments);

                if (DeliveryInstructionsIsVisible)
                {
                    DeliveryInstructions = order.Dest.Comments;
                    SpecialInstructionsLog += "Delivery Instructions: " + DeliveryInstructions;
                }

                SpecialInstructionsIsVisible = AcceptInstructionsIsVisible || CustomerInstructionsIsVisible || PickupInstructionsIsVisible || DeliveryInstructionsIsVisible;

                // Example: settlement 0 and rate 25 give Amount "To be determined" and
                // IsHourlyRate true. Settlement 150 gives a formatted amount and IsHourlyRate
                // false whatever the rate. Both zero leave IsHourlyRate false while Amount still
                // reads "To be determined".
                Amount = order.DriverSettlement != 0 ? order.DriverSettlement.ToString("C") : "To be determined";
                HourlyRate = order.HourlyRate.ToString("C");
                IsHourlyRate = order.DriverSettlement == 0 && order.HourlyRate > 0;

                AcceptCommand = new Command(async () =>
                {
                    await AcceptOrder();
                });
                GoBackCommand = new Command(GoBackMethod);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        public async Task AcceptOrder()
        {
            // If either confirmation is missing the method returns silently, with no message.
            if (IsAmountAccept || IsHourlyRateAccepted)
            {
                if (IsSpecialInstructionsAccept)
                {
                    // Set before the service call, so it stays true even if the accept fails.
                    NeedsAcceptConfirmationVerifiedLocal = true;
                    CreateAcceptOrderRequest();                                       // Create the transaction before accepting the order
                    try
                    {
                        UserDialogs.Instance.ShowLoading("Accepting Order...");
                        await OrderService.Instance.AcceptOrder(order.AcceptRequest);
                        await HomePage.HomePageViewModel.PopToManifest();
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        // On failure the loading indicator is hidden here and the page stays open
                        // to show the error.
                        UserDialogs.Instance.HideLoading();
                        UserDialogs.Instance.Alert(ex.Message, "Accept Exception", "OK");
                    }

                }
            }
        }

        /// <summary>
        /// Copies both payment values from the order whichever one was shown. SettlementConfirmed
        /// takes IsAmountAccept and HourlyRateConfirmed takes IsHourlyRateAccepted, so only the
        /// confirmed side is true.
        /// </summary>
        private void CreateAcceptOrderRequest()
        {
            order.CreateAcceptRequest();
            order.AcceptRequest.SpecialInstructionsConfirmed = IsSpecialInstructionsAccept;
            order.AcceptRequest.SettlementConfirmed = IsAmountAccept;
            order.AcceptRequest.SpecialInstructions = SpecialInstructionsLog;
            order.AcceptRequest.DriverSettlement = order.DriverSettlement;
            order.AcceptRequest.HourlyRate = order.HourlyRate;
            order.AcceptRequest.HourlyRateConfirmed = IsHourlyRateAccepted;
        }

        public async void GoBackMethod()
        {
            // Leaves the page without sending a request.
            await Navigation.PopAsync();
        }
    }
}
