/*
 * Presents one linked server as a row: its name, connection status, client version, upgrade flag,
 * last-update time, block count, license summary and the export and forgive-block capabilities.
 * The constructor wires several observables from the server to these properties, and
 * ObserveOnUIDispatcher sits before each subscriber, so every setter and change notification runs
 * on the UI thread. The refreshed status feeds the version, feature set, timestamps and block
 * summary. License updates and status refreshes both push into one shared
 * ServerInfoResultWrapperSectioned created in the constructor. A separate CombineLatest with the
 * update checker decides whether a newer version is offered.
 */
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Client.Annotations;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Common.Communication;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Obvilin.RemoteStatus.Client
{
    internal class ObvilinServerViewModel : INotifyPropertyChanged
    {
        private LinkedObvilinComputer _server;
        private RemoteStatusAvailableComputer_v1 _serverModel;
        private string _name;
        private RelayConnectionStatus _status;
        private string _ipAddress;
        private string _obvilinVersion;
        private TimeBasedString _lastUpdated; 
        private TimeBasedString _blocksSummary;
        private RemoteStatusRelayStatusResult _latestResult;
        private ServerInfoResultWrapperSectioned _latestResultWrapperSectioned;
        private TimeBasedString _licenseSummary;
        private bool _canExport;
        private LicenseInfo _licenseInfo;
        private bool _obvilinVersionUpgradeAvailable;

        public ViewModelToActionsContextMenuValueConverter ContextMenuValueConverter { get; }

        public LinkedObvilinComputer Server
        {
            get { return _server; }
        }

        public bool CanExport
        {
            get { return _canExport; }
        }

        /// <summary>
        /// Computed from the feature set, so it has no setter; the status handler raises its change
        /// notification by hand after replacing _supportedFeatures.
        /// </summary>
        public bool CanForgiveBlocks
        {
            get { return _supportedFeatures.Contains("ForgiveBlock"); }
        }

        /// <summary>
        /// Starts as the shared empty set so the Contains check works before any status arrives;
        /// the static initializer runs before any instance field initializer, so the value is never
        /// null here.
        /// </summary>
        private HashSet<string> _supportedFeatures = _noFeatures;
        private static HashSet<string> _noFeatures = new HashSet<string>();

        public ObvilinServerViewModel(LinkedObvilinComputer server, ViewModelToActionsContextMenuValueConverter contextMenuValueConverter)
        {
            ContextMenuValueConverter = contextMenuValueConverter;
            server.CurrentValues.ObserveOnUIDispatcher().Subscribe(v =>
            {
                Name = v.ServerComputer.ComputerName;                
                ServerModel = v.ServerComputer;
            });

            // Derive whether to show the new version icon in the list of servers
            UpdateChecker.CurrentVersionInformation.CombineLatest(server.CurrentRefreshedInfoSectioned, Tuple.Create).ObserveOnUIDispatcher().Subscribe(t =>
            {
                var versionInformation = t.Item1;
                var lastBasicSection = t.Item2?.LastStatus?.BasicSection;
                string newVersion = null;
                if (lastBasicSection != null)
                {
                    if (versionInformation != null)
                    {
                        // A null result ends the check, leaving newVersion null, so an
                        // architecture that doesn't map reports no upgrade.
                        var machineArchitecture = lastBasicSection.MachineArchitecture.ToMachineArchitecture();
                        if (machineArchitecture != null)
                        {
                            newVersion = versionInformation.GetNewerVersion(Constants.ObvilinServiceVersionInfoProduct, lastBasicSection.ClientVersion,
                                lastBasicSection.WindowsVersion, machineArchitecture.Value);
                        }
                    }
                }
                // Any missing piece (no status, no version information or no usable architecture)
                // leaves newVersion null and clears the flag.
                ObvilinVersionUpgradeAvailable = newVersion != null;
            });

            // Created once and then mutated through Update by both the license handler and the
            // status handler, so the setter's change check only matters here.
            LatestResultWrapperSectioned = new ServerInfoResultWrapperSectioned(server);
            server.LicenseInfo.ObserveOnUIDispatcher().Subscribe(li =>
            {
                // The handler reads the latest stored status synchronously so the wrapper gets
                // both halves, passing null when nothing has been refreshed yet.
                var lastStored = server.CurrentRefreshedInfoSectioned.Value;
                LatestResultWrapperSectioned.Update(server, lastStored.IsEmpty ? null : lastStored.LastStatus, server.LicenseInfo.Value);
                LicenseInfo = li;
                // The same text as ToPlainText, kept time-based so that it follows the time display.
                var formatted = li.Format();
                // Picks the text status or the countdown depending on ShowTextStatus; if the
                // chosen one is null it falls back to a static string built from ToPlainText.
                LicenseSummary = (formatted.ShowTextStatus ? formatted.TextStatusTimeBasedString : formatted.CountdownProgressString) ?? new TimeBasedString(formatted.ToPlainText());
            });
            server.CurrentRefreshedInfoSectioned.ObserveOnUIDispatcher().Subscribe(r =>
            {
                if (r.IsEmpty)
                {
                    LatestResultWrapperSectioned.Update(server, null, server.LicenseInfo.Value);
                    // With no refreshed status, the version falls back to the one reported in the
                    // server's current values, or null if those are not yet known.
                    ObvilinVersion = server.CurrentValues.Value?.ServerComputer.ClientVersion;
                    LastUpdated = new TimeBasedString("Never");
                    BlocksSummary = new TimeBasedString("?");

                    // Disable the data export button since we can't tell from the info file if the other computer supports it.
                    _canExport = false;
                }
                else
                {
                    // Enable the data export button since the last data we had from the other computer tells us that export is supported.
                    // This also applies to any syndication using data saved at any point in the past.
                    _canExport = r.LastStatus.BasicSection != null && r.LastStatus.BasicSection.ExportableSettings != null;
                    // The wrapper is updated before the individual properties below, so bindings
                    // on the wrapper and on the summaries see the same status.
                    LatestResultWrapperSectioned.Update(server, r.LastStatus, server.LicenseInfo.Value);

                    ObvilinVersion = r.LastStatus.BasicSection?.ClientVersion;
                    // The set is replaced rather than edited, and a missing feature list maps back
                    // to the shared empty set.
                    _supportedFeatures = r.LastStatus.BasicSection?.AdditionalSupportedFeatures == null ? _noFeatures : new HashSet<string>(r.LastStatus.BasicSection.AdditionalSupportedFeatures);
                    OnPropertyChanged(nameof(CanForgiveBlocks));

                    LastUpdated = new TimeBasedString(r.UTCRefreshTimestamp, server.LocalZones.Value, null);
                    var banCount = r.LastStatus.BanSection.Count;
                    // The count is captured, and the producer ignores the formatted time passed to
                    // it, so the text is only the count: 0 gives "No blocks", 1 gives "1 block", 5
                    // gives "5 blocks".
                    BlocksSummary = new TimeBasedString(r.LastStatus.BanSection.LastUpdatedUtc, server.LocalZones.Value, ts => banCount == 1 ? "1 block" : (banCount == 0 ? "No blocks" : $"{banCount} blocks"));
                }
                // _canExport is written directly in both branches, so this single notification
                // covers either outcome.
                OnPropertyChanged(nameof(CanExport));
            });

            server.CurrentCommunicationStatus.ObserveOnUIDispatcher().Subscribe(s =>
            {
                Status = s;
            });

            // Assigned last, after all subscriptions are in place.
            _server = server;
        }

        public ServerInfoResultWrapperSectioned LatestResultWrapperSectioned
        {
            get { return _latestResultWrapperSectioned; }
            set
            {
                if (Equals(value, _latestResultWrapperSectioned))
                {
                    return;
                }
                _latestResultWrapperSectioned = value;
                OnPropertyChanged();
            }
        }

        public RemoteStatusAvailableComputer_v1 ServerModel
        {
            get { return _serverModel; }
            set
            {
                if (Equals(value, _serverModel))
                {
                    return;
                }
                _serverModel = value;
                OnPropertyChanged();
            }
        }

        public string Name
        {
            get
            {
                if (FakeTest.IsManualCaptureMode && _name != null)
                {
                    // The real name is replaced by "server-" plus its hash in hexadecimal, padded
                    // to eight digits; a hash of 255 gives "server-000000ff", while a negative
                    // hash already prints as eight digits.
                    return "server-" + Convert.ToString(_name.GetHashCode(), 16).PadLeft(8, '0');
                }
                return _name;
            }
            set
            {
                if (value == _name)
                {
                    return;
                }
                _name = value;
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

        public string IPAddress
        {
            get { return _ipAddress; }
            set
            {
                if (value == _ipAddress)
                {
                    return;
                }
                _ipAddress = value;
                OnPropertyChanged();
            }
        }

        public string ObvilinVersion
        {
            get { return _obvilinVersion; }
            set
            {
                if (value == _obvilinVersion)
                {
                    return;
                }
                _obvilinVersion = value;
                OnPropertyChanged();
            }
        }

        public bool ObvilinVersionUpgradeAvailable
        {
            get { return _obvilinVersionUpgradeAvailable; }
            set
            {
                if (value == _obvilinVersionUpgradeAvailable)
                {
                    return;
                }
                _obvilinVersionUpgradeAvailable = value;
                OnPropertyChanged();
                // The Visibility property is derived from this flag, so it needs its own
                // notification whenever the flag changes.
                OnPropertyChanged(nameof(ObvilinVersionUpgradeAvailableVisibility));
            }
        }

        public Visibility ObvilinVersionUpgradeAvailableVisibility
        {
            get
            {
                return _obvilinVersionUpgradeAvailable ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public TimeBasedString LastUpdated
        {
            get { return _lastUpdated; }
            set
            {
                // Compared by reference, so assigning a newly built instance always raises a
                // notification even if its text is the same; the status handler builds a new one
                // on every refresh.
                if (ReferenceEquals(value, _lastUpdated))
                {
                    return;
                }
                _lastUpdated = value;
                OnPropertyChanged();
            }
        }

        public TimeBasedString BlocksSummary
        {
            get { return _blocksSummary; }
            set
            {
                if (ReferenceEquals(value, _blocksSummary))
                {
                    return;
                }
                _blocksSummary = value;
                OnPropertyChanged();
            }
        }

        public TimeBasedString LicenseSummary
        {
            get { return _licenseSummary; }
            set
            {
                if (ReferenceEquals(value, _licenseSummary))
                {
                    return;
                }
                _licenseSummary = value;
                OnPropertyChanged();
            }
        }

        public LicenseInfo LicenseInfo
        {
            get { return _licenseInfo; }
            set
            {
                if (Equals(value, _licenseInfo))
                {
                    return;
                }
                _licenseInfo = value;
                OnPropertyChanged();
            }
        }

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
