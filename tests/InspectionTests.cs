using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Inspections;
using MelsaTix.ViewPages.Signature_Pages;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    // The vehicle inspections, from the dashboard's inspection tile: history, pre-/post-trip forms, signing, submitting.
    public class InspectionTests
    {
        // D123 has no history; D500 did a pre-trip and its post-trip on 01/01; D600 did today's pre-trip (no time: now).
        const string Seed = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""RequireInspections"": false },
  ""Contractors"": [
    { ""Id"": ""D123"", ""Password"": ""pw"", ""Status"": ""ACTIVE"" },
    { ""Id"": ""D500"", ""Password"": ""pw"", ""Status"": ""ACTIVE"", ""Inspections"": [
      { ""InspectionId"": 7, ""InspectionType"": ""PreTrip"", ""VehicleId"": ""V1"", ""Odometer"": ""1000"", ""TimeStamp"": ""2020-01-01T08:00:00"" },
      { ""InspectionId"": 8, ""InspectionType"": ""PostTrip"", ""VehicleId"": ""V1"", ""Odometer"": ""1200"", ""TimeStamp"": ""2020-01-01T17:30:00"", ""InspectionLinkId"": 7,
        ""InspectionDetailItems"": [ { ""InspectionDetailId"": 11, ""InspectionItemId"": 1, ""ItemName"": ""Brakes"", ""Passed"": true },
                                     { ""InspectionDetailId"": 12, ""InspectionItemId"": 2, ""ItemName"": ""Lights"", ""Passed"": false } ] } ] },
    { ""Id"": ""D600"", ""Password"": ""pw"", ""Status"": ""ACTIVE"", ""Inspections"": [ { ""InspectionId"": 9, ""InspectionType"": ""PreTrip"", ""VehicleId"": ""V1"" } ] }
  ],
  ""InspectionForm"": { ""VehicleId"": ""V1"", ""VINLast6"": ""123456"", ""MakeModel"": ""Ford Transit"", ""SignatureVerification"": ""I inspected this vehicle"",
    ""InspectionDetailItems"": [ { ""InspectionDetailId"": 11, ""InspectionItemId"": 1, ""ItemName"": ""Brakes"" },
                                 { ""InspectionDetailId"": 12, ""InspectionItemId"": 2, ""ItemName"": ""Lights"" } ] }
}";

        /// <summary>
        /// Counts every blank-form request received since the server started. Callers compare it
        /// with a count taken earlier, so requests from earlier steps cannot end a wait.
        /// </summary>
        static int FormRequests() => Driver.Server.Received.Count(r => r.Path.EndsWith("/contractorservice/inspections.json/getinspectionform"));

        // Taps the inspection tile and waits until the page has asked the server for the blank form.
        static async Task OpenInspections()
        {
            // The count is taken before the tap, so only a request caused by this tap ends the
            // wait below.
            int fetched = FormRequests();
            await Driver.TapTile("inspection.png");
            await Driver.OnTop<Inspections>();
            // Once this returns, the page has at least asked for the blank form, before any test
            // presses a Start button.
            await Wait.Until(() => FormRequests() > fetched);
        }

        /// <summary>
        /// Full setup in one call: a fresh data folder and server for the seed, login as this
        /// driver with LogIn's default password, then the inspection page.
        /// </summary>
        static async Task OpenInspections(string driver, string seed = Seed)
        {
            await Driver.StartApp(seed);
            await Driver.LogIn(driver);
            await OpenInspections();
        }

        /// <summary>
        /// Waits for the signature page, draws one stroke and saves. Callers wait for whichever
        /// page they expect to come back to.
        /// </summary>
        static async Task Sign()
        {
            await Driver.OnTop<SignaturePage>();
            Driver.Sign();
            Driver.Press("Save");
        }

        /// <summary>
        /// Single throws unless exactly one cell's InspectionDetailItem has this exact name and
        /// that cell holds exactly one Switch. Because the match is exact, "Lights" does not also
        /// match "Brake Lights".
        /// </summary>
        static Switch ItemSwitch(string item) => Driver.All<Switch>(Driver.All<ViewCell>().Single(c => (c.BindingContext as InspectionDetailItem)?.ItemName == item)).Single();

        [Fact]
        public Task ListsTheHistoryAndFetchesTheForm() => Isolated.Run(async () =>
        {
            await OpenInspections("D500");
            Assert.Contains("<Start Pre Trip>", Driver.Screen);
            // A pre-trip and its linked post-trip render as one history entry: the date with the
            // pre-trip time, then the post-trip time on an indented next line.
            Assert.Contains("01/01 Pre-Trip ( 08:00 )\n           Post-Trip ( 17:30 )\n", Driver.Screen);
            // Single also proves the page made exactly one form request; its query carries the
            // logged-in driver's id.
            Assert.Contains("contractorid=D500", Driver.Server.Received.Single(r => r.Path.EndsWith("/getinspectionform")).Query);
        });

        [Fact]
        public Task PreTripWithHistoryReviewsTheLastPostTripFirst() => Isolated.Run(async () =>
        {
            await OpenInspections("D500");
            Driver.Press("Start Pre Trip");
            await Driver.OnTop<InspectionLayerPage>();
            // Next is refused until the last post-trip has been viewed.
            Assert.Equal("You need to view last post inspection", await Driver.AlertAfter("Next"));

            Driver.Press("View Last Post Trip Inspection");
            await Driver.OnTop<ViewInspections>();
            Assert.Contains("PostTrip Inspection: 01/01 17:30", Driver.Screen);
            // This is a static on the view model. Waiting for it before pressing OK means the
            // viewing has been recorded.
            await Wait.Until(() => MelsaTix.ViewModel.InspectionLayerPageViewModel.LastPostTripRepairsVerifiedLocal); // set once the page is shown
            Driver.Press("OK");
            await Driver.OnTop<InspectionLayerPage>();
            // After viewing, the layer page's only switch is on. Next still refuses, now because
            // there is no signature.
            await Wait.Until(() => Driver.All<Switch>().Single().IsToggled);
            Assert.Equal("Please tap the pencil and sign your name", await Driver.AlertAfter("Next"));

            Driver.Press("Sign");
            await Sign();
            await Driver.OnTop<InspectionLayerPage>();
            Driver.Press("Next");
            await Driver.OnTop<ViewInspections>();
            Assert.Contains("PreTrip Inspection:", Driver.Screen);
            Driver.Type("Odometer", "1300");
            Driver.Press("Complete");
            await Driver.OnTop<HomePage>();
            // The server's newest stored inspection shows what the app posted: the typed odometer
            // and the verification flag set by viewing the post-trip.
            var sent = Driver.Server.State.Inspections.Last();
            Assert.Equal(("PreTrip", "1300", true), (sent.InspectionType, sent.Odometer, sent.LastPostTripRepairsVerified));
            Assert.NotEmpty(sent.Signature);
        });

        [Fact]
        public Task TodaysPreTripShowsOpenOrders() => Isolated.Run(async () =>
        {
            // Turning RequireInspections on hides the Open Orders tile until a pre-trip is done.
            // D123 has no history, so Start Pre Trip opens the form directly, with no post-trip
            // review.
            await Driver.StartApp(Seed.Replace(@"""RequireInspections"": false", @"""RequireInspections"": true"));
            await Driver.LogIn();
            Assert.DoesNotContain("(Open_Orders.png)", Driver.Screen);
            await OpenInspections();
            Driver.Press("Start Pre Trip");
            await Driver.OnTop<ViewInspections>();
            Driver.Type("Odometer", "500");
            Driver.Press("Complete");
            await Driver.OnTop<HomePage>();
            // Images render as their file names in parentheses. The tile can appear after the home
            // page is already on top, hence the wait.
            await Wait.Until(() => Driver.Screen.Contains("(Open_Orders.png)"));
            Assert.DoesNotContain("(Send_Message_To_Dispatch.png)", Driver.Screen);
        });

        [Fact]
        public Task PostTripChecklistIsStoredWithTheServersId() => Isolated.Run(async () =>
        {
            // The first item's name holds the second's.
            await OpenInspections("D600", Seed.Replace(@"""ItemName"": ""Brakes"" }", @"""ItemName"": ""Brake Lights"" }"));
            // D600's only inspection is a pre-trip with no post-trip, and the form is requested
            // with this type id.
            Assert.EndsWith("typeid=2", Driver.Server.Received.Single(r => r.Path.EndsWith("/getinspectionform")).Query);
            Driver.Press("Start Post Trip");
            await Driver.OnTop<ViewInspections>();
            Assert.Contains("I inspected this vehicle", Driver.Screen);
            // Turning Lights on and then off checks that the switch's final state is what gets
            // sent.
            ItemSwitch("Brake Lights").IsToggled = true;
            ItemSwitch("Lights").IsToggled = true;
            ItemSwitch("Lights").IsToggled = false;
            Driver.Type("Odometer", "1450");
            Driver.Press("Sign");
            await Sign();
            await Driver.OnTop<ViewInspections>();
            Driver.Press("Complete");
            await Driver.OnTop<HomePage>();

            var sent = Driver.Server.State.Inspections.Last();
            // Link id 9 is D600's seeded pre-trip, so the post-trip is tied to it.
            Assert.Equal(("PostTrip", "1450", 9), (sent.InspectionType, sent.Odometer, sent.InspectionLinkId));
            // Detail items are sent in form order with their final switch states, including the
            // renamed first item.
            Assert.Equal("Brake Lights True, Lights False", string.Join(", ", sent.InspectionDetailItems.Select(d => d.ItemName + " " + d.Passed)));
            var kept = (await InspectionService.Instance.getInspectionsAsync()).Last();
            // A successful post stores the server's id as both InspectionId and ExternalId, with
            // an empty error message.
            Assert.Equal((sent.InspectionId, sent.InspectionId, ""), (kept.InspectionId, kept.ExternalId, kept.ErrorMessage));
            // Stored detail items format as name, comma, flag and a trailing space, which differs
            // from the server-side string built above.
            Assert.Equal("Brake Lights, True , Lights, False ", string.Join(", ", kept.InspectionDetailItems));
            Assert.Equal(sent.Signature, kept.Signature);
        });

        [Fact]
        public Task IncompleteFormIsRefusedAndAFailedPostIsQueued() => Isolated.Run(async () =>
        {
            await OpenInspections("D600");
            Driver.Press("Start Post Trip");
            await Driver.OnTop<ViewInspections>();
            // Complete checks the odometer before the signature: with neither filled in, only the
            // odometer alert appears.
            Assert.Equal("Please enter your odometer miles", await Driver.AlertAfter("Complete"));
            Driver.Type("Odometer", "1450");
            Assert.Equal("Please tap the pencil and sign your name", await Driver.AlertAfter("Complete"));

            Driver.Press("Sign");
            await Sign();
            await Driver.OnTop<ViewInspections>();
            // With the server stopped, the post on Complete fails.
            Driver.Server.Stop();
            Driver.Press("Complete");
            await Driver.OnTop<HomePage>();
            var kept = (await MelsaTixDatabase.Instance.Database.Table<InspectionData>().ToListAsync()).Last();
            // ExternalId stays 0 because no server id ever came back. The error text is kept, and
            // UpdateService reports a queued item.
            Assert.Equal((InspectionType.PostTrip, "1450", 0), (kept.InspectionType, kept.Odometer, kept.ExternalId));
            Assert.NotEmpty(kept.ErrorMessage);
            Assert.True(UpdateService.Instance.HasQueue);
        });

        [Fact]
        public Task OpensAPastInspectionReadOnly() => Isolated.Run(async () =>
        {
            await OpenInspections("D500");
            var list = Driver.All<ListView>().Single();
            // D500 has exactly one post-trip, so Single picks its row, and the tap goes through
            // that row's binding context.
            list.NotifyItemTapped(list.Cells.Select(c => c.BindingContext).OfType<Inspection>().Single(i => i.InspectionType == InspectionType.PostTrip));
            await Driver.OnTop<ViewInspections>();
            // Renders the header, vehicle, odometer entry (in brackets), the item names and the OK
            // button (in angle brackets).
            Assert.Contains("PostTrip Inspection: 01/01 17:30\nV1\n[1200]\nBrakes\nLights\n<OK>\n", Driver.Screen);
            Assert.False(Driver.All<Entry>().Single().IsEnabled);
            // The switches show the saved results but, as the next line checks, none can be
            // changed.
            Assert.Equal((true, false), (ItemSwitch("Brakes").IsToggled, ItemSwitch("Lights").IsToggled));
            Assert.DoesNotContain(Driver.All<Switch>(), s => s.IsEnabled);
            Driver.Press("OK");
            // OK returns to the history page.
            await Driver.OnTop<Inspections>();
        });
    }
}
