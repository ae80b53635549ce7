/*
 * Keeps a sortable list of ban entries for one linked server, built from relay ban data and
 * exposed through a root item for display. MergeBans and ChangeSort queue their work on the
 * dispatcher, and both end in ReorderBans. ReorderBans refills the shared observable collection in
 * the current column order and records each IP range's row. Every merge clears the list and
 * rebuilds it from the incoming bans. LastUpdatedText and CountText raise change notifications
 * only when their text actually changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Obvilin.ClientCommon;
using Obvilin.ProviderInterface;
using Obvilin.RemoteStatus.Client.Annotations;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client.UI
{
    internal class BanItemManager : IBanItemManager, INotifyPropertyChanged
    {
        private readonly Dispatcher _dispatcher;

        private readonly ObservableCollection<CurrentBanListItem> _banListItems;
        private readonly CurrentBanListRootItem _rootItem;
        /// <summary>
        /// Row position of each IP range in the last ordering; if two items share a range, the
        /// later row wins.
        /// </summary>
        private readonly Dictionary<IPRange, int> _rowIndex = new Dictionary<IPRange, int>();
        /// <summary>
        /// Compared by reference in MergeBans to decide whether incoming data belongs to a
        /// different server.
        /// </summary>
        private LinkedObvilinComputer _knownServer;
        private string _lastUpdatedText;
        private string _countText;
        private ColumnSortOrder _columnSortOrder;

        public BanItemManager(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _banListItems = new ObservableCollection<CurrentBanListItem>();
            // The root item is given this same collection instance, so every clear and add below
            // shows up through RootItem.Children.
            _rootItem = new CurrentBanListRootItem(_banListItems);
        }

        public CurrentBanListRootItem RootItem => _rootItem;

        /// <summary>
        /// Returns at once; the merge runs later on the dispatcher's thread, so the observable
        /// collection is only changed there.
        /// </summary>
        public void MergeBans(LinkedObvilinComputer server, DateTimeZones dateTimeZones,
            PreferredTimeDisplay currentPreferredTimeDisplay, RemoteStatusRelayBanSectionWrapper banInfo)
        {
            // Can only show one server at a time so just automatically clear when it changes..
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A null server always counts as a change, and so does an equal but separate
                // server object, because only reference identity is checked.
                var refresh = (server == null) || (!ReferenceEquals(server, _knownServer));
                _knownServer = server;
                var providerInfo = server?.ProviderInfo;

                if (refresh)
                {
                    MergeBansStartOver(banInfo, providerInfo, dateTimeZones, currentPreferredTimeDisplay);
                }
                else
                {
                    MergeBansIncrementally(banInfo, providerInfo, dateTimeZones, currentPreferredTimeDisplay);
                }
            }));
        }

        private void MergeBansIncrementally(RemoteStatusRelayBanSectionWrapper banInfo,
            Dictionary<string, RemoteStatusRelayProviderInfo> providerInfo, DateTimeZones dateTimeZones,
            PreferredTimeDisplay currentPreferredTimeDisplay)
        {
            MergeBansStartOver(banInfo, providerInfo, dateTimeZones, currentPreferredTimeDisplay);
        }

        private void MergeBansStartOver(RemoteStatusRelayBanSectionWrapper banInfo,
            Dictionary<string, RemoteStatusRelayProviderInfo> providerInfo, DateTimeZones dateTimeZones,
            PreferredTimeDisplay currentPreferredTimeDisplay)
        {
            _rowIndex.Clear();
            _banListItems.Clear();

            // The list was already cleared above, so missing ban data leaves it empty rather than
            // showing the previous bans.
            if (banInfo.BanInfo == null) return;
            var banList = banInfo.BanInfo;

            // Items are built into a separate list first so ReorderBans can add them in sorted
            // order.
            var toAdd = new List<CurrentBanListItem>();
            foreach (RemoteStatusRelayBanInstruction ban in banList.Bans)
            {
                var item = new CurrentBanListItem(ban, banList, providerInfo, dateTimeZones, currentPreferredTimeDisplay);
                toAdd.Add(item);
            }

            ReorderBans(toAdd);
        }

        internal void ChangeSort(ColumnSortOrder order)
        {
            // This check runs before queuing, but the new order is stored only when the queued
            // action runs.
            if (_columnSortOrder == order) return;

            _dispatcher.BeginInvoke(new Action(() =>
            {
                _columnSortOrder = order;
                // ToList takes a copy because ReorderBans clears _banListItems before refilling it
                // from the list it is given.
                ReorderBans(_banListItems.ToList());
            }));
        }

        private void ReorderBans(List<CurrentBanListItem> toSort)
        {
            if (_banListItems.Count != 0) _banListItems.Clear();

            IOrderedEnumerable<CurrentBanListItem> orderedList;
            switch (_columnSortOrder)
            {
                case ColumnSortOrder.ByIP:
                    orderedList = toSort
                        .OrderBy(c => c.IPRange, IPRangeComparer.Instance)
                        .ThenBy(c => c.ExpirationDate.Value);
                    break;

                case ColumnSortOrder.ByIPDesc:
                    orderedList = toSort
                        .OrderByDescending(c => c.IPRange, IPRangeComparer.Instance)
                        .ThenBy(c => c.ExpirationDate.Value);
                    break;

                case ColumnSortOrder.ByType:
                    orderedList = toSort
                        .OrderBy(c => c.SortableEntryType)
                        .ThenBy(c => c.CountryCode)
                        .ThenBy(c => c.IPRange, IPRangeComparer.Instance);
                    break;

                // For example, with ByTypeDesc two entries of the same type and country still fall
                // back to ascending IP order.
                case ColumnSortOrder.ByTypeDesc:
                    orderedList = toSort
                        .OrderByDescending(c => c.SortableEntryType)
                        .ThenByDescending(c => c.CountryCode)
                        .ThenBy(c => c.IPRange, IPRangeComparer.Instance);
                    break;

                case ColumnSortOrder.ByExpiry:
                    orderedList = toSort
                        .OrderBy(c => c.ExpirationDate.Value)
                        .ThenBy(c => c.IPRange, IPRangeComparer.Instance);
                    break;

                case ColumnSortOrder.ByExpiryDesc:
                    orderedList = toSort
                        .OrderByDescending(c => c.ExpirationDate.Value)
                        .ThenBy(c => c.IPRange, IPRangeComparer.Instance);
                    break;

                default:
                    // Any enum value without a case here throws after the collection has already
                    // been cleared.
                    throw new ArgumentOutOfRangeException();
            }

            var nextRowIndex = 0;
            foreach (CurrentBanListItem item in orderedList)
            {
                _banListItems.Add(item);
                // Rows are numbered 0, 1, 2 in the order added, matching each item's index in
                // _banListItems.
                _rowIndex[item.IPRange] = nextRowIndex;
                nextRowIndex++;
            }
        }

        public string LastUpdatedText
        {
            get { return _lastUpdatedText; }
            set
            {
                // Setting the same text again raises no PropertyChanged event.
                if (value == _lastUpdatedText) return;
                _lastUpdatedText = value;
                OnPropertyChanged();
            }
        }

        public string CountText
        {
            get { return _countText; }
            set
            {
                if (value == _countText) return;
                _countText = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
