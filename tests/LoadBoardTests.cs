/*
 * Drives the load-board page behind the Run_Bidder tile against three seeded loads around a
 * reported driver position. OpenLoadBoard logs in, reports the position, opens the page and waits
 * for the rows. Rows and Response read labels out of the list cells. Server state is changed under
 * its Sync lock between steps (AddLoad, FailDownloads, a bid's status), and the tests observe the
 * list after a pull refresh or a timed one. RefreshDue moves the view model's private lastRefresh
 * back, so the app's own timer refreshes without waiting.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DraviLin.Model;
using MelsaTix.ViewModel;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.ZenmeTiaPages;
using Xamarin.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // Issue 14: the load board (Zenmetia) from the dashboard's Run_Bidder tile: the loads near the driver, refreshed,
    // filtered and sorted, and bids on them.
    public class LoadBoardTests
    {
        // Seen from the driver at 40.0,-74.0 the pickups lie Princeton (42 mi), Newark (51 mi), Camden (60 mi).
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"" },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"" } ],
  ""LoadBoard"": { ""Loads"": [
    { ""OrderKey"": 51, ""OrderNumber"": ""200000051"", ""PickupAddress1"": ""3 Dock Rd"", ""PickupCity"": ""Newark"", ""PickupLatitude"": 40.73, ""PickupLongitude"": -74.17,
      ""DestAddress1"": ""8 Pine St"", ""DestCity"": ""Albany"", ""Ready"": ""2030-05-01T10:00:00"", ""Due"": ""2030-05-01T15:00:00"",
      ""Payon"": 75.0, ""VehicleType"": ""Van"", ""Pieces"": 4, ""Weight"": 120, ""Comments"": ""Liftgate needed"" },
    { ""OrderKey"": 52, ""OrderNumber"": ""200000052"", ""PickupAddress1"": ""12 Elm St"", ""PickupCity"": ""Camden"", ""PickupLatitude"": 39.93, ""PickupLongitude"": -75.12,
      ""DestAddress1"": ""4 Oak Ave"", ""DestCity"": ""Boston"", ""Ready"": ""2030-05-01T09:00:00"", ""Due"": ""2030-05-01T13:00:00"", ""VehicleType"": ""Car"" },
    { ""OrderKey"": 53, ""OrderNumber"": ""200000053"", ""PickupAddress1"": ""1 Nassau St"", ""PickupCity"": ""Princeton"", ""PickupLatitude"": 40.35, ""PickupLongitude"": -74.66,
      ""DestAddress1"": ""2 State St"", ""DestCity"": ""Trenton"", ""Ready"": ""2030-05-01T08:00:00"", ""Due"": ""2030-05-01T14:00:00"", ""VehicleType"": ""Van"" } ] }
}";

        // Logs in, the location service reports the driver's position, then the load-board tile; waits for the loads.
        static async Task<ZenmeTiaViewPage> OpenLoadBoard()
        {
            // The position is reported before the tile is tapped; the download query in
            // ListsTheLoadsNearestFirst carries it.
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            Driver.Fix(40.0m, -74.0m);
            await Driver.TapTile("Run_Bidder.png");
            var page = await Driver.OnTop<ZenmeTiaViewPage>();
            // Waits until all three seeded loads are rendered.
            await Wait.Until(() => Rows().Length == 3);
            return page;
        }

        /// <summary>
        /// Single throws unless the page holds exactly one ListView.
        /// </summary>
        static ListView List => Driver.All<ListView>().Single();

        // The first line of each row as shown ("Newark - Albany"), top to bottom.
        static string[] Rows() => List.Cells.Select(c => Driver.All<Label>(c)[0].Text).ToArray();

        /// <summary>
        /// A row's third label holds the answer to a bid on that load. The row is found by the
        /// first label starting with the pickup city.
        /// </summary>
        static Label Response(string pickupCity) => Driver.All<Label>(List.Cells.Single(c => Driver.All<Label>(c)[0].Text.StartsWith(pickupCity)))[2];

        /// <summary>
        /// Counts every load-board download the server has received, so a refresh can be detected
        /// by a rising count.
        /// </summary>
        static int Downloads() => Driver.Server.Received.Count(r => r.Path.EndsWith("/zenmetiaservice/zenmetia.json/get"));

        // The view model's timer refreshes 30 s after the last download: those 30 s are made to have passed.
        static void RefreshDue(ZenmeTiaViewPage page) =>
            typeof(ZenmetiaViewModel).GetField("lastRefresh", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page.BindingContext, DateTime.Now.AddSeconds(-30));

        // The server fails the load-board download until it is given its loads back.
        static System.Collections.Generic.List<MelsaTixServer.Data.Load> FailDownloads() =>
            Driver.OnServer(s => { var loads = s.LoadBoard.Loads; s.LoadBoard.Loads = null; return loads; });

        /// <summary>
        /// Adds a load with only a key, cities and vehicle type; for example, key 60 gives order
        /// number "200000060".
        /// </summary>
        static void AddLoad(int key, string pickupCity)
        {
            var state = Driver.Server.State;
            // The server reads this state on its own threads, so changes are made under its Sync
            // lock.
            lock (state.Sync)
            {
                state.LoadBoard.Loads.Add(new MelsaTixServer.Data.Load { OrderKey = key, OrderNumber = "2000000" + key, PickupCity = pickupCity, DestCity = "Dover", VehicleType = "Van" });
            }
        }

        [Fact]
        public Task ListsTheLoadsNearestFirst() => Isolated.Run(async () =>
        {
            // de-DE writes decimals with a comma. The expected query still has "40.0" with a dot,
            // so coordinates are sent independent of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // the phone writes 40,0
            await OpenLoadBoard();
            // Nearest first: the pickups are about 42, 51 and 60 miles away.
            Assert.Equal(new[] { "Princeton - Trenton", "Newark - Albany", "Camden - Boston" }, Rows());
            var query = Driver.Server.Received.Last(r => r.Path.EndsWith("/zenmetiaservice/zenmetia.json/get")).Query;
            Assert.Equal("?contractor1=D123&contractor2=D123CS&currentLat=40.0&currentLon=-74.0", query);
            // The second label of a row holds its ready time.
            Assert.Contains("Ready: ", Driver.All<Label>(List.Cells[0])[1].Text);
        });

        [Fact]
        public Task RefreshesOnPullAndOnTheTimer() => Isolated.Run(async () =>
        {
            var page = await OpenLoadBoard();
            AddLoad(60, "Hoboken");
            List.BeginRefresh();
            // Waiting for both the new row and the end of refreshing means the pull refresh has
            // finished.
            await Wait.Until(() => Rows().Contains("Hoboken - Dover") && !List.IsRefreshing);

            // The page's timer ticks every second and refreshes 30 s after the last download: those 30 s are made to
            // have passed by moving the view model's lastRefresh back; the next tick of the app's own timer refreshes
            // (well before the 30 s would have passed on their own).
            AddLoad(61, "Dover");
            int downloads = Downloads();
            RefreshDue(page);
            await Wait.Until(() => Rows().Contains("Dover - Dover"), 15);
            // Exactly one more download, so the timer refreshed once.
            Assert.Equal(downloads + 1, Downloads());

            // A timed refresh that fails is tried again on the timer.
            Acr.UserDialogs.UserDialogs.ClearShown();
            // The loads are taken away, so the next timed refresh fails and shows the Web Service
            // Error alert.
            var loads = FailDownloads();
            RefreshDue(page);
            await Driver.WaitFor(() => Acr.UserDialogs.UserDialogs.Shown.LastOrDefault(d => d.Title == "Web Service Error"));
            Driver.OnServer(s => s.LoadBoard.Loads = loads);
            AddLoad(62, "Trenton");
            var timer = await Driver.TimerOf(page.BindingContext, "refreshTimer");
            // Waiting until the timer is enabled again after the failure means its next tick can
            // refresh once the loads are back.
            await Wait.Until(() => timer.Enabled);
            RefreshDue(page);
            await Wait.Until(() => Rows().Contains("Trenton - Dover"), 15);
        });

        [Fact]
        public Task FiltersByVehicleType() => Isolated.Run(async () =>
        {
            await OpenLoadBoard();
            var picker = Driver.All<Picker>().Single();
            // The picker offers "All Vehicle Types" plus each vehicle type in the seed.
            Assert.Equal(new[] { "All Vehicle Types", "Van", "Car" }, picker.Items);
            picker.SelectedIndex = 2;
            Assert.Equal(new[] { "Camden - Boston" }, Rows());
            picker.SelectedIndex = 1;
            // After filtering, the Van rows come in seed order, Newark before Princeton, not by
            // distance; pressing Distance sorts them again.
            Assert.Equal(new[] { "Newark - Albany", "Princeton - Trenton" }, Rows());
            Driver.Press("Distance");
            Assert.Equal(new[] { "Princeton - Trenton", "Newark - Albany" }, Rows());
            picker.SelectedIndex = 0;
            // Index 0 brings all three loads back.
            Assert.Equal(3, Rows().Length);
        });

        [Fact]
        public Task SortsBeforeTheLoadsHaveComeAndKeepsTheSortOnRefresh() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            Driver.Fix(40.0m, -74.0m);
            // Downloads fail before the tile is tapped, so the first download fails and the list
            // starts empty.
            var loads = FailDownloads();
            await Driver.TapTile("Run_Bidder.png");
            await Driver.OnTop<ZenmeTiaViewPage>();
            await Driver.WaitFor(() => Acr.UserDialogs.UserDialogs.Shown.LastOrDefault(d => d.Title == "Web Service Error"));
            // Pressing a sort column while no loads are listed leaves the list empty.
            Driver.Press("Ready");
            Assert.Empty(Rows());

            Driver.OnServer(s => s.LoadBoard.Loads = loads);
            List.BeginRefresh();
            await Wait.Until(() => Rows().Length == 3 && !List.IsRefreshing);
            // The Ready sort chosen earlier still applies after the refresh: ready times 08:00,
            // 09:00 and 10:00 give Princeton, Camden, Newark.
            Assert.Equal(new[] { "Princeton - Trenton", "Camden - Boston", "Newark - Albany" }, Rows());
            // The active sort column's button is red.
            Assert.Equal(Color.Red, Driver.All<Button>().Single(b => b.Text == "Ready").TextColor);
        });

        [Fact]
        public Task SortsByEachColumn() => Isolated.Run(async () =>
        {
            await OpenLoadBoard();
            var sorts = new[]
            {
                ("Ready", new[] { "Princeton - Trenton", "Camden - Boston", "Newark - Albany" }),
                ("Due", new[] { "Camden - Boston", "Princeton - Trenton", "Newark - Albany" }),
                ("Pick", new[] { "Camden - Boston", "Newark - Albany", "Princeton - Trenton" }),
                ("Drop", new[] { "Newark - Albany", "Camden - Boston", "Princeton - Trenton" }),
                ("Distance", new[] { "Princeton - Trenton", "Newark - Albany", "Camden - Boston" }),
            };
            // Each press sorts by that column, and only its button turns red. Due orders the due
            // times 13:00, 14:00 and 15:00; Pick orders the pickup cities alphabetically (Camden,
            // Newark, Princeton); Drop orders the destination cities (Albany, Boston, Trenton).
            foreach (var (column, rows) in sorts)
            {
                Driver.Press(column);
                Assert.Equal(rows, Rows());
                Assert.Equal(new[] { column }, Driver.All<Button>().Where(b => b.TextColor == Color.Red).Select(b => b.Text));
            }
        });

        [Fact]
        public Task BidsOnALoadAndSeesWhatTheServerAnswers() => Isolated.Run(async () =>
        {
            await OpenLoadBoard();
            var newark = List.Cells.Single(c => Driver.All<Label>(c)[0].Text == "Newark - Albany");
            // The row is tapped through its binding context, which opens the bid page for that
            // load.
            List.NotifyItemTapped(newark.BindingContext);
            await Driver.OnTop<OrderBidPage>();
            Assert.Contains("3 Dock Rd", Driver.Screen);
            Assert.Contains("Liftgate needed", Driver.Screen);
            // The distance from the reported position shows in miles with two decimals.
            Assert.Contains("Approximate Distance From Your Position: 51.23 miles.", Driver.Screen);
            int downloads = Downloads();

            Driver.Press("Bid");
            await Driver.OnTop<ZenmeTiaViewPage>();
            var bid = Driver.Server.State.LoadBoard.Bids.Single();
            // The bid lands on the server for key 51, the Newark load, from D123 and starts out
            // PENDING.
            Assert.Equal((51, "D123", "PENDING"), (bid.OrderKey, bid.ContractorId, bid.Status));
            // The bid itself refreshes the list, long before the 30-second timer would.
            await Wait.Until(() => Downloads() > downloads && Response("Newark").Text.StartsWith("PENDING"), 15);
            Assert.Equal(Color.Green, Response("Newark").TextColor);
            // A pending answer shows in green, and rows without a bid show an empty answer.
            Assert.Equal("", Response("Camden").Text);

            // Dispatch gives the load to another driver.
            lock (Driver.Server.State.Sync)
            {
                // Changed under the lock because the server reads bids on its own threads.
                bid.Status = "DENIED";
            }
            List.BeginRefresh();
            await Wait.Until(() => Response("Newark").Text.StartsWith("DENIED") && !List.IsRefreshing);
            // After a pull refresh, the denial shows in red.
            Assert.Equal(Color.Red, Response("Newark").TextColor);
        });
    }
}
