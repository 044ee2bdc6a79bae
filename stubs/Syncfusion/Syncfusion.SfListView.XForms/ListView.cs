// Stand-in for Syncfusion's Xamarin.Forms SfListView, which is paid and not served. Built on
// Xamarin.Forms views: one row per item from ItemTemplate, row taps, and a load-more row that runs
// LoadMoreCommand, with only the members Pelnelio uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public enum SelectionMode { None, Single, Multiple }
    public enum LoadMoreOption { None, Auto, AutoOnScroll, Manual }
    public enum LoadMorePosition { Top, Bottom }
    public enum AutoFitMode { None, Height, DynamicHeight }

    public class ListViewItemInfo
    {
        public object ItemData { get; internal set; }
    }

    /// <summary>Hosts one row; ListViewItemInfo holds the row's item.</summary>
    public class ListViewItem : ContentView
    {
        internal ListViewItemInfo ListViewItemInfo { get; set; }
    }

    public class HeaderItem : ListViewItem
    {
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public object ItemData { get; internal set; }
    }

    public class ListViewLoadedEventArgs : EventArgs
    {
    }

    public class DataSource
    {
        private readonly SfListView _owner;
        internal int _initCount;

        internal DataSource(SfListView owner) => _owner = owner;

        public IList<object> Items => (_owner.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

        public void BeginInit() => _initCount++;

        public void EndInit()
        {
            if (_initCount > 0) _initCount--;
            _owner.RefreshRows();
        }
    }

    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfListView), null,
                propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged(o, n));
        public static readonly BindableProperty LoadMoreCommandProperty =
            BindableProperty.Create(nameof(LoadMoreCommand), typeof(ICommand), typeof(SfListView), null,
                propertyChanged: (b, o, n) => ((SfListView)b).UpdateLoadMore());
        public static readonly BindableProperty LoadMoreCommandParameterProperty =
            BindableProperty.Create(nameof(LoadMoreCommandParameter), typeof(object), typeof(SfListView), null,
                propertyChanged: (b, o, n) => ((SfListView)b).UpdateLoadMore());
        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(SfListView), false,
                propertyChanged: (b, o, n) => ((SfListView)b)._busyIndicator.IsRunning = (bool)n);
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfListView), null);

        private readonly StackLayout _rows = new StackLayout();
        private readonly Button _loadMoreButton = new Button { Text = "Load more", IsVisible = false };
        private readonly ActivityIndicator _busyIndicator = new ActivityIndicator();
        private LoadMoreOption _loadMoreOption;
        private bool _loaded;

        public SfListView()
        {
            DataSource = new DataSource(this);
            _loadMoreButton.Clicked += (s, e) => LoadMore();
            Content = new StackLayout { Children = { _rows, _busyIndicator, _loadMoreButton } };
        }

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public ICommand LoadMoreCommand { get => (ICommand)GetValue(LoadMoreCommandProperty); set => SetValue(LoadMoreCommandProperty, value); }
        public object LoadMoreCommandParameter { get => GetValue(LoadMoreCommandParameterProperty); set => SetValue(LoadMoreCommandParameterProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public DataTemplate ItemTemplate { get; set; }
        public DataSource DataSource { get; }
        public SelectionMode SelectionMode { get; set; }
        /// <summary>
        /// LoadMorePosition, AutoFitMode, ItemSize, ItemSpacing and IsScrollBarVisible are only
        /// stored in this stub, unlike Syncfusion's SfListView, which sizes, spaces and places its
        /// rows and load-more view by them.
        /// </summary>
        public LoadMorePosition LoadMorePosition { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
        public double ItemSize { get; set; }
        public Thickness ItemSpacing { get; set; }
        public bool IsScrollBarVisible { get; set; }

        public LoadMoreOption LoadMoreOption
        {
            get => _loadMoreOption;
            set { _loadMoreOption = value; UpdateLoadMore(); }
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ListViewLoadedEventArgs> Loaded;

        /// <summary>
        /// The index range and canReload are ignored and every row is rebuilt, whereas Syncfusion's
        /// list refreshes only the given items.
        /// </summary>
        public void RefreshListViewItem(int startIndex = -1, int endIndex = -1, bool canReload = false) => RefreshRows();

        /// <summary>Every row is always shown here, so there is nothing to scroll.</summary>
        public void ScrollTo(double offset, bool animated = false)
        {
        }

        private void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= Items_CollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += Items_CollectionChanged;
            RefreshRows();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RefreshRows();

        internal void RefreshRows()
        {
            if (DataSource._initCount > 0) return;
            _rows.Children.Clear();
            foreach (var item in DataSource.Items)
                _rows.Children.Add(CreateRow(item));
            UpdateLoadMore();
            if (!_loaded)
            {
                _loaded = true;
                Loaded?.Invoke(this, new ListViewLoadedEventArgs());
            }
        }

        private ListViewItem CreateRow(object item)
        {
            var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
            var content = template?.CreateContent();
            var view = content is ViewCell cell ? cell.View : content as View ?? new Label { Text = item?.ToString() };
            // The names of the row's template stay with its view.
            if (content is ViewCell named && Xamarin.Forms.Internals.NameScope.GetNameScope(named) is Xamarin.Forms.Internals.INameScope scope)
                Xamarin.Forms.Internals.NameScope.SetNameScope(view, scope);
            var row = new ListViewItem { Content = view, BindingContext = item, ListViewItemInfo = new ListViewItemInfo { ItemData = item } };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>
            {
                // Multiple selection still keeps just the last tapped item here, unlike
                // Syncfusion's list, which gathers every selected item.
                if (SelectionMode != SelectionMode.None) SelectedItem = item;
                ItemTapped?.Invoke(this, new ItemTappedEventArgs { ItemData = item });
            };
            row.GestureRecognizers.Add(tap);
            return row;
        }

        private void UpdateLoadMore()
        {
            // Auto and AutoOnScroll also only show the button here and never load by themselves,
            // unlike Syncfusion's list, which runs the command when the end of the list is
            // reached.
            _loadMoreButton.IsVisible = LoadMoreOption != LoadMoreOption.None && LoadMoreCommand?.CanExecute(LoadMoreCommandParameter) == true;
        }

        /// <summary>Runs the load-more command while its CanExecute allows.</summary>
        public void LoadMore()
        {
            if (LoadMoreCommand?.CanExecute(LoadMoreCommandParameter) == true)
                LoadMoreCommand.Execute(LoadMoreCommandParameter);
            UpdateLoadMore();
        }
    }
}
