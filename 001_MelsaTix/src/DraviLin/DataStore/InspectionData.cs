/*
 * Stores one vehicle inspection as a SQLite row and converts it to the Inspection model. Id is the
 * local auto-incremented key. InspectionId, ExternalId and InspectionLinkId are ordinary int
 * columns beside it. The signatures are kept as raw bytes.
 */
using SQLite;
using System;
using DraviLin.Model;

namespace DraviLin.DataStore
{
    public class InspectionData
    {
        [PrimaryKey, AutoIncrement]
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

        public bool LastPostTripRepairsVerified { get; set; }

        public byte[] LastPostTripReviewedSignature { get; set; }

        public int ExternalId { get; set; }

        public int InspectionLinkId { get; set; }

        /// <summary>
        /// Copies all seventeen fields one for one, including the local Id. The two signature
        /// arrays are assigned by reference, so the model and this row share the same byte arrays,
        /// and a change to one shows in the other.
        /// </summary>
        public Inspection ToInspection()
        {
            return new Inspection
            {
                Id = Id,
                InspectionId = InspectionId,
                ContractorId = ContractorId,
                VehicleId = VehicleId,
                VINLast6 = VINLast6,
                MakeModel = MakeModel,
                TimeStamp = TimeStamp,
                InspectionType = InspectionType,
                SignatureVerification = SignatureVerification,
                Signature = Signature,
                Odometer = Odometer,
                Downloaded = Downloaded,
                ErrorMessage = ErrorMessage,
                LastPostTripRepairsVerified = LastPostTripRepairsVerified,
                LastPostTripReviewedSignature = LastPostTripReviewedSignature,
                ExternalId = ExternalId,
                InspectionLinkId = InspectionLinkId
            };
        }
    }
}
