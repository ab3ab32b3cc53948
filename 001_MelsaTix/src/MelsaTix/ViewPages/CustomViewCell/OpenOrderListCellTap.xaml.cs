/*
 * Restyles and fills a Xamarin.Forms list cell each time a manifest item is bound: the first text
 * line is coloured by lateness, the image area by status, and a single badge is chosen from the
 * item's flags. Any exception raised while binding is shown to the user as an alert instead of
 * being thrown.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using DraviLin.Model;

namespace MelsaTix.ViewPages.CustomViewCell
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OpenOrderListCellTap : ViewCell
    {
		public OpenOrderListCellTap()
		{
		    InitializeComponent();
		}
		protected override void OnBindingContextChanged()
		{
			try {
				IManifestItem item = BindingContext as IManifestItem;
				// A null or non-manifest binding context leaves the cell as it is.
				if (item != null) {
					// Defaults are set first, so an item that is neither late nor almost due, or
					// whose status matches no branch, does not keep colours from an earlier
					// binding.
					line1.TextColor = Color.Black;
					imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestNormal);
					if (item.IsLate)
					{
						line1.TextColor =MelsaTix.AppColor.GetAppColor(AppColors.ManifestLateDelivery);
					}
					else if (item.IsAlmostDue)
					{

						line1.TextColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestAlmostDue);
					}
					if (item.ManifestStatus == "OPN")
					{
						imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.OrderStatusOPN);
					}
					else if (item.ManifestStatus == "ACC")
					{
						imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.OrderStatusACC);
					}
					else if (item.ManifestStatus == "ONB")
					{
						// For status ONB the background follows lateness: late wins over almost
						// due, otherwise normal.
						if (item.IsLate)
						{
							imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestLateDelivery);
						}
						else if (item.IsAlmostDue)
						{
							imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestAlmostDue);

						}
						else
						{
							imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestNormal);
						}
					}
					orderInformationText.Text = "X";

					// Only the first matching flag sets the badge; a text message also overrides
					// the status background.
					if (item.IsTextMessage)
					{
						orderInformationText.Text = "T";
						imageStack.BackgroundColor = MelsaTix.AppColor.GetAppColor(AppColors.ManifestNotification);
						orderInformationText.IsVisible = true;
					}
					else if (item.IsWaiting)
					{
						timeImage.IsVisible = true;
					}
					else if (item.IsPick)
					{
						orderInformationText.Text = "P";
						orderInformationText.IsVisible = true;
					}
					else if (item.IsDrop)
					{
						orderInformationText.Text = "D";
						orderInformationText.IsVisible = true;
					}
					line1.Text = item.ManifestLine1;
					manifestStopTime.Text = item.ManifestTimeDisplay();

					line2.Text = item.ManifestLine2;
					manifestStatus.Text = item.ManifestStatus;
					// Sized from the placeholder's current width, for example 200 gives 180.
					line2.WidthRequest = (manifestSpaceHolder.Width * 0.9);
					line3.Text = item.ManifestLine3;
					sequenceText.Text = item.Sequence.ToString();
				}
			} catch (Exception ex)
			{
				UserDialogs.Instance.Alert(ex.Message, "OpenOrderListCell BindingContext Changed  Exception", "Ok");
			}
		}
	}
}
