/*
 * Shows the details of one selected server: its name, time zone, license, ban list, IP addresses
 * and Windows version. Setting StatusResult disposes any earlier subscription and subscribes to
 * the new result's LatestResult stream on the UI dispatcher, so each emitted value redraws the
 * view through ReflectStatus. Changing CurrentPreferredTimeDisplay also redraws it, while
 * ServerName only updates the name labels and expander header. ReflectStatus picks one of three
 * panels (nothing selected, sparse license-only, full detail). It remembers the computer last
 * shown in full so it can tell that computer when its full details stop being needed. The
 * expander's open state is restored from and saved to the live settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Grids;
using Obvilin.ClientCommon;
using Obvilin.ProviderInterface;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.RemoteStatus.Client.UI;
using Obvilin.RemoteStatus.Client.Common;

namespace Obvilin.RemoteStatus.Client
{
    public partial class ServerInfoControl : UserControl
    {
        /// <summary>
        /// A new value is routed to StatusChanged, which drops the old subscription and subscribes
        /// to the new one.
        /// </summary>
        public static readonly DependencyProperty StatusResultProperty = DependencyProperty.Register(
            "StatusResult", typeof(ServerInfoResultWrapperSectioned), typeof(ServerInfoControl),
            new UIPropertyMetadata(null, StatusChanged));

        public static readonly DependencyProperty ServerNameProperty = DependencyProperty.Register(
            "ServerName", typeof(string), typeof(ServerInfoControl),
            new UIPropertyMetadata(null, ServerNamePropertyChangedCallback));

        /// <summary>
        /// Covers the whole 127.x.x.x block, so every IPv4 loopback address is left out of the IP
        /// label.
        /// </summary>
        private static readonly IPRange _loopbackRange = IPRange.TryParse("127.0.0.1/8");

        /// <summary>
        /// Holds the subscription to the current StatusResult's stream. It is disposed before being
        /// replaced, so results from a previously shown server cannot keep redrawing the control.
        /// </summary>
        private IDisposable _currSubscription;
        private PreferredTimeDisplay _currentPreferredTimeDisplay;

        /// <summary>
        /// Set only at the end of the full-detail path in ReflectStatus and cleared on the empty
        /// and sparse paths. Each NoteInterestedInFullDetails made there is matched by a
        /// NoteNoLongerInterestedInFullDetails(false) once another view takes over.
        /// </summary>
        LinkedObvilinComputer _knownPreviousComputer = null;

        public ServerInfoControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Makes the expander restore in ServerInfoControl_OnLoaded run once per control instance.
        /// </summary>
        private bool _hasLoaded;

        /// <summary>
        /// Defaults to UTC. Any change redraws the whole status, because the ban list is rebuilt
        /// with this preference.
        /// </summary>
        public static readonly DependencyProperty CurrentPreferredTimeDisplayProperty = DependencyProperty.Register(
            "CurrentPreferredTimeDisplay", typeof(PreferredTimeDisplay), typeof(ServerInfoControl),
            new UIPropertyMetadata(PreferredTimeDisplay.UTC, CurrentPreferredTimeDisplayPropertyChangedCallback));

        private static class InfoConstants
        {
            public static class ProviderNames
            {
                public const string LocalBlacklist = "LocalBlacklist";
                public const string GlobalBlacklist = "GlobalBlacklist";

                public const string CountryMetaDetector = "CountryMeta";
            }


            public static class DetectorInfo
            {
                public const string KeyTriggerWindow = "TriggerWindow";
                public const string KeyOccurrencesCount = "OccurrencesCount";
                public const string KeyLockoutTime = "LockoutTime";
                public const string KeyPreviousObservations = "PreviousObservations";

                public const string KeyCountryMetaCountries = "Countries";
                public const string KeyCountryMetaMode = "Mode";
            }

            internal static class BlacklistConstants
            {
                public static readonly DateTime BlacklistDistantDate = new DateTime(3000, 1, 1);
            }
        }

        private static void StatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var infoControl = d as ServerInfoControl;
            if (infoControl != null)
            {
                infoControl.StatusResultChanged();
            }
        }

        internal ServerInfoResultWrapperSectioned StatusResult
        {
            get { return (ServerInfoResultWrapperSectioned)GetValue(StatusResultProperty); }
            set { SetValue(StatusResultProperty, value); }
        }
        
        /// <summary>
        /// With a null StatusResult, ReflectStatus runs at once to show the "no server selected"
        /// label. Otherwise the view is redrawn only when LatestResult emits.
        /// </summary>
        private void StatusResultChanged()
        {
            _currSubscription?.Dispose();
            _currSubscription = null;

            var status = StatusResult;
            if (status != null)
                _currSubscription = status.LatestResult.ObserveOnUIDispatcher().Subscribe(r => ReflectStatus());
            else
                ReflectStatus();
        }

        private static void ServerNamePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var infoControl = d as ServerInfoControl;
            if (infoControl != null)
            {
                infoControl.ReflectServerName();
            }
        }

        private void ReflectServerName()
        {
            // A null name shows "?". The other two targets copy from the first label, so all three
            // always match.
            labelServerName.Text = ServerName ?? "?";
            labelSparseServerName.Text = labelServerName.Text;
            expander.Header = labelServerName.Text;
        }

        public string ServerName
        {
            get { return (string)GetValue(ServerNameProperty); }
            set { SetValue(ServerNameProperty, value); }
        }

        private static void CurrentPreferredTimeDisplayPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var infoControl = (d as ServerInfoControl);
            // A full redraw passes the new preference on to the ban list.
            infoControl.ReflectStatus();
        }

        public PreferredTimeDisplay CurrentPreferredTimeDisplay
        {
            get { return (PreferredTimeDisplay)GetValue(CurrentPreferredTimeDisplayProperty); }
            set { SetValue(CurrentPreferredTimeDisplayProperty, value); }
        }

        private void ReflectStatus()
        {
            // The value is a tuple of computer, status and license. It is null both when no
            // StatusResult is set and when that result holds no value yet.
            var statusInfo = StatusResult?.LatestResult.Value;
            if (statusInfo == null)
            {
                if (_knownPreviousComputer != null)
                {
                    _knownPreviousComputer.NoteNoLongerInterestedInFullDetails(false);
                    _knownPreviousComputer = null;
                }

                labelNoServerSelected.Visibility = Visibility.Visible;
                dockPanelSparseServerDetail.Visibility = Visibility.Collapsed;
                dockPanelServerDetail.Visibility = Visibility.Collapsed;
                return;
            }

            var computer = statusInfo.Item1;
            var status = statusInfo.Item2;
            var license = statusInfo.Item3;

            // A result without status still carries license data, so only the sparse panel with
            // license information is shown, and any computer shown in full earlier is released.
            if (status == null)
            {
                if (_knownPreviousComputer != null)
                {
                    _knownPreviousComputer.NoteNoLongerInterestedInFullDetails(false);
                    _knownPreviousComputer = null;
                }
                licenseInfoSparseControl.CurrentLicenseInfo = license;

                labelNoServerSelected.Visibility = Visibility.Collapsed;
                dockPanelSparseServerDetail.Visibility = Visibility.Visible;
                dockPanelServerDetail.Visibility = Visibility.Collapsed;
                return;
            }

            // Only a different computer is released here. For the same computer, interest is
            // simply noted again further down.
            if (!ReferenceEquals(_knownPreviousComputer, computer) && _knownPreviousComputer != null)
            {
                _knownPreviousComputer.NoteNoLongerInterestedInFullDetails(false);
            }

            labelNoServerSelected.Visibility = Visibility.Collapsed;
            dockPanelServerDetail.Visibility = Visibility.Visible;

            // Without a locale section the ban list is given UTC and the time zone label says so.
            var zones = DateTimeZones.UTC;
            if (status.LocaleSection != null)
            {
                zones = new DateTimeZones(status.LocaleSection.UTCOffsetInMinutes, status.LocaleSection.TZTimeZoneID);
                var diff = zones.OffsetFromServerToLocal;
                // Positive offsets read "later", and negative ones are negated so no minus sign
                // appears. For example, +02:00 gives "02:00:00 later than UTC", -05:30 gives
                // "05:30:00 earlier than UTC", and zero gives "Same as UTC".
                string RelativeOffsetString(TimeSpan offset, string relativeToWhat)
                {
                    if (offset.TotalMilliseconds > 0)
                    {
                        return $"{offset} later than {relativeToWhat}";
                    }
                    return offset.TotalMilliseconds != 0 ? $"{-offset} earlier than {relativeToWhat}" : $"Same as {relativeToWhat}";
                }

                var utcOffsetString = RelativeOffsetString(zones.ServerUTCOffset, "UTC");
                // OffsetFromServerToLocal is fed to the same helper, so its sign decides whether
                // the server is described as later or earlier than this computer.
                var relativeToLocalOffsetString = RelativeOffsetString(diff, "this computer's time");

                var fullString = utcOffsetString + Environment.NewLine + relativeToLocalOffsetString;

                var timeZoneID = status.LocaleSection.TZTimeZoneID;
                if (timeZoneID != null)
                {
                    NodaTime.DateTimeZone dateTimeZone = null;
                    try
                    {
                        // ForId throws for an identifier that is not in the TZDB source. The catch
                        // leaves dateTimeZone null, so the extra zone line is just left out.
                        dateTimeZone = NodaTime.TimeZones.TzdbDateTimeZoneSource.Default.ForId(timeZoneID);
                    }
                    catch { }

                    if (dateTimeZone != null)
                    {
                        fullString = fullString + Environment.NewLine + dateTimeZone.ToString();
                    }
                }

                labelTimeZone.Text = fullString;
            }
            else
            {
                // Matches the UTC default that zones keeps when there is no locale section.
                labelTimeZone.Text = "Unknown; server times are shown in UTC";
            }

            licenseInfoControl.CurrentLicenseInfo = license;

            // The ban list gets the server's zones and the display preference, so its times can be
            // shown in whichever zone the user prefers.
            currentBanList.UpdateBanList(computer, zones, CurrentPreferredTimeDisplay, status.BanSection);
            // Registered on every full-detail redraw. It is released on the empty and sparse paths
            // or when a different computer is shown.
            computer.NoteInterestedInFullDetails();

            var ipAddressesToShow = status.BasicSection.IPAddresses
                .Select(s => s.GetIPAddress())
                .Where(addr => addr.AddressFamily == AddressFamily.InterNetworkV6 || !_loopbackRange.IsIPAddressInRange(addr))
                .Where(addr => !Equals(addr, IPAddress.IPv6Loopback))
                .OrderBy(a => a, IPAddressComparer.Instance)
                .ToArray();
            labelIP.Text = string.Join<IPAddress>(", ", ipAddressesToShow);

            // Gives the friendly version name, the architecture in parentheses, then the raw
            // version value. It chooses the server or client name from WindowsVersionIsServer.
            var osString = Obvilin.Common.WindowsVersion.GetWindowsVersion(
                                status.BasicSection.WindowsVersion, 
                                status.BasicSection.WindowsVersionIsServer)  + " (" +
                           MachineArchitectureStrings.FriendlyString(status.BasicSection.MachineArchitecture) + ") " + 
                           status.BasicSection.WindowsVersion;
            labelWindowsVersion.Text = osString;

            // Recorded last, so the next ReflectStatus compares against the computer that has just
            // been fully shown.
            _knownPreviousComputer = computer;

            labelNoServerSelected.Visibility = Visibility.Collapsed;
            // The sparse panel is collapsed here because an earlier sparse result may have left it
            // visible.
            dockPanelSparseServerDetail.Visibility = Visibility.Collapsed;
            dockPanelServerDetail.Visibility = Visibility.Visible;
        }
        private void Expander_OnExpanded(object sender, RoutedEventArgs e)
        {
            // The saved flag is read back the first time the control loads.
            SavedSettings.LiveSettings.ShowServerDetail = true;
        }

        private void Expander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            SavedSettings.LiveSettings.ShowServerDetail = false;
        }

        private void ServerInfoControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The user may close and open the tab repeatedly, so "Loaded" may be raised repeatedly.
            if (_hasLoaded)
                return;

            _hasLoaded = true;

            // Without live settings, the expander keeps the state declared in markup.
            if (SavedSettings.LiveSettings != null)
            {
                expander.IsExpanded = SavedSettings.LiveSettings.ShowServerDetail;
            }
        }
    }
}
