/*
 * Extends Editor with bindable placeholder text, placeholder color and border color; the class
 * itself only stores these values.
 */
using Xamarin.Forms;

namespace MelsaTix.Renderer
{
    public class CustomEditor : Editor
    {
        /// <summary>
        /// Defaults to null, and two-way binding is the default mode for all three properties.
        /// </summary>
        public static BindableProperty PlaceholderProperty =
        BindableProperty.Create("Placeholder", typeof(string), typeof(CustomEditor), default(string), BindingMode.TwoWay);

        /// <summary>
        /// Placeholder and border colors both default to gray.
        /// </summary>
        public static BindableProperty PlaceholderColorProperty =
            BindableProperty.Create("PlaceholderColor", typeof(Color), typeof(CustomEditor), Color.Gray, BindingMode.TwoWay);

        public static BindableProperty BorderColorProperty =
BindableProperty.Create("BorderColor", typeof(Color), typeof(CustomEditor), Color.Gray, BindingMode.TwoWay);

        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue, so bindings and direct sets reach the
        /// same stored value.
        /// </summary>
        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        public Color PlaceholderColor
        {
            get { return (Color)GetValue(PlaceholderColorProperty); }
            set { SetValue(PlaceholderColorProperty, value); }
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }
    }
}
