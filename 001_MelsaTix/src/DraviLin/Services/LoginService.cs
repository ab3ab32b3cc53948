/*
 * Holds the signed-in contractor session and mirrors it in the local database. Login turns a
 * LoginResponse into in-memory state and replaces the stored settings, contractor and menu rows
 * with its data. It also appends the response's inspections to storage and reports on-duty status
 * in the background. AlreadyLoggedIn restores the session from storage when the stored contractor
 * is on duty. LogoutDataStore wipes the per-session tables and marks that contractor off duty.
 * BaseService reads the static AppVersion and the OSVersion property to build the service URL and
 * to choose an HttpClient.
 */
using System.Linq;
using DraviLin.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraviLin.DataStore;
using DraviLin.Model.Request;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DraviLin.Services
{
	public class LoginService : BaseService
	{
		private static LoginService instance = null;
		
		private SQLite.SQLiteAsyncConnection database;

		/// <summary>
		/// Static and read by BaseService.WebServiceApp; it must be set before the first request,
		/// or building the URL throws.
		/// </summary>
		public static string AppVersion { get; set; }

		public ContractorData CurrentUser { get; set; }

		public IList<MainMenuOption> CurrentMainMenu { get; set; }

		public IList<Inspection> CurrentInspection { get; set; }

		public SettingsData Settings { get; set; }

		public DateTime LastUserActionTimestamp { get; set; }

		/// <summary>
		/// Starts empty; BaseService.getHttpClient checks whether it begins with "4" or "5" to
		/// decide on a per-call native client.
		/// </summary>
		public string OSVersion { get; set; }

		private LoginService()
		{
			database = MelsaTixDatabase.Instance.Database;
			CurrentUser = null;
			CurrentMainMenu = new List<MainMenuOption>();
			CurrentInspection = new List<Inspection>();
			OSVersion = "";
		}

		public static LoginService Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new LoginService();
				}
				return instance;
			}
		}

		public async Task Login(LoginResponse resp, bool availableForDispatch)
		{
			LastUserActionTimestamp = DateTime.Now;

            // The first contractor becomes the primary user; an empty Contractors list throws
            // here.
            var singlePrimaryContractor = resp.Contractors.First().ToContractorData();

		    // The second contractor's Id becomes SecondaryId only when exactly two come back; with
		    // three or more, all but the first are ignored.
		    if (resp.Contractors.Count == 2)
		    {
                singlePrimaryContractor.SecondaryId = resp.Contractors.Last().Id;
		    }

		    //Storing in view model
            CurrentUser = singlePrimaryContractor;
            CurrentUser.AvailableForDispatch = availableForDispatch;
            CurrentMainMenu = resp.MainMenuOptions.ToList();
			CurrentInspection = resp.InspectionItems.ToList();
			Settings = resp.Settings.ToSettingsData();
			//Storing in Entity
			var exisitingSettings = await database.Table<SettingsData>().ToListAsync();
			// Only the first stored settings row is deleted before the new one is inserted.
			if (exisitingSettings != null && exisitingSettings.Count > 0)
				await database.DeleteAsync(exisitingSettings.First());

		    var contractors = await database.Table<ContractorData>().ToListAsync();
            foreach (var contractor in contractors)
		    {
                await database.DeleteAsync(contractor);
            }

			var existingMenuOptions = await database.Table<MainMenuOptionData>().ToListAsync();
			foreach (var option in existingMenuOptions)
			{
				await database.DeleteAsync(option);
			}

            var menuoptions = resp.MainMenuOptions.Select(x => x.ToMainMenuOptionData());

			await database.InsertAsync(singlePrimaryContractor);
			await database.InsertAllAsync(menuoptions, true);
			await database.InsertAsync(Settings);

			// Existing inspection rows are not removed here, so these are appended. Each detail
			// row is linked to the local Id of the inspection inserted just before it.
			foreach (var inspection in CurrentInspection)
			{
				var newInspectionData = new InspectionData();
                newInspectionData.InspectionId = inspection.InspectionId;
                newInspectionData.ContractorId = inspection.ContractorId;
                newInspectionData.VehicleId = inspection.VehicleId;
                newInspectionData.VINLast6 = inspection.VINLast6;
                newInspectionData.MakeModel = inspection.MakeModel;
                newInspectionData.ContractorId = inspection.ContractorId;
                newInspectionData.TimeStamp = inspection.TimeStamp;
                newInspectionData.InspectionType = inspection.InspectionType;
                newInspectionData.SignatureVerification = inspection.SignatureVerification;
                newInspectionData.Signature = inspection.Signature;
                newInspectionData.Odometer = inspection.Odometer;
                newInspectionData.Downloaded = inspection.Downloaded;
                newInspectionData.ErrorMessage = inspection.ErrorMessage;
                newInspectionData.LastPostTripRepairsVerified = inspection.LastPostTripRepairsVerified;
                newInspectionData.LastPostTripReviewedSignature = inspection.LastPostTripReviewedSignature;
                newInspectionData.ExternalId = inspection.ExternalId;
                newInspectionData.InspectionLinkId = inspection.InspectionLinkId;
                
				await database.InsertAsync(newInspectionData);
				foreach (var inspectionDetails in inspection.InspectionDetailItems)
				{
					var newInspectionDetailData = new InspectionDetailItemData();
					newInspectionDetailData.InspectionDetailId = inspectionDetails.InspectionDetailId;
					newInspectionDetailData.InspectionId = newInspectionData.Id;
					newInspectionDetailData.InspectionItemId = inspectionDetails.InspectionItemId;
					newInspectionDetailData.ItemName = inspectionDetails.ItemName;
					newInspectionDetailData.Passed = inspectionDetails.Passed;

					await database.InsertAsync(newInspectionDetailData);
				}
			}


			// Not awaited, so Login returns before the on-duty post finishes; if the post fails,
			// the availability flag is pushed onto UpdateService.PostOnDuty instead.
			Task.Run(async() =>
			{
				try
				{
					await WSLoginPostOnduty(CurrentUser.Id, availableForDispatch);
				}
				catch (Exception)
				{
					UpdateService.Instance.PostOnDuty.Push(availableForDispatch);
				}
			});
		}



		public async Task<bool> AlreadyLoggedIn()
		{
			var dbUsers = await database.Table<ContractorData>().ToListAsync();
            if (dbUsers != null && dbUsers.Count > 0)
			{
                // Only the first stored contractor is considered.
                var user = dbUsers.First();

				// The menu and settings are restored only for an on-duty contractor;
				// CurrentInspection is not reloaded.
				if (user.OnDuty)
				{
					Instance.CurrentUser = user;
					Instance.CurrentMainMenu = new List<MainMenuOption>();
					var menuOptionDatas = await database.Table<MainMenuOptionData>().ToListAsync();
					foreach (var option in menuOptionDatas)
					{
						Instance.CurrentMainMenu.Add(new MainMenuOption
						{
							OptionNavigation = option.OptionNavigation,
							OptionText = option.OptionText,
							ImageName = option.ImageName
						});
					}
					Instance.Settings = await database.Table<SettingsData>().FirstOrDefaultAsync();
				}

				// A stored contractor that is off duty, as LogoutDataStore leaves it, yields
				// false.
				return user.OnDuty;
			}
			return false;
		}

		public async Task<ContractorData> GetUser()
		{
			var users = await database.Table<ContractorData>().ToListAsync();
			// Returns the first stored contractor, or null when the table is empty.
			if (users.Count > 0)
				return users.First();
			return null;
		}

		public async Task SwitchServer()
		{
			await MelsaTix.App.SwitchServer();
			// Clearing BaseURL makes the next request of any service rebuild the URL from the
			// switched configuration.
			BaseURL = "";
		}

		public bool CanAutomaticLogoff()
		{
			// Automatic logoff needs an empty update queue, a last order count of zero and a
			// logout request; a forced logout returns true regardless.
			if (!UpdateService.Instance.HasQueue
			    && OrderService.Instance.LastOrderCount == 0
			    && MessageService.Instance.RequestLogout)
			{
				return true;
			}
			if (MessageService.Instance.ForceLogout)
			{
				return true;
			}
			return false;
		}

		public async Task LogoutDataStore()
		{
            // All deletions and the off-duty update commit together in one transaction. Settings
            // rows and the contractor row are kept, the latter with OnDuty false, so
            // AlreadyLoggedIn returns false afterwards. CurrentUser must not be null.
            await MelsaTixDatabase.Instance.Database.RunInTransactionAsync(tran =>
            {
                tran.DeleteAll<OrderData>();
                tran.DeleteAll<OrderStopData>();
                tran.DeleteAll<OrderAcceptData>();
                tran.DeleteAll<OrderPickupData>();
                tran.DeleteAll<OrderDeliveryData>();
                tran.DeleteAll<LineItemData>();
                tran.DeleteAll<GeoLocationData>();
                tran.DeleteAll<MainMenuOptionData>();
                tran.DeleteAll<InspectionData>();
                tran.DeleteAll<InspectionDetailItemData>();
	            tran.DeleteAll<AttachmentData>();

                CurrentUser.OnDuty = false;
                tran.Update(CurrentUser);
            });
			// In-memory state is cleared only after the transaction has completed.
			OrderService.Instance.ClearLastManifestDownload();
			Instance.CurrentUser = null;
            Instance.CurrentMainMenu.Clear();
		}

		public async Task<LoginResponse> WSLoginServiceCall(LoginRequest _loginUser)
		{
			// The current local time as four digits; for example, 14:05 becomes "1405".
			var time = DateTime.Now.ToString("HH:mm").Replace(":", "");           
			var contractor1 = _loginUser.UserName;
			var contractor2 = _loginUser.SecondaryUserName;
			var deviceId = _loginUser.DeviceInformation.DeviceId;
			var deviceAppId = _loginUser.DeviceInformation.AppId;
			var model = _loginUser.DeviceInformation.Model;
			var manufacturer = _loginUser.DeviceInformation.Manufacturer;
			var appVersion = _loginUser.DeviceInformation.AppVersion;
			var appBuild = _loginUser.DeviceInformation.AppBuild;
			// Combines version and build, so "5.7" with build 12 gives "5.7(12)". This value goes
			// to the appversion parameter, while the OS version goes to version.
			var Version = string.Format("{0}({1})", appVersion, appBuild);
			var osVersion = _loginUser.DeviceInformation.Version;

			// Every value except the digit-only time is URL-encoded.
			string uriPath = string.Format("/loginservice/login.json/get?contractor1={0}&contractor2={1}&time={2}&deviceid={3}&appid={4}&model={5}&mfgr={6}&appversion={7}&version={8}",
				WebUtility.UrlEncode(contractor1), WebUtility.UrlEncode(contractor2), time, WebUtility.UrlEncode(deviceId), WebUtility.UrlEncode(deviceAppId),
				WebUtility.UrlEncode(model), WebUtility.UrlEncode(manufacturer), WebUtility.UrlEncode(Version), WebUtility.UrlEncode(osVersion));
			return await HttpGet<LoginResponse>(uriPath);
		}

		public async Task<HttpContent> WSLoginPostOnduty(string contractorid, bool available)
		{
			// The contractor id string itself is XML-serialized as the body.
			var byteContent = new ByteArrayContent(BaseService.XmlSerializeObjectToBytes(contractorid));
			byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			// The flag picks the path suffix, giving either postondutyavailable or
			// postondutyunavailable.
			string uriPath = string.Format("/loginservice/login.xml/postonduty{0}", available ? "available" : "unavailable");
			return await HttpPost(uriPath, byteContent);
		}

		public async Task<HttpContent> WSLoginPostOffduty(string contractorid)
		{
			var byteContent = new ByteArrayContent(BaseService.XmlSerializeObjectToBytes(contractorid));
			byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			string uriPath = "/loginservice/login.xml/postoffduty";
			return await HttpPost(uriPath, byteContent);
		}

		public async Task<HttpContent> WSMobileWebServiceLog(string logMessage)
		{
			// Requires a signed-in CurrentUser; the single entry is wrapped in a list before it is
			// serialized.
			var logItem = new LogItem
			{
				ContractorId = LoginService.Instance.CurrentUser.Id,
				Text = logMessage,
				TimeStamp = DateTime.Now
			};
			var byteContent = new ByteArrayContent(BaseService.XmlSerializeObjectToBytes(new List<LogItem> { logItem }));
			byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			string uriPath = "/logservice/webservicelog.xml";
			return await HttpPost(uriPath, byteContent);
		}
	}
}
