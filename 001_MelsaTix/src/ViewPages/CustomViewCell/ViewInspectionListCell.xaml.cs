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
        public ViewInspectionListCell () {
            InitializeComponent ();
            this.CheckSwitch.IsEnabled = ViewInspectionsViewModel.Instance.ListViewEnabled ? true : false;
        }
		
		protected override void OnBindingContextChanged() {
            try {
                var item = BindingContext as InspectionDetailItem;
                this.ItemName.Text = item.ItemName;
                this.CheckSwitch.IsToggled = item.Passed;
                //call back if there is a change
       
                CheckSwitch.PropertyChanged += (sender, e) => {
                    if (sender != null) {
                        string ItemString = (((sender as Switch).Parent as StackLayout).Children[0] as Label).Text;
                        if ((sender as Switch).IsToggled) {
                            ViewInspectionsViewModel.Instance.CurrentInspectionData.InspectionDetailItems.Where(x => x.ItemName.Contains(ItemString)).FirstOrDefault().Passed = true;
                        } else {
                            ViewInspectionsViewModel.Instance.CurrentInspectionData.InspectionDetailItems.Where(x => x.ItemName.Contains(ItemString)).FirstOrDefault().Passed = false;
                        }
                    }

                };
            } catch (Exception ex) {
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception InspectionView", "Ok");
            }

        }
    }
}
