/*
 * Replaces the renderer for all Xamarin.Forms Entry controls with one that clears the native
 * background, removing the default underline.
 */
using System;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using MelsaTix.Droid.Renderer;
using Acr.UserDialogs;
using Android.Content;

[assembly: ExportRenderer(typeof(Entry), typeof(BorderLessEntryRenderer))]
namespace MelsaTix.Droid.Renderer
{
    public class BorderLessEntryRenderer : EntryRenderer
    {
        public BorderLessEntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            try
            {
                base.OnElementChanged(e);
                if (Control != null)
                {
                    Control.SetBackground(null);
                }
            }
            catch (Exception ex)
            {
                // The exception is shown as an alert and then swallowed, so a failure during setup
                // leaves the entry on screen instead of crashing.
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception", "Ok");
            }
        }
    }
}
