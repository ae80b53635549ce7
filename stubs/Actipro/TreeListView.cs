// Stands in for Actipro's WPF controls, written from this project's calls: TreeListView, a
// TreeListBox whose rows are split into columns under a header row.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Controls.Grids
{
    public enum ColumnSortDirection
    {
        Ascending,
        Descending
    }

    public class TreeListViewColumnEventArgs : EventArgs
    {
        public TreeListViewColumnEventArgs(TreeListViewColumn column)
        {
            Column = column;
        }

        public TreeListViewColumn Column { get; private set; }
    }

    public class TreeListViewColumnMenuEventArgs : EventArgs
    {
        public TreeListViewColumnMenuEventArgs(ContextMenu menu)
        {
            Menu = menu;
        }

        /// <summary>The header's menu, empty until handlers add to it; opened when it has items.</summary>
        public ContextMenu Menu { get; private set; }
    }

    public class TreeListViewColumn : DependencyObject
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(TreeListViewColumn), new PropertyMetadata(null, OnHeaderChanged));

        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
            "IsVisible", typeof(bool), typeof(TreeListViewColumn), new PropertyMetadata(true, OnCellsChanged));

        public static readonly DependencyProperty SortDirectionProperty = DependencyProperty.Register(
            "SortDirection", typeof(ColumnSortDirection?), typeof(TreeListViewColumn), new PropertyMetadata(null, OnHeaderChanged));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>Shown as an arrow on the header; sorting itself is up to the caller.</summary>
        public ColumnSortDirection? SortDirection
        {
            get { return (ColumnSortDirection?)GetValue(SortDirectionProperty); }
            set { SetValue(SortDirectionProperty, value); }
        }

        /// <summary>What a cell shows of its row's item; with neither this nor CellTemplate, the item itself.</summary>
        public BindingBase DisplayMemberBinding { get; set; }

        /// <summary>Template for a cell, given the row's item.</summary>
        public DataTemplate CellTemplate { get; set; }

        /// <summary>Raised on a change; the argument tells whether the rows' cells change too.</summary>
        internal event Action<bool> Changed;

        private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TreeListViewColumn)d).Changed?.Invoke(false);
        }

        private static void OnCellsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TreeListViewColumn)d).Changed?.Invoke(true);
        }
    }

    public class TreeListView : TreeListBox
    {
        private const string HeaderPartName = "PART_Header";

        // The header sits above the scrolled rows and scrolls sideways with them; its cells and
        // the rows' cells share column widths through the shared size scope.
        private const string TemplateXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ListBox}'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>" +
            "<ScrollViewer HorizontalScrollBarVisibility='Auto' VerticalScrollBarVisibility='Disabled' Focusable='False'>" +
            "<DockPanel Grid.IsSharedSizeScope='True'>" +
            "<Border x:Name='" + HeaderPartName + "' DockPanel.Dock='Top' Background='Transparent' Padding='1,0,0,0' />" +
            "<ScrollViewer HorizontalScrollBarVisibility='Disabled' VerticalScrollBarVisibility='Auto' CanContentScroll='True' Focusable='False'>" +
            "<ItemsPresenter />" +
            "</ScrollViewer></DockPanel></ScrollViewer></Border></ControlTemplate>";

        private readonly ObservableCollection<TreeListViewColumn> _columns = new ObservableCollection<TreeListViewColumn>();
        private readonly List<TreeListViewColumn> _hooked = new List<TreeListViewColumn>();
        private Border _header;

        public TreeListView()
        {
            _columns.CollectionChanged += OnColumnsChanged;
            Template = (ControlTemplate)XamlReader.Parse(TemplateXaml);
        }

        public ObservableCollection<TreeListViewColumn> Columns
        {
            get { return _columns; }
        }

        /// <summary>Raised on a right click on the header, before its menu opens.</summary>
        public event EventHandler<TreeListViewColumnMenuEventArgs> ColumnHeaderMenuRequested;

        /// <summary>Raised on a click on a column's header.</summary>
        public event EventHandler<TreeListViewColumnEventArgs> ColumnHeaderTapped;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_header != null)
                _header.MouseRightButtonUp -= OnHeaderRightButtonUp;
            _header = GetTemplateChild(HeaderPartName) as Border;
            if (_header != null)
                _header.MouseRightButtonUp += OnHeaderRightButtonUp;
            BuildHeader();
        }

        internal override FrameworkElement CreateRowContent(object item, FrameworkElement glyph)
        {
            return BuildColumnsGrid((column, isFirst) =>
            {
                var cell = new ContentPresenter { Margin = new Thickness(4, 0, 4, 0) };
                if (column.CellTemplate != null)
                {
                    cell.Content = item;
                    cell.ContentTemplate = column.CellTemplate;
                }
                else if (column.DisplayMemberBinding != null)
                {
                    cell.SetBinding(ContentPresenter.ContentProperty, column.DisplayMemberBinding);
                }
                else
                {
                    cell.Content = item;
                }

                if (!isFirst)
                    return cell;

                var panel = new DockPanel();
                panel.Children.Add(glyph);
                panel.Children.Add(cell);
                return panel;
            });
        }

        private Grid BuildColumnsGrid(Func<TreeListViewColumn, bool, FrameworkElement> createCell)
        {
            var grid = new Grid();
            for (var i = 0; i < Columns.Count; i++)
            {
                var column = Columns[i];
                if (!column.IsVisible)
                    continue;

                // This stub gives every column an Auto width, the widest of its cells across the
                // header and the rows shown, with no way to set or drag it, unlike Actipro's
                // columns, which take a Width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Column" + i });
                var cell = createCell(column, grid.ColumnDefinitions.Count == 1);
                Grid.SetColumn(cell, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(cell);
            }
            return grid;
        }

        private void BuildHeader()
        {
            if (_header == null)
                return;

            _header.Child = BuildColumnsGrid((column, isFirst) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new ContentPresenter { Content = column.Header });
                if (column.SortDirection != null)
                {
                    var arrow = column.SortDirection == ColumnSortDirection.Ascending ? "\u25B2" : "\u25BC";
                    panel.Children.Add(new TextBlock { Text = arrow, Margin = new Thickness(4, 0, 0, 0) });
                }

                var cell = new Border
                {
                    Child = panel,
                    Background = Brushes.Transparent,
                    BorderBrush = SystemColors.ControlDarkBrush,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(4, 2, 4, 2)
                };
                cell.MouseLeftButtonUp += (sender, e) => ColumnHeaderTapped?.Invoke(this, new TreeListViewColumnEventArgs(column));
                return cell;
            });
        }

        private void OnHeaderRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var menu = new ContextMenu();
            ColumnHeaderMenuRequested?.Invoke(this, new TreeListViewColumnMenuEventArgs(menu));
            if (menu.Items.Count == 0)
                return;

            menu.PlacementTarget = _header;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var column in _hooked)
                column.Changed -= OnColumnChanged;
            _hooked.Clear();
            foreach (var column in Columns)
            {
                column.Changed += OnColumnChanged;
                _hooked.Add(column);
            }
            OnColumnChanged(true);
        }

        private void OnColumnChanged(bool cellsToo)
        {
            BuildHeader();
            if (cellsToo)
                RebuildRowContents();
        }
    }
}
