// Stand-in for Rg.Plugins.Popup: popup pages on a stack above the Forms navigation; the popup on top is the page the
// screen shows (Rg.Plugins.Popup.Popup.Init(activity, bundle) is in the Android stand-in).
//
// Stub-only: nothing beyond the library's members; Xamarin.Forms.Internals.HeadlessPlatform.TopPage is the popup on
// top while one is shown.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Rg.Plugins.Popup.Pages
{
    // A page shown over the current page until it is popped.
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static PopupNavigationImplementation Instance { get; } = new PopupNavigationImplementation();
    }

    public class PopupNavigationImplementation
    {
        readonly List<PopupPage> stack = new List<PopupPage>();

        internal PopupNavigationImplementation()
        {
            HeadlessPlatform.PopupTop = Top;
        }

        Page Top()
        {
            lock (stack)
            {
                return stack.Count == 0 ? null : stack[stack.Count - 1];
            }
        }

        public IReadOnlyList<PopupPage> PopupStack
        {
            get { lock (stack) { return stack.ToArray(); } }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            lock (stack)
            {
                if (stack.Contains(page))
                {
                    throw new InvalidOperationException("The popup page is already shown.");
                }
                stack.Add(page);
            }
            page.SendAppearing();
            HeadlessPlatform.Show(HeadlessPlatform.TopPage);
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (stack)
            {
                if (stack.Count == 0)
                {
                    return Task.FromException(new InvalidOperationException("No popup page is shown."));
                }
                page = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
            }
            page.SendDisappearing();
            HeadlessPlatform.Show(HeadlessPlatform.TopPage);
            return Task.CompletedTask;
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    // The app imports this namespace but calls none of its navigation extensions.
    public static class NavigationExtension
    {
    }
}

namespace Rg.Plugins.Popup.Events
{
    // The Android head imports this namespace but uses none of its event types.
    public static class PopupEvents
    {
    }
}
