/*
 * Provides the shared HTTP and storage plumbing that the service subclasses inherit. The first
 * request builds the static BaseURL from the app's server configuration plus an application
 * segment derived from the version. Each caller's relative path is then appended to it. GET
 * responses are read as JSON and typed POST responses as XML, while the untyped POST returns the
 * raw content for the caller to parse. Each request is recorded in logItems until GetLogItems
 * drains them, and a disposed cached HttpClient is dropped so that a new one is built on the next
 * call.
 */
using DraviLin.DataStore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Net.Http;
using System.Xml.Serialization;
using System.IO;
using SQLite;
using ModernHttpClient;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace DraviLin.Services
{
	public class BaseService
	{
		protected static object locker = new object();

		protected HttpClient _httpClient;

		/// <summary>
		/// Static, so one value is shared by every service; an empty value makes the next request
		/// call SetBaseUrl.
		/// </summary>
		public static string BaseURL { get; set; }

		public BaseService()
		{
			// Each new service instance clears the shared URL, forcing the next request of any
			// service to rebuild it from the current server configuration.
			BaseURL = "";
		}

		public string WebServiceApp
		{
			get
			{
				//Eg: MelsaTix57
				string result=LoginService.AppVersion.Replace(".", ""); // eg: 5.7--> 57
				// Builds a two-character suffix from AppVersion: "5.7" becomes "57", "5" is padded
				// to "50", and "5.7.1" becomes "571" and is then cut to "57". A null AppVersion
				// throws.
				if (result.Length==1)
				{
					result += "0";
				}
				else if (result.Length>2)
				{
					result = result.Substring(0, 2);
				}
				return string.Format("melsatix{0}", result);
			}
		}

		public void SetBaseUrl()
		{
			var configData = MelsaTix.App.ServerConfigData;
			BaseURL = configData.UseSecondary ? configData.SecondaryUrl : configData.PrimaryUrl;
			// The slash is ensured before the application segment, and callers' paths begin with
			// "/", so a request resolves to server/melsatixNN/path.
			if (!BaseURL.EndsWith("/")) BaseURL += "/";
			BaseURL += WebServiceApp;
		}

		protected IList<string> logItems = new List<string>();

		private JsonSerializer jsonSerializer = new JsonSerializer();

	    public virtual async Task<T> HttpGet<T>(string uriPath, bool norecurs = false)
	    {
	        if (string.IsNullOrEmpty(BaseURL))
	        {
	            SetBaseUrl();
	        }

	        var uri = new Uri(BaseURL+uriPath);
            logItems.Add("OrderService: Getting from: " + BaseURL + uriPath);
            Console.WriteLine($"HttpGet {uri}");

	        var start = DateTime.Now;
	        var httpClient = getHttpClient();
	        try
	        {
	            // A non-success status or unreadable JSON propagates to the caller; only
	            // ObjectDisposedException is handled below.
	            var response = await httpClient.GetAsync(uri);
	            response.EnsureSuccessStatusCode();
	            using (Stream stream = await response.Content.ReadAsStreamAsync())
	            using (StreamReader sr = new StreamReader(stream))
						using (JsonTextReader reader = new JsonTextReader(sr))
						{
							return jsonSerializer.Deserialize<T>(reader);
						}
	        }
	        catch (ObjectDisposedException e)
	        {
	            // Dropping the cached client makes getHttpClient build a new one. The retry passes
	            // norecurs, so a second disposal is wrapped and thrown rather than retried again.
	            _httpClient = null; //recreate it
	            if (!norecurs)
	                return await HttpGet<T>(uriPath, true);
	            throw new Exception("HttpClient Exception", e);
	        }
	        finally
	        {
	            // Sits in finally, so the elapsed time is printed even when the request throws.
	            Console.WriteLine($"took : {(DateTime.Now - start).TotalMilliseconds} ms");
	        }
	    }

		public virtual async Task<HttpContent> HttpPost(string uriPath, HttpContent content)
		{
			if(string.IsNullOrEmpty(BaseURL))
			{
				SetBaseUrl();
			}
			var uri = new Uri(BaseURL + uriPath);
            logItems.Add("OrderService: Posting to: " + BaseURL + uriPath);
			var httpClient = getHttpClient();
			try
			{
				var response = await httpClient.PostAsync(uri, content);
				response.EnsureSuccessStatusCode();
				// The content is returned unread; the caller deserializes it, as SaveNewInspection
				// does with an Int32 XmlSerializer.
				return response.Content;
			}
			catch (ObjectDisposedException)
			{
				// Unlike HttpGet there is no retry: the client is dropped and the exception
				// rethrown.
				_httpClient = null;
                throw;
			}
		}

	    public virtual async Task<T> HttpPost<T>(string uriPath, HttpContent content)
	    {
	        if (string.IsNullOrEmpty(BaseURL))
	        {
	            SetBaseUrl();
	        }
	        var uri = new Uri(BaseURL + uriPath);

	        logItems.Add("OrderService: Posting to: " + BaseURL + uriPath);
	        var httpClient =  getHttpClient();
	        var response = await httpClient.PostAsync(uri, content);
	        response.EnsureSuccessStatusCode();
	        Stream result = await response.Content.ReadAsStreamAsync();
            // The XML body is deserialized on a thread-pool thread; disposal errors are not caught
            // in this overload.
            return await Task.Run(() =>
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(result);
            });
	    }

	    private HttpClient getHttpClient()
	    {
	        var loginService = LoginService.Instance;

	        // On OS versions beginning with "4" or "5", a new native-handler client is built for
	        // every call and _httpClient is left untouched. Otherwise one client is created lazily
	        // and reused.
	        if (loginService.OSVersion.StartsWith("4") || loginService.OSVersion.StartsWith("5"))
	        {
	            return new HttpClient(new NativeMessageHandler());
	        }

	        if (_httpClient == null)
	        {
	            _httpClient = new HttpClient();
	        }
	        return _httpClient;
	    }

	    private HttpClient getNativeHttpClient()
		{
			return new HttpClient(new NativeMessageHandler());
		}

		public IList<string> GetLogItems()
		{
            
			// Copies the list and then clears it, so each recorded entry is handed out by a single
			// call.
			var items = logItems.ToList();
			logItems.Clear();
			return items;
		}

		public static byte[] XmlSerializeObjectToBytes(object obj)
		{
			// Use xml serializer to serialize object
			byte[] data = null;
			// A memory stream is defined, which stores the serialized stream. 
			MemoryStream stream = new MemoryStream();
			// Define xml encoding definition
			XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.UTF8 };
			// The serializer is built for obj's runtime type, so a null argument throws here.
			XmlSerializer serializer = new XmlSerializer(obj.GetType());
			using (XmlWriter writer = XmlWriter.Create(stream, settings))
			{
				serializer.Serialize(stream, obj);
				data = stream.ToArray();
			}
			return data;
		}

		public SQLiteAsyncConnection Database
		{
			get
			{
				// Every service reads the same connection from the database singleton.
				return MelsaTixDatabase.Instance.Database;
			}
		}
	}
}
