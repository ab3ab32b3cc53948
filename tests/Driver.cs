using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraviLin.DataStore;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.ViewPages.OrderPages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace MelsaTix.Tests
{
    // Drives the app as a driver would: the page on top, its entries and buttons, and the dialogs' answers.
    public static class Driver
    {
        public static string DataDir { get; private set; }
        public static MelsaTixServer.RunningServer Server { get; private set; }

        // A fresh data folder; with a seed, the server stand-in on a free port and the app's address setting pointed at it.
        // The connection stays open: the app's own MelsaTixDatabase gets the same pooled connection.
        public static async Task Prepare(string seedJson = null)
        {
            DataDir = Path.Combine(Path.GetTempPath(), "melsatix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            // The app's local data folder on Linux resolves under XDG_DATA_HOME, so each run's
            // database lands in this fresh folder and no state leaks between tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
            if (seedJson != null)
            {
                var seed = Path.Combine(DataDir, "seed.json");
                File.WriteAllText(seed, seedJson);
                // Port 0 lets the OS pick a free port; BaseAddress then carries the port actually
                // bound.
                Server = MelsaTixServer.Server.Start(seed, 0, MelsaTixServer.Server.DefaultCertPath);
                var db = new MelsaTixDatabase(Path.Combine(DataDir, "melsaTix.db3"));
                db.ServerConfigData.PrimaryUrl = Server.BaseAddress;
                await db.Database.UpdateAsync(db.ServerConfigData);
            }
        }

        public static async Task<App> StartApp(string seedJson = null)
        {
            await Prepare(seedJson);
            return new App();
        }

        public static Page Top => HeadlessPlatform.TopPage;

        public static string Screen => HeadlessPlatform.Render(Top);

        public static T[] All<T>(Element root = null) where T : Element => HeadlessPlatform.Descendants(root ?? Top).OfType<T>().ToArray();

        public static Task<T> OnTop<T>() where T : Page => WaitFor(() => Top as T);

        public static async Task<T> WaitFor<T>(Func<T> find, int seconds = 30) where T : class
        {
            T found = null;
            // The assignment inside the predicate keeps the last non-null result, so the caller
            // gets it without calling find again.
            await Wait.Until(() => (found = find()) != null, seconds);
            return found;
        }

        /// <summary>
        /// Single throws when no entry or several entries carry this placeholder.
        /// </summary>
        public static void Type(string placeholder, string text) => All<Entry>().Single(e => e.Placeholder == placeholder).Text = text;

        /// <summary>
        /// Disabled buttons with the same text are skipped; First throws when no enabled one
        /// exists.
        /// </summary>
        public static void Press(string text) => All<Button>().First(b => b.Text == text && b.IsEnabled).SendClicked();

        // Taps a view through its first tap gesture recognizer, as a finger would.
        public static void Tap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);

        // Logs in from the login page on top and waits for the dashboard with its tiles and the manifest login downloads.
        public static async Task<HomePage> LogIn(string driver = "D123", string password = "pw")
        {
            await OnTop<MelsaTix.ViewPages.LoginPage>();
            Type("Driver #", driver);
            Type("Password", password);
            Press("Login");
            var home = await OnTop<HomePage>();
            await Wait.Until(() => All<Image>().Any());
            // The manifest download that login starts saves in the background; the tests go on once it is saved.
            await Wait.Until(() => HomePage.HomePageViewModel.OrderDownloadTask?.IsCompleted == true);
            return home;
        }

        // Taps the dashboard tile whose image is named so (e.g. "Open_Orders.png"), waiting for it to show.
        public static async Task TapTile(string image)
        {
            await OnTop<HomePage>();
            // Only FileImageSource tiles can match; other sources give null and are passed over.
            Tap(await WaitFor(() => All<Image>().FirstOrDefault(i => (i.Source as FileImageSource)?.File == image)));
        }

        // Reads the server stand-in's state under its lock.
        public static T OnServer<T>(Func<MelsaTixServer.Data.State, T> read)
        {
            // The server answers requests on other threads, so its state is read only under the
            // same lock it writes under.
            lock (Server.State.Sync)
            {
                return read(Server.State);
            }
        }

        // The last request the server received on this path, once one has come.
        public static Task<MelsaTixServer.ReceivedRequest> Posted(string path) =>
            WaitFor(() => Server.Received.LastOrDefault(r => r.Path.EndsWith(path, StringComparison.OrdinalIgnoreCase)));

        // What SQLite holds of an order's status and of a line item.
        public static async Task<string> Status(string orderNumber) =>
            (await MelsaTixDatabase.Instance.Database.Table<OrderData>().Where(o => o.OrderNumber == orderNumber).FirstOrDefaultAsync())?.StatusDescription;

        public static Task<LineItemData> Item(string barcode) =>
            MelsaTixDatabase.Instance.Database.Table<LineItemData>().Where(i => i.Barcode == barcode).FirstOrDefaultAsync();

        // The driver's position, as the location service hands it to the app.
        public static void Fix(decimal latitude, decimal longitude) =>
            MessagingCenter.Send(new DraviLin.Model.GeoLocation { Latitude = latitude, Longitude = longitude, TimeStamp = DateTime.Now }, "");

        // Holds a Code 39 label with this barcode before the scanner page's camera.
        public static void ShowCamera(string barcode)
        {
            // BarcodeWriterPixelData writes four bytes per pixel, which is why the source is read
            // as BGRA32.
            var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_39, Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 120 } }.Write(barcode);
            // Queued labels are handed to the scanner page in the order they were shown.
            ZXing.Net.Mobile.Forms.ZXingScannerPage.Pictures.Enqueue(new ZXing.RGBLuminanceSource(pixels.Pixels, pixels.Width, pixels.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32));
        }

        // A picture file for the camera stand-in to hand over next; returns its bytes.
        public static byte[] Photo(string name)
        {
            // The third byte is the name's length, so names of different lengths give different
            // bytes and names of equal length give the same. "a.jpg" gives 5; the cast wraps, so a
            // 300-character name gives 44.
            var bytes = new byte[] { 0xFF, 0xD8, (byte)name.Length, 7, 0xFF, 0xD9 };
            var path = Path.Combine(DataDir, name);
            File.WriteAllBytes(path, bytes);
            Plugin.Media.CrossMedia.Pictures.Enqueue(path);
            return bytes;
        }

        // Draws a stroke on the signature pad of the page on top.
        public static void Sign() => All<SignaturePad.Forms.SignaturePadView>().Single().Draw((1, 1), (20, 8));

        // Presses a button and returns the message of the alert it brings.
        public static Task<string> AlertAfter(string button)
        {
            // Clearing first keeps an alert from an earlier step from being taken as this
            // button's.
            Acr.UserDialogs.UserDialogs.ClearShown();
            Press(button);
            return WaitFor(() => Acr.UserDialogs.UserDialogs.Shown.LastOrDefault(d => d.Kind == "Alert")?.Message);
        }

        // What a System.Timers.Timer of the app does when its interval has passed, without waiting it out.
        public static void Fire(System.Timers.Timer timer) =>
            ((System.Timers.ElapsedEventHandler)typeof(System.Timers.Timer).GetField("_onIntervalElapsed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(timer))(timer, null);

        // The timer an object of the app keeps in this private field, once it is set.
        public static Task<System.Timers.Timer> TimerOf(object owner, string field) =>
            WaitFor(() => owner.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner) as System.Timers.Timer);

        // The Open Orders list of the manifest page on top.
        public static MelsaTix.CustomControl.InfiniteListView Manifest => All<MelsaTix.CustomControl.InfiniteListView>().Single();

        // Taps the dashboard's Open Orders tile and waits for the manifest it shows.
        public static async Task<OpenOrderDragAndDropPage> OpenManifest()
        {
            await TapTile("Open_Orders.png");
            return await ManifestLoaded();
        }

        // Waits until the manifest page is on top and its list shows every row the page counts.
        public static async Task<OpenOrderDragAndDropPage> ManifestLoaded()
        {
            var page = await OnTop<OpenOrderDragAndDropPage>();
            // The nonzero check keeps an empty list, seen before loading with a count of zero,
            // from passing; a manifest with no orders therefore never loads.
            await Wait.Until(() => Manifest.Cells.Count > 0 && Manifest.Cells.Count == ((MelsaTix.ViewModel.OpenOrderPageViewModel)page.BindingContext).OrdersCount);
            return page;
        }

        // Taps the manifest row of this order and waits for its detail page.
        public static Task<OrderDetailPage> OpenOrder(string orderNumber)
        {
            // First throws unless the order's row is among the cells already shown.
            Manifest.NotifyItemTapped(Manifest.Cells.Select(c => c.BindingContext).First(i => ((DraviLin.Model.IManifestItem)i).KeyValue == orderNumber));
            return OnTop<OrderDetailPage>();
        }
    }
}
