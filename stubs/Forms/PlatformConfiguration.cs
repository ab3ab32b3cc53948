// Stand-in for Xamarin.Forms.PlatformConfiguration (headless): platform-specific settings are kept and otherwise ignored.
namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform where TElement : Element
    {
        TElement Element { get; }
    }

    sealed class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        internal PlatformElementConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty =
            BindableProperty.Create("UseSafeArea", typeof(bool), typeof(Page), false);

        public static IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> SetUseSafeArea(
            this IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> config, bool value)
        {
            // The value is only stored. Unlike Xamarin.Forms on iOS, no safe-area insets are added
            // to the page's padding.
            config.Element.SetValue(UseSafeAreaProperty, value);
            return config;
        }
    }
}
