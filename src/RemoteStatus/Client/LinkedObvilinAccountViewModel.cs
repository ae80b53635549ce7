/*
 * Builds the tree-node view model for one linked account: its name, its relay connection status, a
 * throttled "(from N servers)" label and a child collection of server view models. Observable
 * updates are routed through ObserveOnUIDispatcher before they set properties, and the account's
 * ComputersUpdated event is marshalled onto the stored dispatcher, so all property changes and
 * collection edits happen on the UI thread. The constructor subscribes to the account and then
 * fills Children once.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Obvilin.RemoteStatus.Client.Annotations;
using Obvilin.RemoteStatus.Client.Common;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client
{
    internal class LinkedObvilinAccountViewModel : INotifyPropertyChanged
    {
        private LinkedObvilinAccount _account;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Kept so that Statuses can hand the same status source to other consumers as a plain
        /// observable.
        /// </summary>
        private readonly ICurrentValue<RelayConnectionStatus> _currentRelayConnectionStatus;
        private RelayConnectionStatus _status;
        private string _name;
        private string _loadedNodesStatus;
        public ViewModelToActionsContextMenuValueConverter ContextMenuValueConverter { get; }

        public LinkedObvilinAccount Account
        {
            get { return _account; }
        }
        public IObservable<RelayConnectionStatus> Statuses
        {
            get { return _currentRelayConnectionStatus; }
        }

        public LinkedObvilinAccountViewModel(LinkedObvilinAccount account, Dispatcher dispatcher, ViewModelToActionsContextMenuValueConverter contextMenuValueConverter)
        {
            ContextMenuValueConverter = contextMenuValueConverter;
            _account = account;
            _dispatcher = dispatcher;

            Name = _account.AccountName;
            _currentRelayConnectionStatus = account.CurrentRelayConnectionStatus;
            // Subscriptions are never disposed, so they last as long as the account's observables
            // keep them alive.
            account.CurrentRelayConnectionStatus.ObserveOnUIDispatcher().Subscribe(v => { Status = v; });
            // Throttle shows a count only after 150 ms with no newer count, so a burst of node
            // loads updates the label once; for example a count of 1 gives "(from one server)" and
            // 3 gives "(from 3 servers)".
            account.LoadedNodeCount.Throttle(TimeSpan.FromSeconds(0.15)).ObserveOnUIDispatcher().Subscribe(c => LoadedNodesStatus = "(from " + (c == 1 ? "one server" : string.Format("{0} servers", c)) + ")");

            // The event may be raised off the UI thread, and Children is a bound
            // ObservableCollection, so the rebuild is queued on the dispatcher rather than run
            // inline.
            account.ComputersUpdated += () => _dispatcher.BeginInvoke((Action)UpdateComputers);

            Children = new ObservableCollection<ObvilinServerViewModel>();

            // Children must be assigned on the line above, because UpdateComputers clears it.
            UpdateComputers();
        }

        public string LoadedNodesStatus
        {
            get { return _loadedNodesStatus; }
            set
            {
                if (value == _loadedNodesStatus)
                {
                    return;
                }
                _loadedNodesStatus = value;
                OnPropertyChanged();
            }
        }

        public RelayConnectionStatus Status
        {
            get { return _status; }
            set
            {
                if (value == _status)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilds the children from scratch: each call discards the old server view models and
        /// creates new ones, and each new one sets up its own subscriptions; a null Computers list
        /// leaves Children empty.
        /// </summary>
        private void UpdateComputers()
        {
            Children.Clear();
            if (_account.Computers != null)
            {
                var viewModels = _account.Computers.Select(c => new ObvilinServerViewModel(c, ContextMenuValueConverter)).ToArray();
                foreach (var vm in viewModels)
                {
                    Children.Add(vm);
                }
            }
        }

        public string Name
        {
            get
            {
                // In manual capture mode the real account name is replaced by a fixed placeholder.
                if (FakeTest.IsManualCaptureMode)
                {
                    return "account@manual.example";
                }
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public ObservableCollection<ObvilinServerViewModel> Children { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
