/*
 * Manifest view model with an empty constructor that adds nothing to its base.
 */
using Xamarin.Forms;
using DraviLin.Model;

namespace MelsaTix.ViewModel
{
    public class OrderManifestViewModel : BaseManifestViewModel
    {
        public OrderManifestViewModel()
        {
            
        }
    }
}
