// Stands in for Actipro's WPF controls, written from this project's calls: TreeListBox, a list box
// that shows a tree as a flat list of the visible rows, indented, with expander glyphs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ActiproSoftware.Windows.Controls.Grids
{
    /// <summary>Tells a TreeListBox which items have children and what they are.</summary>
    public class TreeListBoxItemAdapter
    {
        /// <summary>Name of the property on an item that holds its children.</summary>
        public string ChildrenPath { get; set; }

        /// <summary>Whether an item the user has not expanded or collapsed starts expanded.</summary>
        public bool IsExpandedDefault { get; set; }

        public virtual bool CanHaveChildren(TreeListBox ownerControl, object item)
        {
            return GetChildren(ownerControl, item) != null;
        }

        public virtual IEnumerable GetChildren(TreeListBox ownerControl, object item)
        {
            if (item == null || string.IsNullOrEmpty(ChildrenPath))
                return null;
            var property = item.GetType().GetProperty(ChildrenPath);
            return property == null ? null : property.GetValue(item, null) as IEnumerable;
        }
    }

    public class TreeListBoxItemMenuEventArgs : EventArgs
    {
        public TreeListBoxItemMenuEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; private set; }

        /// <summary>The menu to open for the item; left null, no menu opens.</summary>
        public ContextMenu Menu { get; set; }
    }

    /// <summary>
    /// Carries no data in this stub, so ItemExpanded and ItemCollapsed handlers can't tell which
    /// item changed, unlike Actipro, whose expansion event args name the item.
    /// </summary>
    public class TreeListBoxItemExpansionEventArgs : EventArgs
    {
    }

    public class TreeListBox : ListBox
    {
        private const double IndentWidth = 16;

        private readonly ObservableCollection<object> _rows = new ObservableCollection<object>();
        private readonly Dictionary<object, RowState> _states = new Dictionary<object, RowState>(new ReferenceComparer());
        private readonly ConditionalWeakTable<object, object> _expanded = new ConditionalWeakTable<object, object>();
        private readonly HashSet<INotifyCollectionChanged> _watched = new HashSet<INotifyCollectionChanged>();
        private readonly HashSet<TreeRow> _realized = new HashSet<TreeRow>();
        private TreeListBoxItemAdapter _itemAdapter;
        private object _rootItem;
        private bool _isRootItemVisible = true;
        private bool _rebuildPending;

        public TreeListBox()
        {
            // An adapter set in XAML replaces this one; without one, children are read from a
            // Children property.
            _itemAdapter = new TreeListBoxItemAdapter { ChildrenPath = "Children" };
            ItemsSource = _rows;
        }

        public event EventHandler<TreeListBoxItemMenuEventArgs> ItemMenuRequested;
        public event EventHandler<TreeListBoxItemExpansionEventArgs> ItemExpanded;
        public event EventHandler<TreeListBoxItemExpansionEventArgs> ItemCollapsed;

        public TreeListBoxItemAdapter ItemAdapter
        {
            get { return _itemAdapter; }
            set { _itemAdapter = value; Rebuild(); }
        }

        /// <summary>The item whose children are the top rows (the item itself is a row only when IsRootItemVisible).</summary>
        public object RootItem
        {
            get { return _rootItem; }
            set { _rootItem = value; Rebuild(); }
        }

        public bool IsRootItemVisible
        {
            get { return _isRootItemVisible; }
            set { _isRootItemVisible = value; Rebuild(); }
        }

        /// <summary>Builds what a row shows: the expander glyph (already indented), then the item.</summary>
        internal virtual FrameworkElement CreateRowContent(object item, FrameworkElement glyph)
        {
            var panel = new DockPanel();
            panel.Children.Add(glyph);
            panel.Children.Add(new ContentPresenter { Content = item });
            return panel;
        }

        /// <summary>Builds the content of every row shown now again (after a column change).</summary>
        internal void RebuildRowContents()
        {
            foreach (var row in _realized)
                row.Build();
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeRow(this);
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeRow;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var row = (TreeRow)element;
            row.Item = item;
            row.Build();
            _realized.Add(row);
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            _realized.Remove((TreeRow)element);
        }

        private bool IsExpanded(object item)
        {
            object expanded;
            if (_expanded.TryGetValue(item, out expanded))
                return (bool)expanded;
            return _itemAdapter != null && _itemAdapter.IsExpandedDefault;
        }

        private void Toggle(object item)
        {
            var expand = !IsExpanded(item);
            _expanded.Remove(item);
            _expanded.Add(item, expand);
            Rebuild();

            var handler = expand ? ItemExpanded : ItemCollapsed;
            handler?.Invoke(this, new TreeListBoxItemExpansionEventArgs());
        }

        private void RequestItemMenu(TreeRow row)
        {
            var args = new TreeListBoxItemMenuEventArgs(row.Item);
            ItemMenuRequested?.Invoke(this, args);
            if (args.Menu == null)
                return;

            args.Menu.PlacementTarget = row;
            args.Menu.Placement = PlacementMode.MousePoint;
            args.Menu.IsOpen = true;
        }

        private IEnumerable ChildrenOf(object item)
        {
            if (_itemAdapter == null || !_itemAdapter.CanHaveChildren(this, item))
                return null;

            var children = _itemAdapter.GetChildren(this, item);
            var notifying = children as INotifyCollectionChanged;
            if (notifying != null && _watched.Add(notifying))
                notifying.CollectionChanged += OnChildrenChanged;
            return children;
        }

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Clear followed by many Adds is shown once, after the changes.
            if (_rebuildPending)
                return;
            _rebuildPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(Rebuild));
        }

        private void AddRows(object item, int depth, List<object> rows)
        {
            var children = ChildrenOf(item);
            var expanded = IsExpanded(item);
            var hasChildren = children != null && children.GetEnumerator().MoveNext();

            rows.Add(item);
            _states[item] = new RowState { Depth = depth, HasChildren = hasChildren, IsExpanded = expanded };

            if (hasChildren && expanded)
                AddChildRows(children, depth + 1, rows);
        }

        private void AddChildRows(IEnumerable children, int depth, List<object> rows)
        {
            foreach (var child in children)
            {
                if (child != null)
                    AddRows(child, depth, rows);
            }
        }

        /// <summary>Works out the visible rows again and brings the list in line, keeping rows that stay.</summary>
        private void Rebuild()
        {
            _rebuildPending = false;
            foreach (var notifying in _watched)
                notifying.CollectionChanged -= OnChildrenChanged;
            _watched.Clear();
            _states.Clear();

            var rows = new List<object>();
            if (_rootItem != null)
            {
                if (_isRootItemVisible)
                {
                    AddRows(_rootItem, 0, rows);
                }
                else
                {
                    var children = ChildrenOf(_rootItem);
                    if (children != null)
                        AddChildRows(children, 0, rows);
                }
            }

            for (var i = _rows.Count - 1; i >= 0; i--)
            {
                if (!_states.ContainsKey(_rows[i]))
                    _rows.RemoveAt(i);
            }

            for (var i = 0; i < rows.Count; i++)
            {
                if (i < _rows.Count && ReferenceEquals(_rows[i], rows[i]))
                    continue;

                var from = -1;
                for (var j = i + 1; j < _rows.Count && from < 0; j++)
                {
                    if (ReferenceEquals(_rows[j], rows[i]))
                        from = j;
                }

                if (from >= 0)
                    _rows.Move(from, i);
                else
                    _rows.Insert(i, rows[i]);
            }

            while (_rows.Count > rows.Count)
                _rows.RemoveAt(_rows.Count - 1);

            foreach (var row in _realized)
                row.Update();
        }

        private struct RowState
        {
            public int Depth;
            public bool HasChildren;
            public bool IsExpanded;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>The container of one row: indentation, expander glyph, and the owner's row content.</summary>
        private sealed class TreeRow : ListBoxItem
        {
            private readonly TreeListBox _owner;
            private TextBlock _glyph;

            public TreeRow(TreeListBox owner)
            {
                _owner = owner;
                Padding = new Thickness(0, 1, 0, 1);
            }

            public object Item { get; set; }

            public void Build()
            {
                _glyph = new TextBlock { Width = IndentWidth, TextAlignment = TextAlignment.Center };
                _glyph.MouseLeftButtonDown += (sender, e) =>
                {
                    if (_glyph.Text.Length == 0)
                        return;
                    e.Handled = true;
                    _owner.Toggle(Item);
                };

                var content = _owner.CreateRowContent(Item, _glyph);
                content.DataContext = Item;
                Content = content;
                Update();
            }

            public void Update()
            {
                RowState state;
                if (_glyph == null || Item == null || !_owner._states.TryGetValue(Item, out state))
                    return;

                _glyph.Margin = new Thickness(state.Depth * IndentWidth, 0, 0, 0);
                _glyph.Text = !state.HasChildren ? "" : state.IsExpanded ? "\u25BE" : "\u25B8";
                _glyph.Background = state.HasChildren ? Brushes.Transparent : null;
                _glyph.Cursor = state.HasChildren ? Cursors.Hand : null;
            }

            protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
            {
                base.OnMouseRightButtonUp(e);
                if (e.Handled)
                    return;
                e.Handled = true;
                _owner.RequestItemMenu(this);
            }
        }
    }
}
