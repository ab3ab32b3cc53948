// Stand-in for Xamarin.Forms (headless): the element tree, layouts, name scopes, resources and styles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        Element parent;

        // The x:Name scope of a XAML root (set by the XAML loader).
        internal Dictionary<string, object> NameScope { get; set; }

        public Element Parent
        {
            get { return parent; }
            set
            {
                if (parent == value)
                {
                    return;
                }
                parent = value;
                if (value != null)
                {
                    SetInheritedBindingContext(this, value.BindingContext);
                }
                OnPropertyChanged(nameof(Parent));
            }
        }

        // The children in tree order (content, layout children, cells, gesture recognizers, menu items...).
        internal virtual IEnumerable<Element> ChildElements
        {
            get { return Enumerable.Empty<Element>(); }
        }

        internal override void PropagateBindingContext()
        {
            object context = BindingContext;
            foreach (var child in ChildElements.ToList())
            {
                SetInheritedBindingContext(child, context);
            }
        }

        internal void Adopt(Element child)
        {
            if (child != null)
            {
                child.Parent = this;
            }
        }

        internal void Release(Element child)
        {
            if (child != null && child.Parent == this)
            {
                child.Parent = null;
            }
        }

        internal void ReplaceChild(Element oldChild, Element newChild)
        {
            if (!ReferenceEquals(oldChild, newChild))
            {
                Release(oldChild);
                Adopt(newChild);
            }
        }
    }

    public static class NameScopeExtensions
    {
        /// <summary>
        /// When no element up the Parent chain has a name scope, this stub returns default(T).
        /// Xamarin.Forms instead throws InvalidOperationException because the element is not in a
        /// namescope.
        /// </summary>
        public static T FindByName<T>(this Element element, string name)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e.NameScope != null)
                {
                    return e.NameScope.TryGetValue(name, out object value) ? (T)value : default(T);
                }
            }
            return default(T);
        }
    }

    // A child list that makes its owner the parent of what it holds.
    public class ElementCollection<T> : Collection<T> where T : Element
    {
        readonly Element owner;

        internal ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            var old = this[index];
            base.SetItem(index, item);
            owner.ReplaceChild(old, item);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index];
            base.RemoveItem(index);
            owner.Release(old);
        }

        protected override void ClearItems()
        {
            var old = this.ToList();
            base.ClearItems();
            foreach (var item in old)
            {
                owner.Release(item);
            }
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty FlowDirectionProperty = BindableProperty.Create(nameof(FlowDirection), typeof(FlowDirection), typeof(VisualElement), FlowDirection.MatchParent);
        /// <summary>
        /// Setting Style to null, or to another style, leaves the old style's values on the element
        /// in this stub. Those values count as set, so the new style cannot overwrite them.
        /// Xamarin.Forms removes the old style's values before it applies the new one.
        /// </summary>
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) => ((Style)n)?.Apply(b));

        ResourceDictionary resources;

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public Color BackgroundColor
        {
            get { return (Color)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        public double WidthRequest
        {
            get { return (double)GetValue(WidthRequestProperty); }
            set { SetValue(WidthRequestProperty, value); }
        }

        public double HeightRequest
        {
            get { return (double)GetValue(HeightRequestProperty); }
            set { SetValue(HeightRequestProperty, value); }
        }

        public FlowDirection FlowDirection
        {
            get { return (FlowDirection)GetValue(FlowDirectionProperty); }
            set { SetValue(FlowDirectionProperty, value); }
        }

        public Style Style
        {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        internal bool HasResources
        {
            get { return resources != null; }
        }

        // Nothing is laid out headless: the size is the requested one, or -1 when none was requested.
        public double Width
        {
            get { return WidthRequest; }
        }

        public double Height
        {
            get { return HeightRequest; }
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        readonly ElementCollection<GestureRecognizer> gestureRecognizers;

        public View()
        {
            gestureRecognizers = new ElementCollection<GestureRecognizer>(this);
        }

        public LayoutOptions HorizontalOptions
        {
            get { return (LayoutOptions)GetValue(HorizontalOptionsProperty); }
            set { SetValue(HorizontalOptionsProperty, value); }
        }

        public LayoutOptions VerticalOptions
        {
            get { return (LayoutOptions)GetValue(VerticalOptionsProperty); }
            set { SetValue(VerticalOptionsProperty, value); }
        }

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public IList<GestureRecognizer> GestureRecognizers
        {
            get { return gestureRecognizers; }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return gestureRecognizers; }
        }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        readonly ElementCollection<T> children;

        protected Layout()
        {
            children = CreateChildren();
        }

        internal virtual ElementCollection<T> CreateChildren()
        {
            return new ElementCollection<T>(this);
        }

        public IList<T> Children
        {
            get { return children; }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return base.ChildElements.Concat(children.ToList()); }
        }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6.0);

        public StackOrientation Orientation
        {
            get { return (StackOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }
    }

    public interface IGridList<T> : IList<T> where T : View
    {
        void Add(View view, int left, int top);

        void Add(View view, int left, int right, int top, int bottom);
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6.0);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6.0);

        sealed class GridChildren : ElementCollection<View>, IGridList<View>
        {
            internal GridChildren(Grid owner)
                : base(owner)
            {
            }

            /// <summary>
            /// This stub accepts a negative left or top without a check. Xamarin.Forms throws
            /// ArgumentOutOfRangeException for either.
            /// </summary>
            public void Add(View view, int left, int top)
            {
                SetColumn(view, left);
                SetRow(view, top);
                Add(view);
            }

            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetColumn(view, left);
                // When right is not greater than left, this stub gives a span of 1 (for example
                // left 2, right 2 gives span 1). Xamarin.Forms throws ArgumentOutOfRangeException
                // when left >= right or top >= bottom.
                SetColumnSpan(view, Math.Max(1, right - left));
                SetRow(view, top);
                SetRowSpan(view, Math.Max(1, bottom - top));
                Add(view);
            }
        }

        internal override ElementCollection<View> CreateChildren()
        {
            return new GridChildren(this);
        }

        public new IGridList<View> Children
        {
            get { return (IGridList<View>)base.Children; }
        }

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();

        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public double RowSpacing
        {
            get { return (double)GetValue(RowSpacingProperty); }
            set { SetValue(RowSpacingProperty, value); }
        }

        public double ColumnSpacing
        {
            get { return (double)GetValue(ColumnSpacingProperty); }
            set { SetValue(ColumnSpacingProperty, value); }
        }

        public static void SetRow(BindableObject bindable, int value)
        {
            bindable.SetValue(RowProperty, value);
        }

        public static void SetColumn(BindableObject bindable, int value)
        {
            bindable.SetValue(ColumnProperty, value);
        }

        public static void SetRowSpan(BindableObject bindable, int value)
        {
            bindable.SetValue(RowSpanProperty, value);
        }

        public static void SetColumnSpan(BindableObject bindable, int value)
        {
            bindable.SetValue(ColumnSpanProperty, value);
        }
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((Element)b).ReplaceChild((Element)o, (Element)n));

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return Content == null ? base.ChildElements : base.ChildElements.Concat(new[] { Content }); }
        }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1.0f);

        public Frame()
        {
            Padding = 20;
        }

        public bool HasShadow
        {
            get { return (bool)GetValue(HasShadowProperty); }
            set { SetValue(HasShadowProperty, value); }
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public float CornerRadius
        {
            get { return (float)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => ((Element)b).ReplaceChild((Element)o, (Element)n));

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return Content == null ? base.ChildElements : base.ChildElements.Concat(new[] { Content }); }
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }
        public Style BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        // Style values rank below values set on the element itself; BasedOn values rank below this style's.
        internal void Apply(BindableObject target)
        {
            var values = new Dictionary<BindableProperty, object>();
            var chain = new List<Style>();
            for (Style s = this; s != null && !chain.Contains(s); s = s.BasedOn)
            {
                chain.Insert(0, s);
            }
            foreach (var style in chain)
            {
                foreach (var setter in style.Setters)
                {
                    if (setter.Property != null)
                    {
                        values[setter.Property] = setter.Value;
                    }
                }
            }
            // Values are written with plain SetValue, so afterwards they act as values set on the
            // element itself and cannot be told apart from them. In Xamarin.Forms, style values
            // keep a lower precedence than local values.
            foreach (var pair in values.Where(p => !target.IsSet(p.Key)).ToList())
            {
                if (pair.Value is BindingBase binding)
                {
                    target.SetBinding(pair.Key, binding);
                }
                else
                {
                    target.SetValue(pair.Key, pair.Value);
                }
            }
        }
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public object this[string key]
        {
            get
            {
                if (TryGetValue(key, out object value))
                {
                    return value;
                }
                throw new KeyNotFoundException("The resource '" + key + "' is not present in the dictionary.");
            }
            set
            {
                lock (items)
                {
                    items[key] = value;
                }
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(string key, object value)
        {
            lock (items)
            {
                items.Add(key, value);
            }
        }

        public void Add(Style implicitStyle)
        {
            Add(implicitStyle.TargetType.FullName, implicitStyle);
        }

        public bool ContainsKey(string key)
        {
            lock (items)
            {
                return items.ContainsKey(key);
            }
        }

        /// <summary>
        /// Lookups here search only this dictionary's own entries. Xamarin.Forms also searches
        /// merged dictionaries.
        /// </summary>
        public bool TryGetValue(string key, out object value)
        {
            lock (items)
            {
                return items.TryGetValue(key, out value);
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (items)
            {
                return items.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
