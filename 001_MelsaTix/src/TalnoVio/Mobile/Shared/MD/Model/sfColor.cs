/*
 * Declares an internal class, sfColor, which has no members.
 */
namespace TalnoVio.Mobile.Shared.MD.Model
{
    class sfColor
    {
    }
}
