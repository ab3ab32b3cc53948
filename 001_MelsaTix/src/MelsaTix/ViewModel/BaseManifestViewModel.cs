/*
 * Adds no members of its own; it only inherits BaseViewModel unchanged.
 */
using MelsaTix.DependencyService;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel {
    public class BaseManifestViewModel : BaseViewModel {
        public BaseManifestViewModel() {
        }
    }
}
