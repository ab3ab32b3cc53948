/*
 * Holds the app's Android resource IDs. Xml exposes an ID for an XML resource, and both nested
 * classes call ResourceIdManager.UpdateIdValues in their static constructors so that the IDs are
 * refreshed before first use.
 */
#pragma warning disable 1591

namespace MelsaTix.Droid {
    public partial class Resource {        
        public class Xml {
            
            // aapt resource value: 0x7f0f0000
            public const int xamarin_essentials_fileprovider_file_paths = 2131689472;
            
            static Xml() {
                Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            /// <summary>
            /// Private constructors stop these holder classes from being instantiated.
            /// </summary>
            private Xml() {
            }
        }
        
        public partial class Styleable {
            
            static Styleable() {
                Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Styleable() {
            }
        }
    }
}
#pragma warning restore 1591
