/*
 * Popup offering manifest sort choices. Each sort option raises SortChanged with a
 * ChangeSortEventArgs holding one ManifestSort value, then closes the popup. The change-order
 * option instead broadcasts "EnableDragAndDrop" through MessagingCenter, and Close only dismisses.
 * Closing is started without being awaited, so each handler returns while the popup animates out.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class SortPopupPage : PopupPage
    {
        public delegate void ChangeSortEventHandler(object sender, ChangeSortEventArgs e);
        public event ChangeSortEventHandler SortChanged;

        public SortPopupPage()
        {
            InitializeComponent();
        }

        private void ChangeOrder_Tapped(object sender, EventArgs e)
        {
            // No sort event is raised here. The message, sent with the string "Notify" as its
            // sender, reaches whatever subscribed to "EnableDragAndDrop".
            MessagingCenter.Send<string>("Notify", "EnableDragAndDrop");
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void Stop_Tapped(object sender, EventArgs e)
        {
            // SortChanged is raised without a null check, so a subscriber must be attached before
            // any sort option is tapped.
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.Stop));
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void StopDesc_Tapped(object sender, EventArgs e)
        {
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.StopDesc));
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void Due_Time_Tapped(object sender, EventArgs e)
        {
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.Due));
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void City_Tapped(object sender, EventArgs e)
        {
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.City));
            _ = PopupNavigation.Instance.PopAsync(true);
        }
        private void Driver_Tapped(object sender, EventArgs e)
        {
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.Driver));
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void Distance_Tapped(object sender, EventArgs e)
        {
            this.SortChanged(this, new ChangeSortEventArgs(ManifestSort.Distance));
            _ = PopupNavigation.Instance.PopAsync(true);
        }

        private void Close_Clicked(object sender, EventArgs e)
        {
            _ = PopupNavigation.Instance.PopAsync(true);
        }
    }

    /// <summary>
    /// Payload for SortChanged. The sort order is set at construction and is read-only afterwards.
    /// </summary>
    public class ChangeSortEventArgs
    {
        public ManifestSort SortOrder { get; }
        public ChangeSortEventArgs(ManifestSort sortOrder)
        {
            this.SortOrder = sortOrder;
        }
    }
}
