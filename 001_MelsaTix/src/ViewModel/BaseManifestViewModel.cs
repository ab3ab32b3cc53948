using MelsaTix.DependencyService;
using MelsaTix.Resources;
using MelsaTix.Stoppers;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel {
    public class BaseManifestViewModel : BaseViewModel {
        public BaseManifestViewModel() {
        }
    }
}
