/*
 * Describes one stop for route ordering: street address, zip, latitude and longitude, and the
 * sequence computed for it.
 */
using System;

namespace DraviLin.Model
{
    public class RouteStop 
    {
        public string StreetAddress {  get; set;  }
        public string Zip { get; set; }
        public System.Decimal Lat { get; set; }
        public System.Decimal Lon { get; set; }
        public int CalculatedSequence { get; set; }
        public RouteStop()
        {

        }
    }
}
