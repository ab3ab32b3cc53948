/*
 * Tests of messages between a driver and dispatch: the Messages page, sending to dispatch, the
 * server poll, push and logouts. Dispatch queues a message for D123 on the server through Queue;
 * it reaches the app either by an explicit MessageService.DownloadMessagesNotReceived poll or by a
 * push via AndroidHost.PushToTag. Stored reads the messages the app kept locally and Sent reads
 * what the server received, so a test checks both sides. Tests that need push start through the
 * Android head with LaunchAndLogIn and end with AndroidHost.Reset; the others use Driver.StartApp.
 * Row and TapRow find and tap list cells by a label's text.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android;
using DraviLin.DataStore;
using DraviLin.Services;
using MelsaTix.Droid;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Order_Pages;
using WindowsAzure.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace MelsaTix.Tests
{
    // Messages: the Messages page, sending to dispatch, the poll, push and the logouts dispatch asks for.
    public class MessageTests
    {
        // D123 with one open order; 100000002 is not yet his; two canned messages.
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""RequireInspections"": false },
  ""CannedMessages"": [ { ""Code"": 1, ""Message"": ""Running late"" }, { ""Code"": 2, ""Message"": ""Truck broke down"" } ],
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"",
    ""Orders"": [ { ""OrderNumber"": ""100000001"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""ACME"" } ] } ],
  ""Orders"": [ { ""OrderNumber"": ""100000002"", ""ContractorId"": """", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Globex"" } ]
}";

        // Dispatch queues a message for D123 (the server stand-in's /_push).
        static async Task Queue(string message) => (await new HttpClient().PostAsync(Driver.Server.BaseAddress + "/_push",
            new StringContent("{\"ContractorId\": \"D123\", \"Message\": \"" + message + "\"}"))).EnsureSuccessStatusCode();

        /// <summary>
        /// Gives each received message as "contractor: text" in the server's order; tests compare
        /// whole arrays, so the order in which messages were sent matters.
        /// </summary>
        static string[] Sent() => Driver.OnServer(s => s.DispatchMessages.Select(m => m.ContractorId + ": " + m.Message).ToArray());

        /// <summary>
        /// Gives the stored messages in the table's row order, which the tests compare as arrays.
        /// </summary>
        static async Task<string[]> Stored() =>
            (await MelsaTixDatabase.Instance.Database.Table<NotificationMessageData>().ToListAsync()).Select(n => n.Message).ToArray();

        // The row of a list that shows this text, and a tap on it.
        static ViewCell Row(string text) => Driver.All<ViewCell>().First(c => Driver.All<Label>(c).Any(l => l.Text == text));

        /// <summary>
        /// Row runs twice and picks the first ViewCell with a label exactly equal to the text; the
        /// cell's parent must be a ListView, and the tap is raised with the cell's binding context
        /// as the tapped item.
        /// </summary>
        static void TapRow(string text) => ((ListView)Row(text).Parent).NotifyItemTapped(Row(text).BindingContext);

        // Started through the Android head, logged in, registered for push.
        static async Task LaunchAndLogIn()
        {
            // The app is started through MainActivity's assembly rather than StartApp, so the
            // Android-side push and notification code runs.
            await Driver.Prepare(Seed);
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.LogIn();
            // Waiting for a hub registration ensures later PushToTag calls can reach the device.
            await Wait.Until(() => NotificationHub.Registrations.Any());
        }

        // Logged in with these messages from dispatch stored, on the messaging page.
        static async Task OnMessagingPage(params string[] queued)
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            foreach (var message in queued)
            {
                await Queue(message);
            }
            // Queued messages only reach the local store through this poll, so it runs before the
            // page is opened.
            await MessageService.Instance.DownloadMessagesNotReceived();
            await Driver.TapTile("Messages.png");
            await Driver.OnTop<MessagingPage>();
        }

        [Fact]
        public Task MessagingPageShowsDeletesAnswersAndSends() => Isolated.Run(async () =>
        {
            await OnMessagingPage("Call dispatch please", "Spare keys at the desk", "Fuel card renewed");
            // The page opens on the outgoing list of canned messages, so incoming text is absent
            // until Incoming is pressed.
            await Wait.Until(() => Driver.Screen.Contains("Truck broke down"));
            Assert.DoesNotContain("Call dispatch please", Driver.Screen);

            Driver.Press("Incoming");
            await Wait.Until(() => Driver.Screen.Contains("Fuel card renewed"));
            Assert.DoesNotContain("Running late", Driver.Screen);
            // The action sheet answer is queued before the tap that opens the sheet; "Delete"
            // removes the message from both the list and the store.
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Delete");
            TapRow("Call dispatch please");
            await Wait.Until(() => !Driver.Screen.Contains("Call dispatch please"));
            Assert.Equal(new[] { "Spare keys at the desk", "Fuel card renewed" }, await Stored());

            // "Respond" opens a prompt whose queued answer is sent to dispatch as a new message.
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Respond");
            UserDialogs.Answers.Enqueue("Keys collected");
            TapRow("Spare keys at the desk");
            await Wait.Until(() => Sent().Contains("D123: Keys collected"));

            // Toggling a row's switch selects that message for Delete Selected.
            Driver.All<Switch>(Row("Fuel card renewed")).Single().IsToggled = true;
            Driver.Press("Delete Selected");
            await Wait.Until(() => !Driver.Screen.Contains("Fuel card renewed"));
            Assert.Equal(new[] { "Spare keys at the desk" }, await Stored());
            // This Switch is bound to the page's view model rather than to a row; toggling it here
            // leads Delete Selected to remove every remaining message.
            Driver.All<Switch>().First(s => s.BindingContext is MelsaTix.ViewModel.MessagingPageViewModel).IsToggled = true;
            Driver.Press("Delete Selected");
            await Wait.Until(async () => (await Stored()).Length == 0);

            // A tapped canned row, a toggled canned row and the custom text are all sent by one
            // press of Send, which then returns to HomePage.
            Driver.Press("Outgoing");
            TapRow("Running late");
            Driver.All<Switch>(Row("Truck broke down")).Single().IsToggled = true;
            Driver.Type("Custom Message", "Back at 5");
            Driver.Press("Send");
            await Driver.OnTop<HomePage>();
            // The earlier response comes first, then the two canned messages in list order, then
            // the custom text.
            Assert.Equal(new[] { "D123: Keys collected", "D123: Running late", "D123: Truck broke down", "D123: Back at 5" }, Sent());
        });

        // A response that cannot be sent is reported on the page, and the message stays.
        [Fact]
        public Task AFailedResponseIsReported() => Isolated.Run(async () =>
        {
            await OnMessagingPage("Call dispatch please");
            Driver.Press("Incoming");
            await Wait.Until(() => Driver.Screen.Contains("Call dispatch please"));

            // The server is stopped only after the message is on screen, and ClearShown keeps
            // older alerts from being read as the failure.
            Driver.Server.Stop();
            UserDialogs.ClearShown();
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Respond");
            UserDialogs.Answers.Enqueue("Keys collected");
            TapRow("Call dispatch please");
            Assert.Equal("Could not send messages to the Web Service", await Driver.WaitFor(() => UserDialogs.Shown.LastOrDefault(d => d.Kind == "Alert")?.Message));
            Assert.IsType<MessagingPage>(Driver.Top);
            Assert.Equal(new[] { "Call dispatch please" }, await Stored());
        });

        [Fact]
        public Task SendsToDispatchFromTheInspectionDashboard() => Isolated.Run(async () =>
        {
            // The only "false" in Seed is RequireInspections, so this turns inspections on and the
            // dashboard shows the send-to-dispatch tile.
            await Driver.StartApp(Seed.Replace("false", "true"));
            await Driver.LogIn();
            await Driver.TapTile("Send_Message_To_Dispatch.png");
            await Driver.OnTop<SendMessageToDispatchPage>();
            await Wait.Until(() => Driver.Screen.Contains("Truck broke down"));
            // With nothing chosen, Send leaves the page open.
            Driver.Press("Send");
            Assert.IsType<SendMessageToDispatchPage>(Driver.Top);
            TapRow("Truck broke down");
            Driver.Type("Custom Message", "Need a tow");
            Driver.Press("Send");
            await Driver.OnTop<HomePage>();
            Assert.Equal(new[] { "D123: Truck broke down", "D123: Need a tow" }, Sent());

            // The canned messages came from the server once; now the store has them.
            await Driver.TapTile("Send_Message_To_Dispatch.png");
            await Driver.OnTop<SendMessageToDispatchPage>();
            await Wait.Until(() => Driver.Screen.Contains("Truck broke down"));
            // Both visits showed the canned messages, but the server was asked for them only once.
            Assert.Single(Driver.Server.Received, r => r.Path.EndsWith("/dispatchmessage.json/cannedmessages/get"));
            Driver.Press("Back");
            await Driver.OnTop<HomePage>();
        });

        [Fact]
        public Task RespondsToAMessageOnTheManifest() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            await Queue("Call dispatch please");
            await MessageService.Instance.DownloadMessagesNotReceived();
            await Driver.TapTile("Open_Orders.png");
            var manifest = await Driver.OnTop<OpenOrderDragAndDropPage>();
            // On the manifest an incoming message is shown as a row prefixed with "Text: ".
            await Wait.Until(() => Driver.Screen.Contains("Text: Call dispatch please"));
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Respond");
            TapRow("Text: Call dispatch please");
            await Driver.OnTop<SendMessageToDispatchPage>();
            await Wait.Until(() => Driver.Screen.Contains("Running late"));
            TapRow("Running late");
            Driver.Press("Send");
            // After sending, the app returns to the same manifest page instance, not a new one.
            await Wait.Until(() => Driver.Top == manifest);
            Assert.Equal(new[] { "D123: Running late" }, Sent());
        });

        [Fact]
        public Task PollStoresEachMessageOnceAndActsOnIt() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            var db = MelsaTixDatabase.Instance.Database;
            // The seeded order must be downloaded first, so that the removal message has a row to
            // act on.
            await Wait.Until(async () => await db.Table<OrderData>().CountAsync() == 1);
            await Queue("New Order: 100000002");
            await Queue("Removed Order: 100000001");
            await Queue("Call dispatch please");

            // The first poll returns a summary with the count of new messages; a second poll
            // returns an empty string and stores nothing again.
            Assert.Equal("You have 3 new messages", await MessageService.Instance.DownloadMessagesNotReceived());
            Assert.Equal("", await MessageService.Instance.DownloadMessagesNotReceived());
            Assert.Equal(new[] { "New Order: 100000002", "Removed Order: 100000001", "Call dispatch please" }, await Stored());
            var orders = await db.Table<OrderData>().OrderBy(o => o.OrderNumber).ToListAsync();
            // "New Order" gives 100000002 to D123 with status OPN; "Removed Order" leaves
            // 100000001 in the table with status UND instead of deleting it.
            Assert.Equal(new[] { "100000001 UND", "100000002 OPN" }, orders.Select(o => o.OrderNumber + " " + o.StatusDescription));
        });

        [Fact]
        public Task RequestedLogoutWaitsForTheQueue() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn();
            // Out of coverage: a location fix is queued and the queue cannot be sent.
            Driver.Server.Stop();
            await MelsaTixDatabase.Instance.Database.InsertAsync(new GeoLocationData { ContractorId = "D123", TimeStamp = System.DateTime.Now });
            // With the server down, processing the queue cannot send the fix, so HasQueue stays
            // true.
            await UpdateService.Instance.ProcessQueue();
            Assert.True(UpdateService.Instance.HasQueue);
            AndroidHost.PushToTag("D123", "REQUEST LOGOUT");
            // While the queue holds the fix, the REQUEST LOGOUT push shows no logging-out dialog
            // and the app stays on HomePage.
            Assert.DoesNotContain(UserDialogs.Shown, d => d.Message == "Logging Out...");
            Assert.IsType<HomePage>(Driver.Top);

            var port = Driver.Server.Port;
            // A server is started again on the same port from the saved seed, so the app's stored
            // address still reaches it.
            using (MelsaTixServer.Server.Start(Path.Combine(Driver.DataDir, "seed.json"), port, MelsaTixServer.Server.DefaultCertPath))
            {
                await UpdateService.Instance.ProcessQueue();
                Assert.False(UpdateService.Instance.HasQueue);
                // Once the queue is empty, this push takes the app back to the login page.
                AndroidHost.PushToTag("D123", "AUTOMATIC LOGOUT at end of shift");
                await Driver.OnTop<LoginPage>();
            }
            // Reset runs only when the test reaches this line, after the server block has been
            // disposed.
            AndroidHost.Reset();
        });

        [Fact]
        public Task ForcedLogoutAndTerminationLogOutAtOnce() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn();
            await Queue("FORCE LOGOUT");
            await MessageService.Instance.DownloadMessagesNotReceived();
            await Driver.OnTop<LoginPage>();
            await Wait.Until(() => Driver.Server.Received.Any(r => r.Path.EndsWith("/loginservice/login.xml/postoffduty")));
            // A forced logout also posts off duty and clears OnDuty on the stored contractor.
            Assert.False((await MelsaTixDatabase.Instance.Database.Table<ContractorData>().FirstAsync()).OnDuty);

            await Driver.LogIn();
            // Server state is changed under its Sync lock, since the server reads it from its own
            // threads.
            lock (Driver.Server.State.Sync)
            {
                Driver.Server.State.FindContractor("D123").Status = "TERMINATED";
            }
            // For a terminated contractor the poll logs the app out and returns this text instead
            // of a message count.
            Assert.Equal("You were logged out of the app", await MessageService.Instance.DownloadMessagesNotReceived());
            await Driver.OnTop<LoginPage>();
            AndroidHost.Reset();
        });

        [Fact]
        public Task PushedMessageIsStoredAndNotified() => Isolated.Run(async () =>
        {
            await LaunchAndLogIn();
            var registration = NotificationHub.Registrations.Single();
            // The registration carries two tags, and a push to either one reaches the device, as
            // the FORCE LOGOUT push below shows.
            Assert.Equal(new[] { "D123", "D123CS" }, registration.Tags);
            Assert.Equal(AndroidHost.FirebaseToken, registration.PnsHandle);

            Assert.Equal(1, AndroidHost.PushToTag("D123", "Call dispatch please"));
            await Wait.Until(() => AndroidHost.Notifications.Any(n => n.Notification.Text == "Call dispatch please"));
            Assert.Equal(new[] { "Call dispatch please" }, await Stored());
            var posted = AndroidHost.Notifications.Single(n => n.Notification.Text == "Call dispatch please").Notification;
            Assert.Equal(MainApplication.OrderChannelId, posted.ChannelId);
            var activity = AndroidHost.TopActivity;
            // Sending the notification's content intent starts a new MainActivity, which shows
            // HomePage and registers with the hub again under a new RegistrationId.
            posted.ContentIntent.Send();
            await Wait.Until(() => AndroidHost.TopActivity is MainActivity && AndroidHost.TopActivity != activity);
            await Driver.OnTop<HomePage>();
            await Wait.Until(() => NotificationHub.Registrations.Any(r => r.RegistrationId != registration.RegistrationId));

            // The same text again within three minutes is a duplicate: neither stored nor notified.
            Assert.Equal(1, AndroidHost.PushToTag("D123", "Call dispatch please"));
            Assert.Equal(new[] { "Call dispatch please" }, await Stored());
            Assert.Single(AndroidHost.Notifications, n => n.Notification.Text == "Call dispatch please");

            // Logging out unregisters the device; a new token registers it again.
            Assert.Equal(1, AndroidHost.PushToTag("D123CS", "FORCE LOGOUT"));
            await Driver.OnTop<LoginPage>();
            // Logging out removes the device's registration; refreshing the token afterwards
            // registers it again with the new handle.
            await Wait.Until(() => NotificationHub.Registrations.Count == 0);
            AndroidHost.RefreshFirebaseToken("fcm-new");
            Assert.Equal("fcm-new", NotificationHub.Registrations.Single().PnsHandle);
            AndroidHost.Reset();
        });
    }
}
