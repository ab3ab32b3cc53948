/*
 * Filter choices for manifest stops; All is the zero value and so the default.
 */
namespace MelsaTix.ViewModel
{
    public enum ManifestViewStop
    {
        All,
        Unaccepted,
        Picks,
        Drops
    }
}
