using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android;
using DraviLin.DataStore;
using MelsaTix.Droid;
using MelsaTix.ViewModel;
using MelsaTix.ViewPages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace MelsaTix.Tests
{
    // Logout from the dashboard's Logout tile, in the app started through the Android head (logout unregisters the
    // push registration and stops the location service there).
    public class LogoutTests
    {
        // Launches the head, logs in and waits for the downloaded manifest and the location updates started by "START".
        static async Task StartAndLogIn(string seed)
        {
            // Restart reads the seed back from seed.json in Driver.DataDir.
            await Driver.Prepare(seed);
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.LogIn();
            // At least one stored order means the manifest download has landed, so later counts do
            // not race it.
            await Wait.Until(async () => await MelsaTixDatabase.Instance.Database.Table<OrderData>().CountAsync() > 0);
            // Exactly one listener is registered after login. The logout test expects it to drop
            // to 0, the cancel test expects it to stay at 1.
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
        }

        // The server stand-in back up on the same address, from its seed (a stopped one cannot be started again).
        static MelsaTixServer.RunningServer Restart() => MelsaTixServer.Server.Start(Path.Combine(Driver.DataDir, "seed.json"), Driver.Server.Port, MelsaTixServer.Server.DefaultCertPath);

        /// <summary>
        /// The path is matched by suffix, so whichever server instance and port received the post,
        /// it still counts.
        /// </summary>
        static bool OffDutyIn(MelsaTixServer.RunningServer server) => server.Received.Any(r => r.Path.EndsWith("/loginservice/login.xml/postoffduty"));

        [Fact]
        public Task LogoutStopsTrackingWipesOrdersAndGoesOffDuty() => Isolated.Run(async () =>
        {
            await StartAndLogIn(Seeds.Basic);
            // The popup must be on top before "Logout" is pressed, or the press finds no such
            // button.
            await Driver.TapTile("Logout.png");
            await Driver.OnTop<LogoutPopUpPage>();
            Driver.Press("Logout");

            // The login page comes first. The off-duty post can land after the navigation, hence
            // the wait that follows.
            await Driver.OnTop<LoginPage>();
            await Wait.Until(() => OffDutyIn(Driver.Server));
            // Server-side state is read through OnServer rather than the server's fields directly.
            Assert.False(Driver.OnServer(s => s.FindContractor("D123").OnDuty));
            var db = MelsaTixDatabase.Instance.Database;
            // Orders and their line items are both emptied, but the contractor row is kept with
            // OnDuty cleared.
            Assert.Equal(0, await db.Table<OrderData>().CountAsync());
            Assert.Equal(0, await db.Table<LineItemData>().CountAsync());
            Assert.False((await db.Table<ContractorData>().FirstAsync()).OnDuty);
            // Logout must also remove the one location listener started at login.
            Assert.Equal(0, AndroidHost.LocationListeners);
            // Clears the head's state so the next test launches afresh.
            AndroidHost.Reset();
        });

        [Fact]
        public Task CancelKeepsTheDriverLoggedIn() => Isolated.Run(async () =>
        {
            await StartAndLogIn(Seeds.Basic);
            await Driver.TapTile("Logout.png");
            await Driver.OnTop<LogoutPopUpPage>();
            Driver.Press("Cancel");

            // Cancel closes the popup back onto the dashboard, and nothing logout does has
            // happened.
            await Driver.OnTop<HomePage>();
            Assert.True((await MelsaTixDatabase.Instance.Database.Table<ContractorData>().FirstAsync()).OnDuty);
            Assert.Equal(1, await MelsaTixDatabase.Instance.Database.Table<OrderData>().CountAsync());
            Assert.Equal(1, AndroidHost.LocationListeners);
            Assert.False(OffDutyIn(Driver.Server));
            AndroidHost.Reset();
        });

        // The server is down at logout: the driver is logged out all the same, and the off-duty post is retried by the
        // app's 60 s OffDutyTimer (fired here) until the server takes it.
        [Fact]
        public Task OffDutyIsRetriedUntilTheServerTakesIt() => Isolated.Run(async () =>
        {
            await StartAndLogIn(Seeds.Basic);
            await Driver.TapTile("Logout.png");
            var popup = await Driver.OnTop<LogoutPopUpPage>();
            // The server stops while the popup is already up, so only the off-duty post fails, not
            // the pages loaded before it.
            Driver.Server.Stop();
            Driver.Press("Logout");
            await Driver.OnTop<LoginPage>();
            Assert.Equal(0, await MelsaTixDatabase.Instance.Database.Table<OrderData>().CountAsync());

            // Reads the private field "offdutyTimer" of the popup's view model by reflection.
            // Renaming that field breaks this test.
            var timer = (OffDutyTimer)typeof(LogoutPageViewModel).GetField("offdutyTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(popup.BindingContext);
            // 60000 ms is the 60 s retry period.
            Assert.Equal(60000, timer.Interval);
            Assert.Equal("D123", timer.ContractorId);
            // Still enabled after the failed post, so a retry is pending.
            Assert.True(timer.Enabled);

            // A new instance on the old port from the same seed. Disposal at the end of the block
            // stops it.
            using (var server = Restart())
            {
                // Fired by hand instead of waiting the 60 s.
                Driver.Fire(timer);
                // Both the post reaching the new instance and the timer switching itself off once
                // it got through.
                await Wait.Until(() => OffDutyIn(server) && !timer.Enabled);
            }
            AndroidHost.Reset();
        });

        // Four orders at each step of the job; order 200000003 has a document to mark up at delivery.
        const string QueueSeed = @"{ ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"", ""Orders"": [
  { ""OrderNumber"": ""200000001"", ""StatusDescription"": ""OPN"", ""LineItems"": [ { ""Barcode"": ""BC1"", ""Quantity"": 1 } ] },
  { ""OrderNumber"": ""200000002"", ""StatusDescription"": ""ACC"", ""LineItems"": [ { ""Barcode"": ""BC2"", ""Quantity"": 1 } ] },
  { ""OrderNumber"": ""200000003"", ""StatusDescription"": ""ONB"", ""LineItems"": [ { ""Barcode"": ""BC3"", ""Quantity"": 1 } ],
    ""Attachments"": [ { ""Id"": 7, ""Description"": ""BOL"", ""FileName"": ""bol.pdf"", ""Action"": ""application/pdf"", ""Blob"": ""JVBERi0="" } ] },
  { ""OrderNumber"": ""200000004"", ""StatusDescription"": ""ONB"", ""LineItems"": [ { ""Barcode"": ""BC4"", ""Quantity"": 1 } ] } ] } ] }";

        // While the server is down the app queues each kind of post (written by its own services, as the order and
        // inspection pages and the location service call them); the Logout tile then opens the queue page, whose
        // processing lists each failure while the server is still down and posts every kind once it is back.
        [Fact]
        public Task QueuedUploadsArePostedFromTheQueuePage() => Isolated.Run(async () =>
        {
            await StartAndLogIn(QueueSeed);
            var os = DraviLin.Services.OrderService.Instance;
            // All four orders must be stored while online, because every offline call below starts
            // from a stored order.
            await Wait.Until(async () => await MelsaTixDatabase.Instance.Database.Table<OrderData>().CountAsync() == 4);
            // Fetched while online so that 200000003 carries the attachment marked up below.
            await os.GetOrderAttachments("200000003");
            // Read after the attachments, so Attachments[0] exists on it.
            var delivered = await os.GetOrder("200000003");
            // The server's login answer, for a login whose on-duty post then fails.
            var login = await DraviLin.Services.LoginService.Instance.WSLoginServiceCall(new DraviLin.Model.Request.LoginRequest
                { UserName = "D123", SecondaryUserName = "D123CS", DeviceInformation = new DraviLin.Model.Request.LoginRequest.DeviceInfo() });
            // From here each post fails and is queued instead.
            Driver.Server.Stop();

            // Each order moves one step: 200000001 OPN to ACC here, then 200000002 ACC to ONB,
            // 200000003 ONB to CLS and 200000004 to UND. These are the statuses the queue entries
            // and the server show later.
            await os.AcceptOrder((await os.GetOrder("200000001")).AcceptRequest);
            var pickup = await os.SetPickupRequest(await os.GetOrder("200000002"));
            var photo = new DraviLin.Model.OrderPhoto { OrderNumber = "200000002", StopType = 'P', FileName = "p1.jpg" };
            // The photo gives the pickup a queued PHOTO entry of its own.
            photo.SetPhotoBytes(new byte[] { 1, 2, 3 });
            pickup.Photos.Add(photo);
            await os.PickupOrder(pickup);
            // Only a marked-up attachment is expected as a queued ATTACH entry.
            delivered.Attachments[0].MarkedUp = true; // as the driver's markup of the document leaves it
            await os.DeliverOrder(await os.SetDeliveryRequest(delivered), delivered.Attachments);
            var nodelivery = await os.GetOrder("200000004");
            // Builds the order's NoDelivery request, posted on the next line.
            nodelivery.CreateNoDeliveryRequest(null);
            await os.NoDeliverOrder(nodelivery.NoDelivery);
            await DraviLin.Services.InspectionService.Instance.SaveNewInspection(new DraviLin.Model.Inspection
                { ContractorId = "D123", VehicleId = "V1", InspectionType = DraviLin.Model.InspectionType.PreTrip, TimeStamp = DateTime.Now });
            // This fix is stored as one GeoLocationData row, awaited below.
            AndroidHost.SupplyLocation(40.7, -74.1);
            // Uses the login answer captured while online. Its on-duty post fails and is kept in
            // PostOnDuty.
            await DraviLin.Services.LoginService.Instance.Login(login, true);
            // The order posts run in the background (OrderTasks); the fix and the on-duty post too.
            await Task.WhenAll(os.OrderTasks.ToList()).WaitAsync(TimeSpan.FromSeconds(30));
            // One stored fix and one held on-duty post complete the set of queued kinds.
            await Wait.Until(async () => await MelsaTixDatabase.Instance.Database.Table<GeoLocationData>().CountAsync() == 1
                && DraviLin.Services.UpdateService.Instance.PostOnDuty.Count == 1);

            await Driver.TapTile("Logout.png");
            await Driver.OnTop<UpdateQueuePage>();
            Driver.Press("Process Queue");
            // The only ListView on the queue page is the failure list.
            var failures = Driver.All<ListView>().Single();
            // Prefixes are matched character for character against the failure messages, one per
            // kind of post.
            var kinds = new[] { "UPDATEQUEUE 200000001 ACC", "UPDATEQUEUE 200000002 ONB", "UPDATEQUEUE 200000003 CLS", "UPDATEQUEUE 200000004 UND",
                "UPDATEQUEUE PHOTO 200000002", "UDPATEQUEUE ATTACH 200000003", "Inspection", "UPDATEQUEUE GPS" };
            // The items are copied on each check because processing may still be adding to them.
            // "Connection refused" is what the stopped server's port answers.
            await Wait.Until(() => kinds.All(k => failures.ItemsSource.Cast<string>().ToList().Any(m => m.StartsWith(k) && m.Contains("Connection refused"))));
            // Nothing was processed while the server was down.
            Assert.Contains("Processed:\n0\n", Driver.Screen);
            var first = failures.ItemsSource.Cast<string>().First();
            failures.NotifyItemTapped(first);
            // Tapping a failure shows its full text in an alert with an OK button.
            Assert.Contains("[Alert] Error: " + first + " [OK]", HeadlessPlatform.Dialogs);

            using (var server = Restart())
            {
                Driver.Press("Process Queue");
                // Waiting for both texts means the pass has finished, not just started.
                await Wait.Until(() => Driver.Screen.Contains("Failed:\n0\n") && Driver.Screen.Contains("No Errors Occurred"));
                // One endpoint for each queued kind, plus the held on-duty post.
                foreach (var path in new[] { "/orderservice/order.xml/accept", "/orderservice/order.xml/pickup", "/orderservice/order.xml/deliver",
                    "/orderservice/order.xml/nodelivery", "/orderservice/order.xml/addphoto", "/orderservice/order.xml/postattachment",
                    "/contractorservice/inspections.xml/add", "/locationservice/geolocation.xml", "/loginservice/login.xml/postondutyavailable" })
                {
                    Assert.Contains(server.Received, r => r.Path.EndsWith(path));
                }
                // The server's orders, in seed order, now carry the statuses the queued posts set.
                Assert.Equal(new[] { "ACC", "ONB", "CLS", "UND" }, server.State.Orders.Select(o => o.StatusDescription));
                Assert.Empty(DraviLin.Services.UpdateService.Instance.PostOnDuty);
                Assert.False(DraviLin.Services.UpdateService.Instance.HasQueue);
                // Nothing is left to post.
                Driver.Press("Process Queue");
                // Processing an empty queue shows a size of 0.
                await Wait.Until(() => Driver.Screen.Contains("Queue Size:\n0\n"));
            }
            AndroidHost.Reset();
        });

    }
}
