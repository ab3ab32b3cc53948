/*
 * Updates a manifest's current position only from a usable fix.
 */
using System.Xml.Serialization;

namespace DraviLin.Model
{
    public static class ManifestExtension
    {
        public static void SetCurrentPosition(this IManifest manifest, GeoLocation currentPosition)
        {
            // A null position or a latitude of exactly 0 counts as no fix and leaves the previous
            // position in place.
            if (currentPosition != null && currentPosition.Latitude != 0)
            {
                manifest.CurrentPosition = currentPosition;
            }
        }
    }
}
