/*
 * Lets callers ask a manifest page to refresh asynchronously after a status change.
 */
using System.Threading.Tasks;

namespace MelsaTix.ViewPages.OrderPages
{
    public interface IManifestPage
    {
        Task RefreshManifestStatusChange();
    }
}
