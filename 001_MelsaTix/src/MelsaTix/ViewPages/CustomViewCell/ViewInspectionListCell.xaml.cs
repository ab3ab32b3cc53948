/*
 * List cell that shows an InspectionDetailItem's name and pass state and writes switch changes
 * back to the item's Passed flag. The switch's enabled state is read once from
 * ViewInspectionsViewModel.Instance when the cell is built.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using DraviLin.Model;
using MelsaTix.ViewModel;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.CustomViewCell {
    [XamlCompilation(XamlCompilationOptions.Compile)]	
    public partial class ViewInspectionListCell : ViewCell{
        System.ComponentModel.PropertyChangedEventHandler switchChanged;
        public ViewInspectionListCell () {
            InitializeComponent ();
            this.CheckSwitch.IsEnabled = ViewInspectionsViewModel.Instance.ListViewEnabled;
        }
		
		protected override void OnBindingContextChanged() {
            try {
                var item = BindingContext as InspectionDetailItem;
                // Cells can be rebound to other items, so the previous item's handler is detached
                // first; otherwise toggling would also change the old item.
                CheckSwitch.PropertyChanged -= switchChanged;
                if (item == null) {
                    return;
                }
                this.ItemName.Text = item.ItemName;
                // Set before the handler is attached, so loading the item's own value does not
                // write back into it.
                this.CheckSwitch.IsToggled = item.Passed;
                //call back if there is a change
       
                switchChanged = (sender, e) => {
                    // Runs on every switch property change, not only IsToggled, and copies the
                    // current toggle state into Passed.
                    if (sender != null) {
                        if ((sender as Switch).IsToggled) {
                            item.Passed = true;
                        } else {
                            item.Passed = false;
                        }
                    }

                };
                CheckSwitch.PropertyChanged += switchChanged;
            } catch (Exception ex) {
                // Errors are shown to the user as an alert instead of propagating out of the
                // binding change.
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception InspectionView", "Ok");
            }

        }
    }
}
