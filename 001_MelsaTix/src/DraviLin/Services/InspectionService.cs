/*
 * Moves vehicle inspections between the local SQLite store and the contractor web service. Reads
 * load every inspection and detail row and rebuild Inspection objects by joining details on the
 * local row Id. Saving first posts the inspection as XML. On success it takes the server's integer
 * id; on failure it records the error and flags the update queue. Either way it then writes the
 * inspection and its details locally. The remaining web calls fetch a blank inspection form or the
 * latest inspection as JSON.
 */
using DraviLin.DataStore;
using DraviLin.Helpers;
using DraviLin.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;

namespace DraviLin.Services
{
    public class InspectionService : BaseService
    {
        /// <summary>
        /// Created on the first access to Instance.
        /// </summary>
        private static InspectionService instance = null;
        private SQLite.SQLiteAsyncConnection database;
        /// <summary>
        /// Replaced by a fresh list on each getInspectionsAsync call.
        /// </summary>
        private List<Inspection> inspectionList;

        public static InspectionService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new InspectionService();
                }
                return instance;
            }
        }

        private InspectionService()
        {
            database = MelsaTixDatabase.Instance.Database;
        }

        public async Task<List<Inspection>> getInspectionsAsync()
        {
            inspectionList = new List<Inspection>();
            List<InspectionData> inspectionfromDB = await getInspectionsFromDb();
            List<InspectionDetailItemData> inspectionDetailsFromDB = await GetInspectionDetailItemsFromDb();
            // Inspections come back in local Id order. Details are matched on the parent's local
            // Id, the key that SaveNewInspectionToDb and Login write into each detail row. Empty
            // tables give an empty list.
            foreach (var inspection in inspectionfromDB.OrderBy(x => x.Id))
            {
                Inspection inspectionItem = new Inspection();
                inspectionItem.Id = inspection.Id;
                inspectionItem.InspectionId = inspection.InspectionId;
                inspectionItem.ContractorId = inspection.ContractorId;
                inspectionItem.VehicleId = inspection.VehicleId;
                inspectionItem.VINLast6 = inspection.VINLast6;
                inspectionItem.MakeModel = inspection.MakeModel;
                inspectionItem.TimeStamp = inspection.TimeStamp;
                inspectionItem.InspectionType = inspection.InspectionType;
                inspectionItem.SignatureVerification = inspection.SignatureVerification;
                inspectionItem.Signature = inspection.Signature;
                inspectionItem.Odometer = inspection.Odometer;
                inspectionItem.Downloaded = inspection.Downloaded;
                inspectionItem.ErrorMessage = inspection.ErrorMessage;
                inspectionItem.LastPostTripRepairsVerified = inspection.LastPostTripRepairsVerified;
                inspectionItem.LastPostTripReviewedSignature = inspection.LastPostTripReviewedSignature;
                inspectionItem.ExternalId = inspection.ExternalId;
                inspectionItem.InspectionLinkId = inspection.InspectionLinkId;
                // The full detail list is scanned once for each inspection.
                foreach (var inspectionDetails in inspectionDetailsFromDB.Where(x => x.InspectionId == inspection.Id))
                {
                    InspectionDetailItem inspectionDetailItem = new InspectionDetailItem();
                    inspectionDetailItem.Id = inspectionDetails.Id;
                    inspectionDetailItem.InspectionDetailId = inspectionDetails.InspectionDetailId;
                    inspectionDetailItem.InspectionId = inspectionDetails.InspectionId;
                    inspectionDetailItem.InspectionItemId = inspectionDetails.InspectionItemId;
                    inspectionDetailItem.ItemName = inspectionDetails.ItemName;
                    inspectionDetailItem.Passed = inspectionDetails.Passed;

                    inspectionItem.InspectionDetailItems.Add(inspectionDetailItem);
                }
                inspectionList.Add(inspectionItem);
            }
            return inspectionList;
        }

        public async Task<bool> HasInspectionForToday()
        {
            // A pre-trip inspection counts as today's if it is less than 23 hours old. At 08:00,
            // one logged at 09:30 the previous day counts, but one at 07:30 does not.
            var threshold = DateTime.Now.AddHours(-23);
            // The whole table is loaded and then filtered in memory.
            if ((await Database.Table<InspectionData>().ToListAsync())
                .Where(x => x.InspectionType == InspectionType.PreTrip && x.TimeStamp > threshold)
                .FirstOrDefault() != null)
            {
                return true;
            }
            return false;
        }

        //Cloud side database operations: Fetching data from cloud and pushing data to cloud
        public async Task<bool> SaveNewInspection(Inspection inspection)
        {
			try
			{
	            // The server answers with an XML-serialized integer, which becomes both ExternalId
	            // and InspectionId.
	            var response = await WSAddNewInspectionAsync(inspection);
	            XmlSerializer serializer = new XmlSerializer(typeof(Int32));
	            var result = serializer.Deserialize(await response.ReadAsStreamAsync());
	            inspection.ExternalId = (Int32)result;
	            inspection.InspectionId = (Int32)result;                
				inspection.ErrorMessage = "";
				inspection.Downloaded = true;
			}
			catch(Exception ex)
			{
				// Any failure, including a non-success status or an unparsable reply, is stored as
				// text and sets UpdateService's HasQueue flag; Downloaded keeps its previous
				// value.
				inspection.ErrorMessage = ex.ToString();
                UpdateService.Instance.HasQueue = true;
			}
			finally
			{
				// Runs on success and failure alike, so the inspection is kept locally either way.
				// The method then returns true unless this save itself throws.
				await SaveNewInspectionToDb(inspection);
			}
			return true;
        }
        //DataStore: Saving new inspection data to local database
        private async Task<List<InspectionData>> getInspectionsFromDb()
        {
            return await MelsaTixDatabase.Instance.Database.Table<InspectionData>().ToListAsync();
        }

        private async Task<List<InspectionDetailItemData>> GetInspectionDetailItemsFromDb()
        {
            return await MelsaTixDatabase.Instance.Database.Table<InspectionDetailItemData>().ToListAsync();
        }
        private async Task SaveNewInspectionToDb(Inspection inspection)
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

            // The header is inserted before its details because each detail row stores
            // newInspectionData.Id, which is read back after this insert.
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

        //WebService: Create pretrip inspection from cloud and insert new inspection to cloud
        public async Task<Inspection> WSGetInspectionFormAsync(InspectionType inspectionType)
        {
            // PostTrip maps to type 2; every other inspection type, including PreTrip, maps to 1.
            var typeid = inspectionType == InspectionType.PostTrip ? 2 : 1; // default pretrip  | post trip set typeid = 2
            // Requires a logged-in CurrentUser; a null user throws here.
            var contractorId = LoginService.Instance.CurrentUser.Id;
            string uriPath = string.Format("/contractorservice/inspections.json/getinspectionform?contractorid={0}&typeid={1}", contractorId, typeid);
            return await HttpGet<Inspection>(uriPath);
        }

        public async Task<HttpContent> WSAddNewInspectionAsync(Inspection inspection)
        {
            // Sent as an XML body; the raw reply content is returned for SaveNewInspection to
            // parse.
            var byteContent = new ByteArrayContent(BaseService.XmlSerializeObjectToBytes(inspection));
            byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

            return await HttpPost("/contractorservice/inspections.xml/add", byteContent);
        }

        public async Task<Inspection> WSGetLatestInspectionAsync(string contractorId, int inspectionTypeId)
        {
            // contractorId is placed into the query as given, without URL encoding.
            string uriPath = string.Format("/contractorservice/inspections.json/getLatest?contractorid={0}&typeid={1}", contractorId, inspectionTypeId);
            return await HttpGet<Inspection>(uriPath);
        }
    }
}
