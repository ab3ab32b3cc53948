/*
 * Starts the shared app, checks that home is the root of a navigation page with login as the last
 * modal on top, then types a driver number.
 */
using System.Linq;
using System.Threading.Tasks;
using MelsaTix.ViewModel;
using MelsaTix.ViewPages;
using Xamarin.Forms;
using Xunit;

namespace MelsaTix.Tests
{
    public class AppStartTests
    {
        [Fact]
        public Task StartsAtHomeWithLoginOnTop() => Isolated.Run(async () =>
        {
            var app = await Driver.StartApp();
            var navigation = Assert.IsType<NavigationPage>(app.MainPage);
            Assert.IsType<HomePage>(navigation.Navigation.NavigationStack[0]);
            var login = await Driver.OnTop<LoginPage>();
            Assert.Same(login, app.MainPage.Navigation.ModalStack.Last());

            Driver.Type("Driver #", "CS1234");
            // The typed "CS1234" reaches the view model's UserName as "1234", without its leading
            // letters.
            Assert.Equal("1234", ((LoginPageViewModel)login.BindingContext).UserName);
            Assert.Contains("Using Primary (https://fleetserver.example)", Driver.Screen);
        });
    }
}
