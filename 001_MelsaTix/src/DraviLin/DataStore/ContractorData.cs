/*
 * Holds one contractor as a SQLite row keyed by the string Id, with name, assigned device, hub,
 * and the duty, warehouse, dispatch and order-editing flags.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class ContractorData
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string SecondaryId { get; set; }

        public string Password { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string AssignedDeviceId { get; set; }

        public bool OnDuty { get; set; }

        public bool WarehouseWorker { get; set; }

        public string HubId { get; set; }

        public bool AvailableForDispatch { get; set; }

        public bool CanEditOrder { get; set; }
    }
}
