// The resource ids the head's code uses, for the resources in 002_MelsaTixDroid/Resources (aapt numbering;
// Resource.Xml.cs beside it holds the Xml id).
namespace MelsaTix.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            /// <summary>
            /// aapt ids: 0x7f is the app package, the next byte the resource type, the low 16 bits
            /// the entry index.
            /// </summary>
            public const int icon = 0x7f020000;
            public const int icon1 = 0x7f020001;
            public const int notification_bar_icon = 0x7f020002;
        }

        public partial class Layout
        {
            public const int tabs = 0x7f0b0000;
            public const int toolbar = 0x7f0b0001;
        }

        public partial class String
        {
            public const int app_name = 0x7f0e0000;
        }
    }
}
