/*
 * Code-behind for a content page that only loads its XAML-defined layout.
 */
using Xamarin.Forms;

namespace MelsaTix
{
    public partial class MelsaTixPage : ContentPage
	{
		public MelsaTixPage ()
		{
			InitializeComponent ();
		}
	}
}
