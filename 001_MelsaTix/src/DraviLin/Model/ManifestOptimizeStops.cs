/*
 * Adds an IManifest extension that takes a route API URI and current coordinates; it leaves the
 * manifest unchanged.
 */
namespace DraviLin.Model
{
    public static class ManifestOptimizeStopsExtension
    {
        public static void ManifestOptimizeStops(this IManifest manifest, string routeApiUri, decimal currentLat, decimal currentLon)
        {
        }
    }
}
