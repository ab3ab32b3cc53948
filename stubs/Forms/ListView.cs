// Stand-in for Xamarin.Forms (headless): ListView making a cell per item from its ItemTemplate, cells and data templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        readonly Func<object> loadTemplate;

        public DataTemplate()
        {
        }

        public DataTemplate(Type type)
            : this(() => Activator.CreateInstance(type))
        {
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            this.loadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate));
        }

        public object CreateContent()
        {
            if (loadTemplate == null)
            {
                throw new InvalidOperationException("The DataTemplate has no content.");
            }
            return loadTemplate();
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            var template = OnSelectTemplate(item, container);
            // A selector that returns another DataTemplateSelector is followed recursively here.
            // Xamarin.Forms throws NotSupportedException in that case.
            return template is DataTemplateSelector selector ? selector.SelectTemplate(item, container) : template;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public abstract class Cell : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        readonly ElementCollection<MenuItem> contextActions;

        protected Cell()
        {
            contextActions = new ElementCollection<MenuItem>(this);
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public double Height { get; set; } = -1;

        // The long-press menu; the driver picks an item with MenuItem.SendClicked().
        public IList<MenuItem> ContextActions
        {
            get { return contextActions; }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return contextActions.ToList(); }
        }
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get { return view; }
            set
            {
                var old = view;
                view = value;
                ReplaceChild(old, value);
                OnPropertyChanged(nameof(View));
            }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return view == null ? base.ChildElements : new Element[] { view }.Concat(base.ChildElements); }
        }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).RebuildCells());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView), null);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);

        readonly List<KeyValuePair<object, Cell>> cells = new List<KeyValuePair<object, Cell>>();

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        public event EventHandler Refreshing;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        public bool IsPullToRefreshEnabled
        {
            get { return (bool)GetValue(IsPullToRefreshEnabledProperty); }
            set { SetValue(IsPullToRefreshEnabledProperty, value); }
        }

        public ICommand RefreshCommand
        {
            get { return (ICommand)GetValue(RefreshCommandProperty); }
            set { SetValue(RefreshCommandProperty, value); }
        }

        public bool HasUnevenRows
        {
            get { return (bool)GetValue(HasUnevenRowsProperty); }
            set { SetValue(HasUnevenRowsProperty, value); }
        }

        public SeparatorVisibility SeparatorVisibility
        {
            get { return (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); }
            set { SetValue(SeparatorVisibilityProperty, value); }
        }

        // Stub-only: the cells made for the current items, in item order.
        public IReadOnlyList<Cell> Cells
        {
            get
            {
                lock (cells)
                {
                    return cells.Select(c => c.Value).ToList();
                }
            }
        }

        internal override IEnumerable<Element> ChildElements
        {
            get { return base.ChildElements.Concat(Cells); }
        }

        // Stub-only: the driver taps the row of this item: SelectedItem (ItemSelected when it changes), then ItemTapped.
        public void NotifyItemTapped(object item)
        {
            int index;
            lock (cells)
            {
                index = cells.FindIndex(c => Equals(c.Key, item));
            }
            if (index < 0)
            {
                throw new ArgumentException("The item is not in this ListView.", nameof(item));
            }
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
        }

        // The driver pulls the list down: IsRefreshing, Refreshing, RefreshCommand.
        public void BeginRefresh()
        {
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
            Commands.Run(RefreshCommand, null);
        }

        public void EndRefresh()
        {
            IsRefreshing = false;
        }

        void OnSelectedItemChanged(object item)
        {
            int index;
            lock (cells)
            {
                index = cells.FindIndex(c => Equals(c.Key, item));
            }
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldObservable)
            {
                oldObservable.CollectionChanged -= OnCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newObservable)
            {
                newObservable.CollectionChanged += OnCollectionChanged;
            }
            RebuildCells();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                int index = e.NewStartingIndex;
                foreach (var item in e.NewItems)
                {
                    var cell = CreateCell(item);
                    lock (cells)
                    {
                        cells.Insert(Math.Min(index++, cells.Count), new KeyValuePair<object, Cell>(item, cell));
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                List<Cell> removed;
                lock (cells)
                {
                    int count = Math.Min(e.OldItems.Count, cells.Count - e.OldStartingIndex);
                    removed = cells.GetRange(e.OldStartingIndex, count).Select(c => c.Value).ToList();
                    cells.RemoveRange(e.OldStartingIndex, count);
                }
                removed.ForEach(Release);
            }
            else
            {
                RebuildCells();
            }
        }

        void RebuildCells()
        {
            List<Cell> old;
            lock (cells)
            {
                old = cells.Select(c => c.Value).ToList();
                cells.Clear();
            }
            old.ForEach(Release);
            var source = ItemsSource;
            if (source == null)
            {
                return;
            }
            List<object> items = null;
            for (int attempt = 0; items == null; attempt++)
            {
                try
                {
                    items = source.Cast<object>().ToList();
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                    // The collection was changed by another thread while it was read: read it again.
                }
            }
            var made = items.Select(item => new KeyValuePair<object, Cell>(item, CreateCell(item))).ToList();
            lock (cells)
            {
                cells.AddRange(made);
            }
        }

        Cell CreateCell(object item)
        {
            var template = ItemTemplate;
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, this);
            }
            // With no ItemTemplate, this stub builds a ViewCell holding a Label with the item's
            // text. Xamarin.Forms creates a TextCell whose Text is item.ToString().
            object content = template != null ? template.CreateContent() : new Label { Text = item?.ToString() };
            // Template content that is a View is wrapped in a new ViewCell here. Xamarin.Forms
            // does not wrap a View; its ListView templates must produce a Cell.
            var cell = content as Cell ?? new ViewCell { View = (View)content };
            cell.BindingContext = item;
            cell.Parent = this;
            return cell;
        }
    }
}
