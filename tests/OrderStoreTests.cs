/*
 * Checks that order 100000001, once downloaded, comes back intact from local storage: after start
 * and login, OrderService returns its customer, both cities, origin latitude and single line item.
 * The stops manifest then holds a pickup stop and a delivery stop for it.
 */
using System.Linq;
using System.Threading.Tasks;
using DraviLin.Model;
using DraviLin.Services;
using Xunit;

namespace MelsaTix.Tests
{
    public class OrderStoreTests
    {
        // The manifest download stores each order with its stops and line items as rows; OrderService reads them back.
        [Fact]
        public Task DownloadedOrderComesBackFromItsRows() => Isolated.Run(async () =>
        {
            await Driver.StartApp(Seeds.Basic);
            await Driver.LogIn();

            var order = await OrderService.Instance.GetOrder("100000001");
            Assert.Equal("ACME", order.CustomerName);
            Assert.Equal("Newark", order.Origin.City);
            Assert.Equal("Elizabeth", order.Dest.City);
            Assert.Equal(40.73m, order.Origin.Latitude);
            Assert.Equal("BC1001", order.LineItems.Single().Barcode);
            Assert.True(order.IsPick);

            var stops = (Manifest)await OrderService.Instance.GetManifest(ManifestType.Stops, ManifestDownLoadTask.DonwnloadNone);
            // The stop types are compared in manifest order, so the "P" stop must come before the
            // "D" stop.
            Assert.Equal(new[] { "P", "D" }, stops.StopList.Where(s => s.OrderNumber == "100000001").Select(s => s.Type));
        });
    }
}
