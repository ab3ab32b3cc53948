/*
 * Renders CustomEditor elements with the element's placeholder as the native hint, colored with
 * its placeholder color. It also draws a transparent background outlined by an 8-pixel stroke in
 * that same color.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Widget;
using MelsaTix.Droid.Renderer;
using MelsaTix.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(CustomEditor), typeof(CustomEditorRenderer))]
namespace MelsaTix.Droid.Renderer {
    public class CustomEditorRenderer : EditorRenderer {

        /// <summary>
        /// Holds the converted placeholder color. SetBorder reads it, so it has to be assigned
        /// before SetBorder is called.
        /// </summary>
        private Color _Color;

        public CustomEditorRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e) {
            base.OnElementChanged(e);

            // Element is null when the renderer is being detached. Returning here avoids the cast
            // and any access to Control.
            if (Element == null)
                return;

            var view = (CustomEditor)Element;
            Control.Hint = view.Placeholder;

         Control.SetHintTextColor(view.PlaceholderColor.ToAndroid());
            _Color = view.PlaceholderColor.ToAndroid();
            SetBorder(view);
        }

        private void SetBorder(CustomEditor view) {
            var gd = new GradientDrawable();
            gd.SetColor(Color.Transparent);
            // GradientDrawable stroke widths are in pixels, so the border is 8 physical pixels
            // whatever the screen density.
            gd.SetStroke(8, _Color);
            Control.SetBackgroundDrawable(gd);
        }
    }
}
