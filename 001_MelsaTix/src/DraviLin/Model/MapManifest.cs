/*
 * A current position and coordinate list for map display.
 */
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class MapManifest : IMapModel
    {
        public GeoLocation CurrentPosition { get; set; }
        public IList<Coordinate> Coordinates { get; set; }
    }
}
