/*
 * The stops to upload, keyed by up to two contractor ids, which both start empty.
 */
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class ManifestUpload
    {
        public string ContractorId { get; set; }
        public string ContracotrId2 { get; set; }
        public List<OrderStop> Stops { get; set; }

        public ManifestUpload()
        {
            this.ContractorId = "";
            this.ContracotrId2 = "";
            this.Stops = new List<OrderStop>();
        }
    }
}
