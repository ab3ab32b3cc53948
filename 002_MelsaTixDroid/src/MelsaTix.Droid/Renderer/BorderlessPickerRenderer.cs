/*
 * Renders every Xamarin.Forms Picker with no native background and with zero margins and padding
 * on both the native control and the renderer view.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using MelsaTix.Droid.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(Picker), typeof(BorderlessPickerRenderer))]
namespace MelsaTix.Droid.Renderer
{
    public class BorderlessPickerRenderer : PickerRenderer
    {
        public BorderlessPickerRenderer(Context context) : base(context)
        {
        }

        public static void Init() { }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            // OldElement is null only on the first attach, so the layout reset runs once and not
            // again when the renderer is reused for another element.
            if (e.OldElement == null)
            {
                Control.Background = null;

                // Copies the control's current layout parameters so that only the margins change.
                // The same object is then assigned to both the renderer and the control.
                ViewGroup.MarginLayoutParams m = new ViewGroup.MarginLayoutParams(Control.LayoutParameters);
                m.SetMargins(0, 0, 0, 0);
                LayoutParameters = m;
                Control.LayoutParameters = m;
                Control.SetPadding(0, 0, 0, 0);
                SetPadding(0, 0, 0, 0);
            }
        }
    }
}
