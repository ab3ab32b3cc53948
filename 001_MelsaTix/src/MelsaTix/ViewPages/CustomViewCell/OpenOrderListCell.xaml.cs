/*
 * Shows one manifest item in a list cell and keeps its colors, labels, markers and context menu in
 * step with the item currently bound to it. When the binding context changes, the cell sets
 * lateness shading, a status background, notification and pick or drop markers, and next-stop
 * marking. Accepted or on-board orders and order stops get a menu action that asks the order
 * service to make the item the next stop. The action then refreshes the drag-and-drop manifest
 * page if that page is on top. A static switch reference, shared by all cells, lets only one
 * switch stay on at a time.
 */
using MelsaTix.ViewPages.Order_Pages;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.CustomViewCell
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OpenOrderListCell : ViewCell
    {
        /// <summary>
        /// Shared by every cell instance and holds the switch toggled most recently, so toggling
        /// another one can turn it off.
        /// </summary>
        public static Switch LastToggled { get; set; }
        public OpenOrderListCell()
        {
            InitializeComponent();
        }

        /// <summary>
        /// List views can reuse a cell for a new item, so most visual properties are reassigned
        /// here from the new item.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            try
            {
                if (BindingContext is IManifestItem item)
                {
                    // Reset to black first so a reused cell does not keep the previous item's
                    // lateness color.
                    line1.TextColor = Color.Black;
                    // The order of the if is important, most are accepted work state orders.
                    imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.ManifestNormal);
                    // Late takes priority: an item that is both late and almost due gets the late
                    // color.
                    if(item.IsLate)
                    {
                        line1.TextColor = AppColor.GetAppColor(AppColors.ManifestLateDelivery);
                    }
                    else if(item.IsAlmostDue)
                    {
                        line1.TextColor = AppColor.GetAppColor(AppColors.ManifestAlmostDue);
                    }
                    // Status codes are compared exactly and case-sensitively. Any other code keeps
                    // the ManifestNormal background set above.
                    if (item.ManifestStatus == "OPN")
                    {
                        imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.OrderStatusOPN);
                    }
                    else if (item.ManifestStatus == "ACC")
                    {
                        imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.OrderStatusACC);
                        // Only orders and order stops get the next-stop action.
                        if (item is Order || item is OrderStop )
                        {
                            // The empty check stops a second next-stop item being added when the
                            // cell is bound again.
                            if (ViewCellManifest.ContextActions.Count == 0)
                            {
                                ViewCellManifest.ContextActions.Add(GetNextStopMenu());
                            }
                        }
                    }
                    else if (item.ManifestStatus == "ONB")
                    {
                        
                        // For on-board items the background follows the same late, almost due,
                        // normal priority as the first line's text color.
                        if (item.IsLate)
                        {
                            imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.ManifestLateDelivery);
                        }
                        else if (item.IsAlmostDue)
                        {
                            imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.ManifestAlmostDue);
                        }
                        else
                        {
                            imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.ManifestNormal);
                        }
                        if ((item is Order || item is OrderStop) )
                        {
                            if (ViewCellManifest.ContextActions.Count == 0)
                            {
                                if ((item is Order || item is OrderStop))
                                {
                                    if (ViewCellManifest.ContextActions.Count == 0)
                                    {
                                        ViewCellManifest.ContextActions.Add(GetNextStopMenu());
                                    }
                                }
                            }
                        }
                    }
                    // Cleared first so a reused cell only shows the star when the new item
                    // matches.
                    secondaryDriverIndicator.Text = "";
                    // The whitespace guard keeps Trim from running on an empty ContractorId. The
                    // ids are trimmed and then compared case-sensitively.
                    if (!string.IsNullOrWhiteSpace(item.ContractorId) && item.ContractorId.Trim().Equals(LoginService.Instance.CurrentUser.SecondaryId.Trim()))
                    {
                        secondaryDriverIndicator.Text = "*";
                    }
                    orderInformationText.Text = "X";
                    // Only the first true flag is shown, in the order text message, waiting, pick,
                    // drop. A text message also replaces the status background with the
                    // notification color.
                    if (item.IsTextMessage)
                    {
                        orderInformationText.Text = "T";
                        imageStack.BackgroundColor = AppColor.GetAppColor(AppColors.ManifestNotification);
                        orderInformationText.IsVisible = true;
                    }
                    else if(item.IsWaiting)
                    {
                        timeImage.IsVisible = true;
                    }
                    else if (item.IsPick)
                    {
                        orderInformationText.Text = "P";
                        orderInformationText.IsVisible = true;
                    }
                    else if (item.IsDrop)
                    {
                        orderInformationText.Text = "D";
                        orderInformationText.IsVisible = true;
                    }
                    line1.Text = item.ManifestLine1;
                    manifestStopTime.Text = item.ManifestTimeDisplay();
                    line2.Text = item.ManifestLine2;
                    manifestStatus.Text = item.ManifestStatus;
                    // Uses the placeholder's laid-out width, so a width of 200 gives 180. Before
                    // layout, Xamarin reports Width as -1, which gives -0.9.
                    line2.WidthRequest = manifestSpaceHolder.Width * .9;
                    line3.Text = item.ManifestLine3;
                    sequenceText.Text = item.Sequence.ToString();
                    // Next Stop
                    if (item.NextStop)
                    {
                        // Checked last, so the orange background wins over any status or
                        // notification color set above.
                        imageStack.BackgroundColor = Color.Orange;
                        sequenceText.Text = "Next";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during binding is shown as an alert instead of being thrown to the
                // caller.
                Acr.UserDialogs.UserDialogs.Instance.Alert(
                    ex.Message, 
                    "OpenOrderListCell BindingContext Changed  Exception", 
                    "Ok");
            }

        }

        /// <summary>
        /// The "." binding makes CommandParameter follow the cell's current binding context, so the
        /// click handler acts on whichever item is bound when the menu is used.
        /// </summary>
        private MenuItem GetNextStopMenu()
        {
            var nextStopMenu = new MenuItem()
            {
                Text = "This is my Next Stop",
                IsDestructive = true
            };
            nextStopMenu.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            nextStopMenu.Clicked += async (o, e) =>
            {
                var mi = o as MenuItem;
                var manifest = mi.CommandParameter as IManifestItem;
                // Awaited before the refresh so the reloaded manifest already shows the new next
                // stop.
                await OrderService.Instance.NextStop(manifest.KeyValue);
                Device.BeginInvokeOnMainThread(async () => {
                    Console.WriteLine("Job #: " + manifest.KeyValue);
                    // The refresh only runs when the top page of the main navigation stack is the
                    // drag-and-drop manifest page.
                    var page = Application.Current.MainPage.Navigation.NavigationStack.Last() as OpenOrderDragAndDropPage;
                    if (page != null)
                        await page.RefreshManifest();
                });
                return;
            };
            return nextStopMenu;
        }
        [Obsolete]
        private MenuItem getAcceptMenu()
        {
            var acceptMenu = new MenuItem()
            {
                Text = "Accept",
                IsDestructive = true
            };
            acceptMenu.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            acceptMenu.Clicked += async (o, e) =>
            {
                var mi = o as MenuItem;
                mi.Text = "Accept";
                var manifest = mi.CommandParameter as IManifestItem;
                Order order = null;
                if (manifest is Order)
                {
                    order = manifest as Order;
                }
                else
                if (manifest is OrderStop)
                {
                    // For a stop, the stored order whose OrderNumber equals the stop's KeyValue is
                    // looked up. If none is found, no accept request is sent.
                    var stopOrder = await MelsaTixDatabase.Instance.Database.Table<OrderData>().Where(x => x.OrderNumber.Equals(manifest.KeyValue)).FirstOrDefaultAsync();
                    if (stopOrder != null)
                    {
                        order = new Order(stopOrder);
                    }
                }
                if (order != null)
                {
                    order.CreateAcceptRequest();
                    // Stamps the request with local device time just before it is sent.
                    order.AcceptRequest.Timestamp = DateTime.Now;
                    order.StatusDescription = "ACC";
                    await OrderService.Instance.AcceptOrder(order.AcceptRequest);
                    Device.BeginInvokeOnMainThread(async () => {
                        var page = Application.Current.MainPage.Navigation.NavigationStack.Last() as OpenOrderDragAndDropPage;
                        if (page != null)
                            await page.RefreshManifest();
                    });
                }
            };
            return acceptMenu;
        }

        /// <summary>
        /// Switches the last toggled switch off and records the sender. Setting the old switch off
        /// raises its own Toggled event. That re-entry only sets the old switch to false again
        /// before this call stores the new sender.
        /// </summary>
        private void nextStopSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (LastToggled != null)
            {
                LastToggled.IsToggled = false;
            }
            LastToggled = sender as Switch;
        }


    }
}
