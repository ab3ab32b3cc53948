/*
 * Master-detail container that, after loading its XAML, opens with a new AllOrderPage as its
 * detail pane.
 */
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrdersMasterDetailPage : MasterDetailPage
    {
        public OrdersMasterDetailPage()
        {
            InitializeComponent();
            Detail = new AllOrderPage();

        }


    }
}
