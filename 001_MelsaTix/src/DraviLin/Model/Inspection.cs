/*
 * Models one vehicle inspection: header fields, a list of pass/fail detail items, signatures and
 * link IDs. The copy constructor clones the detail items into new objects but shares the signature
 * byte arrays with the source, and it resets ErrorMessage. SetInspectionItems appends items built
 * from data-store records. CanSetInprogress is a claim flag guarded by a lock, so only one caller
 * can take the inspection for editing.
 */
using DraviLin.DataStore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Model
{
    public class Inspection
    {        
        /// <summary>
        /// Set only by CanSetInprogress while holding inProgressLock.
        /// </summary>
        private bool inProgress;
        private readonly object inProgressLock = new object();

        public Inspection()
        {
            // InspectionId starts at -1 and every string field at "", so a new instance has no
            // null strings; Signature starts as null.
            InspectionId = -1;
            Signature = null;
            TimeStamp = new DateTime(1900, 1, 1);
            Downloaded = false;
            InspectionDetailItems = new List<InspectionDetailItem>();
            ErrorMessage = "";
            ContractorId = "";
            VehicleId = "";
            MakeModel = "";
            Odometer = "";
            VINLast6 = "";
            SignatureVerification = "";
        }

        public Inspection(Inspection inspection)
        {
            this.Id = inspection.Id;
            this.InspectionId = inspection.InspectionId;
            this.ContractorId = inspection.ContractorId;
            this.VehicleId = inspection.VehicleId;
            this.VINLast6 = inspection.VINLast6;
            this.MakeModel = inspection.MakeModel;
            this.TimeStamp = inspection.TimeStamp;
            this.InspectionType = inspection.InspectionType;
            this.SignatureVerification = inspection.SignatureVerification;
            this.Odometer = inspection.Odometer;
            this.Downloaded = inspection.Downloaded;
            this.Signature = inspection.Signature;
            // Each detail item is copied through its copy constructor, so editing the copy's items
            // does not touch the source. Signature and LastPostTripReviewedSignature still
            // reference the same arrays as the source.
            this.InspectionDetailItems = inspection.InspectionDetailItems.Select(x => new InspectionDetailItem(x)).ToList();
            // ErrorMessage is not carried over; the copy starts with "".
            ErrorMessage = "";
            this.LastPostTripRepairsVerified = inspection.LastPostTripRepairsVerified;
            this.LastPostTripReviewedSignature = inspection.LastPostTripReviewedSignature;
            this.ExternalId = inspection.ExternalId;
            this.InspectionLinkId = inspection.InspectionLinkId;
        }

        public List<DraviLin.Model.InspectionDetailItem> InspectionDetailItems { get; set; }

        public int Id { get; set; }

        public int InspectionId { get; set; }

        public string ContractorId { get; set; }

        public string VehicleId { get; set; }

        public string VINLast6 { get; set; }

        public string MakeModel { get; set; }

        public DateTime TimeStamp { get; set; }

        public InspectionType InspectionType { get; set; }

        public string SignatureVerification { get; set; }

        public byte[] Signature { get; set; }

        public string Odometer { get; set; }

        public bool Downloaded { get; set; }

        public string ErrorMessage { get; set; }

        //Used to verify that the driver has returned to the lot and has verifed that the last post trip repairs were handled
        public bool LastPostTripRepairsVerified { get; set; }

        public byte[] LastPostTripReviewedSignature { get; set; }

        //if zero data has not been written to network
        public int ExternalId { get; set; }

        //if greater than zero then the inspection data has been written and this id status can be checked to see if the request was updated
        public int InspectionLinkId { get; set; }

        public void SetInspectionItems(IList<InspectionDetailItemData> dataitems)
        {
            // Appends to the existing list rather than replacing it, so calling this twice
            // duplicates the items. dataitems must not be null.
            foreach (var item in dataitems)
            {
                InspectionDetailItems.Add(new Model.InspectionDetailItem()
                {
                    InspectionDetailId = item.InspectionDetailId,
                    Id = item.Id,
                    ItemName = item.ItemName,
                    InspectionId = item.InspectionId,
                    InspectionItemId = item.InspectionItemId,
                    Passed = item.Passed,
                });
            }
        }

        /// <summary>
        /// This is the locking function that restricts multiple threads from editing the inspection
        /// </summary>
        /// <returns></returns>
        public bool CanSetInprogress()
        {
            bool setInProgress = false;
            // The check and the set happen inside the lock, so two threads cannot both see false.
            // The first caller gets true and every later call gets false.
            lock (inProgressLock)
            {
                if (!inProgress)
                {
                    inProgress = true;
                    setInProgress = true;
                }
            }
            return setInProgress;
        }
    }
}
