/*
 * Registers a renderer for every Xamarin.Forms Button that removes the native control's background
 * drawable, which drops the default fill and border.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;

[assembly: ExportRenderer(typeof(Button), typeof(MelsaTix.Droid.Renderer.BorderLessButtonRenderer))]

namespace MelsaTix.Droid.Renderer
{
    public class BorderLessButtonRenderer : ButtonRenderer
    {
        public BorderLessButtonRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // Control can be null here, so the background is cleared only when a native view
            // exists.
            if (Control != null)
            {
                Control.SetBackground(null);
            }
        }
    }
}
