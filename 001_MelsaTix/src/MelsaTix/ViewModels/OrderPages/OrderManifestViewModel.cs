using Xamarin.Forms;
using DraviLin.Model;
using DraviLin.Constants;

namespace MelsaTix.ViewModel
{
    public class OrderManifestViewModel : BaseManifestViewModel
    {
        public OrderManifestViewModel()
        {
            
        }
    }
}
