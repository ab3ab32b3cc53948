using DraviLin.Services;
using Xunit;

namespace MelsaTix.Tests
{
    public class ServicePathTests
    {
        // Every call goes to {server}/melsatixNN, NN from the first two digits of the app version.
        [Theory]
        [InlineData("5.72", "melsatix57")]
        [InlineData("5", "melsatix50")]
        [InlineData("1.0", "melsatix10")]
        public void ServicePathFollowsTheAppVersion(string version, string expected)
        {
            LoginService.AppVersion = version;
            // "5" has no second digit and gives melsatix50; AppVersion is static and stays set for
            // later tests.
            Assert.Equal(expected, new LocationService().WebServiceApp);
        }
    }
}
