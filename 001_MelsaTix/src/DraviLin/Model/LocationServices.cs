/*
 * Carries latitude and longitude in two forms. Static values are shared process-wide, and instance
 * values belong to each object.
 */
namespace DraviLin.Model
{
    public class LocationServices
    {
        /// <summary>
        /// Static, so one pair is seen by every caller, unlike Lat and Long below.
        /// </summary>
        public static double Latitude { get; set; }
        public static double Longitude { get; set; }

        public double Lat
        {
            get;
            set;
        }
        public double Long
        {
            get;
            set;
        }
    }
}
