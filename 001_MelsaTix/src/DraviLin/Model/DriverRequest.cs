/*
 * Holds two contractor identifiers and a latitude/longitude pair as plain data with no behaviour.
 */
namespace DraviLin.Model
{
    public class DriverRequest
    {
        public string Contractor1 { get; set; }
        public string Contractor2 { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public DriverRequest()
        {          
        }
    }
}
