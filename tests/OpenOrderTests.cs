/*
 * Drives the headless app end to end against a fake server seeded from the JSON below, and asserts
 * on both the screen text and the server and local state. Each test runs inside Isolated.Run,
 * starts the app with Seed, logs in as D123 and opens the manifest page through OpenOrders before
 * doing anything else. The small helpers read the manifest rows through their IManifestItem
 * binding contexts and tap labels or buttons by their text. Dialog and action-sheet answers are
 * queued on HeadlessPlatform before the press that opens them, so the reply is already waiting
 * when the prompt appears.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.DataStore;
using DraviLin.Model;
using MelsaTix.CustomControl;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.ViewPages.OrderPages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // The Open Orders tile: the manifest page, order detail, accept, accept all, reject, next stop, resequence, optimize.
    public class OpenOrderTests
    {
        // D123 has an offered, an accepted, an on-board, a confirm-first and a warehouse order; D123CS (his twin) one
        // offered order; D999 one that dispatch may hand over.
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60 },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""FirstName"": ""Dana"",
    ""Notifications"": [ ""Zenmetia: new loads near you"", ""Compliance: send your insurance card"", ""Call dispatch please"" ], ""Orders"": [
    { ""OrderNumber"": ""100000001"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""ACME"", ""CustomerId"": ""C1"",
      ""Origin"": { ""Id"": ""L1"", ""Name"": ""ACME Warehouse"", ""Addr1"": ""1 Main St"", ""City"": ""Newark"", ""State"": ""NJ"", ""Latitude"": 40.73, ""Longitude"": -74.17 },
      ""Dest"": { ""Id"": ""L2"", ""Name"": ""City Hospital"", ""Addr1"": ""9 Elm St"", ""City"": ""Elizabeth"", ""State"": ""NJ"", ""Latitude"": 40.66, ""Longitude"": -74.21, ""ScheduledTime"": ""2099-01-01T15:00:00"" },
      ""LineItems"": [ { ""Barcode"": ""BC1001"", ""Description"": ""Box"" } ] },
    { ""OrderNumber"": ""100000002"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Beta"", ""CustomerId"": ""C2"",
      ""Origin"": { ""Id"": ""L3"", ""Name"": ""Beta Plant"", ""City"": ""Trenton"", ""Latitude"": 40.22, ""Longitude"": -74.76 },
      ""Dest"": { ""Id"": ""L4"", ""Name"": ""Camden Clinic"", ""City"": ""Camden"", ""Latitude"": 39.93, ""Longitude"": -75.12, ""ScheduledTime"": ""2099-01-01T11:00:00"" },
      ""LineItems"": [ { ""Barcode"": ""BC2001"", ""Description"": ""Bag"" }, { ""Barcode"": ""BC2002"", ""Description"": ""Case"" } ] },
    { ""OrderNumber"": ""100000003"", ""StatusDescription"": ""ONB"", ""CustomerName"": ""Gamma"", ""CustomerId"": ""C3"",
      ""Origin"": { ""Id"": ""L5"", ""Name"": ""Gamma Depot"", ""City"": ""Princeton"", ""Latitude"": 40.35, ""Longitude"": -74.66 },
      ""Dest"": { ""Id"": ""L6"", ""Name"": ""Hoboken Lab"", ""City"": ""Hoboken"", ""Latitude"": 40.74, ""Longitude"": -74.03, ""ScheduledTime"": ""2099-01-01T13:00:00"" },
      ""LineItems"": [ { ""Barcode"": ""BC3001"", ""Description"": ""Tube"" } ] },
    { ""OrderNumber"": ""100000004"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Delta"", ""CustomerId"": ""C4"",
      ""NeedsAcceptConfirmation"": true, ""InstructionsForAccept"": ""Ring the bell"", ""DriverSettlement"": 25,
      ""Origin"": { ""Id"": ""L7"", ""Name"": ""Delta Dock"", ""City"": ""Bayonne"", ""Latitude"": 40.67, ""Longitude"": -74.11 },
      ""Dest"": { ""Id"": ""L8"", ""Name"": ""Delta Store"", ""City"": ""Jersey City"", ""Latitude"": 40.72, ""Longitude"": -74.08, ""ScheduledTime"": ""2099-01-01T12:00:00"" } },
    { ""OrderNumber"": ""100000005"", ""StatusDescription"": ""SAH"", ""CustomerName"": ""Stored"",
      ""Origin"": { ""Name"": ""Hub"", ""City"": ""Edison"" }, ""Dest"": { ""Name"": ""Shop"", ""City"": ""Edison"" } } ] } ],
  ""Orders"": [
    { ""OrderNumber"": ""100000006"", ""ContractorId"": ""D123CS"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Twin Co"",
      ""Origin"": { ""Name"": ""Twin Yard"", ""City"": ""Linden"", ""Latitude"": 40.63, ""Longitude"": -74.24 },
      ""Dest"": { ""Name"": ""Twin Shop"", ""City"": ""Rahway"", ""Latitude"": 40.61, ""Longitude"": -74.27, ""ScheduledTime"": ""2099-01-01T14:00:00"" },
      ""Stops"": [ { ""Type"": ""P"", ""Sequence"": 2 }, { ""Type"": ""D"", ""Sequence"": 12 } ] },
    { ""OrderNumber"": ""100000007"", ""ContractorId"": ""D999"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Later"",
      ""Origin"": { ""Name"": ""Later Pier"", ""City"": ""Kearny"" }, ""Dest"": { ""Name"": ""Later Mall"", ""City"": ""Paramus"" } } ]
}";

        // Starts the app, logs in and opens the Open Orders tile; returns once the list shows the manifest.
        static async Task<OpenOrderDragAndDropPage> OpenOrders()
        {
            // The app must be started with the seed before login, because LogIn talks to the
            // server that StartApp sets up.
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            // OpenManifest resolves with the page itself, and the tests that ignore it reach the
            // list through List.
            return await Driver.OpenManifest();
        }

        /// <summary>
        /// The manifest's main list view; every row helper below reads its Cells.
        /// </summary>
        static InfiniteListView List => Driver.Manifest;

        // The items of the manifest rows, in list order, and the order numbers among them.
        static IManifestItem[] Items() => List.Cells.Select(c => (IManifestItem)c.BindingContext).ToArray();

        /// <summary>
        /// Message rows also sit in the list, so they are dropped here and only the order keys are
        /// kept in list order.
        /// </summary>
        static string[] Orders() => Items().Where(i => !i.IsTextMessage).Select(i => i.KeyValue).ToArray();

        /// <summary>
        /// Only a label with a gesture recognizer counts, so plain text that happens to match, such
        /// as a header, is never tapped.
        /// </summary>
        static void TapLabel(string text) => Driver.Tap(Driver.All<Label>().First(l => l.Text == text && l.GestureRecognizers.Count > 0));

        static Task<OrderDetailPage> OpenOrder(string orderNumber) => Driver.OpenOrder(orderNumber);

        [Fact]
        public Task ShowsTheManifestAndRefreshesIt() => Isolated.Run(async () =>
        {
            await OpenOrders();
            // The check sorts before comparing because list order is covered by the sort tests.
            // The twin's 100000006 is included, while the warehouse order 100000005 and D999's
            // 100000007 are not.
            Assert.Equal(new[] { "100000001", "100000002", "100000003", "100000004", "100000006" }, Orders().OrderBy(o => o));
            Assert.Contains("Orders (5)", Driver.Screen);
            // The row text joins the order number with the origin and destination cities: Trenton
            // and Camden for order 2.
            Assert.Contains("100000002 Fr: Trenton To: Camden", Driver.Screen);
            Assert.Contains("ONB", Driver.Screen);

            // The server state is changed only while holding its Sync lock. Moving 100000007 to
            // D123 means the next manifest download brings it in.
            lock (Driver.Server.State.Sync)
            {
                Driver.Server.State.FindOrder("100000007").ContractorId = "D123";
            }
            List.BeginRefresh();
            // Waiting on both conditions makes sure the count below is read after the refresh has
            // finished, not partway through it.
            await Wait.Until(() => Orders().Contains("100000007") && !List.IsRefreshing);
            Assert.Contains("Orders (6)", Driver.Screen);
        });

        [Fact]
        public Task ViewsByStopsAndLocationsThenResets() => Isolated.Run(async () =>
        {
            await OpenOrders();
            // The Stops view turns each order into its stop rows: four orders with two stops each
            // plus one drop gives 9.
            Driver.Press("Stops");
            // Offered and accepted orders show both stops, the on-board order only its drop.
            await Wait.Until(() => List.Cells.Count == 9 && List.Cells.All(c => c.BindingContext is OrderStop));
            Assert.Contains("Hoboken Lab", Driver.Screen);
            Driver.Press("Map");
            // The map plots one pin per stop row, so it has to show the same 9.
            await Wait.Until(() => Driver.All<Map>().SingleOrDefault()?.Pins.Count == 9);

            Driver.Press("Locations");
            await Wait.Until(() => List.Cells.Count == 2 && List.Cells.All(c => c.BindingContext is LocationManifestItem));
            // The accepted pick and the on-board drop are the stops worked by location.
            Assert.Equal(new[] { "Beta Plant - Trenton", "Hoboken Lab - Hoboken" }, List.Cells.Select(c => ((IManifestItem)c.BindingContext).ManifestLine1).OrderBy(n => n));

            // A sort and a switch to the map are applied first, so that Reset To Default has
            // something to undo: it brings back the list, the five order rows and the Stop Number
            // sort.
            TapLabel("Sort");
            TapLabel("City");
            Driver.Press("Map");
            await Wait.Until(() => !List.IsVisible);
            TapLabel("More");
            Driver.Press("Reset To Default");
            await Wait.Until(() => List.Cells.Count == 5 && List.Cells.All(c => c.BindingContext is Order));
            Assert.True(List.IsVisible);
            Assert.Contains("Sort By: Stop Number", Driver.Screen);
        });

        [Fact]
        public Task MapPlotsTheStopsAndAPinOpensItsOrder() => Isolated.Run(async () =>
        {
            await OpenOrders();
            Driver.Press("Map");
            var map = await Driver.WaitFor(() => Driver.All<Map>().FirstOrDefault());
            // In the order view there is one pin per order, 5 in all. The pin for on-board
            // 100000003 sits at its Hoboken Lab drop, latitude 40.74.
            await Wait.Until(() => map.Pins.Count == 5);
            Assert.False(List.IsVisible);
            Assert.Contains(map.Pins, p => p.Address == "100000003" && p.Position.Latitude == 40.74);

            // Tapping a pin raises a yes/no alert. The queued true answers it, and the order
            // detail then opens.
            HeadlessPlatform.AlertAnswers.Enqueue(true);
            map.Pins.Single(p => p.Address == "100000002").SendClicked();
            await Driver.OnTop<OrderDetailPage>();
            Assert.Contains("Camden Clinic", Driver.Screen);
        });

        [Fact]
        public Task SortsAsTheSortPopupOffers() => Isolated.Run(async () =>
        {
            await OpenOrders();
            // The driver's last fix, as the location service sends it: Bayonne.
            Driver.Fix(40.67M, -74.11M);
            List.BeginRefresh();
            await Wait.Until(() => !List.IsRefreshing);
            // Pulls D123's three seeded notifications so that message rows are mixed in with the
            // orders while sorting.
            await Poll();
            await Wait.Until(() => Items().Count(i => i.IsTextMessage) == 3);
            // Each entry is the popup choice to tap, the text expected after "Sort By: ", and the
            // expected order sequence. For example, Due Time follows the scheduled drops 11:00,
            // 12:00, 13:00, 14:00 and 15:00, which gives 2, 4, 3, 6, 1. The City choice shows an
            // empty label.
            var sorts = new[]
            {
                ("Stop Descend", "Stop Descend", "100000004 100000003 100000002 100000006 100000001"),
                ("Due Time", "Due Time", "100000002 100000004 100000003 100000006 100000001"),
                ("City", "", "100000004 100000003 100000006 100000001 100000002"),
                ("Driver", "Driver", "100000001 100000002 100000003 100000004 100000006"),
                ("Distance From Driver", "Distance From Driver", "100000004 100000001 100000003 100000006 100000002"),
                ("Stop Number", "Stop Number", "100000001 100000006 100000002 100000003 100000004"),
            };
            foreach (var (choice, label, expected) in sorts)
            {
                // The popup has to be on top before its choice label exists, and the manifest has
                // to be back on top before the rows are checked.
                TapLabel("Sort");
                await Driver.OnTop<SortPopupPage>();
                TapLabel(choice);
                await Driver.OnTop<OpenOrderDragAndDropPage>();
                // The message rows stay above the sorted orders.
                await Wait.Until(() => string.Join(" ", Orders()) == expected && Items().Count(i => i.IsTextMessage) == 3);
                Assert.Contains("Sort By: " + label + Environment.NewLine, Driver.Screen);
            }
            var bayonne = new GeoLocation { Latitude = 40.67M, Longitude = -74.11M };
            // Checks DistanceTo's units against each other: the metre result divided by 1000 must
            // equal the kilometre result to six decimal places.
            Assert.Equal(Math.Round(bayonne.DistanceTo(40.73M, -74.17M, "Meters") / 1000, 6), Math.Round(bayonne.DistanceTo(40.73M, -74.17M, "Kilometers"), 6));
        });

        [Fact]
        public Task SearchBoxFiltersAsTheDriverTypes() => Isolated.Run(async () =>
        {
            await OpenOrders();
            TapLabel("Search");
            var search = Driver.All<SearchBar>().Single();
            Assert.True(search.IsVisible);
            // A person types slower than a scanner: the first letter, then the rest a moment later.
            search.Text = "c";
            var typed = DateTime.Now;
            // Leaves a gap of more than 150 ms between the two edits so that the search treats
            // them as hand typing rather than a scan.
            await Wait.Until(() => DateTime.Now - typed > TimeSpan.FromMilliseconds(150));
            search.Text = "camden";
            // "camden" matches only order 2, whose drop is Camden Clinic. Clearing the text brings
            // back all five orders.
            await Wait.Until(() => Orders().SequenceEqual(new[] { "100000002" }));
            search.Text = "";
            await Wait.Until(() => Orders().Length == 5);
        });

        [Fact]
        public Task FiltersStopsAndDrivers() => Isolated.Run(async () =>
        {
            await OpenOrders();
            TapLabel("Search");
            var picker = Driver.All<Picker>().Single();
            picker.SelectedIndex = picker.Items.IndexOf("Unaccepted");
            // Unaccepted leaves the three OPN orders, in list order 1, 6, 4. Drops leaves only
            // on-board 100000003, the one order whose pick is done.
            await Wait.Until(() => Orders().SequenceEqual(new[] { "100000001", "100000006", "100000004" }));
            picker.SelectedIndex = picker.Items.IndexOf("Drops");
            await Wait.Until(() => Orders().SequenceEqual(new[] { "100000003" }));

            TapLabel("More");
            // The sheet's answer is queued before Filter Stops is pressed, since the press opens
            // the sheet and reads the queued reply. Picks hides on-board order 3 and leaves the
            // other 4.
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Picks");
            Driver.Press("Filter Stops");
            await Wait.Until(() => Orders().Length == 4 && !Orders().Contains("100000003"));
            Assert.Contains("Viewing: Picks", Driver.Screen);

            // Stops go back to All Stops first so that only the driver filter narrows the list.
            // Secondary Only keeps just the twin's 100000006.
            TapLabel("More");
            HeadlessPlatform.ActionSheetAnswers.Enqueue("All Stops");
            Driver.Press("Filter Stops");
            TapLabel("More");
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Secondary Only");
            Driver.Press("Filter Driver");
            await Wait.Until(() => Orders().SequenceEqual(new[] { "100000006" }));
            Assert.Contains("Viewing: Secondary Driver", Driver.Screen);
            TapLabel("More");
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Primary Only");
            Driver.Press("Filter Driver");
            await Wait.Until(() => Orders().SequenceEqual(new[] { "100000001", "100000002", "100000003", "100000004" }));
            // None of these filter changes may pop up a dialog titled Main Thread.
            Assert.DoesNotContain(UserDialogs.Shown, d => d.Title == "Main Thread");

            // A sheet dismissed by tapping outside it answers nothing: the list stays as it is.
            TapLabel("More");
            HeadlessPlatform.ActionSheetAnswers.Enqueue(null);
            Driver.Press("Filter Driver");
            TapLabel("More");
            HeadlessPlatform.ActionSheetAnswers.Enqueue(null);
            Driver.Press("Filter Stops");
            // This is asserted with no wait, so neither null answer may have started a reload that
            // changes the rows.
            Assert.Equal(new[] { "100000001", "100000002", "100000003", "100000004" }, Orders());

            // The driver's own stops: both of the offered and accepted orders, the drop of the on-board one.
            Driver.Press("Stops");
            // The Primary Only filter is still active here, so the twin's order adds no stops: 3
            // orders times 2, plus 1, gives 7.
            await Wait.Until(() => List.Cells.Count == 7 && List.Cells.All(c => c.BindingContext is OrderStop));
        });

        [Fact]
        public Task OrderDetailShowsCollapsesAndOpensTheMaps() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await OpenOrder("100000001");
            Assert.Contains("ACME Warehouse", Driver.Screen);
            Assert.Contains("City Hospital", Driver.Screen);
            // An offered order shows the Accept action and has no Pickup yet.
            Assert.Contains("<Accept>", Driver.Screen);
            Assert.DoesNotContain("<Pickup>", Driver.Screen);

            // [-] collapses the delivery section, which hides the destination name, and [+] brings
            // it back.
            Driver.Press("[-]");
            Assert.DoesNotContain("City Hospital", Driver.Screen);
            Driver.Press("[+]");
            Assert.Contains("City Hospital", Driver.Screen);

            Driver.Press("Pickup Map");
            Driver.Press("Delivery Map");
            // Each map button opens a geo: URI. Once the "geo:?q=" prefix is stripped and the text
            // unescaped, the query is "Addr1, City State" for the pick and then the drop.
            Assert.Equal(new[] { "1 Main St, Newark NJ", "9 Elm St, Elizabeth NJ" },
                Device.OpenedUris.Select(u => Uri.UnescapeDataString(u.OriginalString).Replace("geo:?q=", "")));
        });

        [Fact]
        public Task ScansItemsOnTheOrderDetail() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await OpenOrder("100000002");
            // Order 2's line items start at zero of one scanned.
            Assert.Contains("BC2001 0 of 1 Scanned In", Driver.Screen);

            Driver.Type("Hand Enter Barcode", "BC2001");
            Driver.Press("Enter");
            await Wait.Until(() => Driver.Screen.Contains("BC2001 1 of 1 Scanned In"));
            // Driver.Item reads the stored line item, so this shows that the hand-entered scan was
            // saved, not just displayed.
            Assert.Equal(1, (await Driver.Item("BC2001")).QuantityScannedAtPick);
            Driver.Press("Undo Last");
            // The screen reverts at once, but the stored count may change later, which is why the
            // store is polled with Wait.Until.
            Assert.Contains("BC2001 0 of 1 Scanned In", Driver.Screen);
            await Wait.Until(async () => (await Driver.Item("BC2001")).QuantityScannedAtPick == 0);

            // ShowCamera sets the barcode the fake camera will read. The scanner page opens, reads
            // BC2002 and returns to the detail page.
            Driver.ShowCamera("BC2002");
            Driver.Press("Scan Item");
            await Driver.OnTop<ZXingScannerPage>();
            await Driver.OnTop<OrderDetailPage>();
            await Wait.Until(() => Driver.Screen.Contains("BC2002 1 of 1 Scanned In"));
            // The second scan must not bring back the BC2001 scan that was undone.
            Assert.Contains("BC2001 0 of 1 Scanned In", Driver.Screen);
            Assert.Equal(1, (await Driver.Item("BC2002")).QuantityScannedAtPick);
        });

        /// <summary>
        /// Text of the home-page button bound to a HomePageViewCellViewModel, which holds the
        /// dashboard count; null while no such button exists.
        /// </summary>
        static string Count() => Driver.All<Button>().FirstOrDefault(b => b.BindingContext is MelsaTix.ViewModel.HomePageViewCellViewModel)?.Text;

        [Fact]
        public Task DashboardCountFollowsTheManifest() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            // Every order the download holds for the driver and his twin, the warehouse one too.
            await Wait.Until(() => Count() == "6");
            await Driver.OpenManifest();
            lock (Driver.Server.State.Sync)
            {
                Driver.Server.State.FindOrder("100000007").ContractorId = "D123";
            }
            List.BeginRefresh();
            await Wait.Until(() => Orders().Length == 6);
            Driver.Press("Home");
            await Driver.OnTop<MelsaTix.ViewPages.HomePage>();
            // After 100000007 is handed over and downloaded, the count rises from 6 to 7.
            Assert.Equal("7", Count());
        });

        /// <summary>
        /// Reads the order's status straight from the fake server, where ShownStatus reads the
        /// manifest row and Driver.Status reads local storage.
        /// </summary>
        static string ServerStatus(string orderNumber) => Driver.OnServer(s => s.FindOrder(orderNumber).StatusDescription);

        static string ShownStatus(string orderNumber) => Items().Single(i => i.KeyValue == orderNumber).ManifestStatus;

        [Fact]
        public Task AcceptsStraightFromTheDetailPage() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await OpenOrder("100000001");
            // Order 1 needs no confirmation, so Accept posts right away and goes back to the
            // manifest.
            Driver.Press("Accept");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            await Wait.Until(() => ShownStatus("100000001") == "ACC");
            Assert.Equal("ACC", await Driver.Status("100000001"));
            await Wait.Until(() => ServerStatus("100000001") == "ACC");
            // The accept request identifies the driver by UserId.
            Assert.Contains("<UserId>D123</UserId>", (await Driver.Posted("/orderservice/order.xml/accept")).Body);
            // The detail page has been popped, leaving two pages on the navigation stack.
            Assert.Equal(2, Application.Current.MainPage.Navigation.NavigationStack.Count);
        });

        [Fact]
        public Task AcceptsThroughTheConfirmationPage() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await OpenOrder("100000004");
            Driver.Press("Accept");
            await Driver.OnTop<OrderAcceptPage>();
            // Order 4 has NeedsAcceptConfirmation set, so its instructions and its settlement of
            // 25, shown as 25.00, appear on the accept page.
            Assert.Contains("Ring the bell", Driver.Screen);
            Assert.Contains("25.00", Driver.Screen);

            // Nothing happens until both the instructions and the pay are confirmed.
            Driver.Press("Accept");
            // The first press, with nothing toggled, and the second, with only switches[1] on,
            // both leave the page on top and the order still OPN locally.
            var switches = Driver.All<Switch>();
            switches[1].IsToggled = true;
            Driver.Press("Accept");
            Assert.IsType<OrderAcceptPage>(Driver.Top);
            Assert.Equal("OPN", await Driver.Status("100000004"));

            switches[0].IsToggled = true;
            switches[1].IsToggled = true;
            Driver.Press("Accept");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            await Wait.Until(() => ShownStatus("100000004") == "ACC");
            await Wait.Until(() => ServerStatus("100000004") == "ACC");
            var body = (await Driver.Posted("/orderservice/order.xml/accept")).Body;
            Assert.Contains("<SpecialInstructionsConfirmed>true</SpecialInstructionsConfirmed>", body);
            Assert.Contains("<SettlementConfirmed>true</SettlementConfirmed>", body);
        });

        [Fact]
        public Task AcceptsAllOfferedOrders() => Isolated.Run(async () =>
        {
            await OpenOrders();
            TapLabel("More");
            Driver.Press("Accept All");
            await Driver.OnTop<OrderAcceptAllPromptPage>();
            // The prompt lists the three OPN orders, 1, 4 and 6. Accepted order 2 is left out.
            var offered = Driver.All<ListView>().Single();
            await Wait.Until(() => offered.Cells.Count == 3);
            Assert.Contains("100000004", Driver.Screen);
            Assert.DoesNotContain("100000002", Driver.Screen);

            Driver.Press("Accept All");
            // Pressing before the single switch is on only raises a Confirmation Required dialog.
            Assert.Contains(UserDialogs.Shown, d => d.Title == "Confirmation Required");
            Driver.All<Switch>().Single().IsToggled = true;
            Driver.Press("Accept All");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            await Wait.Until(() => List.Cells.Count == 5 && Orders().All(o => ShownStatus(o) != "OPN"));
            Assert.Equal(new[] { "ACC", "ACC", "ACC" }, new[] { "100000001", "100000004", "100000006" }.Select(ServerStatus));
            // One acceptall request carries all three orders, one child element each.
            Assert.Equal(3, System.Xml.Linq.XElement.Parse((await Driver.Posted("/orderservice/order.xml/acceptall")).Body).Elements().Count());
            Assert.Equal("ACC", await Driver.Status("100000006"));
        });

        [Fact]
        public Task RejectTellsDispatchAndTheOrderLeavesTheList() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await OpenOrder("100000001");
            // Rejecting goes back to the home page and sends dispatch a text message rather than a
            // status change.
            Driver.Press("Reject");
            await Driver.OnTop<MelsaTix.ViewPages.HomePage>();
            Assert.Contains("<Message>Order 100000001 is REJECTED by D123</Message>", (await Driver.Posted("/messageservice/dispatchmessage.xml")).Body);

            await Driver.OpenManifest();
            List.BeginRefresh();
            // After the refresh, order 1 is gone from both the list and local storage, leaving 4
            // orders.
            await Wait.Until(() => !Orders().Contains("100000001") && Orders().Length == 4);
            Assert.Null(await Driver.Status("100000001"));
        });

        /// <summary>
        /// The manifest cell whose bound Order has this number. It throws unless there is exactly
        /// one.
        /// </summary>
        static Cell CellOf(string orderNumber) => List.Cells.Single(c => c.BindingContext is Order order && order.OrderNumber == orderNumber);

        [Fact]
        public Task MarksTheNextStop() => Isolated.Run(async () =>
        {
            await OpenOrders();
            // Only accepted and on-board rows offer it.
            Assert.Empty(CellOf("100000001").ContextActions);
            CellOf("100000003").ContextActions.Single(m => m.Text == "This is my Next Stop").SendClicked();
            // The list is rebuilt after the next-stop post, and its row count is back to 5 before
            // the flag is read.
            await Wait.Until(() => List.Cells.Count == 5 && ((IManifestItem)CellOf("100000003").BindingContext).NextStop);
            Assert.Contains("Next" + Environment.NewLine, Driver.Screen);
            Assert.Contains("<OrderNumber>100000003</OrderNumber>", (await Driver.Posted("/orderservice/order.xml/nextstop")).Body);
            // The fake server records the chosen order as the contractor's NextStop.
            await Wait.Until(() => Driver.OnServer(s => s.FindContractor("D123").NextStop) == "100000003");
        });

        [Fact]
        public Task ResequencesByDragAndDrop() => Isolated.Run(async () =>
        {
            await OpenOrders();
            TapLabel("Sort");
            TapLabel("Change Order");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            // Change Order swaps the main list for a separate drag list, and that drag list is the
            // only visible list view.
            var drag = Driver.All<ListView>().Single(l => l.IsVisible);
            Assert.False(List.IsVisible);
            await Wait.Until(() => drag.Cells.Count == 5);
            // The driver drags the last stop to the top.
            var rows = (System.Collections.ObjectModel.ObservableCollection<IManifestItem>)drag.ItemsSource;
            // The default Stop Number order is 1, 6, 2, 3, 4, so moving index 4 to index 0 puts
            // 100000004 first.
            rows.Move(4, 0);
            Driver.Press("Save Changes");

            var body = System.Xml.Linq.XElement.Parse((await Driver.Posted("/orderservice/manifest.xml/resequence")).Body);
            // Both the pick and the drop of the moved order are posted with sequence 1.
            Assert.Equal(new[] { "1", "1" }, body.Descendants("OrderStop").Where(e => (string)e.Element("OrderNumber") == "100000004").Select(e => (string)e.Element("Sequence")));
            await Wait.Until(() => List.IsVisible && string.Join(" ", Orders()) == "100000004 100000001 100000006 100000002 100000003");
            // Order 3, now fifth in the list, gets sequence 5 for its drop on the server.
            Assert.Equal(5, Driver.OnServer(s => s.FindOrder("100000003").Stop("D").Sequence));
        });

        [Fact]
        public Task OptimizesFromTheLastFix() => Isolated.Run(async () =>
        {
            await OpenOrders();
            Driver.Fix(40.67M, -74.11M);
            TapLabel("More");
            Driver.Press("Optimize Route");
            var get = await Driver.Posted("/orderservice/manifest.json/optimizestops/get");
            // The optimize request carries the last fix as its start point in the query string.
            Assert.Contains("startLat=40.67&startLon=-74.11", get.Query);
            // The server's route from Bayonne: its pick, its drop, Hoboken, Newark, Linden, then Trenton.
            await Wait.Until(() => string.Join(" ", Orders()) == "100000004 100000003 100000001 100000006 100000002");
        });

        // What the Android head's location-service timer does every minute: fetch the messages queued for the driver.
        static Task Poll() => DraviLin.Services.MessageService.Instance.DownloadMessagesNotReceived();

        /// <summary>
        /// Waits for the message row whose third line is the text, queues the action-sheet choice,
        /// and then taps the row, which opens the sheet.
        /// </summary>
        static async Task TapMessage(string text, string option)
        {
            await Wait.Until(() => List.Cells.Any(c => ((IManifestItem)c.BindingContext).ManifestLine3 == text));
            HeadlessPlatform.ActionSheetAnswers.Enqueue(option);
            List.NotifyItemTapped(List.Cells.Select(c => c.BindingContext).First(i => ((IManifestItem)i).ManifestLine3 == text));
        }

        [Fact]
        public Task MessageRowsDeleteRespondAndGoToTheLoadBoard() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await Poll();
            await Wait.Until(() => Items().Count(i => i.IsTextMessage) == 3);
            // Message rows are labelled with a "Text: " prefix.
            Assert.Contains("Text: Call dispatch please", Driver.Screen);

            await TapMessage("Call dispatch please", "Delete");
            await Wait.Until(() => !Driver.Screen.Contains("Call dispatch please"));
            // Delete removes the notification from the message store as well as the screen,
            // leaving 2 of the 3.
            Assert.Equal(2, (await DraviLin.Services.MessageService.Instance.GetAllNotifications()).Count);

            await TapMessage("Zenmetia: new loads near you", "Respond");
            await Driver.OnTop<MelsaTix.ViewPages.SendMessageToDispatchPage>();
            // Back from the reply page returns to the manifest, so the same row can be tapped
            // again.
            Driver.Press("Back");
            await Driver.OnTop<OpenOrderDragAndDropPage>();

            await TapMessage("Zenmetia: new loads near you", "Go To Zenmetia");
            await Driver.OnTop<MelsaTix.ViewPages.ZenmeTiaViewPage>();
            // Opening the load board leaves two pages on the navigation stack.
            Assert.Equal(2, Application.Current.MainPage.Navigation.NavigationStack.Count);
        });

        [Fact]
        public Task ComplianceMessageSendsAPhoto() => Isolated.Run(async () =>
        {
            await OpenOrders();
            await Poll();
            var empty = System.IO.Path.Combine(Driver.DataDir, "empty.jpg");
            var card = System.IO.Path.Combine(Driver.DataDir, "card.jpg");
            // An empty file and a seven-byte file are written so that the two picture attempts
            // send different content.
            System.IO.File.WriteAllBytes(empty, new byte[0]);
            System.IO.File.WriteAllBytes(card, new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 });

            // The server answers NOK for a picture it cannot use: the driver is told, the message stays.
            Plugin.Media.CrossMedia.Pictures.Enqueue(empty);
            await TapMessage("Compliance: send your insurance card", "Attach Document");
            // The failed upload shows an Error prompt, and the compliance row stays on screen.
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Kind == "Prompt" && d.Title == "Error"));
            Assert.Contains("Compliance: send your insurance card", Driver.Screen);

            Plugin.Media.CrossMedia.Pictures.Enqueue(card);
            await TapMessage("Compliance: send your insurance card", "Attach Document");
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Kind == "Prompt" && d.Title == "File Sent"));
            lock (Driver.Server.State.Sync)
            {
                // Single also shows that the rejected empty picture was not stored.
                var photo = Driver.Server.State.CompliancePhotos.Single();
                Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 }, photo.Photo);
                // The stored photo is linked to the message row's text, prefix included, and to
                // the driver.
                Assert.Equal("Text: Compliance: send your insurance card", photo.MessageText);
                Assert.Equal("D123", photo.UserId);
            }
            // The message row is removed only after a successful send.
            await Wait.Until(() => !Driver.Screen.Contains("Compliance: send your insurance card"));
        });

        [Fact]
        public Task LiveUpdatesWhileThePageIsOpen() => Isolated.Run(async () =>
        {
            await OpenOrders();
            // Dispatch hands an order over and writes to the driver.
            lock (Driver.Server.State.Sync)
            {
                Driver.Server.State.FindOrder("100000007").ContractorId = "D123";
            }
            // A "New Order:" notification makes the page download the order and add it. The plain
            // message becomes a text row.
            Driver.Server.State.QueueNotification("D123", "New Order: 100000007");
            Driver.Server.State.QueueNotification("D123", "Pick up the keys at the desk");
            await Poll();
            await Wait.Until(() => Orders().Contains("100000007") && Driver.Screen.Contains("Text: Pick up the keys at the desk"));
            Assert.Contains("Later Pier", Driver.Screen);

            // Dispatch takes back the order the driver is looking at.
            await OpenOrder("100000002");
            // A "Removed Order:" notification for the open order flags it on the detail page and
            // sets its local status to UND.
            Driver.Server.State.QueueNotification("D123", "Removed Order: 100000002");
            await Poll();
            await Wait.Until(() => Driver.Screen.Contains("Order Has Been Removed"));
            Assert.Equal("UND", await Driver.Status("100000002"));
            Driver.Press("Back");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            // The removal notice also stays in the manifest as a text row.
            Assert.Contains("Text: Removed Order: 100000002", Driver.Screen);
        });

        [Fact]
        public Task WedgeScanInTheSearchBoxOpensTheOrder() => Isolated.Run(async () =>
        {
            await OpenOrders();
            TapLabel("Search");
            var search = Driver.All<SearchBar>().Single();
            // A wedge scanner types the whole barcode at once, faster than a person could.
            foreach (var typed in Enumerable.Range(1, 9).Select(n => "100000002".Substring(0, n)))
            {
                // Every prefix of the barcode is set back to back with no delay, just as the
                // scanner would type it.
                search.Text = typed;
            }
            // FireTimers runs the pending search timer at once. The full order number then opens
            // the order, and the box is cleared.
            Device.FireTimers();
            await Driver.OnTop<OrderDetailPage>();
            Assert.Contains("Camden Clinic", Driver.Screen);
            Assert.Equal("", search.Text);
        });

        [Fact]
        public Task CameraScanOpensTheOrderOfTheItem() => Isolated.Run(async () =>
        {
            await OpenOrders();
            Driver.ShowCamera("BC3001");
            // The manifest's Scan button reads an item barcode, BC3001, and opens the order that
            // holds it, on-board 100000003.
            Driver.Press("Scan");
            await Driver.OnTop<ZXingScannerPage>();
            await Driver.OnTop<OrderDetailPage>();
            Assert.Contains("Hoboken Lab", Driver.Screen);
            // The scan counts as the item delivered.
            Assert.Equal(1, (await Driver.Item("BC3001")).QuantityScannedAtDrop);
        });
    }
}
