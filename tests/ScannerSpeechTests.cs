using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android;
using DraviLin.DataStore;
using MelsaTix.Droid;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.ViewPages.OrderPages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using TextToSpeech = Xamarin.Essentials.TextToSpeech;

namespace MelsaTix.Tests
{
    // The Bluetooth barcode scanner and hands-free speech, in the app started through the Android head. The scanner is
    // a paired device whose bytes the tests supply; the words the driver says come from AndroidHost.SupplyRecognisedWords
    // and what the app says is kept in TextToSpeech.Spoken.
    public class ScannerSpeechTests
    {
        // The settings name the scanner ("SKORPIO") and turn hands-free on. D123 has an accepted and an on-board order
        // and two offered ones that dispatch announces by push.
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""BluetoothScanner"": ""SKORPIO"", ""HandsFree"": ""AlwaysOn"" },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"", ""Orders"": [
    { ""OrderNumber"": ""100000002"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Beta"",
      ""Origin"": { ""Name"": ""Beta Plant"", ""City"": ""Trenton"" }, ""Dest"": { ""Name"": ""Camden Clinic"", ""City"": ""Camden"" },
      ""LineItems"": [ { ""Barcode"": ""BC2001"", ""Description"": ""Bag"", ""Quantity"": 1 } ] },
    { ""OrderNumber"": ""100000003"", ""StatusDescription"": ""ONB"", ""CustomerName"": ""Gamma"",
      ""Origin"": { ""Name"": ""Gamma Depot"", ""City"": ""Princeton"" }, ""Dest"": { ""Name"": ""Hoboken Lab"", ""City"": ""Hoboken"" },
      ""LineItems"": [ { ""Barcode"": ""BC3001"", ""Description"": ""Tube"", ""Quantity"": 1 } ] },
    { ""OrderNumber"": ""100000007"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Later"",
      ""InstructionsForAccept"": ""Gate code 42"",
      ""Origin"": { ""Name"": ""Later Pier"", ""City"": ""Kearny"" }, ""Dest"": { ""Name"": ""Later Mall"", ""City"": ""Paramus"" } },
    { ""OrderNumber"": ""100000008"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""Omega"",
      ""Origin"": { ""Name"": ""Omega Yard"", ""City"": ""Linden"" }, ""Dest"": { ""Name"": ""Omega Shop"", ""City"": ""Rahway"" } } ] } ]
}";

        // Started through the Android head, logged in, registered for push and on the manifest.
        static async Task<OpenOrderDragAndDropPage> Manifest(string seed = Seed)
        {
            await Driver.Prepare(seed);
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.LogIn();
            // Later pushes go to the driver's tag, so the test waits until a hub registration
            // exists for them to reach.
            await Wait.Until(() => WindowsAzure.Messaging.NotificationHub.Registrations.Any());
            return await Driver.OpenManifest();
        }

        // Waits until this page is on top and has been shown (its renderers are made after its OnAppearing ran).
        static async Task<T> Shown<T>() where T : Page
        {
            var page = await Driver.OnTop<T>();
            // A Button renderer is the sign that the page has been shown, so a page with no Button
            // would never count as shown.
            await Wait.Until(() => AndroidHost.Renderers.Any(r => r.Element is Button b && HeadlessPlatform.Descendants(page).Contains(b)));
            return page;
        }

        // Opens the manifest's "More" menu.
        static void More() => Driver.Tap(Driver.All<Label>().First(l => l.Text == "More" && l.GestureRecognizers.Count > 0));

        /// <summary>
        /// Spoken.Contains matches whole phrases, so spacing and punctuation must be exact,
        /// including trailing spaces.
        /// </summary>
        static Task Said(string text) => Wait.Until(() => TextToSpeech.Spoken.Contains(text));

        /// <summary>
        /// Only a dispatch message equal to this text, case included, counts as sent.
        /// </summary>
        static Task Sent(string message) => Wait.Until(() => Driver.OnServer(s => s.DispatchMessages.Any(m => m.Message == message)));

        [Fact]
        public Task ScannerOpensTheOrderOfAScanOnTheManifest() => Isolated.Run(async () =>
        {
            // The paired name differs in case and suffix from the configured "SKORPIO", yet the
            // app is expected to connect to it.
            var scanner = AndroidHost.PairBluetoothDevice("Skorpio X4 #17", "00:11:22:33:44:55");
            var manifest = await Manifest();
            await Wait.Until(() => scanner.IsConnected);
            // The status label reads "SKORPI", not the configured name in full; Single fails if no
            // label or two labels carry it.
            var status = Driver.All<Label>().Single(l => l.Text == "SKORPI");
            // The label turning blue is taken as the manifest's sign of a connected scanner.
            await Wait.Until(() => status.TextColor == Color.Blue);

            // A bare line break reads as nothing; the scanner stays connected for the next scan.
            var handed = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // A concurrent queue, since the test thread reads what the provider hands on.
            App.BluetoothProvider.ReadDelegate += data => handed.Enqueue(data);
            scanner.Supply("\r");
            await Wait.Until(() => handed.Contains(""));
            // An order number scanned on the manifest opens that order.
            scanner.Supply("100000002\r");
            await Shown<OrderDetailPage>();
            // Camden Clinic is the destination of 100000002 only, so the right order is open.
            Assert.Contains("Camden Clinic", Driver.Screen);
            // The manifest let go of the scanner: the item of another order no longer opens that order, this order's
            // item is scanned in.
            scanner.Supply("BC3001\r");
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Barcode on a different job"));
            scanner.Supply("BC2001\r");
            await Wait.Until(() => Driver.Screen.Contains("BC2001 1 of 1 Scanned In"));
            // Skip(1) drops the stack's first page; only the manifest and the order page may
            // follow, so the scan pushed exactly one page.
            Assert.Equal(new Page[] { manifest, Driver.Top }, Application.Current.MainPage.Navigation.NavigationStack.Skip(1));
            Assert.True(scanner.IsConnected);
            AndroidHost.Reset();
        });

        [Fact]
        public Task ScannerScansItemsAtPickupAndDelivery() => Isolated.Run(async () =>
        {
            var scanner = AndroidHost.PairBluetoothDevice("Skorpio X4 #17", "00:11:22:33:44:55");
            await Manifest();
            await Driver.OpenOrder("100000002");
            await Shown<OrderDetailPage>();
            Driver.Press("Pickup");
            await Shown<PickUpOrderPage>();
            scanner.Supply("BC2001\r");
            await Wait.Until(() => Driver.Screen.Contains("BC2001 1 of 1 Scanned In"));
            // The count must be stored on the item, not only shown on screen.
            Assert.Equal(1, (await Driver.Item("BC2001")).QuantityScannedAtPick);

            // Two backs: from the pickup page to the order, then to the manifest.
            HeadlessPlatform.SendBackButtonPressed();
            HeadlessPlatform.SendBackButtonPressed();
            await Driver.ManifestLoaded();
            await Driver.OpenOrder("100000003");
            await Shown<OrderDetailPage>();
            // The scanner was out of reach for a while: the delivery page connects to it again when it appears.
            scanner.InRange = false;
            // Waiting for the read thread to stop as well makes the connection seen later a new
            // one made by the delivery page.
            await Wait.Until(() => !scanner.IsConnected && !((MelsaTix.Droid.DependencyServices.BluetoothProvider)App.BluetoothProvider).ActiveReadThread);
            scanner.InRange = true;
            Driver.Press("At Destination");
            await Shown<OrderAtDestinationPage>();
            // Connected again only after the delivery page has appeared.
            await Wait.Until(() => scanner.IsConnected);
            scanner.Supply("BC3001\r");
            await Wait.Until(() => Driver.Screen.Contains("BC3001 1 of 1 Scanned Out"));
            Assert.Equal(1, (await Driver.Item("BC3001")).QuantityScannedAtDrop);
            AndroidHost.Reset();
        });

        // The second scanner provider (no page uses it) hands on scan after scan; a bare line break does not end its reading.
        [Fact]
        public Task SecondProviderReadsScanAfterScan() => Isolated.Run(async () =>
        {
            var scanner = AndroidHost.PairBluetoothDevice("Skorpio X4 #17", "00:11:22:33:44:55");
            // Made directly, apart from the app's own provider.
            var provider = new MelsaTix.Droid.DependencyServices.BluetoothProvider1();
            var scans = new System.Collections.Concurrent.ConcurrentQueue<string>();
            provider.ReadDelegate += data => scans.Enqueue(data);
            // Initialize finds the paired "Skorpio X4 #17" under the name "SKORPIO".
            Assert.True(provider.Initialize("SKORPIO"));
            provider.AsyncConnect();
            scanner.Supply("BC2001\r");
            await Wait.Until(() => scans.Contains("BC2001"));
            scanner.Supply("\r");
            // The bare line break hands on an empty reading, and the next scan still arrives.
            await Wait.Until(() => scans.Contains(""));
            scanner.Supply("BC3001\r");
            await Wait.Until(() => scans.Contains("BC3001"));
            Assert.True(scanner.IsConnected);
            AndroidHost.Reset();
        });

        [Fact]
        public Task HandsFreeReadsANewOrderAndOpensItsAcceptPage() => Isolated.Run(async () =>
        {
            await Manifest();
            AndroidHost.PushToTag("D123", "New Order: 100000007");
            // The missing space after "job." is part of the phrase and must stay for the exact
            // match.
            await Said("You have a new job.Do you want to hear it?");
            AndroidHost.SupplyRecognisedWords("Yes");
            // The order is read with its customer and the origin and destination cities from the
            // seed.
            await Wait.Until(() => TextToSpeech.Spoken.Any(s => s.Contains("Customer Later.  from Kearny to Paramus.")));
            // A lower-case "yes" is accepted too; this second yes opens the accept page.
            AndroidHost.SupplyRecognisedWords("yes");
            await Driver.OnTop<OrderAcceptPage>();
            await Said("Order Accept screen has been loaded");
            // The seed's accept instructions are shown on that page.
            Assert.Contains("Gate code 42", Driver.Screen);
            AndroidHost.Reset();
        });

        [Fact]
        public Task HandsFreeRejectsRespondsAndAcceptsAll() => Isolated.Run(async () =>
        {
            await Manifest();
            // Queued on the server rather than pushed, so all three arrive in one download.
            Driver.Server.State.QueueNotification("D123", "New Order: 100000007");
            Driver.Server.State.QueueNotification("D123", "Call dispatch please");
            Driver.Server.State.QueueNotification("D123", "New Order: 100000008");
            // What the Android head's location-service timer does every minute: fetch the messages queued for the driver.
            await DraviLin.Services.MessageService.Instance.DownloadMessagesNotReceived();
            // One prompt for all three, with the count.
            await Said("You have 3 new notifications.Do you want to hear them?    Say Yes,No or Accept All");
            AndroidHost.SupplyRecognisedWords("yes");
            AndroidHost.SupplyRecognisedWords("reject");
            await Said("Do you want to reject this order?");
            AndroidHost.SupplyRecognisedWords("yes");
            // What dispatch receives for a rejection: order number and driver id.
            await Sent("Order 100000007 is REJECTED by D123");
            await Said("Order Rejected");

            // The next notification is read at once: the message, which the driver answers.
            await Said("Call dispatch please");
            AndroidHost.SupplyRecognisedWords("respond");
            await Said("Please re-cord your message.  ");
            AndroidHost.SupplyRecognisedWords("On my way");
            await Said("Do you want to send this message?");
            AndroidHost.SupplyRecognisedWords("yes");
            // The recognised "On my way" is sent in lower case.
            await Sent("on my way");
            await Said("Message Sent");

            await Wait.Until(() => TextToSpeech.Spoken.Any(s => s.Contains("Customer Omega.")));
            AndroidHost.SupplyRecognisedWords("accept all");
            // Accept all opens a popup, not a pushed page.
            await Driver.WaitFor(() => PopupNavigation.Instance.PopupStack.OfType<OrderAcceptAllPromptPage>().FirstOrDefault());
            await Said("Accept All Screen Loaded");
            AndroidHost.Reset();
        });

        [Fact]
        public Task HandsFreeButtonSetsTheModeAndTestsSpeech() => Isolated.Run(async () =>
        {
            // "AlwaysOn" occurs only as the hands-free value, so this turns hands-free off.
            await Manifest(Seed.Replace("AlwaysOn", "Off"));
            More();
            Assert.Contains("<Set Hands Free (Currently Off)>", Driver.Screen);
            // The action sheet takes its answer from this queue, so the answer is queued before
            // the press.
            HeadlessPlatform.ActionSheetAnswers.Enqueue("Test");
            Driver.Press("Set Hands Free (Currently Off)");
            await Wait.Until(() => AndroidHost.IsListening);
            AndroidHost.SupplyRecognisedWords("Testing One Two");
            // The heard words are shown lower-cased.
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Speech Test" && d.Message == "testing one two"));

            More();
            HeadlessPlatform.ActionSheetAnswers.Enqueue("When Driving");
            Driver.Press("Set Hands Free (Currently Off)");
            // The renamed button spells "HandsFree" with no space; the text must match exactly.
            await Wait.Until(() => Driver.All<Button>().Any(b => b.Text == "Set HandsFree (Currently When Driving)"));
            // Standing still, a new order is only notified; once the driver is moving the next one is spoken.
            AndroidHost.PushToTag("D123", "New Order: 100000007");
            await Wait.Until(() => AndroidHost.Notifications.Any(n => n.Notification.Text == "New Order: 100000007"));
            // The location is supplied only once one listener exists, or no one would receive it.
            await Wait.Until(() => AndroidHost.LocationListeners == 1);
            // Speed 12 counts as moving, so the next new order is spoken.
            AndroidHost.SupplyLocation(40.7, -74.1, speed: 12);
            AndroidHost.PushToTag("D123", "New Order: 100000008");
            await Said("You have a new job.Do you want to hear it?");
            AndroidHost.SupplyRecognisedWords("yes");
            await Wait.Until(() => TextToSpeech.Spoken.Any(s => s.Contains("Customer Omega.")));
            // The order notified while standing still is never read out later.
            Assert.DoesNotContain(TextToSpeech.Spoken, s => s.Contains("Customer Later."));
            AndroidHost.Reset();
        });
    }
}
