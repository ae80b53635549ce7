using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Obvilin.RemoteStatus.Client.Common;

namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// Shows one account's relay link: its status, the round trip to the relay and the servers now
    /// connected through it. Read again every second while the window is open, since the relay
    /// link only exists once the account's server list has first loaded.
    /// </summary>
    public partial class RelayDiagnosticsWindow : Window
    {
        private LinkedObvilinAccount _account;
        private readonly DispatcherTimer _timer;

        public RelayDiagnosticsWindow()
        {
            InitializeComponent();

            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (sender, args) => ReflectAccount(), Dispatcher);
        }

        internal void SetAccount(LinkedObvilinAccount account)
        {
            _account = account;
            Title = "Connection info for " + account.AccountName;
            labelAccount.Text = account.AccountName;
            ReflectAccount();
        }

        private void ReflectAccount()
        {
            if (_account == null)
            {
                return;
            }

            labelRelayStatus.Text = _account.CurrentRelayConnectionStatus.Value.ToString();

            var roundTripTime = _account.RelayLink?.RoundTripTime.Value;
            labelRoundTrip.Text = roundTripTime != null ? (int)roundTripTime.Value.TotalMilliseconds + " ms" : "Not measured";

            listConnectedServers.ItemsSource = (_account.Computers ?? new LinkedObvilinComputer[0])
                .Where(c => c.CurrentCommunicationStatus.Value == RelayConnectionStatus.Connected)
                .Select(c => c.CurrentValues.Value.ServerComputer.ComputerName + " (" + c.NodeID + ")")
                .ToArray();
        }

        private void RelayDiagnosticsWindow_OnClosed(object sender, EventArgs e)
        {
            _timer.Stop();
        }
    }
}
