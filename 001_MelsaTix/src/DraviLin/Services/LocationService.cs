/*
 * Records device locations, either saving GeoLocationData rows locally or posting GeoLocation
 * objects as XML through the shared base request code.
 */
using DraviLin.DataStore;
using DraviLin.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DraviLin.Services
{
	public class LocationService : BaseService
	{
		/// <summary>
		/// Created on the first access to Instance.
		/// </summary>
		private static LocationService instance = null;
		public static LocationService Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new LocationService();
				}
				return instance;
			}
		}
		public GeoLocation LastLocation { get; set; }

		public async Task SaveNewLocation(GeoLocationData location)
		{
			await MelsaTixDatabase.Instance.Database.InsertAsync(location);
		}

		public async Task<HttpContent> WSLocation(GeoLocation location)
		{
			// Set before the post, so LastLocation changes even when the request throws.
			LastLocation = location;
			var byteContent = new ByteArrayContent(BaseService.XmlSerializeObjectToBytes(location));
			byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			return await HttpPost("/locationservice/geolocation.xml", byteContent);
		}
	}
}
