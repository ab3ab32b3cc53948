/*
 * Tests of the login page that drive the shared app through Driver against a server seeded for
 * each test inside Isolated.Run. They check what a login stores in the local database, which alert
 * a refusal shows and what the app hands to Launcher. Answers to prompts and confirmations are
 * queued on UserDialogs.Answers before the press that opens them. LogIn only types and presses, so
 * each test then waits for the next page or for an alert. The restart test runs two Isolated.Run
 * blocks in a row on the same data folder.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.DataStore;
using MelsaTix.ViewPages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// Waits for LoginPage first, so it can follow StartApp directly or retry after a refused
        /// attempt; it returns as soon as Login is pressed, without waiting for the result.
        /// </summary>
        static async Task LogIn(string driver, string password)
        {
            await Driver.OnTop<LoginPage>();
            Driver.Type("Driver #", driver);
            Driver.Type("Password", password);
            Driver.Press("Login");
        }

        // Whether the progress dialog the login page opened has been closed again.
        static bool ProgressClosed()
        {
            // Reads the private updateDialog field of LoginPageViewModel from the top page's
            // binding context by reflection, so LoginPage must be on top; if the field is renamed,
            // GetField returns null and the test fails at run time rather than at build.
            var dialog = typeof(MelsaTix.ViewModel.LoginPageViewModel).GetField("updateDialog", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Driver.Top.BindingContext);
            // The private bool field closed is looked up on the dialog's runtime type, not on a
            // declared type.
            return (bool)dialog.GetType().GetField("closed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dialog);
        }

        /// <summary>
        /// Returns the title of the newest alert once one exists; Shown keeps every earlier alert,
        /// so tests call ClearShown between attempts to avoid reading an old one again.
        /// </summary>
        static Task<string> Alerted() => Driver.WaitFor(() => UserDialogs.Shown.LastOrDefault(d => d.Kind == "Alert")?.Title);

        [Fact]
        public Task LogsInAndShowsTheDashboard() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            await Driver.OnTop<LoginPage>();
            // Single fails the test if the login page ever shows more or fewer than one Switch.
            Driver.All<Switch>().Single().IsToggled = true;
            await LogIn("D123", "pw");
            await Driver.OnTop<HomePage>();
            await Wait.Until(() => Driver.Screen.Contains("(Open_Orders.png)"));

            var db = MelsaTixDatabase.Instance.Database;
            var user = await db.Table<ContractorData>().FirstAsync();
            Assert.Equal("D123", user.Id);
            Assert.Equal("D123CS", user.SecondaryId);
            Assert.Equal("MelsaTix", (await db.Table<SettingsData>().FirstAsync()).Title);
            // Polled rather than asserted at once, because the on-duty post can reach the server
            // after the dashboard has appeared.
            await Wait.Until(() => Driver.Server.Received.Any(r => r.Path.EndsWith("/loginservice/login.xml/postondutyavailable", StringComparison.OrdinalIgnoreCase)));
        });

        [Fact]
        public Task InspectionsRequiredHideOpenOrders() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.WithSettings(@"""RequireInspections"": true"));
            await LogIn("D123", "pw");
            await Driver.OnTop<HomePage>();
            await Wait.Until(() => Driver.Screen.Contains("(inspection.png)"));
            Assert.DoesNotContain("(Open_Orders.png)", Driver.Screen);
            Assert.Contains("(Send_Message_To_Dispatch.png)", Driver.Screen);
        });

        [Fact]
        public Task TodaysPreTripOpensTheDashboard() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.WithSettings(@"""RequireInspections"": true"));
            // Same inspection setting as the test above, yet for D400 the Open Orders tile does
            // appear and exactly one InspectionData row is stored.
            await LogIn("D400", "pw");
            await Driver.OnTop<HomePage>();
            await Wait.Until(() => Driver.Screen.Contains("(Open_Orders.png)"));
            Assert.Single(await MelsaTixDatabase.Instance.Database.Table<InspectionData>().ToListAsync());
        });

        [Fact]
        public Task RefusesWrongOrMissingCredentials() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            await LogIn("D123", "wrong");
            Assert.Equal("Error", await Alerted());
            UserDialogs.ClearShown();
            // "PW" differs from the seeded "pw" only in case and is still refused, so the password
            // check is case-sensitive.
            await LogIn("D123", "PW");
            Assert.Equal("Error", await Alerted());
            UserDialogs.ClearShown();
            // With an empty driver number the alert's title is the field name, and the same holds
            // for an empty password below.
            Driver.Type("Driver #", "");
            Driver.Press("Login");
            Assert.Equal("Driver #", await Alerted());
            UserDialogs.ClearShown();
            Driver.Type("Driver #", "D123");
            Driver.Type("Password", "");
            Driver.Press("Login");
            Assert.Equal("Password", await Alerted());
            Assert.IsType<LoginPage>(Driver.Top);
            // No refused attempt leaves a ContractorData row behind.
            Assert.Empty(await MelsaTixDatabase.Instance.Database.Table<ContractorData>().ToListAsync());
        });

        [Fact]
        public Task ShowsTheServersRefusals() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            await LogIn("D999", "pw");
            Assert.Equal("Invalid Contractor Number", await Alerted());
            UserDialogs.ClearShown();
            await LogIn("D200", "pw");
            Assert.Equal("Contractor Locked Out", await Alerted());
            UserDialogs.ClearShown();
            await LogIn("D300", "pw");
            Assert.Equal("Contractor has been Terminated", await Alerted());
            Assert.IsType<LoginPage>(Driver.Top);
        });

        [Fact]
        public Task ReportsAServerThatCannotBeReached() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            Driver.Server.Stop();
            await LogIn("D123", "pw");
            Assert.Equal("Error", await Alerted());
            // The alert's message carries the socket error text, here "Connection refused",
            // because the server was stopped.
            Assert.Contains("Connection refused", UserDialogs.Shown.Last(d => d.Kind == "Alert").Message);
            Assert.IsType<LoginPage>(Driver.Top);
        });

        [Fact]
        public Task NewerVersionOffersTheInstall() => Isolated.Run(async () =>
        {
            // The seeded Version 5.8 makes login offer an install; the queued true accepts it, so
            // the install address is opened and the app stays on the login page.
            await Driver.StartApp(Seeds.WithSettings(@"""Version"": ""5.8"""));
            UserDialogs.Answers.Enqueue(true);
            await LogIn("D123", "pw");
            await Wait.Until(() => Launcher.Opened.Any());
            Assert.Equal(Driver.Server.BaseAddress + "/appinstall/android", Launcher.Opened.Single());
            Assert.IsType<LoginPage>(Driver.Top);
            // The first attempt's progress dialog must be closed before Login is pressed again;
            // the queued false then declines the install and login goes on to HomePage.
            await Wait.Until(() => ProgressClosed());

            UserDialogs.Answers.Enqueue(false);
            Driver.Press("Login");
            await Driver.OnTop<HomePage>();
        });

        [Fact]
        public Task SwitchesServerAndChangesItsAddress() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            var login = await Driver.OnTop<LoginPage>();
            UserDialogs.Answers.Enqueue(true);
            Driver.Press("Switch to Secondary Server");
            await Wait.Until(() => Driver.Screen.Contains("Using Secondary (https://fleetserver2.example)"));
            Assert.True((await MelsaTixDatabase.Instance.Database.Table<ServerConfigData>().FirstAsync()).UseSecondary);

            var serverLabel = Driver.All<Label>().Single(l => l.Text.StartsWith("Using Secondary"));
            UserDialogs.Answers.Enqueue(true);
            UserDialogs.Answers.Enqueue("https://other.example");
            // Five taps go to the label's first gesture recognizer; the two queued answers, a
            // confirmation and then the new address, are used by the dialogs this opens in that
            // order.
            for (int i = 0; i < 5; i++)
            {
                ((TapGestureRecognizer)serverLabel.GestureRecognizers[0]).SendTapped(serverLabel);
            }
            await Wait.Until(() => Driver.Screen.Contains("Using Secondary (https://other.example)"));
            Assert.Equal("https://other.example", (await MelsaTixDatabase.Instance.Database.Table<ServerConfigData>().FirstAsync()).SecondaryUrl);

            UserDialogs.Answers.Enqueue(true);
            Driver.Press("Switch to Primary Server");
            // The expected text is the server's base address with any ".com" removed, matching how
            // this test expects the primary address to be shown.
            await Wait.Until(() => Driver.Screen.Contains("Using Primary (" + Driver.Server.BaseAddress.Replace(".com", "") + ")"));
        });

        [Fact]
        public Task OpensPrivacyPolicyAndPortal() => Isolated.Run(async () =>
        {
            // The password gets an ampersand and a space so that the portal link checked below
            // shows them escaped as %26 and %20.
            await Driver.StartApp(Seeds.Basic.Replace(@"""Password"": ""pw"", ""FirstName""", @"""Password"": ""p&w 1"", ""FirstName"""));
            await Driver.OnTop<LoginPage>();
            Driver.Press("Privacy Policy");
            await Wait.Until(() => Launcher.Opened.Contains("https://www.mobileapp.example/mobileprivacypolicy"));

            await LogIn("D123", "p&w 1");
            await Driver.OnTop<HomePage>();
            // The portal tile is found by its image Source's string form, which is "File: "
            // followed by the file name.
            var portal = await Driver.WaitFor(() => Driver.All<Image>().FirstOrDefault(i => i.Source?.ToString() == "File: contractor_portal.png"));
            ((TapGestureRecognizer)portal.GestureRecognizers[0]).SendTapped(portal);
            await Wait.Until(() => Launcher.Opened.Contains("https://portal.example/web/contractor/autologin?contractorid=D123&password=p%26w%201"));
        });

        // Restart: the second start loads the app afresh on the same data folder, with the server still running.
        [Fact]
        public async Task RestartWhileLoggedInResumesAtDashboard()
        {
            await Isolated.Run(async () =>
            {
                await Driver.StartApp(Seeds.Basic);
                await LogIn("D123", "pw");
                await Driver.OnTop<HomePage>();
                // Exactly one manifest fetch is awaited here, so that a count of two in the second
                // block proves the restart fetched it once more.
                await Wait.Until(() => Driver.Server.Received.Count(r => r.Path.EndsWith("/orderservice/manifest.json/get")) == 1);
            });
            await Isolated.Run(async () =>
            {
                // A new App is built directly instead of through StartApp, so it reuses the first
                // block's data folder and server and must come up logged in.
                var app = new App();
                await Driver.OnTop<HomePage>();
                await Wait.Until(() => Driver.Screen.Contains("(Open_Orders.png)"));
                Assert.Empty(app.MainPage.Navigation.ModalStack);
                var received = App.ServerConfigData.PrimaryUrl + "/_received";
                // The server's request log is read over HTTP and its "manifest.json/get" entries
                // counted by splitting: a log holding it twice splits into three pieces, giving 3
                // - 1 = 2.
                await Wait.Until(async () => (await new HttpClient().GetStringAsync(received)).Split("manifest.json/get").Length - 1 == 2);
            });
        }
    }
}
