/*
 * Represents a contractor's GPS fix with speed, heading, accuracy and timestamp, converts it to
 * and from the data-store GeoLocationData, and computes great-circle distance to another point.
 * Both conversions copy the same seven fields, so a field added on one side must also be added on
 * the other.
 */
using System;

namespace DraviLin.Model
{
    public class GeoLocation
    {
        public string ContractorId { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal Velocity { get; set; }
        public decimal Heading { get; set; }
        public decimal Accuracy { get; set; }
        public DateTime TimeStamp { get; set; }

        public string ContractorPositionLabel
        {
            get
            {
                // ContractorId is trimmed here. The parameterless constructor sets it to "", so
                // the label works before an ID is assigned.
                return ContractorId.Trim() + " " + TimeStamp.ToShortTimeString();
            }
        }

        //compute distanceTo using the haversine formula
        public decimal DistanceTo(decimal destLat, decimal destLon, string measure = "Miles")
        {
            double R = double.MinValue; // Radius of the Earth
            double lat1 = (double)Latitude * Math.PI / 180.0;
            double lon1 = (double)Longitude * Math.PI / 180.0;
            double lat2 = (double)destLat * Math.PI / 180.0;
            // lon2 holds the longitude difference in radians, not the destination longitude; the
            // haversine term below uses it directly.
            double lon2 = (double)destLon * Math.PI / 180.0 - lon1;

            double a = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(lon2 / 2), 2);
            // c is the central angle in radians, and the distance is this angle times the Earth
            // radius in the requested unit.
            double c = 2 * Math.Asin(Math.Sqrt(a));

            // The unit match ignores case, and "Meters" uses 6376.5 km times 1000. For example, c
            // = 0.001 rad gives 3.956 miles or 6.3765 km.
            if (measure.ToUpper().Equals("MILES"))
            {
                R = 3956;  // (3,956 miles)
            }
            else if (measure.ToUpper().Equals("METERS"))
            {
                R = 6376.5;  // (6,376.5 kilometers)
                // multiply by 1000
                R *= 1000;
            }
            else if (measure.ToUpper().Equals("KILOMETERS"))
            {
                R = 6376.5;
            }


            return (decimal)(R * c);
        }


        public DataStore.GeoLocationData ToGeoLocationData()
        {
            return new DataStore.GeoLocationData()
            {
                ContractorId = this.ContractorId,
                Latitude = this.Latitude,
                Longitude = this.Longitude,
                Velocity = this.Velocity,
                Heading = this.Heading,
                Accuracy = this.Accuracy,
                TimeStamp = this.TimeStamp
            };
        }

        public GeoLocation()
        {
            ContractorId = "";
            TimeStamp = DateTime.Now;
        }

        public GeoLocation(DraviLin.DataStore.GeoLocationData data)
        {
            this.ContractorId = data.ContractorId;
            this.Latitude = data.Latitude;
            this.Longitude = data.Longitude;
            this.Velocity = data.Velocity;
            this.Heading = data.Heading;
            this.Accuracy = data.Accuracy;
            this.TimeStamp = data.TimeStamp;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4}", ContractorId, Latitude, Longitude, Accuracy, TimeStamp);
        }
    }
}
