/*
 * Calls the remote zenmetia endpoints through the shared BaseService HTTP helpers. One call
 * downloads a manifest for the current contractors near the last known position, and the other
 * posts a bid as XML. A single lazily created instance is reached through Instance.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DraviLin.DataStore;
using DraviLin.Model;

namespace DraviLin.Services
{
    public class ZenmetiaService : BaseService
    {
        private static ZenmetiaService instance;

        public static ZenmetiaService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZenmetiaService();
                }
                return instance;
            }
        }
        public async Task<ZenmetiaManifestDownload> WSDownloadZenmetiaManifest()
        {
            ContractorData user = LoginService.Instance.CurrentUser;

            GeoLocation locData = LocationService.Instance.LastLocation;
            var contractor1 = "";
            var contractor2 = "";
            // Without a logged-in user, both contractor ids are sent as empty values.
            if (user != null)
            {
                contractor1 = user.Id;
                contractor2 = user.SecondaryId;
            }

            // Without a known location, the position is sent as 0, 0.
            decimal currLat = 0;
            decimal currLon = 0;
            if (locData != null)
            {
                currLat = locData.Latitude;
                currLon = locData.Longitude;
            }

            // Invariant formatting keeps the decimal separator a dot in every culture, so a
            // latitude of 45.5 is written as 45.5 rather than 45,5.
            var url = System.FormattableString.Invariant($"/zenmetiaservice/zenmetia.json/get?contractor1={contractor1}&contractor2={contractor2}&currentLat={currLat}&currentLon={currLon}");
            return await HttpGet<ZenmetiaManifestDownload>(url);
        }
        public async Task WSZenmetiaMakeBid(OrderBidRequest bidRequest)
        {
            var url = $"/zenmetiaservice/zenmetia.xml/makebid";
            // The bid is serialized to XML bytes and labelled application/xml; no response body is
            // read, so the call completes with no result.
            var content = new ByteArrayContent(XmlSerializeObjectToBytes(bidRequest));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            await HttpPost(url, content);
        }
    }
}
