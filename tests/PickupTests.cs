/*
 * Drives the pickup flow through the headless app: each test starts the app with the seed below,
 * logs in as D123, opens the manifest and reaches a pickup page, either through an order's detail
 * page or through a location. Barcodes come by hand entry or from a camera scan the test sets up,
 * and answers to dialogs are queued on UserDialogs or HeadlessPlatform before the press that
 * raises them. Results are checked on the screen text, in local database rows (drafts, items,
 * photos) and in what the test server received or now holds. The helpers are called in sequence,
 * and each waits for the page the step before it leaves on top.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Acr.UserDialogs;
using DraviLin.DataStore;
using DraviLin.Model;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.ViewPages.OrderPages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // At pickup: scans, add-on barcodes, changes, photos, the pickup post and its checks, the draft; the location pickup.
    public class PickupTests
    {
        // D123 (who may edit orders) has accepted orders: one with instructions whose unknown barcodes need a yes, one
        // without items, one needing a BOL photo whose unknown barcodes are added at once, one that takes no add-ons and
        // has two crates with one label, two picked up at the same hub, one with a two-piece tote and one with a coin bag.
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""WaitThresholdMinutes"": 15 },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""FirstName"": ""Dana"", ""CanEditOrder"": true, ""Orders"": [
    { ""OrderNumber"": ""300000001"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Alpha"", ""Pieces"": 2, ""AddOnScanRules"": 1, ""InstructionsForPickup"": ""Use the side door"",
      ""Origin"": { ""Id"": ""L1"", ""Name"": ""Alpha Dock"", ""City"": ""Newark"" }, ""Dest"": { ""Id"": ""L2"", ""Name"": ""Alpha Store"", ""City"": ""Elizabeth"" },
      ""LineItems"": [ { ""Barcode"": ""BC1001"", ""Description"": ""Box"" }, { ""Barcode"": ""BC1002"", ""Description"": ""Bag"" } ] },
    { ""OrderNumber"": ""300000002"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Bravo"", ""Pieces"": 3, ""Weight"": 40,
      ""Origin"": { ""Id"": ""L3"", ""Name"": ""Bravo Yard"", ""City"": ""Trenton"" }, ""Dest"": { ""Id"": ""L4"", ""Name"": ""Bravo Shop"", ""Addr1"": ""4 Elm St"", ""City"": ""Camden"" } },
    { ""OrderNumber"": ""300000003"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Charlie"", ""AddOnScanRules"": 2, ""BolRequiredOnPickup"": true, ""BolPickupLabel"": ""Manifest"",
      ""Origin"": { ""Id"": ""L5"", ""Name"": ""Charlie Mill"", ""City"": ""Edison"" }, ""Dest"": { ""Id"": ""L6"", ""Name"": ""Charlie Lab"", ""City"": ""Linden"" },
      ""LineItems"": [ { ""Barcode"": ""BC3001"", ""Description"": ""Drum"" } ] },
    { ""OrderNumber"": ""300000004"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Delta"", ""AddOnScanRules"": 0,
      ""Origin"": { ""Id"": ""L7"", ""Name"": ""Delta Pier"", ""City"": ""Bayonne"" }, ""Dest"": { ""Id"": ""L8"", ""Name"": ""Delta Shop"", ""City"": ""Kearny"" },
      ""LineItems"": [ { ""Barcode"": ""BC4001"", ""Description"": ""Crate"" }, { ""Barcode"": ""BC4001"", ""Description"": ""Crate"" } ] },
    { ""OrderNumber"": ""300000005"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Echo"",
      ""Origin"": { ""Id"": ""L9"", ""Name"": ""Echo Hub"", ""Addr1"": ""9 Hub Rd"", ""City"": ""Hamilton"" }, ""Dest"": { ""Id"": ""L10"", ""Name"": ""Echo Bank"", ""City"": ""Ewing"" },
      ""LineItems"": [ { ""Barcode"": ""BC5001"", ""Description"": ""Bag"" } ] },
    { ""OrderNumber"": ""300000006"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Echo"",
      ""Origin"": { ""Id"": ""L9"", ""Name"": ""Echo Hub"", ""Addr1"": ""9 Hub Rd"", ""City"": ""Hamilton"" }, ""Dest"": { ""Id"": ""L11"", ""Name"": ""Echo Vault"", ""City"": ""Ewing"" },
      ""LineItems"": [ { ""Barcode"": ""BC6001"", ""Description"": ""Bag"" } ] },
    { ""OrderNumber"": ""300000007"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Golf"",
      ""Origin"": { ""Id"": ""L12"", ""Name"": ""Golf Vault"", ""City"": ""Trenton"" }, ""Dest"": { ""Id"": ""L13"", ""Name"": ""Golf Bank"", ""City"": ""Ewing"" },
      ""LineItems"": [ { ""Barcode"": ""BC7001"", ""Description"": ""Tote"", ""Quantity"": 2 } ] },
    { ""OrderNumber"": ""300000008"", ""StatusDescription"": ""ACC"", ""CustomerName"": ""Hotel"",
      ""Origin"": { ""Id"": ""L14"", ""Name"": ""Hotel Safe"", ""City"": ""Trenton"" }, ""Dest"": { ""Id"": ""L15"", ""Name"": ""Hotel Bank"", ""City"": ""Ewing"" },
      ""LineItems"": [ { ""PartNumber"": ""Coins"", ""IsCurrencyCoins"": true } ] } ] } ]
}";

        // Starts the app, logs in and opens the manifest.
        static async Task Manifest()
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            await Driver.OpenManifest();
        }

        // From the manifest: the order's detail page, then "Pickup" on it.
        static async Task<PickUpOrderPage> AtPickup(string orderNumber)
        {
            await Driver.OpenOrder(orderNumber);
            Driver.Press("Pickup");
            // The page is returned only once it is on top, so a caller can scan straight away.
            return await Driver.OnTop<PickUpOrderPage>();
        }

        // The device back button on the pickup page, then "Back" on the order's detail page.
        static async Task BackToManifest()
        {
            HeadlessPlatform.SendBackButtonPressed();
            // Waiting for the detail page first keeps the Back press from landing on the pickup
            // page.
            await Driver.OnTop<OrderDetailPage>();
            Driver.Press("Back");
            // The next AtPickup starts from the manifest, so this waits until the manifest is
            // loaded again.
            await Driver.ManifestLoaded();
        }

        // From the manifest's Locations view: the location's page.
        static async Task AtLocation(string locationId)
        {
            // The Locations view may build its cells after the press, so the cell for this id is
            // polled for before it is tapped.
            await Wait.Until(() => Driver.Manifest.Cells.Any(c => c.BindingContext is LocationManifestItem l && l.LocationId == locationId));
            // The tap is raised on the manifest list with the bound item of the first matching
            // location cell, as the list does on a touch.
            Driver.Manifest.NotifyItemTapped(Driver.Manifest.Cells.Select(c => c.BindingContext).First(i => i is LocationManifestItem l && l.LocationId == locationId));
            await Driver.OnTop<LocationManifestItemPage>();
        }

        /// <summary>
        /// Enters the barcode through the hand-entry field. Callers then poll the screen, because
        /// the scanned count does not show at once.
        /// </summary>
        static void Scan(string barcode)
        {
            Driver.Type("Hand Enter Barcode", barcode);
            Driver.Press("Enter");
        }

        /// <summary>
        /// Parses the body of the request the server got on this path as XML; tests read posted
        /// fields with Element and casts such as (string) or (decimal).
        /// </summary>
        static async Task<XElement> Posted(string path) => XElement.Parse((await Driver.Posted(path)).Body);

        /// <summary>
        /// Reads the saved pickup draft for the order from the local database, or null while none
        /// has been written; callers poll it because it is not written at once.
        /// </summary>
        static Task<OrderPickupData> Draft(string orderNumber) =>
            MelsaTixDatabase.Instance.Database.Table<OrderPickupData>().Where(p => p.OrderNumber == orderNumber).FirstOrDefaultAsync();

        /// <summary>
        /// Returns the status shown by the manifest cell of this order; Single throws if no cell or
        /// more than one cell has that key.
        /// </summary>
        static string ShownStatus(string orderNumber) =>
            Driver.Manifest.Cells.Select(c => (IManifestItem)c.BindingContext).Single(i => i.KeyValue == orderNumber).ManifestStatus;

        /// <summary>
        /// Each scan raises an item's count both on screen, as "n of m Scanned In", and in its
        /// stored row; Undo Last lowers it again.
        /// </summary>
        [Fact]
        public Task ScansItemsByHandAndCameraAndUndoes() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000001");
            Assert.Contains("BC1001 0 of 1 Scanned In", Driver.Screen);

            Scan("BC1001");
            await Wait.Until(() => Driver.Screen.Contains("BC1001 1 of 1 Scanned In"));
            Assert.Equal(1, (await Driver.Item("BC1001")).QuantityScannedAtPick);
            Driver.Press("Undo Last");
            // The screen changes as soon as Undo Last is pressed, while the stored count catches
            // up later, hence an assert here and a poll below.
            Assert.Contains("BC1001 0 of 1 Scanned In", Driver.Screen);
            await Wait.Until(async () => (await Driver.Item("BC1001")).QuantityScannedAtPick == 0);

            // ShowCamera sets the barcode the camera page will report; the scanner page opens on
            // Scan Item and then closes back to the pickup page.
            Driver.ShowCamera("BC1002");
            Driver.Press("Scan Item");
            await Driver.OnTop<ZXingScannerPage>();
            await Driver.OnTop<PickUpOrderPage>();
            await Wait.Until(() => Driver.Screen.Contains("BC1002 1 of 1 Scanned In"));
            Assert.Equal(1, (await Driver.Item("BC1002")).QuantityScannedAtPick);

            // Two crates carry one label: Undo Last takes back the crate scanned last.
            await BackToManifest();
            await AtPickup("300000004");
            Scan("BC4001");
            await Wait.Until(() => Driver.Screen.Contains("BC4001 1 of 1 Scanned In"));
            Scan("BC4001");
            // The first scan fills one of the two BC4001 lines and the second fills the other, so
            // no line reads 0 of 1 any more.
            await Wait.Until(() => !Driver.Screen.Contains("BC4001 0 of 1 Scanned In"));
            Driver.Press("Undo Last");
            Assert.Contains("BC4001 0 of 1 Scanned In", Driver.Screen);
            // Both lines are checked because only one of them was taken back.
            Assert.Contains("BC4001 1 of 1 Scanned In", Driver.Screen);
        });

        /// <summary>
        /// Order 300000004 has AddOnScanRules 0 (refused), 300000001 has 1 (asked first) and
        /// 300000003 has 2 (added at once), as the three parts below show.
        /// </summary>
        [Fact]
        public Task UnknownBarcodesFollowTheOrdersAddOnRule() => Isolated.Run(async () =>
        {
            await Manifest();
            // No add-ons: the barcode is refused, as is one of another order on the device.
            await AtPickup("300000004");
            Scan("XX0001");
            // The refusal dialog carries the scanned barcode as its title.
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "XX0001" && d.Message == "Barcode not found"));
            Scan("BC1001");
            // BC1001 belongs to order 300000001, which is also on the device, so it gets a
            // different refusal than an unknown barcode.
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Barcode on a different job"));
            // A refused barcode leaves no item row.
            Assert.Null(await Driver.Item("XX0001"));
            await BackToManifest();

            // Prompt: "No" leaves it out, "Yes" adds it to the order.
            await AtPickup("300000001");
            Scan("XX0001");
            // No answer is queued here, so the prompt is answered no and the barcode stays out.
            await Wait.Until(() => HeadlessPlatform.Dialogs.Any(d => d.Contains("Add new barcode?")));
            Assert.Null(await Driver.Item("XX0001"));
            // The yes is queued before the scan so it is there when the prompt asks.
            HeadlessPlatform.AlertAnswers.Enqueue(true);
            Scan("XX0001");
            await Wait.Until(() => Driver.Screen.Contains("XX0001 1 of 1 Scanned In"));
            var added = await Driver.Item("XX0001");
            // The new item is stored under this order with LoadKey 0 on the device and counted as
            // scanned once.
            Assert.Equal(("300000001", 0, 1), (added.OrderNumber, added.LoadKey, added.QuantityScannedAtPick));
            Driver.Press("Undo Last");
            Assert.Contains("XX0001 0 of 1 Scanned In", Driver.Screen);
            await Wait.Until(async () => (await Driver.Item("XX0001")).QuantityScannedAtPick == 0);
            await BackToManifest();

            // No prompt: added at once.
            await AtPickup("300000003");
            // Counting the prompts shown so far lets the last assert prove this scan raised none.
            var asked = HeadlessPlatform.Dialogs.Count(d => d.Contains("Add new barcode?"));
            Scan("XX0003");
            await Wait.Until(() => Driver.Screen.Contains("XX0003 1 of 1 Scanned In"));
            Assert.Equal("300000003", (await Driver.Item("XX0003")).OrderNumber);
            Assert.Equal(asked, HeadlessPlatform.Dialogs.Count(d => d.Contains("Add new barcode?")));
        });

        /// <summary>
        /// Each Change button opens a prompt whose answer is queued before the press; the new
        /// values show on the page and go to the server with the pickup.
        /// </summary>
        [Fact]
        public Task ChangesPiecesWeightAndDeliveryAddress() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000002");
            UserDialogs.Answers.Enqueue("5");
            Driver.Press("Change Pieces");
            UserDialogs.Answers.Enqueue("55");
            Driver.Press("Change Weight");
            UserDialogs.Answers.Enqueue("7 Pine St Camden");
            Driver.Press("Change Delivery Address");
            await Wait.Until(() => Driver.Screen.Contains("7 Pine St Camden"));
            // In the screen text each new value sits on the line above its button: 5 above Change
            // Pieces, 55 above Change Weight.
            Assert.Contains(string.Join(Environment.NewLine, "5", "<Change Pieces>", "55", "<Change Weight>"), Driver.Screen);

            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            // The server may not have the pickup yet when the manifest returns, so its status is
            // polled until it turns ONB.
            await Wait.Until(() => Driver.OnServer(s => s.FindOrder("300000002").StatusDescription) == "ONB");
            Assert.Equal((5, 55), Driver.OnServer(s => (s.FindOrder("300000002").Pieces, s.FindOrder("300000002").Weight)));
            // The new address travels in the pickup post as NewDeliveryAddress.
            Assert.Equal("7 Pine St Camden", (string)(await Posted("/orderservice/order.xml/pickup")).Element("NewDeliveryAddress"));
        });

        /// <summary>
        /// The wait shown on the page counts minutes from the draft's StartWaiting; with the seed's
        /// WaitThresholdMinutes of 15, a 40-minute wait needs notes before Pickup goes through.
        /// </summary>
        [Fact]
        public Task WaitTimeNotesAndEtaGoWithThePickup() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000002");
            await BackToManifest();
            // The driver has been waiting at the yard for 40 minutes since he first opened the pickup.
            await Wait.Until(async () => await Draft("300000002") != null);
            var draft = await Draft("300000002");
            // Moving StartWaiting 40 minutes back makes the reopened page show a 40.0-minute wait.
            draft.StartWaiting = DateTime.Now.AddMinutes(-40);
            await MelsaTixDatabase.Instance.Database.UpdateAsync(draft);

            await AtPickup("300000002");
            Assert.Contains("Waiting at Pick: 40.0 Minutes", Driver.Screen);
            // Past the threshold the wait needs notes.
            Driver.Press("Pickup");
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Invalid" && d.Message == "You need to enter notes to explain waiting time"));
            // The refused pickup leaves the pickup page on top.
            Assert.IsType<PickUpOrderPage>(Driver.Top);

            // A reset that is no number leaves the wait as it is.
            Driver.Type("Reset Wait Minutes", "ten");
            // The typed reset only takes effect when the page's waitResetTimer fires, so the test
            // fires it itself.
            Driver.Fire(await Driver.TimerOf(Driver.Top.BindingContext, "waitResetTimer"));
            // Only "40." is checked because the clock keeps running; the entry "ten" changes
            // nothing.
            Assert.Contains("Waiting at Pick: 40.", Driver.Screen);

            // The driver counts only 10 of them, says why and when he will be at the drop.
            Driver.Type("Reset Wait Minutes", "10");
            Driver.Fire(await Driver.TimerOf(Driver.Top.BindingContext, "waitResetTimer"));
            await Wait.Until(() => Driver.Screen.Contains("Waiting at Pick: 10.0 Minutes"));
            Driver.Type("Notes", "Dock was closed");
            Driver.Type("ETA", "14:30");
            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            var body = await Posted("/orderservice/order.xml/pickup");
            // The posted WaitTime is the 10 reset minutes plus the time since the reset, so it is
            // checked within 10 to 11.
            Assert.InRange((decimal)body.Element("WaitTime"), 10m, 11m);
            Assert.Equal("Dock was closed", (string)body.Element("Notes"));
            // The ETA typed as "14:30" is posted split into Hours 14 and Minutes 30.
            Assert.Equal(("14", "30"), ((string)body.Element("DriverEtaToDrop").Element("Hours"), (string)body.Element("DriverEtaToDrop").Element("Minutes")));
        });

        /// <summary>
        /// Order 300000003 has BolRequiredOnPickup with the label "Manifest": its BOL photo is
        /// needed before pickup, and each photo later goes to the server in its own addphoto post.
        /// </summary>
        [Fact]
        public Task PhotoAndBolPhotoAreSentWithAddphoto() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000003");
            Scan("BC3001");
            await Wait.Until(() => Driver.Screen.Contains("BC3001 1 of 1 Scanned In"));
            // The BOL comes first: no general photo, no pickup without it.
            Assert.Contains("Manifest Photo Required", Driver.Screen);
            Assert.DoesNotContain("<Photo>", Driver.Screen);
            Driver.Press("Pickup");
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Message == "You need to collect and attach picture of BOL"));

            var bol = Driver.Photo("bol.jpg");
            Driver.Press("BOL Photo");
            await Wait.Until(() => Driver.Screen.Contains("<Photo>"));
            // The file name of the BOL photo, shown on its own line, contains the order number.
            Assert.Contains("300000003", Driver.Screen.Split(Environment.NewLine).Single(l => l.EndsWith(".jpg")));
            var photo = Driver.Photo("photo12.jpg");
            Driver.Press("Photo");
            // Waits until exactly one image on the page has a file name holding the order number.
            await Wait.Until(() => Driver.All<Image>().Count(i => i.Source is FileImageSource f && f.File.Contains("300000003")) == 1);

            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            // After the pickup, two addphoto posts reach the server, one for each photo.
            await Wait.Until(() => Driver.Server.Received.Count(r => r.Path.EndsWith("/addphoto")) == 2);
            // The server's photos of this order, keyed by image type; ToDictionary throws if a
            // type arrived twice.
            var sent = Driver.OnServer(s => s.Photos.Where(p => p.OrderNumber == "300000003").ToDictionary(p => p.ImageType));
            Assert.Equal(bol, sent["PickupBolPhoto"].Photo);
            Assert.Equal(photo, sent["PickupPhoto"].Photo);
            // Both photos are posted with the pickup stop type "P".
            Assert.All(sent.Values, p => Assert.Equal("P", p.StopType));
        });

        [Fact]
        public Task ConfirmsThePickupWithScansAndAddedItems() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000001");
            Scan("BC1001");
            await Wait.Until(() => Driver.Screen.Contains("BC1001 1 of 1 Scanned In"));
            // An item is missing: the driver goes back, finds an extra box for the order and the missing bag.
            Driver.Press("Pickup");
            // BC1002 is still unscanned, so Pickup raises a Missing Scans alert; with no answer
            // queued it returns to the page for more scanning.
            await Wait.Until(() => HeadlessPlatform.Dialogs.Any(d => d.Contains("Missing Scans") && d.EndsWith("-> Back")));
            // This yes answers the "Add new barcode?" prompt that the next scan raises.
            HeadlessPlatform.AlertAnswers.Enqueue(true);
            Scan("XX0001");
            await Wait.Until(() => Driver.Screen.Contains("XX0001 1 of 1 Scanned In"));
            Driver.ShowCamera("BC1002");
            Driver.Press("Scan Item");
            await Driver.OnTop<ZXingScannerPage>();
            await Driver.OnTop<PickUpOrderPage>();
            await Wait.Until(() => Driver.Screen.Contains("BC1002 1 of 1 Scanned In"));

            // This yes accepts the Instructions dialog that Pickup shows with the order's pickup
            // instructions.
            UserDialogs.Answers.Enqueue(true);
            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            Assert.Contains(UserDialogs.Shown, d => d.Title == "Instructions" && d.Message.Contains("Use the side door"));
            // The status shown on the manifest and the stored status both turn ONB.
            await Wait.Until(() => ShownStatus("300000001") == "ONB");
            Assert.Equal("ONB", await Driver.Status("300000001"));

            var body = await Posted("/orderservice/order.xml/pickup");
            // ItemsToAdd lists only the barcode added on the device, not the seeded items.
            Assert.Equal(new[] { "XX0001" }, body.Element("ItemsToAdd").Elements().Select(e => (string)e.Element("Barcode")));
            Assert.Equal(3, (int)body.Element("Pieces"));
            // ShortException is false because every item was scanned.
            Assert.Equal("false", (string)body.Element("ShortException"));
            await Wait.Until(() => Driver.OnServer(s => s.FindOrder("300000001").StatusDescription) == "ONB");
            var items = Driver.OnServer(s => s.FindOrder("300000001").LineItems.ToDictionary(i => i.Barcode, i => (i.QuantityScannedAtPick, i.LoadKey)));
            Assert.Equal(new[] { 1, 1, 1 }, new[] { "BC1001", "BC1002", "XX0001" }.Select(b => items[b].QuantityScannedAtPick));
            // On the server the added item has a non-zero LoadKey, unlike the 0 it has on the
            // device.
            Assert.NotEqual(0, items["XX0001"].LoadKey);
        });

        [Fact]
        public Task MissingScansMayBeShortedAndInstructionsMustBeAccepted() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000001");
            Scan("BC1001");
            await Wait.Until(() => Driver.Screen.Contains("BC1001 1 of 1 Scanned In"));
            // Short, then back from the instructions: nothing is sent.
            HeadlessPlatform.AlertAnswers.Enqueue(true);
            Driver.Press("Pickup");
            await Wait.Until(() => UserDialogs.Shown.Any(d => d.Title == "Instructions" && d.Answer != null));
            Assert.IsType<PickUpOrderPage>(Driver.Top);
            // Backing out of the instructions stops the pickup before anything is posted.
            Assert.DoesNotContain(Driver.Server.Received, r => r.Path.EndsWith("/pickup"));

            HeadlessPlatform.AlertAnswers.Enqueue(true);
            // On the second try the first yes shorts the order again and the second accepts the
            // instructions.
            UserDialogs.Answers.Enqueue(true);
            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            Assert.Equal("true", (string)(await Posted("/orderservice/order.xml/pickup")).Element("ShortException"));
            // Only one pickup post reaches the server over both tries.
            Assert.Single(Driver.Server.Received, r => r.Path.EndsWith("/order.xml/pickup"));
            await Wait.Until(() => Driver.OnServer(s => s.FindOrder("300000001").StatusDescription) == "ONB");
            // The shorted item stays unscanned on the server.
            Assert.Equal(0, Driver.OnServer(s => s.FindOrder("300000001").LineItems.Single(i => i.Barcode == "BC1002").QuantityScannedAtPick));
        });

        [Fact]
        public Task FailedPickupPostIsQueued() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000002");
            Driver.Photo("queued.jpg");
            Driver.Press("Photo");
            await Wait.Until(() => Plugin.Media.CrossMedia.Taken.Count == 1);
            Driver.Type("ETA", "12:30");
            // With the server stopped, the pickup post fails.
            Driver.Server.Stop();
            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            await Wait.Until(() => ShownStatus("300000002") == "ONB");
            // The order still turns ONB on the device, while the draft keeps the web service
            // error.
            await Wait.Until(async () => (await Draft("300000002"))?.WebServiceError?.Length > 0);
            Assert.Equal("ONB", await Driver.Status("300000002"));
            // The page's draft, the failed pickup and the failed photo post each store the photo: it stays one row.
            await Task.WhenAll(DraviLin.Services.OrderService.Instance.OrderTasks.ToList());
            Assert.Equal(1, await MelsaTixDatabase.Instance.Database.Table<OrderPhotoData>().Where(p => p.OrderNumber == "300000002").CountAsync());

            // Back online, the queued pickup goes with the ETA of half past twelve.
            using (var server = MelsaTixServer.Server.Start(System.IO.Path.Combine(Driver.DataDir, "seed.json"), Driver.Server.Port, MelsaTixServer.Server.DefaultCertPath))
            {
                // A new server on the same port and seed takes the queued pickup when ProcessQueue
                // sends it.
                await DraviLin.Services.UpdateService.Instance.ProcessQueue();
                // The last pickup post this server got carries the ETA typed before the failure.
                var eta = XElement.Parse(server.Received.Last(r => r.Path.EndsWith("/order.xml/pickup")).Body).Element("DriverEtaToDrop");
                Assert.Equal(("12", "30"), ((string)eta.Element("Hours"), (string)eta.Element("Minutes")));
            }
        });

        [Fact]
        public Task LeavingSavesTheDraftAndReopeningBringsItBack() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000002");
            UserDialogs.Answers.Enqueue("6");
            Driver.Press("Change Pieces");
            Driver.Type("Notes", "Back at three");
            Driver.Photo("draft.jpg");
            Driver.Press("Photo");
            await Wait.Until(() => Plugin.Media.CrossMedia.Taken.Count == 1);
            await BackToManifest();
            // The draft's notes and pieces are saved after the page is left, so the row is polled.
            await Wait.Until(async () => (await Draft("300000002"))?.Notes == "Back at three");
            Assert.Equal(6, (await Draft("300000002")).Pieces);

            await AtPickup("300000002");
            // The reopened page shows the saved notes as [Back at three] and the pieces value 6 on
            // a line of its own.
            Assert.Contains("[Back at three]", Driver.Screen);
            Assert.Contains(Environment.NewLine + "6" + Environment.NewLine, Driver.Screen);
            Driver.Press("Pickup");
            await Driver.ManifestLoaded();
            Assert.Equal("Back at three", (string)(await Posted("/orderservice/order.xml/pickup")).Element("Notes"));
            // The photo taken before leaving is posted once, as a PickupPhoto.
            await Wait.Until(() => Driver.OnServer(s => s.Photos.Count(p => p.OrderNumber == "300000002" && p.ImageType == "PickupPhoto")) == 1);
        });

        [Fact]
        public Task LocationPickupScansAndPicksUpEveryOrderThere() => Isolated.Run(async () =>
        {
            await Manifest();
            Driver.Press("Locations");
            await AtLocation("L9");
            // The location page lists both orders picked up at L9, each by number and destination
            // name.
            Assert.Contains("300000005 - Echo Bank", Driver.Screen);
            Assert.Contains("300000006 - Echo Vault", Driver.Screen);

            Scan("BC5001");
            await Wait.Until(() => Driver.Screen.Contains("BC5001 1 of 1 Scanned In"));
            Driver.Press("Undo Last");
            Assert.Contains("BC5001 0 of 1 Scanned In", Driver.Screen);
            await Wait.Until(async () => (await Driver.Item("BC5001")).QuantityScannedAtPick == 0);
            Scan("BC5001");
            Driver.ShowCamera("BC6001");
            // On the location page the camera opens from the white barcode image.
            Driver.Tap(Driver.All<Image>().Single(i => (i.Source as FileImageSource)?.File == "barcodeWhite.png"));
            await Driver.OnTop<ZXingScannerPage>();
            await Driver.OnTop<LocationManifestItemPage>();
            // Items of both orders at the location are counted on the same page.
            await Wait.Until(() => Driver.Screen.Contains("BC6001 1 of 1 Scanned In") && Driver.Screen.Contains("BC5001 1 of 1 Scanned In"));

            Driver.Press("Pickup");
            // A location pickup posts its orders together to the route service and returns to the
            // manifest.
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            var body = await Posted("/routeservice/routeservice.xml/pickup");
            // Order numbers are sorted before they are compared, so the order of the post is not
            // checked.
            Assert.Equal(new[] { "300000005", "300000006" }, body.Element("OrderNumbersToPickup").Elements().Select(e => e.Value).OrderBy(n => n));
            await Wait.Until(() => Driver.OnServer(s => new[] { "300000005", "300000006" }.All(n => s.FindOrder(n).StatusDescription == "ONB")));
            Assert.Equal(new[] { 1, 1 }, Driver.OnServer(s => new[] { "300000005", "300000006" }.Select(n => s.FindOrder(n).LineItems.Single().QuantityScannedAtPick).ToArray()));
            Assert.Equal(new[] { "ONB", "ONB" }, new[] { await Driver.Status("300000005"), await Driver.Status("300000006") });
        });

        // One of the tote's two pieces scanned: the location shows its order as still scanning.
        [Fact]
        public Task LocationCountsTheOrdersPieces() => Isolated.Run(async () =>
        {
            await Manifest();
            Driver.Press("Locations");
            await AtLocation("L12");
            Scan("BC7001");
            // One of the tote's two pieces is now counted.
            await Wait.Until(async () => (await Driver.Item("BC7001")).QuantityScannedAtPick == 1);
            HeadlessPlatform.SendBackButtonPressed();
            await AtLocation("L12");
            // Reopening the location shows the order's state after one piece of two.
            Assert.Contains("300000007 - Golf Bank (Scanning)", Driver.Screen);
        });

        // A coin bag has no label to scan: its order is picked up as it is.
        [Fact]
        public Task CoinBagIsPickedUpWithoutAScan() => Isolated.Run(async () =>
        {
            await Manifest();
            await AtPickup("300000008");
            Driver.Press("Pickup");
            // Reaching the manifest shows that no Missing Scans alert held the pickup back, since
            // none was answered.
            await Driver.ManifestLoaded();
            await Wait.Until(() => Driver.OnServer(s => s.FindOrder("300000008").StatusDescription) == "ONB");
        });
    }
}
