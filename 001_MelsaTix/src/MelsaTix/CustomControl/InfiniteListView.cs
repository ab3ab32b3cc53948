/*
 * A ListView that turns a tapped row into a command. The constructor hooks the list's own
 * ItemTapped event, and the handler runs the bindable ItemClickCommand with the tapped item as its
 * parameter.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace MelsaTix.CustomControl
{
    public class InfiniteListView : ListView
    {
        public static BindableProperty ItemClickCommandProperty =
            BindableProperty.Create("ItemClickCommand", typeof(ICommand), typeof(InfiniteListView), default(ICommand));

        public ICommand ItemClickCommand
        {
            get { return (ICommand)GetValue(ItemClickCommandProperty); }
            set { SetValue(ItemClickCommandProperty, value); }
        }

        public InfiniteListView()
        {
            ItemTapped += InfiniteListView_ItemTapped;
        }

        private void InfiniteListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // A tap with no item, with no bound command, or whose command's CanExecute refuses
            // this item does nothing.
            if (e.Item != null && ItemClickCommand != null && ItemClickCommand.CanExecute(e.Item))
            {
                ItemClickCommand.Execute(e.Item);
            }
        }
    }
}
