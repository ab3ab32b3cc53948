/*
 * Exercises contractor sign-up end to end: each test starts the app and test server from one seed,
 * drives the login, sign-up and verification pages by typing and pressing, and checks the dialogs
 * shown and the server's stored state. Dialogs are read from the recorded UserDialogs list, so
 * tests clear it before each expected alert. The background verification check is a timer that
 * runs only when a test fires pending timers by hand, which lets tests count and step it.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.DataStore;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.SignUp;
using MelsaTixServer.Data;
using Xamarin.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // Issue 13: a new contractor signs up from the login page, verifies with the emailed code (or the background
    // check finds the verification), and logs in; the server address changed on the login page is used at once.
    public class SignUpTests
    {
        /// <summary>
        /// One active contractor with an email on file, for the already-registered refusal; the
        /// seed has no registrations, so each sign-up makes the first.
        /// </summary>
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"" },
  ""Contractors"": [ { ""Id"": ""D123"", ""Password"": ""pw"", ""Email"": ""dana@example.com"", ""Status"": ""ACTIVE"" } ]
}";

        /// <summary>
        /// Fills all seven sign-up fields; names and mobile number get fixed valid values, and the
        /// other four are passed in so each refusal case can spoil one.
        /// </summary>
        static void Fill(string email, string password, string again, string vehicle)
        {
            Driver.Type("First Name", "Sam");
            Driver.Type("Last Name", "Newman");
            Driver.Type("Email", email);
            Driver.Type("Mobile Number", "555-123-4567");
            Driver.Type("Password", password);
            Driver.Type("Re-enter Password", again);
            Driver.Type("Vehicle Type", vehicle);
        }

        // From the login page: the sign-up form filled and sent; returns the registration the server made.
        static async Task<Registration> SignUp()
        {
            // Each OnTop wait lets the page change finish before the next press; Single fails
            // unless the Continue press stored exactly one registration.
            await Driver.OnTop<LoginPage>();
            Driver.Press("Sign Up");
            await Driver.OnTop<SignUpPage>();
            Fill("sam@example.com", "secret1", "secret1", "Van");
            Driver.Press("Continue");
            await Driver.OnTop<OTPVerificationPage>();
            return Driver.Server.State.Registrations.Single();
        }

        /// <summary>
        /// Finds the newest alert with this title among all shown dialogs, so an earlier alert with
        /// the same title would satisfy it unless the list was cleared first.
        /// </summary>
        static Task<ShownDialog> Alerted(string title) => Driver.WaitFor(() => UserDialogs.Shown.LastOrDefault(d => d.Kind == "Alert" && d.Title == title));

        [Fact]
        public Task RegistersAndAsksForTheCode() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            var registration = await SignUp();
            Assert.Equal(("Sam", "Newman", "555-123-4567", "Van", "secret1"),
                (registration.FirstName, registration.LastName, registration.MobileNumber, registration.VehicleType, registration.Password));
            // The code is exactly six digits, and later tests read it from the server state.
            Assert.Matches("^[0-9]{6}$", registration.VerificationCode);
            Assert.False(registration.Verified);
        });

        [Fact]
        public Task RefusesBadFieldsAndAKnownEmail() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.OnTop<LoginPage>();
            Driver.Press("Sign Up");
            await Driver.OnTop<SignUpPage>();
            // With every field empty, the name check is the one reported.
            Driver.Press("Continue");
            Assert.Equal("Enter complete name.", (await Alerted("Info")).Message);
            // Each row is valid except one field: a missing top-level domain, an empty re-entry, a
            // mismatch, an empty vehicle type.
            var refusals = new[]
            {
                ("sam@example", "secret1", "secret1", "Van", "Enter valid email in ***@***.** format"),
                ("sam@example.com", "secret1", "", "Van", "Enter valid password."),
                ("sam@example.com", "secret1", "secret2", "Van", "Password doesn't match"),
                ("sam@example.com", "secret1", "secret1", "", "Enter Vehicle Type."),
            };
            foreach (var (email, password, again, vehicle, message) in refusals)
            {
                // Cleared each round, otherwise Alerted would return the previous row's Info alert
                // at once.
                UserDialogs.ClearShown();
                Fill(email, password, again, vehicle);
                Driver.Press("Continue");
                Assert.Equal(message, (await Alerted("Info")).Message);
            }
            UserDialogs.ClearShown();
            Fill("sam@example.com", "secret1", "secret1", "Van");
            Driver.Type("Mobile Number", "12345");
            Driver.Press("Continue");
            Assert.Equal("Enter valid mobile number.", (await Alerted("Info")).Message);
            // None of these refusals reached the registration endpoint, so they are caught before
            // any request.
            Assert.DoesNotContain(Driver.Server.Received, r => r.Path.Contains("ContractorRegistration"));

            UserDialogs.ClearShown();
            // The seeded email in different letter case still counts as registered; the form stays
            // open and nothing is stored.
            Fill("Dana@Example.com", "secret1", "secret1", "Van");
            Driver.Press("Continue");
            Assert.StartsWith("This email has already been registered.", (await Alerted("Info")).Message);
            Assert.IsType<SignUpPage>(Driver.Top);
            Assert.Empty(Driver.Server.State.Registrations);
        });

        [Fact]
        public Task ShowsAndHidesThePasswords() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await Driver.OnTop<LoginPage>();
            Driver.Press("Sign Up");
            await Driver.OnTop<SignUpPage>();
            // Entries are found by placeholder; each toggle flips only its own entry, and a second
            // press masks it again.
            var password = Driver.All<Entry>().Single(e => e.Placeholder == "Password");
            var again = Driver.All<Entry>().Single(e => e.Placeholder == "Re-enter Password");
            Assert.True(password.IsPassword && again.IsPassword);
            Driver.Press("Show Password");
            Assert.False(password.IsPassword);
            Assert.True(again.IsPassword);
            Driver.Press("Show Re-entered Password");
            Assert.False(again.IsPassword);
            Driver.Press("Show Password");
            Assert.True(password.IsPassword);
        });

        [Fact]
        public Task RightCodeShowsTheCredentialsAndClosesSignUp() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            var registration = await SignUp();
            // A wrong code gives an Error alert and leaves the verification page on top.
            Driver.Type("Verification Code", "000000");
            Driver.Press("Finish");
            Assert.StartsWith("The verification code you have entered is incorrect", (await Alerted("Error")).Message);
            Assert.IsType<OTPVerificationPage>(Driver.Top);

            Driver.Type("Verification Code", registration.VerificationCode);
            Driver.Press("Finish");
            await Driver.OnTop<LoginPage>();
            var shown = await Alerted("Verification Successful.");
            // The trailing space keeps a longer id that merely starts with this one from matching.
            Assert.Contains("Username : " + registration.ContractorId + " ", shown.Message);
            Assert.Contains("Password : secret1 ", shown.Message);
            // Exactly one modal page remains after both sign-up pages close.
            Assert.Single(Application.Current.MainPage.Navigation.ModalStack);
            // Verification turned the registration into a contractor on the server.
            Assert.Contains(Driver.Server.State.Contractors, c => c.Id == registration.ContractorId);
        });

        [Fact]
        public Task BackgroundCheckFindsTheVerification() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            var registration = await SignUp();
            // The code is confirmed elsewhere (the link in the email): the 5-second check finds it.
            var body = $"<NewContractorVerification><RegistrationId>{registration.Id}</RegistrationId><VerificationCode>{registration.VerificationCode}</VerificationCode></NewContractorVerification>";
            (await new HttpClient().PostAsync(Driver.Server.BaseAddress + "/melsatix10/loginservice/login.xml/ContractorVerification",
                new StringContent(body, Encoding.UTF8, "application/xml"))).EnsureSuccessStatusCode();

            // Each poll runs the check once more, until it has found the verification and closed the pages.
            await Wait.Until(() =>
            {
                if (Driver.Top is LoginPage)
                {
                    return true;
                }
                // Fires the pending timers by hand, since the background check runs only when
                // fired here.
                Device.FireTimers();
                return false;
            });
            Assert.Contains("Username : " + registration.ContractorId + " ", (await Alerted("Verification Successful.")).Message);
            Assert.Single(Application.Current.MainPage.Navigation.ModalStack);
            // No timer is left pending, so the check stopped itself after finding the
            // verification.
            Assert.Equal(0, Device.FireTimers());
        });

        [Fact]
        public Task GoingBackStopsTheCheck() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            await SignUp();
            // One timer, the background check, is pending once the verification page shows.
            Assert.Equal(1, Device.FireTimers());
            Driver.Press("Back");
            await Driver.OnTop<SignUpPage>();
            // Repeats firing until no timer remains, showing that Back stopped the check.
            await Wait.Until(() => Device.FireTimers() == 0);
        });

        [Fact]
        public Task NewContractorLogsIn() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            var registration = await SignUp();
            Driver.Type("Verification Code", registration.VerificationCode);
            Driver.Press("Finish");
            var shown = await Alerted("Verification Successful.");
            // The new id is read from the dialog text, up to the first whitespace.
            var id = Regex.Match(shown.Message, @"Username : (\S+)").Groups[1].Value;
            await Driver.LogIn(id, "secret1");
            // The local database's first contractor row holds the new id, so the login stored the
            // new contractor.
            Assert.Equal(id, (await MelsaTixDatabase.Instance.Database.Table<ContractorData>().FirstAsync()).Id);
        });

        // The driver's first login goes to an address that no longer answers; he changes the address with the hidden
        // five-tap prompt, and the next login goes to the new one.
        [Fact]
        public Task LoginUsesTheChangedServerAddressAtOnce() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seed);
            // The seeded server is stopped so the first login fails with an Error alert.
            Driver.Server.Stop();
            await Driver.OnTop<LoginPage>();
            Driver.Type("Driver #", "D123");
            Driver.Type("Password", "pw");
            Driver.Press("Login");
            await Alerted("Error");

            // A second server runs from the seed file in the app's data directory; using disposes
            // it when the test ends.
            using var server = MelsaTixServer.Server.Start(Path.Combine(Driver.DataDir, "seed.json"), 0, MelsaTixServer.Server.DefaultCertPath);
            var address = Driver.All<Label>().Single(l => l.Text.StartsWith("Using Primary"));
            // Queued answers: true confirms the first dialog the taps open, then the new address
            // fills the prompt.
            UserDialogs.Answers.Enqueue(true);
            UserDialogs.Answers.Enqueue(server.BaseAddress);
            for (int i = 0; i < 5; i++)
            {
                Driver.Tap(address);
            }
            await Wait.Until(() => address.Text == "Using Primary (" + server.BaseAddress + ")");
            await Driver.LogIn("D123", "pw");
            // The new server got the login request, so the change applies without restarting the
            // app.
            Assert.Contains(server.Received, r => r.Path.EndsWith("/loginservice/login.json/get"));
        });
    }
}
