/*
 * An empty interface; it declares no members for implementers to supply.
 */
namespace MelsaTix.ViewModel
{
    public interface IScannerViewModel
    {
    }
}
