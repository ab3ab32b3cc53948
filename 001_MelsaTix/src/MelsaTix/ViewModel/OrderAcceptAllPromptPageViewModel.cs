/*
 * Loads the orders whose ManifestStatus is "OPN" and lets the driver accept all of them in one
 * step from a popup. The constructor starts PrepareOrderList on a background task, which reads the
 * manifest and posts each matching order into OrderList on the main thread. AcceptAllOrders only
 * proceeds when IsSpecialInstructionsAccept is set. It then builds one accept request per listed
 * order and sends them all in one AcceptAllOrder call. After that it closes the popup and
 * refreshes the underlying manifest page. GoBackMethod closes the popup without sending anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using MelsaTix.ViewPages.Order_Pages;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class OrderAcceptAllPromptPageViewModel : BaseViewModel
    {
        #region Properties
        /// <summary>
        /// Backing list for the bound order collection. Items arrive after the constructor returns,
        /// because they are posted one by one from the background load.
        /// </summary>
        ObservableCollection<Order> orderList;
        public ICommand AcceptAllCommand { get; set; }
        public ICommand GoBackCommand { get; set; }

        public ObservableCollection<Order> OrderList
        {
            get => orderList;
            set
            {
                if (value != orderList)
                {
                    orderList = value;
                    OnPropertyChanged(nameof(OrderList));
                }
            }
        }

        /// <summary>
        /// This is the only confirmation the popup asks for. It gates AcceptAllOrders and is copied
        /// into every request's SpecialInstructionsConfirmed, so it is true whenever requests are
        /// sent.
        /// </summary>
        private bool _IsSpecialInstructionsAccept;
        public bool IsSpecialInstructionsAccept
        {
            get => _IsSpecialInstructionsAccept;
            set
            {
                if (value != _IsSpecialInstructionsAccept)
                {
                    _IsSpecialInstructionsAccept = value;
                    OnPropertyChanged(nameof(IsSpecialInstructionsAccept));
                }
            }
        }
        #endregion

        public OrderAcceptAllPromptPageViewModel()
        {
            OrderList = new ObservableCollection<Order>();
            AcceptAllCommand = new Command(AcceptAllOrders);
            GoBackCommand = new Command(GoBackMethod);
            // Running the load on Task.Run keeps the constructor from blocking. Any failure,
            // including the null-manifest exception from PrepareOrderList, surfaces only as an
            // alert carrying the exception message.
            Task.Run(async () =>
            {
                try
                {
                    await PrepareOrderList();
                }
                catch (Exception ex)
                {
                    await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(ex.Message, "Error getting orders");
                }
            });
        }

        public async void AcceptAllOrders()
        {
            try
            {
                if (IsSpecialInstructionsAccept)
                {
                    Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Accepting Orders...");

                    var orderAcceptList = CreateAcceptAllOrdersRequest();
                    await DraviLin.Services.OrderService.Instance.AcceptAllOrder(orderAcceptList?.ToList());

                    // The popup is closed first. The refresh is then posted to the main thread and
                    // applies only when the last page on MainPage's navigation stack is an
                    // OpenOrderDragAndDropPage; otherwise nothing is refreshed.
                    await PopupNavigation.Instance.PopAsync();

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var page = Application.Current.MainPage.Navigation.NavigationStack.Last() as OpenOrderDragAndDropPage;
                        if (page != null)
                        {
                            await page.RefreshManifest();
                        }
                    });

                }
                else
                {
                    // Without the confirmation nothing is sent and the popup stays open.
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Please confirm job payment amounts and special instructions", "Confirmation Required", "OK");
                }
            }
            catch (Exception ex)
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync("Error accepting orders: " + ex.Message, "Error", "OK");
            }
            finally
            {
                // Runs on every path, including the unconfirmed branch where no loading indicator
                // was shown.
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Builds one request per order currently in OrderList, labelling each non-blank
        /// instruction on its own line. Example: customer "Ring bell", blank pickup and delivery
        /// "Side door" give two lines, "Customer Instructions: Ring bell" and "Delivery
        /// Instructions: Side door".
        /// </summary>
        private List<OrderAccept> CreateAcceptAllOrdersRequest()
        {
            var acceptRequestList = new List<OrderAccept>();

            foreach (var order in OrderList)
            {
                var sb = new System.Text.StringBuilder();

                if (!string.IsNullOrWhiteSpace(order.CustomerDriverInstructions))
                {
                    sb.AppendLine("Customer Instructions: " + order.CustomerDriverInstructions);
                }

                if (!string.IsNullOrWhiteSpace(order.Origin.Comments))
                {
                    sb.AppendLine("Pickup Instructions: " + order.Origin.Comments);
                }

                if (!string.IsNullOrWhiteSpace(order.Dest.Comments))
                {
                    sb.AppendLine("Delivery Instructions: " + order.Dest.Comments);
                }

                string specialInstructions = sb.ToString();

                // CreateAcceptRequest must run before the fields below are written, since they are
                // set on the AcceptRequest object the order holds. That same object is what gets
                // added to the list.
                order.CreateAcceptRequest();
                order.AcceptRequest.SpecialInstructionsConfirmed = IsSpecialInstructionsAccept;
                // Settlement is marked confirmed for every order, because the single checkbox
                // stands for both payment amounts and instructions.
                order.AcceptRequest.SettlementConfirmed = true;
                order.AcceptRequest.SpecialInstructions = specialInstructions;
                order.AcceptRequest.DriverSettlement = order.DriverSettlement;

                acceptRequestList.Add(order.AcceptRequest);
            }
            return acceptRequestList;
        }

        public async void GoBackMethod()
        {
            try
            {
                // Failures here are written to the console only.
                await PopupNavigation.Instance.PopAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private async Task PrepareOrderList()
        {
            // Uses the cached manifest unless a download is needed, with results ordered by stop.
            var ordersList = await OrderService.Instance.GetManifest(ManifestType.Order, ManifestDownLoadTask.DownloadIfNeeded);
            var list = ordersList?.GetManifestList(ManifestSort.Stop)?.Where(x => x.ManifestStatus == "OPN");

            // Covers both a null manifest and a null list; the constructor's catch turns this into
            // an alert.
            if (list == null)
                throw new ApplicationException("GetManifest returned null");

            foreach (var x in list)
            {
                // Each add is posted to the main thread because this runs on a background task
                // while OrderList is bound to the UI.
                Device.BeginInvokeOnMainThread(() => OrderList.Add(x as Order));
            }
        }
    }
}
