/*
 * A plain holder for a map point with its label, click message and map action; the strings default
 * to empty instead of null.
 */
namespace DraviLin.Model
{
    public class Coordinate
    {
        public decimal Latitude { get; set; }
        public decimal Longtitude { get; set; }
        public string Label { get; set; }
        public string ClickMessage { get; set; }
        public string MapAction { get; set; }

        public Coordinate()
        {
            Label = "";
            ClickMessage = "";
            MapAction = "";
        }
    }
}
