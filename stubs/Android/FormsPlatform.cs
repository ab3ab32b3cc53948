// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (which real Xamarin keeps in the Android assembly),
// FormsAppCompatActivity and the renderers the head derives from. The screen itself is the headless Forms
// stand-in's console renderer; what this part adds is what Android does around it:
//   Forms.Init(activity, bundle)  registers every [assembly: Dependency] of the loaded app assemblies with
//                                 DependencyService, and from then on, for each page the headless platform shows,
//                                 creates a renderer for every element of the page's tree whose type (or nearest
//                                 base type) has an [assembly: ExportRenderer(element, renderer)] in a loaded
//                                 assembly: renderer(ctor(Context) with the activity), then its OnElementChanged runs
//                                 with the element. Each element gets its renderer once.
//   FormsAppCompatActivity        LoadApplication(app) sets Application.Current and shows its page if the platform
//                                 has not shown it yet; the activity's first OnStart sends the app OnStart, each
//                                 OnStop OnSleep, each later OnStart OnResume.
//
// Stub-only API (for tests and the example):
//   AndroidHost.Renderers   every renderer created, in order (IVisualElementRenderer: Element is what it renders).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android;
using Android.Content;
using Android.OS;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AButton = global::Android.Widget.Button;
using AColor = global::Android.Graphics.Color;
using AView = global::Android.Views.View;
using AViewGroup = global::Android.Views.ViewGroup;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object gate = new object();
        static readonly ConcurrentDictionary<Assembly, KeyValuePair<Type, Type>[]> exports = new ConcurrentDictionary<Assembly, KeyValuePair<Type, Type>[]>();
        static readonly ConditionalWeakTable<Element, IVisualElementRenderer> rendered = new ConditionalWeakTable<Element, IVisualElementRenderer>();
        static readonly PropertyInfo childElements = typeof(Element).GetProperty("ChildElements", BindingFlags.Instance | BindingFlags.NonPublic);
        static Context context;

        public static bool IsInitialized { get; private set; }

        internal static Page LastShown { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            lock (gate)
            {
                context = activity;
            }
            var head = activity.GetType().Assembly;
            foreach (var reference in head.GetReferencedAssemblies())
            {
                try
                {
                    Assembly.Load(reference);
                }
                catch (Exception)
                {
                    // Not part of the app: Android would not find it either.
                }
            }
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.IsDefined(typeof(DependencyAttribute), false))
                .ToArray();
            DependencyService.Initialize(assemblies);
            HeadlessPlatform.PageShown -= OnPageShown;
            HeadlessPlatform.PageShown += OnPageShown;
            IsInitialized = true;
        }

        internal static void Reset()
        {
            HeadlessPlatform.PageShown -= OnPageShown;
            lock (gate)
            {
                context = null;
                LastShown = null;
            }
            IsInitialized = false;
        }

        static void OnPageShown(Page page)
        {
            Context activity;
            lock (gate)
            {
                LastShown = page;
                activity = context;
            }
            var map = ExportedRenderers();
            foreach (var element in Tree(page))
            {
                var rendererType = RendererFor(element.GetType(), map);
                if (rendererType == null)
                {
                    continue;
                }
                IVisualElementRenderer renderer;
                lock (gate)
                {
                    if (rendered.TryGetValue(element, out _))
                    {
                        continue;
                    }
                    renderer = (IVisualElementRenderer)Activator.CreateInstance(rendererType, activity);
                    rendered.Add(element, renderer);
                }
                AndroidHost.AddRenderer(renderer);
                renderer.SetElement((VisualElement)element);
            }
        }

        static Dictionary<Type, Type> ExportedRenderers()
        {
            var map = new Dictionary<Type, Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                var pairs = exports.GetOrAdd(assembly, a => a.GetCustomAttributes<ExportRendererAttribute>()
                    .Select(e => new KeyValuePair<Type, Type>(e.HandlerType, e.TargetType)).ToArray());
                foreach (var pair in pairs)
                {
                    map[pair.Key] = pair.Value;
                }
            }
            return map;
        }

        static Type RendererFor(Type elementType, Dictionary<Type, Type> map)
        {
            for (var type = elementType; type != null && typeof(VisualElement).IsAssignableFrom(type); type = type.BaseType)
            {
                if (map.TryGetValue(type, out var renderer) && typeof(IVisualElementRenderer).IsAssignableFrom(renderer))
                {
                    return renderer;
                }
            }
            return null;
        }

        // The page and every element below it, in tree order (the headless stand-in's own child list).
        static IEnumerable<Element> Tree(Element root)
        {
            var stack = new Stack<Element>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var element = stack.Pop();
                yield return element;
                var children = ((IEnumerable<Element>)childElements.GetValue(element))?.Where(c => c != null).ToList() ?? new List<Element>();
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// This stub derives from Activity, whereas Xamarin.Forms' FormsAppCompatActivity derives from
    /// AppCompatActivity.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Xamarin.Forms.Application application;
        bool startedOnce;

        /// <summary>
        /// This stub only stores this value and ToolbarResource and never reads them;
        /// Xamarin.Forms' activity inflates its tab layout and toolbar from these resource ids.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
            var top = HeadlessPlatform.TopPage;
            if (top != null && top != Forms.LastShown)
            {
                HeadlessPlatform.Show(top);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null)
            {
                return;
            }
            if (!startedOnce)
            {
                startedOnce = true;
                application.SendStart();
            }
            else
            {
                application.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }
    }

    /// <summary>
    /// This stub has only Element and SetElement; Xamarin.Forms' interface also has the native
    /// View, the ElementChanged event, GetDesiredSize, Tracker and UpdateLayout.
    /// </summary>
    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context)
            : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element
        {
            get { return Element; }
        }

        /// <summary>
        /// This stub only swaps Element and calls OnElementChanged. Unlike Xamarin.Forms, it does
        /// not subscribe to the element's PropertyChanged, so no renderer sees later property
        /// changes.
        /// </summary>
        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        /// <summary>
        /// This stub's body is empty. In Xamarin.Forms, the base method also raises the
        /// ElementChanged event for listeners.
        /// </summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context)
            : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        // The native view joins the renderer's layout, which gives it layout params (match parent).
        protected void SetNativeControl(TNativeView control)
        {
            // This stub only stores the control and gives it match-parent layout params;
            // Xamarin.Forms' SetNativeControl also adds the control to the renderer's child views.
            Control = control;
            control.LayoutParameters = new AViewGroup.LayoutParams(AViewGroup.LayoutParams.MatchParent, AViewGroup.LayoutParams.MatchParent);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, EditText>
    {
        public EntryRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                // Only the placeholder becomes the hint. Unlike Xamarin.Forms' EntryRenderer,
                // text, colors, font and keyboard are not copied, and typing does not update
                // Entry.Text.
                SetNativeControl(new EditText(Context) { Hint = e.NewElement.Placeholder });
            }
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, EditText>
    {
        public EditorRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                // As with Entry, only the placeholder is copied in this stub; the editor's text
                // and styling are not.
                SetNativeControl(new EditText(Context) { Hint = e.NewElement.Placeholder });
            }
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                // Only Title becomes the hint, and a tap opens no item-selection dialog, unlike
                // Xamarin.Forms' PickerRenderer.
                SetNativeControl(new EditText(Context) { Hint = e.NewElement.Title });
            }
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                // This stub creates the native button without text and sets no click listener, so
                // Button.Clicked is not raised from it, unlike Xamarin.Forms' ButtonRenderer.
                SetNativeControl(new AButton(Context));
            }
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self)
        {
            if (self.IsDefault)
            {
                return default(AColor);
            }
            return new AColor((int)(self.A * 255), (int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255));
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly List<IVisualElementRenderer> renderers = new List<IVisualElementRenderer>();

        public static IReadOnlyList<IVisualElementRenderer> Renderers
        {
            get { lock (renderers) { return renderers.ToArray(); } }
        }

        internal static void AddRenderer(IVisualElementRenderer renderer)
        {
            lock (renderers)
            {
                renderers.Add(renderer);
            }
        }

        static void ResetRenderers()
        {
            lock (renderers)
            {
                renderers.Clear();
            }
            Forms.Reset();
        }
    }
}
