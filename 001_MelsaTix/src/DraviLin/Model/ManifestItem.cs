/*
 * Formats a manifest item's stop time as 24-hour "HH:mm", for example 14:05.
 */
namespace DraviLin.Model
{
    public static class ManifestItemExtension
    {
        public static string ManifestTimeDisplay(this IManifestItem item)
        {
            return item.ManifestStopTime.ToString("HH:mm");
        }
    }
}
