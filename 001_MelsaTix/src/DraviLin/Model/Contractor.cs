/*
 * Describes a contractor account and builds the ContractorData row for it. ToString returns the
 * Id, so the object shows as its identifier wherever it is turned into text.
 */
using DraviLin.DataStore;
using System.Runtime.CompilerServices;

namespace DraviLin.Model
{
    public class Contractor
    {
        public string Id { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AssignedDeviceId { get; set; }
        public bool OnDuty { get; set; }
        public bool WarehouseWorker { get; set; }
        public string HubId { get; set; }
        public bool AvailableForDispatch { get; set; }
        public bool MainUser { get; set; }
        public bool CanEditOrder { get; set; }

        public override string ToString()
        {
            return Id;
        }

        /// <summary>
        /// Strings start empty rather than null, and every flag starts false.
        /// </summary>
        public Contractor()
        {
            Id = "";
            Password = "";
            FirstName = "";
            LastName = "";
            AssignedDeviceId = "";
            HubId = "";
        }

        /// <summary>
        /// This is not a field-by-field copy. OnDuty is always written as true and AssignedDeviceId
        /// as empty, whatever this object holds, and MainUser is not carried over.
        /// </summary>
        public ContractorData ToContractorData()
        {
            return new ContractorData
            {
                Id = Id,
                FirstName = FirstName,
                LastName = LastName,
                AvailableForDispatch = AvailableForDispatch,
                HubId = HubId,
                OnDuty = true,
                Password = Password,
                AssignedDeviceId = "",
                WarehouseWorker = WarehouseWorker,
                CanEditOrder = CanEditOrder
            };
            
        }
    }
}
