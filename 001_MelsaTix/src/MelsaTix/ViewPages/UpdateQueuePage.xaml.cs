/*
 * Queue page bound to a new UpdateQueueViewModel; selecting a list item shows its text in an
 * alert.
 */
using MelsaTix.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages
{
   [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateQueuePage
    {
        public UpdateQueuePage()
        {
            InitializeComponent();
            BindingContext = new UpdateQueueViewModel();
        }
        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            string item = e.SelectedItem as string;
            // The returned task is not awaited, so the handler returns before the alert closes.
            DisplayAlert("Error", item, "OK");
        }
    }
}
