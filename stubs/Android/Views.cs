// Stand-in for Mono.Android's views as the head's renderers use them: Android.Views (View, ViewGroup and its
// layout params), Android.Widget (EditText, Button), Android.Graphics (Color) and its Drawables (GradientDrawable),
// and Android.Support.V4.Content's LocalBroadcastManager. Nothing is drawn: a view keeps what it was given.
//
// Stub-only API: AndroidHost.LocalBroadcasts (Host.cs) keeps every intent sent through LocalBroadcastManager (no
// receiver is registered with it anywhere in the app).
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Graphics
{
    public struct Color
    {
        internal Color(int a, int r, int g, int b)
        {
            A = (byte)a;
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        internal byte A { get; }

        internal byte R { get; }

        internal byte G { get; }

        internal byte B { get; }

        public static Color Red
        {
            get { return new Color(255, 255, 0, 0); }
        }

        public static Color Transparent
        {
            get { return new Color(0, 0, 0, 0); }
        }

        public override string ToString()
        {
            return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class GradientDrawable : Drawable
    {
        internal Color FillColor { get; private set; }

        internal int StrokeWidth { get; private set; }

        internal Color StrokeColor { get; private set; }

        public void SetColor(Color color)
        {
            FillColor = color;
        }

        public void SetStroke(int width, Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        internal Context Context { get; }

        internal int[] Padding { get; private set; } = new int[4];

        public Drawable Background { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding = new[] { left, top, right, bottom };
        }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        public void SetBackgroundDrawable(Drawable background)
        {
            Background = background;
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context)
            : base(context)
        {
        }

        public class LayoutParams : Java.Lang.Object
        {
            internal const int MatchParent = -1;

            internal LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            internal int Width { get; }

            internal int Height { get; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(LayoutParams source)
                : base(source.Width, source.Height)
            {
            }

            internal int[] Margins { get; private set; } = new int[4];

            public void SetMargins(int left, int top, int right, int bottom)
            {
                Margins = new[] { left, top, right, bottom };
            }
        }
    }
}

namespace Android.Widget
{
    public class EditText : Android.Views.View
    {
        public EditText(Context context)
            : base(context)
        {
        }

        public string Hint { get; set; }

        internal Color HintTextColor { get; private set; }

        public void SetHintTextColor(Color color)
        {
            HintTextColor = color;
        }
    }

    /// <summary>
    /// Button derives straight from View here, whereas Android's Button is a TextView and gets Text
    /// and the other text members from it; this stub has none of them.
    /// </summary>
    public class Button : Android.Views.View
    {
        public Button(Context context)
            : base(context)
        {
        }
    }
}

namespace Android.Support.V4.Content
{
    public class LocalBroadcastManager : Java.Lang.Object
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();

        LocalBroadcastManager()
        {
        }

        /// <summary>
        /// The context is ignored and the one shared instance is returned. Android's GetInstance
        /// also keeps a single instance, but it builds it from the context's application context on
        /// the first call, so a null context would fail there and not here.
        /// </summary>
        public static LocalBroadcastManager GetInstance(Context context)
        {
            return instance;
        }

        // No receiver registers with it in the app, so nobody receives the intent: it is kept.
        public bool SendBroadcast(Intent intent)
        {
            AndroidHost.AddLocalBroadcast(intent);
            return false;
        }
    }
}
