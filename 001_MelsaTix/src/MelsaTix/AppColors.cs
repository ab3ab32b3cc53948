/*
 * Maps DraviLin.Model.AppColors values to Xamarin.Forms colours for backgrounds, manifest states,
 * drag highlighting, dialog fields and order display, all through one static switch.
 */
using Xamarin.Forms;

namespace MelsaTix
{
    public class AppColor
    {
        /// <summary>
        /// Starts from Black, so any enum value with no case below comes back Black.
        /// </summary>
        public static Color GetAppColor(DraviLin.Model.AppColors appcolor)
        {
            var result = Color.Black;
            switch(appcolor)
            {
                case DraviLin.Model.AppColors.Background:  
                    result = Color.White;
                    break;

                // Manifest entries follow a traffic-light scheme: red for late, orange for almost
                // due and light green for normal.
                case DraviLin.Model.AppColors.ManifestNotification:
                    result = Color.Yellow;
                    break;
                case DraviLin.Model.AppColors.ManifestNewNotificationHeader:
                    result = Color.RoyalBlue;
                    break;
                case DraviLin.Model.AppColors.ManifestLateDelivery:
                    result = Color.Red;
                    break;
                case DraviLin.Model.AppColors.ManifestAlmostDue:
                    result = Color.Orange;
                    break;
                case DraviLin.Model.AppColors.ManifestNormal:
                    result = Color.LightGreen;
                    break;
                case DraviLin.Model.AppColors.DragHighlight:
                    result = Color.Yellow;
                    break;
                // Required dialog fields use red and optional ones royal blue, so the two kinds
                // can be told apart.
                case DraviLin.Model.AppColors.DialogRequiredField:
                    result = Color.Red;
                    break;
                case DraviLin.Model.AppColors.DialogOptionalField:
                    result = Color.RoyalBlue;
                    break;
                // Several keys share Yellow, but each has its own case, so changing one of them
                // leaves the others unchanged.
                case DraviLin.Model.AppColors.OrderStatusOPN:
                    result = Color.Yellow;
                    break;
                case DraviLin.Model.AppColors.OrderStatusACC:
                    result = Color.LightBlue;
                    break;
                case DraviLin.Model.AppColors.OrderSpecialInstructionsColor:
                    result = Color.Blue;
                    break;
                case DraviLin.Model.AppColors.OrderNextStopTextColor:
                    result = Color.Yellow;
                    break;
                case DraviLin.Model.AppColors.OrderNextStopBackColor:
                    result = Color.Yellow;
                    break;
            }

            return result;
        }
    }
}
