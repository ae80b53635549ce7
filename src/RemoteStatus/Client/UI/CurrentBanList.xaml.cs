/*
 * A WPF user control lists the blocks (bans) reported by a linked server, lets the user sort them
 * by column, shows details of the selected block in an expander, and offers a forgive action.
 * UpdateBanList records the current server, relabels the forgive button, merges the incoming ban
 * section into the BanItemManager and refreshes the time and count labels. On first load the
 * manager is seeded with an empty section before the tree is bound to its root item. Both updates
 * and selection changes go through ReflectSelectedItem, which keeps the header, summary text and
 * button state matched to the selected item. Sortable<T> pairs display text with a value so that
 * ordering follows the value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NodaTime;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Common;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.RemoteStatus.Client.Common;
using ActiproSoftware.Windows.Controls.Grids;

namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// Interaction logic for CurrentBanList.xaml
    /// </summary>
    public partial class CurrentBanList : UserControl
    {
        CurrentBanListRootItem _rootItem;
        BanItemManager _banItemManager;
        /// <summary>
        /// Replaced on every UpdateBanList call, and the forgive handler sends its request through
        /// whichever server was set last.
        /// </summary>
        LinkedObvilinComputer _currentServer;
        /// <summary>
        /// WPF can raise Loaded more than once, so this flag limits the seeding and tree binding to
        /// the first time.
        /// </summary>
        bool _hasInited = false;

        public CurrentBanList()
        {
            this.InitializeComponent();

            _banItemManager = new BanItemManager(this.Dispatcher);
        }

        public IBanItemManager BanItemManager
        {
            get { return _banItemManager; }
        }

        internal void UpdateBanList(LinkedObvilinComputer server, DateTimeZones dateTimeZones, PreferredTimeDisplay currentPreferredTimeDisplay, RemoteStatusRelayBanSectionWrapper banInfo)
        {
            _currentServer = server;

            // Only the button text depends on server support here; whether the button is enabled
            // comes from the selected item's CanForgive in ReflectSelectedItem.
            if (_currentServer.SupportsForgiveBlock)
            {
                buttonForgiveBlock.Content = "Forgive block";
            }
            else
            {
                buttonForgiveBlock.Content = "Forgive block (not locally supported)";
            }

            _banItemManager.MergeBans(server, dateTimeZones, currentPreferredTimeDisplay, banInfo);
            labelUpdated.Content = "Blocks updated: " + dateTimeZones.FormatDateTime(banInfo.LastUpdatedUtc, currentPreferredTimeDisplay);
            // Chooses wording by count: 0 gives "No blocks", 1 gives "One block", and 5 gives "5
            // blocks".
            labelCount.Content = banInfo.Count == 0 ? "No blocks" : banInfo.Count == 1 ? "One block" : banInfo.Count.ToString() + " blocks";

            // The merge may have changed the data behind the selected item, so the header, summary
            // and button state are recomputed.
            this.ReflectSelectedItem();
        }

        private void CurrentBanList_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_hasInited)
                return;

            _hasInited = true;

            // LiveSettings may be null here, as in the expander handlers below.
            if (SavedSettings.LiveSettings != null)
                this.expanderBlockInfo.IsExpanded = SavedSettings.LiveSettings.ShowBlockDetail;

            this.ReflectSelectedItem();
            // An empty section with no server and UTC display is merged before RootItem is read at
            // the end of this handler, so the tree starts out empty.
            _banItemManager.MergeBans(null, DateTimeZones.UTC, PreferredTimeDisplay.UTC,
                new RemoteStatusRelayBanSectionWrapper()
                {
                    LastUpdatedUtc = DateTime.UtcNow,
                    Count = 0,
                    BanInfo = new RemoteStatusRelayBanInfo()
                    {
                        Bans = new RemoteStatusRelayBanInstruction[0],
                        Providers = new string[0],
                        Rules = new string[0],
                        InfoKeys = new string[0]
                    }
                });

            this.treeBlocks.RootItem = _banItemManager.RootItem;
        }

        private void TreeBlocks_OnColumnHeaderTapped(object sender, TreeListViewColumnEventArgs e)
        {
            TreeListViewColumn target = e.Column;

            TreeListViewColumn[] columns = new TreeListViewColumn[] { colType, colIP, colExpiry };

            ColumnSortOrder? sortOrder = null;
            ColumnSortDirection? sortDirection = null;

            // Clicks toggle the order: an unsorted or descending column becomes ascending, and an
            // ascending one becomes descending. For example, the first click on the IP column
            // gives ByIP, and a second click gives ByIPDesc.
            if ((target.SortDirection == null) || (target.SortDirection == ColumnSortDirection.Descending))
            {
                if (target == colType)
                {
                    sortOrder = ColumnSortOrder.ByType;
                    sortDirection = ColumnSortDirection.Ascending;
                }
                else if (target == colIP)
                {
                    sortOrder = ColumnSortOrder.ByIP;
                    sortDirection = ColumnSortDirection.Ascending;
                }
                else if (target == colExpiry)
                {
                    sortOrder = ColumnSortOrder.ByExpiry;
                    sortDirection = ColumnSortDirection.Ascending;
                }
            }
            else
            {
                if (target == colType)
                {
                    sortOrder = ColumnSortOrder.ByTypeDesc;
                    sortDirection = ColumnSortDirection.Descending;
                }
                else if (target == colIP)
                {
                    sortOrder = ColumnSortOrder.ByIPDesc;
                    sortDirection = ColumnSortDirection.Descending;
                }
                else if (target == colExpiry)
                {
                    sortOrder = ColumnSortOrder.ByExpiryDesc;
                    sortDirection = ColumnSortDirection.Descending;
                }

            }

            // Clear the sort direction on every column
            foreach (TreeListViewColumn column in columns)
                column.SortDirection = null;

            // If the tapped column is not one of the three known columns, both values stay null,
            // so every indicator is left cleared and the current sort is kept.
            if (sortDirection != null && sortOrder != null)
            {
                target.SortDirection = sortDirection;
                this._banItemManager.ChangeSort(sortOrder.Value);
            }
        }

        private void ButtonForgiveBlock_OnClick(object sender, RoutedEventArgs e)
        {
            CurrentBanListItem currentSelectedRule = this.treeBlocks.SelectedItem as CurrentBanListItem;
            // Forgiving needs one address, so a block whose range covers several addresses is
            // ignored without any message even when CanForgive is true.
            if (currentSelectedRule != null && currentSelectedRule.CanForgive && currentSelectedRule.IPRange.CoversSingleAddress)
            {
                this._currentServer.ForgiveBlock(currentSelectedRule.IPRange.FirstAddress);
            }
        }

        private void TreeBlocks_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReflectSelectedItem();
        }

        private void ReflectSelectedItem()
        {
            CurrentBanListItem item = this.treeBlocks.SelectedItem as CurrentBanListItem;
            if (item == null)
            {
                this.expanderBlockInfo.Header = "Selected block info";
                this.buttonForgiveBlock.IsEnabled = false;
                this.labelSelectedBlockSummary.Text = "No block selected";
            }
            else
            {
                this.expanderBlockInfo.Header = item.IPAddress;
                this.buttonForgiveBlock.IsEnabled = item.CanForgive;
                // The summary puts the item's tooltip text on the first line and the long-form
                // expiry on the second.
                this.labelSelectedBlockSummary.Text = item.ToolTip + "\n" + item.ExpiresLongForm;
            }
        }

        private void Expander_OnExpanded(object sender, RoutedEventArgs e)
        {
            // Saving the state here lets the next first load reopen the expander the way the user
            // left it.
            if (SavedSettings.LiveSettings != null)
                SavedSettings.LiveSettings.ShowBlockDetail = true;
        }

        private void Expander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            if (SavedSettings.LiveSettings != null)
                SavedSettings.LiveSettings.ShowBlockDetail = false;
        }
    }

    /// <summary>
    /// Wraps a display string with a typed value, so that ToString shows the text while comparisons
    /// use the value through the default comparer for T.
    /// </summary>
    public class Sortable<T> : IComparable<Sortable<T>>, IComparable
    {
        private static readonly IComparer<T> _comparer = Comparer<T>.Default;

        private readonly string _text;
        private readonly T _value;

        public Sortable(string text, T value)
        {
            _text = text;
            _value = value;
        }

        public string Text
        {
            get { return _text; }
        }

        public T Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Only Value is compared and the text is ignored, so two items with different text but
        /// equal values compare as 0.
        /// </summary>
        public int CompareTo(Sortable<T> other)
        {
            return _comparer.Compare(this.Value, other.Value);
        }

        public override string ToString()
        {
            return _text;
        }

        /// <summary>
        /// The non-generic form hands Sortable&lt;T&gt; arguments to the typed comparison and
        /// returns 0 for any other object, which then sorts as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Sortable<T>)
                return this.CompareTo((Sortable<T>)obj);
            return 0;
        }
    }
}
