// Stand-in for Xamarin.Forms (headless): pages, Application, NavigationPage/INavigation with the modal stack, MasterDetailPage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }

        IReadOnlyList<Page> ModalStack { get; }

        Task PushAsync(Page page);

        Task PushAsync(Page page, bool animated);

        Task<Page> PopAsync();

        Task<Page> PopAsync(bool animated);

        Task PopToRootAsync();

        Task PopToRootAsync(bool animated);

        Task PushModalAsync(Page page);

        Task PushModalAsync(Page page, bool animated);

        Task<Page> PopModalAsync();

        Task<Page> PopModalAsync(bool animated);

        void RemovePage(Page page);

        void InsertPageBefore(Page page, Page before);
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);

        bool hasAppeared;

        public event EventHandler Disappearing;

        public Page()
        {
            Navigation = new NavigationProxy(this);
        }

        public INavigation Navigation { get; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed()
        {
            return false;
        }

        // Called by the navigation when this page comes on top (also by the popup stand-in for its pages).
        public void SendAppearing()
        {
            // Only OnAppearing runs here: this Page has no Appearing event, unlike Xamarin.Forms,
            // where SendAppearing also raises Appearing for its subscribers.
            if (hasAppeared)
            {
                return;
            }
            hasAppeared = true;
            OnAppearing();
        }

        // Called by the navigation when this page leaves the top.
        public void SendDisappearing()
        {
            if (!hasAppeared)
            {
                return;
            }
            hasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        // The driver presses the back button while this page is shown; true when the page handled it.
        public bool SendBackButtonPressed()
        {
            return OnBackButtonPressed();
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            // The task comes back already completed with the headless platform's answer, whereas
            // in Xamarin.Forms it completes only when the user taps a button.
            return HeadlessPlatform.Alert(title, message, null, cancel);
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return HeadlessPlatform.Alert(title, message, accept, cancel);
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return HeadlessPlatform.ActionSheet(title, cancel, destruction, buttons);
        }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform
        {
            return new PlatformElementConfiguration<T, Page>(this);
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((Element)b).ReplaceChild((Element)o, (Element)n));

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return Content == null ? Enumerable.Empty<Element>() : new Element[] { Content }; }
        }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);

        readonly List<Page> stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            Push(root);
        }

        public event EventHandler<NavigationEventArgs> Popped;

        public Color BarBackgroundColor
        {
            get { return (Color)GetValue(BarBackgroundColorProperty); }
            set { SetValue(BarBackgroundColorProperty, value); }
        }

        public Page CurrentPage
        {
            get
            {
                lock (stack)
                {
                    return stack.LastOrDefault();
                }
            }
        }

        internal IReadOnlyList<Page> Stack
        {
            get
            {
                lock (stack)
                {
                    return stack.ToList();
                }
            }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return Stack; }
        }

        public Task PushAsync(Page page)
        {
            Push(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            return Task.FromResult(Pop());
        }

        public Task PopToRootAsync()
        {
            PopToRoot();
            return Task.CompletedTask;
        }

        internal void Push(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            lock (stack)
            {
                if (stack.Contains(page))
                {
                    throw new InvalidOperationException("Page must not already be in the navigation stack.");
                }
                stack.Add(page);
            }
            Adopt(page);
            // Unlike Xamarin.Forms, no Pushed event follows a push; of the navigation events, only
            // Popped exists in this stub.
            HeadlessPlatform.NavigationChanged();
        }

        internal Page Pop()
        {
            Page page;
            lock (stack)
            {
                if (stack.Count <= 1)
                {
                    return null;
                }
                page = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
            }
            HeadlessPlatform.NavigationChanged();
            Release(page);
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return page;
        }

        internal void PopToRoot()
        {
            List<Page> removed;
            lock (stack)
            {
                if (stack.Count <= 1)
                {
                    return;
                }
                removed = stack.Skip(1).ToList();
                stack.RemoveRange(1, stack.Count - 1);
            }
            HeadlessPlatform.NavigationChanged();
            // Removed pages are released without any event, whereas Xamarin.Forms raises
            // PoppedToRoot here, an event this stub does not have.
            removed.ForEach(Release);
        }

        internal void Remove(Page page)
        {
            lock (stack)
            {
                if (!stack.Contains(page))
                {
                    throw new ArgumentException("Page to remove must be contained on this navigation stack.", nameof(page));
                }
                if (stack.Count == 1)
                {
                    throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
                }
                stack.Remove(page);
            }
            HeadlessPlatform.NavigationChanged();
            Release(page);
        }

        internal void InsertBefore(Page page, Page before)
        {
            lock (stack)
            {
                int index = stack.IndexOf(before);
                if (index < 0)
                {
                    throw new ArgumentException("before must be a child of the NavigationPage.", nameof(before));
                }
                if (stack.Contains(page))
                {
                    throw new ArgumentException("Cannot insert page which is already in the navigation stack.", nameof(page));
                }
                stack.Insert(index, page);
            }
            Adopt(page);
        }

        // Back: the shown page may handle it, otherwise the top page is popped.
        protected override bool OnBackButtonPressed()
        {
            var current = CurrentPage;
            if (current != null && current.SendBackButtonPressed())
            {
                return true;
            }
            return Pop() != null;
        }
    }

    public class MasterDetailPage : Page
    {
        Page master;
        Page detail;

        public Page Master
        {
            get { return master; }
            set
            {
                // Any page is accepted here, null included. Xamarin.Forms throws
                // InvalidOperationException when the master page has no Title, and
                // ArgumentNullException when a master that is already set is replaced by null.
                var old = master;
                master = value;
                ReplaceChild(old, value);
                OnPropertyChanged(nameof(Master));
            }
        }

        public Page Detail
        {
            get { return detail; }
            set
            {
                var old = detail;
                detail = value;
                ReplaceChild(old, value);
                OnPropertyChanged(nameof(Detail));
                HeadlessPlatform.NavigationChanged();
            }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return new Element[] { master, detail }.Where(p => p != null).ToList(); }
        }

        protected override bool OnBackButtonPressed()
        {
            return detail != null && detail.SendBackButtonPressed();
        }
    }

    public class Application : Element
    {
        Page mainPage;
        ResourceDictionary resources = new ResourceDictionary();
        readonly List<Page> modalPages = new List<Page>();

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                // Null is accepted and leaves the application with no main page, whereas the
                // Xamarin.Forms setter throws ArgumentNullException for null.
                var old = mainPage;
                mainPage = value;
                ReplaceChild(old, value);
                OnPropertyChanged(nameof(MainPage));
                HeadlessPlatform.NavigationChanged();
            }
        }

        public ResourceDictionary Resources
        {
            get { return resources; }
            set { resources = value ?? new ResourceDictionary(); }
        }

        internal IReadOnlyList<Page> ModalPages
        {
            get
            {
                lock (modalPages)
                {
                    return modalPages.ToList();
                }
            }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return new Element[] { mainPage }.Where(p => p != null).Concat(ModalPages).ToList(); }
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        // Called by the platform (the Android stand-in) as the activity starts, stops and resumes.
        public void SendStart()
        {
            OnStart();
        }

        public void SendSleep()
        {
            OnSleep();
        }

        public void SendResume()
        {
            OnResume();
        }

        internal void PushModal(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            lock (modalPages)
            {
                // No ModalPushing or ModalPushed event is raised here, and PopModal raises no
                // ModalPopping or ModalPopped, all of which Xamarin.Forms' Application raises.
                modalPages.Add(page);
            }
            Adopt(page);
            HeadlessPlatform.NavigationChanged();
        }

        internal Page PopModal()
        {
            Page page;
            lock (modalPages)
            {
                if (modalPages.Count == 0)
                {
                    throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                }
                page = modalPages[modalPages.Count - 1];
                modalPages.RemoveAt(modalPages.Count - 1);
            }
            HeadlessPlatform.NavigationChanged();
            Release(page);
            return page;
        }
    }

    // The INavigation of a page: pushes go to the NavigationPage the page sits in, modal pushes to the application.
    sealed class NavigationProxy : INavigation
    {
        readonly Page owner;

        internal NavigationProxy(Page owner)
        {
            this.owner = owner;
        }

        NavigationPage Host
        {
            get
            {
                for (Element e = owner; e != null; e = e.Parent)
                {
                    if (e is NavigationPage navigationPage)
                    {
                        return navigationPage;
                    }
                    if (e is MasterDetailPage masterDetail && masterDetail.Detail is NavigationPage detail)
                    {
                        return detail;
                    }
                }
                return null;
            }
        }

        NavigationPage RequireHost(string operation)
        {
            return Host ?? throw new InvalidOperationException(operation + " is not supported globally on Android, please use a NavigationPage.");
        }

        static Application App
        {
            get { return Application.Current ?? throw new InvalidOperationException("There is no Application."); }
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get { return Host?.Stack ?? new List<Page>(); }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get { return Application.Current?.ModalPages ?? new List<Page>(); }
        }

        public Task PushAsync(Page page)
        {
            RequireHost("PushAsync").Push(page);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Here and in the other overloads that take it, animated is ignored: every change takes
        /// effect at once, whereas Xamarin.Forms can animate the transition.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            return PushAsync(page);
        }

        public Task<Page> PopAsync()
        {
            return Task.FromResult(RequireHost("PopAsync").Pop());
        }

        public Task<Page> PopAsync(bool animated)
        {
            return PopAsync();
        }

        public Task PopToRootAsync()
        {
            RequireHost("PopToRootAsync").PopToRoot();
            return Task.CompletedTask;
        }

        public Task PopToRootAsync(bool animated)
        {
            return PopToRootAsync();
        }

        public Task PushModalAsync(Page page)
        {
            App.PushModal(page);
            return Task.CompletedTask;
        }

        public Task PushModalAsync(Page page, bool animated)
        {
            return PushModalAsync(page);
        }

        public Task<Page> PopModalAsync()
        {
            return Task.FromResult(App.PopModal());
        }

        public Task<Page> PopModalAsync(bool animated)
        {
            return PopModalAsync();
        }

        public void RemovePage(Page page)
        {
            RequireHost("RemovePage").Remove(page);
        }

        public void InsertPageBefore(Page page, Page before)
        {
            RequireHost("InsertPageBefore").InsertBefore(page, before);
        }
    }
}
