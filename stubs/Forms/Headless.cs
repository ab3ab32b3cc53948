// Stand-in for the Xamarin.Forms platform (headless): the console "screen", Appearing/Disappearing, back button and alerts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Forms.Internals
{
    public static class HeadlessPlatform
    {
        static readonly object sync = new object();
        static Page appeared;
        static Page shown;

        // Raised after a page that came on top was printed (the Android stand-in makes its renderers from it).
        public static event Action<Page> PageShown;

        // Set by the popup stand-in: the popup page on top, or null when no popup is shown.
        public static Func<Page> PopupTop { get; set; }

        // There is no separate UI thread: whatever runs, runs as on the main thread (BeginInvokeOnMainThread runs inline).
        public static bool IsMainThread
        {
            get { return true; }
        }

        // Answers for DisplayAlert(title, message, accept, cancel): true = accept. With none queued the alert is cancelled.
        public static ConcurrentQueue<bool> AlertAnswers { get; } = new ConcurrentQueue<bool>();

        // Answers for DisplayActionSheet: the button text to press. With none queued the sheet is cancelled.
        public static ConcurrentQueue<string> ActionSheetAnswers { get; } = new ConcurrentQueue<string>();

        // Every alert and action sheet shown, as printed.
        public static IReadOnlyList<string> Dialogs
        {
            get
            {
                lock (dialogs)
                {
                    return dialogs.ToList();
                }
            }
        }

        static readonly List<string> dialogs = new List<string>();

        // The page on top: the popup, else the top modal page, else the main page (the current page of a
        // NavigationPage, the Detail of a MasterDetailPage).
        public static Page TopPage
        {
            get { return PopupTop?.Invoke() ?? BaseTop(); }
        }

        static Page BaseTop()
        {
            var app = Application.Current;
            if (app == null)
            {
                return null;
            }
            return Resolve(app.ModalPages.LastOrDefault() ?? app.MainPage);
        }

        static Page Resolve(Page page)
        {
            for (int depth = 0; depth < 32; depth++)
            {
                if (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                {
                    page = navigationPage.CurrentPage;
                }
                else if (page is MasterDetailPage masterDetail && masterDetail.Detail != null)
                {
                    page = masterDetail.Detail;
                }
                else
                {
                    break;
                }
            }
            return page;
        }

        // After any change of the main page, a navigation stack or the modal stack.
        internal static void NavigationChanged()
        {
            Page top = BaseTop();
            Page previous;
            lock (sync)
            {
                previous = appeared;
                appeared = top;
            }
            if (previous != top)
            {
                previous?.SendDisappearing();
                top?.SendAppearing();
            }
            var visible = TopPage;
            bool changed;
            lock (sync)
            {
                changed = visible != null && visible != shown;
            }
            if (changed)
            {
                Show(visible);
            }
        }

        // Prints the page and raises PageShown. The popup stand-in calls Show(TopPage) after its stack changed.
        public static void Show(Page page)
        {
            if (page == null)
            {
                return;
            }
            string text = Render(page);
            lock (sync)
            {
                shown = page;
                Console.Write(text);
            }
            PageShown?.Invoke(page);
        }

        // The page as the screen shows it: its type and title, then the visible labels, entries and buttons in tree order.
        public static string Render(Page page)
        {
            var text = new StringBuilder();
            string title = string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title;
            text.AppendLine("=== " + page.GetType().Name + title + " ===");
            foreach (var child in page.ChildElements)
            {
                Write(child, text);
            }
            return text.ToString();
        }

        static void Write(Element element, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
            {
                text.AppendLine(label.Text);
            }
            else if (element is InputView input)
            {
                string value = input.Text;
                if (!string.IsNullOrEmpty(value) && input is Entry entry && entry.IsPassword)
                {
                    value = new string('*', value.Length);
                }
                text.AppendLine(string.IsNullOrEmpty(value) ? "[(" + input.Placeholder + ")]" : "[" + value + "]");
            }
            else if (element is Button button && !string.IsNullOrEmpty(button.Text))
            {
                text.AppendLine("<" + button.Text + ">");
            }
            else if (element is Image image && image.GestureRecognizers.Count > 0 && image.Source != null)
            {
                text.AppendLine("(" + ((image.Source as FileImageSource)?.File ?? image.Source.ToString()) + ")");
            }
            if (element is Page)
            {
                return;
            }
            foreach (var child in element.ChildElements)
            {
                Write(child, text);
            }
        }

        // Stub-only: the element and everything under it (content, children, cells, gesture recognizers, menu items), in tree order.
        public static IEnumerable<Element> Descendants(Element root)
        {
            yield return root;
            foreach (var child in root.ChildElements)
            {
                foreach (var element in Descendants(child))
                {
                    yield return element;
                }
            }
        }

        // The device back button: the top modal page (popped when it does not handle it), else the main page.
        public static bool SendBackButtonPressed()
        {
            var app = Application.Current;
            if (app == null)
            {
                return false;
            }
            var modal = app.ModalPages.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    app.PopModal();
                }
                return true;
            }
            return app.MainPage != null && app.MainPage.SendBackButtonPressed();
        }

        internal static Task<bool> Alert(string title, string message, string accept, string cancel)
        {
            // The task is already complete when returned, where Xamarin.Forms completes it when a
            // button is tapped; a one-button alert never takes from AlertAnswers.
            bool answer = false;
            if (accept != null && AlertAnswers.TryDequeue(out bool queued))
            {
                answer = queued;
            }
            string buttons = accept == null ? "[" + cancel + "]" : "[" + accept + "] [" + cancel + "]";
            Record("[Alert] " + title + ": " + message + " " + buttons + (accept == null ? "" : " -> " + (answer ? accept : cancel)));
            return Task.FromResult(answer);
        }

        internal static Task<string> ActionSheet(string title, string cancel, string destruction, string[] buttons)
        {
            var all = new[] { destruction }.Concat(buttons ?? new string[0]).Concat(new[] { cancel }).Where(b => b != null);
            // A queued text is returned unchecked even if no such button is shown, where
            // Xamarin.Forms answers with the button the user tapped.
            string answer = ActionSheetAnswers.TryDequeue(out string queued) ? queued : cancel;
            Record("[ActionSheet] " + title + ": " + string.Join(" ", all.Select(b => "[" + b + "]")) + " -> " + answer);
            return Task.FromResult(answer);
        }

        static void Record(string line)
        {
            lock (dialogs)
            {
                dialogs.Add(line);
            }
            Console.WriteLine(line);
        }
    }
}
