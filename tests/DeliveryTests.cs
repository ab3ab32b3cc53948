using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android;
using DraviLin.DataStore;
using DraviLin.Model;
using MelsaTix.Droid;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.ViewPages.OrderPages;
using MelsaTix.ViewPages.Signature_Pages;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // Delivery ("At Destination") and no delivery ("No Delivery"), from an on-board order's detail page.
    public class DeliveryTests
    {
        // On board for D123: 300000001 wants its two pieces scanned out and a signature; 300000002 a BOL and a COD
        // photo; 300000003 nothing; 300000004 has a document the customer wants marked up.
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""WaitThresholdMinutes"": 15, ""AttachmentMarkup"": ""[C4]"" },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""FirstName"": ""Dana"", ""Orders"": [
    { ""OrderNumber"": ""300000001"", ""StatusDescription"": ""ONB"", ""CustomerName"": ""ACME"", ""CustomerId"": ""C1"", ""Pieces"": 2,
      ""RequireSignatureOnDelivery"": true, ""Origin"": { ""City"": ""Newark"" }, ""Dest"": { ""Name"": ""City Hospital"", ""City"": ""Elizabeth"" },
      ""LineItems"": [ { ""Barcode"": ""BC1"", ""Quantity"": 1, ""QuantityScannedAtPick"": 1 }, { ""Barcode"": ""BC2"", ""Quantity"": 1, ""QuantityScannedAtPick"": 1 } ] },
    { ""OrderNumber"": ""300000002"", ""StatusDescription"": ""ONB"", ""CustomerId"": ""C2"", ""BolRequiredOnDelivery"": true,
      ""BolDeliveryLabel"": ""Bill of Lading"", ""CollectCod"": true, ""Origin"": { ""City"": ""Trenton"" }, ""Dest"": { ""City"": ""Camden"" } },
    { ""OrderNumber"": ""300000003"", ""StatusDescription"": ""ONB"", ""CustomerId"": ""C1"", ""Origin"": { ""City"": ""Newark"" }, ""Dest"": { ""City"": ""Hoboken"" } },
    { ""OrderNumber"": ""300000004"", ""StatusDescription"": ""ONB"", ""CustomerId"": ""C4"", ""HasAttachments"": true,
      ""Origin"": { ""City"": ""Newark"" }, ""Dest"": { ""City"": ""Linden"" },
      ""Attachments"": [ { ""Id"": 7, ""Description"": ""Delivery form"", ""FileName"": ""form.pdf"", ""Action"": ""application/pdf"", ""Blob"": ""JVBERi0xLjQK"" } ] } ] } ],
  ""DeliveryExceptions"": [
    { ""SystemPkey"": 11, ""Description"": ""Left at door"", ""DropAllowed"": true, ""CopyToPod"": true, ""CustomerIds"": [ ""C1"" ] },
    { ""SystemPkey"": 12, ""Description"": ""Damaged"", ""DropAllowed"": true, ""RequireNotes"": true, ""CustomerIds"": [ ""C1"" ] },
    { ""SystemPkey"": 13, ""Description"": ""Refused"", ""RequireNotes"": true, ""RequirePhoto"": true, ""CustomerIds"": [ ""C1"" ] },
    { ""SystemPkey"": 14, ""Description"": ""Closed"", ""CustomerIds"": [ ""C1"" ] },
    { ""SystemPkey"": 15, ""Description"": ""Other customer"", ""DropAllowed"": true, ""CustomerIds"": [ ""C2"" ] } ]
}";

        // From the dashboard (or the manifest): Open Orders, the order's detail page, then its button; returns the page that opens.
        static async Task<T> Open<T>(string orderNumber, string button) where T : Page
        {
            // From the home page the Open Orders tile leads to the manifest. From any other page,
            // the manifest must already be the way in.
            if (Driver.Top is MelsaTix.ViewPages.HomePage)
            {
                await Driver.TapTile("Open_Orders.png");
            }
            await Driver.ManifestLoaded();
            await Driver.OpenOrder(orderNumber);
            Driver.Press(button);
            return await Driver.OnTop<T>();
        }

        static async Task<T> StartAt<T>(string orderNumber, string button) where T : Page
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            return await Open<T>(orderNumber, button);
        }

        // Waits for the server to hold the order in this status (the posts run in the background).
        static Task ServerHas(string orderNumber, string status) => Wait.Until(() => Driver.OnServer(s => s.FindOrder(orderNumber).StatusDescription) == status);

        /// <summary>
        /// The table is named after T, so T must be a table type with an OrderNumber column. The
        /// result is null when no row matches.
        /// </summary>
        static async Task<T> Row<T>(string orderNumber) where T : new() =>
            (await MelsaTixDatabase.Instance.Database.QueryAsync<T>($"select * from {typeof(T).Name} where OrderNumber = ?", orderNumber)).FirstOrDefault();

        // Holds a label before the camera scanner, scans it from the page on top and waits to be back with the piece
        // scanned out.
        static async Task CameraScan(string barcode)
        {
            // The label is set before pressing, so the scanner reads it as soon as it opens.
            Driver.ShowCamera(barcode);
            var page = Driver.Top;
            Driver.Press("Scan Item");
            // Waiting for the same page to be on top again means the scanner has closed before the
            // count is checked.
            await Wait.Until(() => Driver.Top == page && Driver.Screen.Contains(barcode + " 1 of 1 Scanned Out"));
        }

        /// <summary>
        /// Single: the page under test must show exactly one picker, or the test fails here.
        /// </summary>
        static Picker Picker() => Driver.All<Picker>().Single();

        // Types a label into the page on top and waits for its piece to be scanned out.
        static async Task HandScan(string barcode)
        {
            Driver.Type("Hand Enter Barcode", barcode);
            Driver.Press("Enter");
            await Wait.Until(() => Driver.Screen.Contains(barcode + " 1 of 1 Scanned Out"));
        }

        [Fact]
        public Task ScansTheItemsAtTheDrop() => Isolated.Run(async () =>
        {
            // 300000001 has two pieces, each scanned once at the pickup, so each must be scanned
            // out once.
            await StartAt<OrderAtDestinationPage>("300000001", "At Destination");
            Assert.Contains("BC1 0 of 1 Scanned Out", Driver.Screen);
            await HandScan("BC1");
            // Undo Last takes BC1 back to 0 on screen at once. The database catches up in the
            // background, hence the wait.
            Driver.Press("Undo Last");
            Assert.Contains("BC1 0 of 1 Scanned Out", Driver.Screen);
            await Wait.Until(async () => (await Driver.Item("BC1")).QuantityScannedAtDrop == 0);
            // BC1 is entered again without waiting. The count at the end shows it is kept along
            // with the camera scan that follows.
            Driver.Type("Hand Enter Barcode", "BC1");
            Driver.Press("Enter");

            await CameraScan("BC2");
            // Both line items of the order, each scanned once at the drop.
            await Wait.Until(async () => (await MelsaTixDatabase.Instance.Database.Table<LineItemData>()
                .Where(i => i.OrderNumber == "300000001" && i.QuantityScannedAtDrop == 1).CountAsync()) == 2);
        });

        // Signed on the page's own pad; the driver then leaves the page (the scanner) and comes back: the signature
        // still goes with the delivery.
        [Fact]
        public Task SignatureAndPodGoWithTheDelivery() => Isolated.Run(async () =>
        {
            await StartAt<OrderAtDestinationPage>("300000001", "At Destination");
            // Signed before the scans. Each camera scan takes the driver off the page and back,
            // and the signature must survive both trips.
            Driver.Sign();
            Driver.Type("POD", "John Smith");
            await CameraScan("BC1");
            await CameraScan("BC2");
            Driver.Press("Complete Delivery");
            await Driver.OnTop<OpenOrderDragAndDropPage>();

            // The delivery is posted as XML. The signature is base64 image data, and its first
            // bytes are checked against the PNG header.
            var sent = System.Xml.Linq.XElement.Parse((await Driver.Posted("/orderservice/order.xml/deliver")).Body);
            Assert.Equal("John Smith", sent.Element("Pod").Value);
            var png = Convert.FromBase64String(sent.Element("Signature").Value);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        });

        // Signature through the signature page, the validations in turn, then the delivery with the positions of the
        // driver's last fixes; the order leaves the manifest.
        [Fact]
        public Task CompletesTheDelivery() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            // Arrival is taken from the fix made before the page opens, and delivery from the fix
            // made at completion.
            Driver.Fix(40.66m, -74.21m);
            await Open<OrderAtDestinationPage>("300000001", "At Destination");
            Driver.Type("Hand Enter Barcode", "BC1");
            Driver.Press("Enter");
            // No delivery exception: the driver leaves the picker at its first entry.
            Picker().SelectedItem = "(None)";
            // The checks run in turn, and the signature comes first.
            Assert.Equal("Signature is required", await Driver.AlertAfter("Complete Delivery"));

            Driver.Press("Signature");
            await Driver.OnTop<SignaturePage>();
            Assert.Contains("Signing For: 2 Pieces", Driver.Screen);
            Driver.Sign();
            Driver.Press("Save");
            await Driver.OnTop<OrderAtDestinationPage>();

            // One piece is not scanned: "Back" stays, "Short" delivers short.
            HeadlessPlatform.AlertAnswers.Enqueue(false);
            // An answer is queued before each press that raises the alert. False keeps the driver
            // on the page.
            Driver.Press("Complete Delivery");
            await Wait.Until(() => HeadlessPlatform.Dialogs.Any(d => d.Contains("Missing Scans") && d.Contains("Expected: 2  Actual: 1")));
            Assert.IsType<OrderAtDestinationPage>(Driver.Top);
            // A second fix before the real completion, so the delivery position can be told apart
            // from the arrival.
            Driver.Fix(40.67m, -74.22m);
            HeadlessPlatform.AlertAnswers.Enqueue(true);
            Driver.Press("Complete Delivery");
            await Driver.ManifestLoaded();
            // Only the delivered order leaves the manifest. The cells are sorted because their
            // order is not fixed.
            await Wait.Until(() => Driver.Manifest.Cells.Select(c => ((IManifestItem)c.BindingContext).KeyValue).OrderBy(k => k)
                .SequenceEqual(new[] { "300000002", "300000003", "300000004" }));
            Assert.Equal("CLS", (await Row<OrderData>("300000001")).StatusDescription);

            await ServerHas("300000001", "CLS");
            var sent = System.Xml.Linq.XElement.Parse((await Driver.Posted("/orderservice/order.xml/deliver")).Body);
            Assert.NotEmpty(sent.Element("Signature").Value);
            // The delivery is flagged as short, and only the piece that was scanned is listed.
            Assert.Equal("true", sent.Element("ShortException").Value);
            Assert.Equal(new[] { "BC1" }, sent.Descendants("ItemScanned").Select(i => i.Element("Barcode").Value));
            // Arrival comes from the first fix and delivery from the second.
            Assert.Equal(new[] { "40.66", "-74.21", "40.67", "-74.22" },
                new[] { "ArriveLatitude", "ArriveLongitude", "DeliveryLatitude", "DeliveryLongitude" }.Select(n => sent.Element(n).Value));
        });

        // Both pieces were added at a pickup the server has not yet received, so neither has a load key yet: each is
        // scanned out on its own, undone on its own and still counted when the driver comes back to the page.
        [Fact]
        public Task PiecesWithoutALoadKeyAreScannedOutOneByOne() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.LogIn();
            // Zeroing the load keys after login puts both already loaded pieces in that state.
            await MelsaTixDatabase.Instance.Database.ExecuteAsync("update LineItemData set LoadKey = 0 where OrderNumber = ?", "300000001");
            await Open<OrderAtDestinationPage>("300000001", "At Destination");
            await HandScan("BC1");
            await HandScan("BC2");
            // Only the latest scan (BC2) is taken back, although neither piece has a load key to
            // tell them apart.
            Driver.Press("Undo Last");
            Assert.Contains("BC1 1 of 1 Scanned Out", Driver.Screen);
            Assert.Contains("BC2 0 of 1 Scanned Out", Driver.Screen);
            await HandScan("BC2");
            // The page is left and opened again, so the earlier scans must come back from storage.
            Driver.Press("Back");
            await Driver.OnTop<OrderDetailPage>();
            Driver.Press("At Destination");
            await Driver.OnTop<OrderAtDestinationPage>();
            Driver.Sign();
            Driver.Press("Complete Delivery");
            await ServerHas("300000001", "CLS");
            var sent = System.Xml.Linq.XElement.Parse((await Driver.Posted("/orderservice/order.xml/deliver")).Body);
            // The items are sorted because their order in the post is not fixed.
            Assert.Equal(new[] { "BC1", "BC2" }, sent.Descendants("ItemScanned").Select(i => i.Element("Barcode").Value).OrderBy(b => b));
        });

        [Fact]
        public Task AFailedDeliveryIsQueued() => Isolated.Run(async () =>
        {
            await StartAt<OrderAtDestinationPage>("300000003", "At Destination");
            // With the server stopped, the delivery post fails.
            Driver.Server.Stop();
            // The page still closes. The order is closed locally, and the error is kept on the
            // delivery row with the post queued.
            Driver.Press("Complete Delivery");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            await Wait.Until(async () => !string.IsNullOrEmpty((await Row<OrderDeliveryData>("300000003")).WebServiceError));
            Assert.Equal("CLS", (await Row<OrderData>("300000003")).StatusDescription);
            Assert.True(DraviLin.Services.UpdateService.Instance.HasQueue);
        });

        [Fact]
        public Task TakesDeliveryBolAndCodPhotos() => Isolated.Run(async () =>
        {
            await StartAt<OrderAtDestinationPage>("300000002", "At Destination");
            // The label text comes from the order's BolDeliveryLabel.
            Assert.Contains("Bill of Lading Photo Required", Driver.Screen);
            // The general photo is offered once the BOL and COD photos are taken.
            Assert.DoesNotContain("<Photo>", Driver.Screen);
            // With neither photo taken, the COD message is the one shown.
            Assert.Equal("You need to collect and attach picture of the COD photo", await Driver.AlertAfter("Complete Delivery"));

            Driver.Photo("bol.jpg");
            Driver.Press("BOL Photo");
            // The BOL photo is listed by file name, not shown as an image.
            await Wait.Until(() => Driver.Screen.Contains("300000002") && Driver.All<Label>().Any(l => l.Text?.EndsWith(".jpg") == true));
            Driver.Photo("cod.jpg");
            Driver.Press("COD Photo");
            await Wait.Until(() => Driver.Screen.Contains("<Photo>"));
            Driver.Photo("drop.jpg");
            Driver.Press("Photo");
            // Only the general photo is shown as an image.
            await Wait.Until(() => Driver.All<Image>().Length == 1);

            Driver.Press("Complete Delivery");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            // Three photos reach the server, all on the delivery stop ("D"), one of each kind.
            await Wait.Until(() => Driver.OnServer(s => s.Photos.Count(p => p.OrderNumber == "300000002")) == 3);
            Assert.Equal(new[] { "DeliveryBolPhoto", "DeliveryCodPhoto", "DeliveryPhoto" },
                Driver.OnServer(s => s.Photos.Where(p => p.StopType == "D").Select(p => p.ImageType).OrderBy(t => t).ToArray()));
        });

        // The customer's drop exceptions are offered; one copies itself to the POD, another wants notes.
        [Fact]
        public Task ChoosesADeliveryException() => Isolated.Run(async () =>
        {
            await StartAt<OrderAtDestinationPage>("300000003", "At Destination");
            // Only this customer's exceptions with DropAllowed, sorted after "(None)". "Closed"
            // and "Refused" are not DropAllowed, and "Other customer" belongs to C2.
            Assert.Equal(new[] { "(None)", "Damaged", "Left at door" }, Picker().Items);
            Picker().SelectedItem = "Damaged";
            Assert.Equal("You need to enter notes explaining the delivery exception", await Driver.AlertAfter("Complete Delivery"));

            Picker().SelectedItem = "Left at door";
            // CopyToPod puts the exception's description into the POD field.
            Assert.Contains("[Left at door]", Driver.Screen);
            Driver.Press("Complete Delivery");
            await ServerHas("300000003", "CLS");
            // The server gets the exception's SystemPkey, not its place in the picker.
            Assert.Equal(11, Driver.OnServer(s => s.FindOrder("300000003").DeliveryExceptionPkey));
            Assert.Equal("Left at door", Driver.OnServer(s => s.FindOrder("300000003").DeliveryPod));
        });

        [Fact]
        public Task BackKeepsTheDraftDelivery() => Isolated.Run(async () =>
        {
            await StartAt<OrderAtDestinationPage>("300000003", "At Destination");
            Driver.Type("POD", "Ann Lee");
            Driver.Type("Notes", "Side door");
            Driver.Photo("side.jpg");
            Driver.Press("Photo");
            await Wait.Until(() => Driver.All<Image>().Length == 1);
            Driver.Press("Back");
            await Driver.OnTop<OrderDetailPage>();
            // The draft is stored in the background, so the test waits for the notes to arrive.
            await Wait.Until(async () => (await Row<OrderDeliveryData>("300000003")).Notes == "Side door");
            // The order keeps when the driver's wait at the drop began.
            Assert.Equal((await Row<OrderDeliveryData>("300000003")).StartWaiting, (await Row<OrderData>("300000003")).StartWaitingAtDrop);

            Driver.Press("Back");
            await Open<OrderAtDestinationPage>("300000003", "At Destination");
            // Opened again, the page fills its POD and notes from the stored draft.
            Assert.Contains("[Ann Lee]", Driver.Screen);
            Assert.Contains("[Side door]", Driver.Screen);
            // Going back never posts a delivery.
            Assert.DoesNotContain(Driver.Server.Received, r => r.Path.EndsWith("/deliver"));
            // Back and leaving the page each store the draft: its photo is one row.
            Assert.Equal(1, await MelsaTixDatabase.Instance.Database.Table<OrderPhotoData>().Where(p => p.OrderNumber == "300000003").CountAsync());
        });

        // Through the Android head, whose attachment handler writes the document to Downloads and opens it. The driver
        // marks it up in the viewer; back on the delivery page (here after signing) the app sees the change, and the
        // marked-up document goes to the server with the delivery.
        [Fact]
        public Task MarkedUpDocumentIsSentWithTheDelivery() => Isolated.Run(async () =>
        {
            await Driver.Prepare(Seed);
            AndroidHost.Launch(typeof(MainActivity).Assembly);
            await Driver.LogIn();
            // On the detail page, this button writes the attachment to Downloads and opens it in
            // an external PDF viewer.
            await Open<OrderDetailPage>("300000004", "View Document");
            var form = Path.Combine(AndroidHost.ExternalStorageRoot, "Download", "form.pdf");
            await Wait.Until(() => AndroidHost.ExternalIntents.Count(i => i.Type == "application/pdf" && i.Data.ToString().EndsWith(form)) == 1);
            // The file holds the seeded attachment bytes, unchanged.
            Assert.Equal("%PDF-1.4\n", File.ReadAllText(form));

            Driver.Press("At Destination");
            await Driver.OnTop<OrderAtDestinationPage>();
            // The settings' AttachmentMarkup lists C4, this order's customer, so delivery is
            // refused until the document is opened from this page.
            Assert.Equal("You need to Tap on the Attachment and Make Changes Required", await Driver.AlertAfter("Complete Delivery"));
            Driver.Press("View Document");
            await Wait.Until(() => AndroidHost.ExternalIntents.Count(i => i.Type == "application/pdf") == 2);
            // The change made in the viewer is an append to the file.
            File.AppendAllText(form, "%signed by Ann\n");
            Driver.Press("Signature");
            await Driver.OnTop<SignaturePage>();
            Driver.Sign();
            Driver.Press("Save");
            // The change is only seen once the delivery page is back on top, here after the
            // signature page.
            await Wait.Until(() => Driver.Screen.Contains("<View Document (Modified)>"));

            Driver.Press("Complete Delivery");
            await ServerHas("300000004", "CLS");
            await Wait.Until(() => Driver.OnServer(s => s.FindOrder("300000004").Attachments.Single().MarkedUp));
            // The server gets the changed file, not the seeded one.
            Assert.Equal("%PDF-1.4\n%signed by Ann\n", Driver.OnServer(s => System.Text.Encoding.ASCII.GetString(s.FindOrder("300000004").Attachments.Single().Blob)));
            AndroidHost.Reset();
        });

        // A reason is required, and the notes and photo the reason asks for; then the order is not delivered.
        [Fact]
        public Task ReportsANoDelivery() => Isolated.Run(async () =>
        {
            await StartAt<OrderNonDeliverPage>("300000003", "No Delivery");
            // Only this customer's reasons without DropAllowed, sorted after "(None)".
            Assert.Equal(new[] { "(None)", "Closed", "Refused" }, Picker().Items);
            // The checks come in turn: the reason, then the notes and photo that the chosen reason
            // requires.
            Assert.Equal("Please select a No Delivery Reason", await Driver.AlertAfter("No Delivery"));
            Picker().SelectedItem = "Refused";
            Assert.Equal("Please enter notes to explain this exception", await Driver.AlertAfter("No Delivery"));
            Driver.Type("Notes", "Customer refused");
            Assert.Equal("Please take a picture to explain this exception", await Driver.AlertAfter("No Delivery"));
            Driver.Photo("refused.jpg");
            Driver.Press("Photo");
            await Wait.Until(() => Driver.All<Image>().Length == 1);

            Driver.Press("No Delivery");
            await Driver.OnTop<OpenOrderDragAndDropPage>();
            // The order is left as "UND" on the server and also in the local database.
            await ServerHas("300000003", "UND");
            // The server gets the reason's SystemPkey.
            Assert.Equal(13, Driver.OnServer(s => s.FindOrder("300000003").NoDeliveryReasonPkey));
            Assert.Equal("Customer refused", Driver.OnServer(s => s.FindOrder("300000003").NoDeliveryNotes));
            await Wait.Until(() => Driver.OnServer(s => s.Photos.Any(p => p.OrderNumber == "300000003" && p.ImageType == "NoDeliveryPhoto")));
            Assert.Equal("UND", (await Row<OrderData>("300000003")).StatusDescription);
        });
    }
}
