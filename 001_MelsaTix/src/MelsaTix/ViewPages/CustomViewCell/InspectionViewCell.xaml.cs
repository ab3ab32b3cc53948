/*
 * Formats one inspection row's title from its type and timestamp. Post-trip rows are labelled
 * relative to the last pre-trip row that was bound.
 */
using System;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.CustomViewCell
{
    public partial class InspectionViewCell : ViewCell
    {
        /// <summary>
        /// Shared by every cell. It holds the timestamp of the most recently bound pre-trip
        /// inspection, so a post-trip label depends on its pre-trip row having been bound first.
        /// </summary>
        static DateTime PretripDateTime;
        public InspectionViewCell()
        {
            InitializeComponent();
        }
        protected override void OnBindingContextChanged()
        {
            var inspection = this.BindingContext as Inspection;
            if (inspection == null)
            {
                return;
            }
            string text = string.Empty;
            var type = inspection.InspectionType == InspectionType.PreTrip ? "Pre-Trip" : "Post-Trip";
            if (inspection.InspectionType == InspectionType.PreTrip)
            {
                PretripDateTime = inspection.TimeStamp;
                // Pre-trip rows read "MM/dd Pre-Trip ( HH:mm )", with the time of day in 24-hour
                // form.
                text = inspection.TimeStamp.ToString("MM/dd") + " " + type + " ( " + inspection.TimeStamp.ToString("HH:mm") + " )";
            }
            else
            {
                {
                    // Only month and day are compared. On a match the date is dropped and the text
                    // is indented to sit under the pre-trip line; otherwise the date goes inside
                    // the parentheses.
                    if (inspection.TimeStamp.ToString("MM/dd") == PretripDateTime.ToString("MM/dd"))
                    {
                        text = "           " + type + " ( " + inspection.TimeStamp.ToString("HH:mm") + " )";
                    }
                    else
                    {
                        text = "           " + type + " ( " + inspection.TimeStamp.ToString("MM/dd") + " " + inspection.TimeStamp.ToString("HH:mm") + " )";
                    }
                }
               

            }
            Title.Text = text;
        }
    }
}
