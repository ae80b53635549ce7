/*
 * Drives the main console window. It turns the saved list of linked accounts into a tree of
 * account and server view models, builds the menus for those rows, and shows the selected server
 * in the info panel. Account-list emissions from SavedSettings arrive on the UI dispatcher and
 * rebuild the tree, and LinkedObvilinAccount instances are cached by ObvilinAccount so they
 * survive each rebuild. Window and sidebar size changes pass through a throttled subject into
 * LiveSettings, but nothing is saved until MainWindow_OnLoaded has restored the remembered size.
 * The time-display choice flows from the list box into a dependency property whose callback
 * updates GlobalTime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Grids;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Client.UI;

namespace Obvilin.RemoteStatus.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built in the constructor from the two menu builders below, and handed to every account
        /// view model when the tree is rebuilt.
        /// </summary>
        private ViewModelToActionsContextMenuValueConverter _viewModelToActionsContextMenuValueConverter;

        /// <summary>
        /// Set just after InitializeComponent, so a time-zone selection change raised while the
        /// XAML loads does not write to LiveSettings.
        /// </summary>
        private bool _hasInitialized;
        /// <summary>
        /// Stays false until RestoreMainWindowSize finishes. Until then
        /// RememberMainWindowWidthAndSidebarWidth returns early, so default sizes never overwrite
        /// the remembered ones.
        /// </summary>
        private bool _hasRestoredSizeFromDatabase;


        /// <summary>
        /// Tracks open windows per key in _openedWindows. Show fetches or adds the entry for the
        /// key through GetOrAdd, then shows and activates the window. A Closed handler removes the
        /// key again, so the next Show for that key goes back to the factory.
        /// </summary>
        private class OpenedWindowManager<TKey, TWindow> where TWindow : Window
        {
            private Dictionary<TKey, TWindow> _openedWindows = new Dictionary<TKey, TWindow>();

            public TWindow Show(TKey key, Func<TWindow> windowFactory)
            {
                var window = _openedWindows.GetOrAdd(key, k => windowFactory());

                window.Closed += (sender, args) =>
                {
                    _openedWindows.Remove(key);
                };

                window.Show();
                window.Activate();

                return window;
            }
        }
        /// <summary>
        /// One export window per server NodeID, and one diagnostics window per account
        /// AccessClientID below.
        /// </summary>
        private OpenedWindowManager<Guid, ExportSettingsWindow> _exportSettingsWindows = new OpenedWindowManager<Guid, ExportSettingsWindow>();
        private OpenedWindowManager<Guid, RelayDiagnosticsWindow> _relayDiagnosticsWindows = new OpenedWindowManager<Guid, RelayDiagnosticsWindow>();


        /// <summary>
        /// View models of the accounts in the current tree, refilled on each rebuild.
        /// MainWindow_OnLoaded walks this list to start each account's computer refresh.
        /// </summary>
        private List<LinkedObvilinAccountViewModel> _currentlyListedAccountViewModels = new List<LinkedObvilinAccountViewModel>();

        /// <summary>
        /// Cache of LinkedObvilinAccount objects keyed by the ObvilinAccount string, kept across
        /// tree rebuilds. The pairing dialog seeds it, and removing a link drops the entry.
        /// </summary>
        private Dictionary<string, LinkedObvilinAccount> _initializedLinkedObvilinAccounts = new Dictionary<string, LinkedObvilinAccount>();

        // Call this whenever the width or height of the main window or the sidebar width changes
        private Subject<Tuple<bool>> _mainWindowWidthOrSidebarWidthChanges = new Subject<Tuple<bool>>();


        /// <summary>
        /// Maps a RelayConnectionStatus to a colour and a label: Connected gives Green and
        /// "Connected", Disconnected gives Red and "Disconnected", and UnknownNoConnection gives
        /// Dim and "Unknown". A value of another type gets Dim and a null label. An enum value
        /// outside these three throws ArgumentOutOfRangeException. AppendServerInfoForCopy uses the
        /// label for the Connection column.
        /// </summary>
        public static UI.StatusTranslator RelayConnectionStatusTranslator = new StatusTranslator(o => o is RelayConnectionStatus ? (RelayConnectionStatus)o == RelayConnectionStatus.Disconnected ? StatusColors.Red : (RelayConnectionStatus)o == RelayConnectionStatus.Connected ? StatusColors.Green : (RelayConnectionStatus)o == RelayConnectionStatus.UnknownNoConnection ? StatusColors.Dim : throw new ArgumentOutOfRangeException() : StatusColors.Dim, o => o is RelayConnectionStatus ? (RelayConnectionStatus)o == RelayConnectionStatus.Disconnected ? "Disconnected" : (RelayConnectionStatus)o == RelayConnectionStatus.Connected ? "Connected" : (RelayConnectionStatus)o == RelayConnectionStatus.UnknownNoConnection ? "Unknown" : throw new ArgumentOutOfRangeException() : null);


        public MainWindow()
        {
            InitializeComponent();

            // Everything after this line counts as initialized. That includes the list-box
            // selection made later in this constructor, whose selection handler does save to
            // LiveSettings.
            _hasInitialized = true;

            // The trial-days test slider starts collapsed.
            sliderTrialTest.Visibility = Visibility.Collapsed;

            SelectedServer = null;

            // Tree rows start expanded by default.
            treeAccounts.ItemAdapter.IsExpandedDefault = true;

            // Each constructor pairs a view model type with the method that builds its menu. The
            // converter then picks the builder from the type of the item it is given.
            var obvilinServerViewModelContextMenuConstructor = ViewModelToActionsContextMenuValueConverter.MakeConstructor<ObvilinServerViewModel>(ConstructContextMenuForServerViewModel);
            var linkedObvilinAccountViewModelContextMenuConstructor = ViewModelToActionsContextMenuValueConverter.MakeConstructor<LinkedObvilinAccountViewModel>(model => ConstructContextMenuForLinkedObvilinAccountViewModel(model));

            _viewModelToActionsContextMenuValueConverter = new ViewModelToActionsContextMenuValueConverter(obvilinServerViewModelContextMenuConstructor, linkedObvilinAccountViewModelContextMenuConstructor);

            // Every emission of the saved account list is moved to the UI dispatcher and rebuilds
            // the whole tree through HandleAccountChange.
            SavedSettings.LinkedAccountsCurrentValue.ObserveOnUIDispatcher().Subscribe(accounts =>
            {
                HandleAccountChange(accounts);
            });



            var preferredFromDatabase = SavedSettings.LiveSettings.PreferredTimeDisplay;
            // The saved enum is turned into the string tag used on the list-box items, so the
            // matching item can be found below.
            string prefStr = LiveSettings.PreferredTimeDisplayConverter.LookupOrDefault(preferredFromDatabase);

            // The changed callback runs only when the value differs from the property's current
            // one, so GlobalTime is handed the saved value directly as well.
            this.CurrentPreferredTimeDisplay = preferredFromDatabase;
            GlobalTime.SetPreferred(preferredFromDatabase);

            // Selects the item whose Tag equals the saved tag. If no item matches, FirstOrDefault
            // yields null and the selection is cleared.
            listBoxTimeZone.SelectedItem = listBoxTimeZone.Items
                .OfType<ListBoxItem>()
                .FirstOrDefault(lbi => lbi.Tag is string && (string)lbi.Tag == prefStr);

            // Throttle emits only after 0.4 s with no new signal. A burst of resize events
            // therefore triggers a single save, 0.4 s after the last one, run on the UI
            // dispatcher.
            _mainWindowWidthOrSidebarWidthChanges.Throttle(TimeSpan.FromSeconds(0.4)).ObserveOnUIDispatcher().Subscribe(t =>
            {
                RememberMainWindowWidthAndSidebarWidth();
            });


            // The info panel starts empty until a server row is selected.
            serverInfoControl.StatusResult = null;

            serverInfoControl.ServerName = null;
        }


        // Remember window size and sidebar width
        private void RememberMainWindowWidthAndSidebarWidth()
        {
            // Avoid overwriting the restored size and later remembering the first default sidebar width setting
            if (!_hasRestoredSizeFromDatabase)
            {
                return;
            }

            // Both sizes go through IsFiniteAndLargerThanZero, which rejects NaN, infinity and
            // anything below 1, before anything is stored.
            var width = this.Width;
            var height = this.Height;

            if (!IsFiniteAndLargerThanZero(width) || !IsFiniteAndLargerThanZero(height))
            {
                return;
            }

            switch (this.WindowState)
            {
                case WindowState.Normal:
                    break;

                // Ignore minimized or maximized window
                case WindowState.Minimized:
                case WindowState.Maximized:
                    return;

                // Any WindowState other than the three handled above throws
                // ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The window width is saved alongside the sidebar width as its reference.
            // RestoreMainWindowSize reapplies the sidebar only when the restored window width
            // equals this reference.
            var referenceWidth = this.Width;
            var sidebarWidth = columnDefinitionSidebar.Width.Value;

            if (!IsFiniteAndLargerThanZero(sidebarWidth) || !IsFiniteAndLargerThanZero(referenceWidth))
            {
                return;
            }

            if (SavedSettings.LiveSettings != null)
            {
                // Values are truncated to int, so a width of 1200.7 is stored as 1200.
                SavedSettings.LiveSettings.RememberedMainWindowWidth = (int)width;
                SavedSettings.LiveSettings.RememberedMainWindowHeight = (int)height;
                SavedSettings.LiveSettings.RememberedMainWindowSidebarWidth = (int)sidebarWidth;
                SavedSettings.LiveSettings.RememberedMainWindowSidebarWidthFullReferenceWidth = (int)referenceWidth;
            }
        }


        private void RememberMainWindowWidthAndHeight(int width, int height)
        {
            if (SavedSettings.LiveSettings != null)
            {
                
            }
        }


        /// <summary>
        /// Runs on the UI dispatcher for each account-list emission.
        /// </summary>
        private void HandleAccountChange(IReadOnlyList<LinkedAccount> accounts)
        {
            UpdateTreeViewFromLoadedSettings(accounts);
        }


        #region Context menus

        /// <summary>
        /// Builds a new menu on every call. Enabled states therefore reflect the server's Status
        /// and CanExport at the time of the request, not when the tree was built.
        /// </summary>
        private ContextMenu ConstructContextMenuForServerViewModel(ObvilinServerViewModel obvilinServerViewModel)
        {
            var menu = new ContextMenu();

            // Copy server name
            var copyServerName = new MenuItem
            {
                Header = "Copy server name (" + obvilinServerViewModel.Name + ")",
                IsEnabled = true,
            };
            // The closure captures this view model, so the click copies the name of the server the
            // menu was built for.
            copyServerName.Click += (o, args) =>
            {
                Clipboard.SetText(obvilinServerViewModel.Name);
            };
            menu.Items.Add(copyServerName);


            // Copy server info
            var copyServerInfo = new MenuItem
            {
                Header = "Copy server info",
                IsEnabled = true,
            };
            copyServerInfo.Click += (o, args) =>
            {
                CopySingleServerInfo(obvilinServerViewModel);
            };
            menu.Items.Add(copyServerInfo);


            // Export all current settings
            var exportSettings = new MenuItem
            {
                Header = "Export settings",
                IsEnabled = obvilinServerViewModel.Status == RelayConnectionStatus.Connected && obvilinServerViewModel.CanExport
            };
            // Export is enabled only for a Connected server reporting CanExport. Because the
            // window is keyed by NodeID, a later Show for the same server is handled by the window
            // manager instead of going straight to the factory.
            exportSettings.Click += (o, args) =>
            {
                _exportSettingsWindows.Show(obvilinServerViewModel.Server.NodeID, () =>
                {
                    var exportSettingsWindow = new ExportSettingsWindow();

                    exportSettingsWindow.SetComputer(obvilinServerViewModel.Server);

                    return exportSettingsWindow;
                });
            };
            menu.Items.Add(exportSettings);


            menu.Items.Add(new Separator());


            // Remove server (if disconnected)
            var remove = new MenuItem
            {
                Header = "Remove server",
                IsEnabled = obvilinServerViewModel.Status == RelayConnectionStatus.Disconnected
            };
            remove.Click += (o, args) =>
            {
                // Status is checked again at click time, since it can change between building the
                // menu and clicking the item.
                if (obvilinServerViewModel.Status == RelayConnectionStatus.Disconnected)
                {
                    var result = MessageBox.Show(
                        $"If the server {obvilinServerViewModel.Name} is still in use and still set up to connect to Remote Status, it will re-appear in this list the next time it starts up/connects. Use this function to remove servers where Obvilin has been uninstalled.\n\nRemove the server {obvilinServerViewModel.Name} from Remote Status?",
                        $@"Remove server {obvilinServerViewModel.Name}?",
                        MessageBoxButton.YesNo);

                    // Only a Yes answer calls Remove; any other answer leaves the server listed.
                    if (result == MessageBoxResult.Yes)
                    {
                        obvilinServerViewModel.Server.Remove();
                    }
                }
            };
            menu.Items.Add(remove);

            return menu;
        }


        /// <summary>
        /// Menu for an account row, built fresh on each request in the same way as the server menu.
        /// </summary>
        private ContextMenu ConstructContextMenuForLinkedObvilinAccountViewModel(LinkedObvilinAccountViewModel linkedObvilinAccountViewModel)
        {
            var menu = new ContextMenu();

            // Copy account email
            var copyAccountEmail = new MenuItem
            {
                Header = "Copy account email (" + linkedObvilinAccountViewModel.Name + ")",
                IsEnabled = true
            };

            copyAccountEmail.Click += (o, args) =>
            {
                Clipboard.SetText(linkedObvilinAccountViewModel.Name);
            };

            menu.Items.Add(copyAccountEmail);


            // Copy all server info
            var copyAllServerInfo = new MenuItem
            {
                Header = "Copy all server info",
                IsEnabled = true
            };

            copyAllServerInfo.Click += (o, args) =>
            {
                CopyAllServerInfo(linkedObvilinAccountViewModel);
            };

            menu.Items.Add(copyAllServerInfo);


            // Connection info
            var connectionInfo = new MenuItem
            {
                Header = "Connection info"
            };

            connectionInfo.Click += (o, args) =>
            {
                // Keyed by AccessClientID, so one diagnostics window is tracked per account.
                // Setting Owner makes the window close and minimize together with the main window.
                _relayDiagnosticsWindows.Show(linkedObvilinAccountViewModel.Account.LinkedAccount.AccessClientID, () =>
                {
                    var relayDiagnosticsWindow = new RelayDiagnosticsWindow
                    {
                        Owner = this
                    };

                    relayDiagnosticsWindow.SetAccount(linkedObvilinAccountViewModel.Account);

                    return relayDiagnosticsWindow;
                });
            };

            menu.Items.Add(connectionInfo);


            menu.Items.Add(new Separator());


            // Remove link
            var removeAccount = new MenuItem
            {
                Header = "Remove link to account",
            };

            removeAccount.Click += (o, args) =>
            {
                // The cache entry goes first. If the same account is listed again later,
                // UpdateTreeViewFromLoadedSettings then builds a new LinkedObvilinAccount instead
                // of returning this unlinked one. After that the account is unlinked and removed
                // from saved settings.
                this._initializedLinkedObvilinAccounts.Remove(linkedObvilinAccountViewModel.Account.LinkedAccount.ObvilinAccount);
                linkedObvilinAccountViewModel.Account.UnlinkAccount();
                SavedSettings.DeleteAccount(linkedObvilinAccountViewModel.Account.LinkedAccount);
            };

            menu.Items.Add(removeAccount);


            return menu;
        }


        /// <summary>
        /// Copies a tab-separated table: one header line plus one row per server child of the
        /// account. With no children, only the header line is copied.
        /// </summary>
        private void CopyAllServerInfo(LinkedObvilinAccountViewModel linkedObvilinAccountViewModel)
        {
            var sb = MakeServerInfoStringBuilderWithHeaders();

            foreach (var obvilinServerViewModel in linkedObvilinAccountViewModel.Children)
            {
                AppendServerInfoForCopy(obvilinServerViewModel, sb);
            }

            Clipboard.SetText(sb.ToString());
        }


        private void CopySingleServerInfo(ObvilinServerViewModel obvilinServerViewModel)
        {
            var sb = MakeServerInfoStringBuilderWithHeaders();

            AppendServerInfoForCopy(obvilinServerViewModel, sb);

            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// The six header columns match, in order, the six fields AppendServerInfoForCopy writes.
        /// </summary>
        private StringBuilder MakeServerInfoStringBuilderWithHeaders()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Name\tConnection\tVersion\tCurrent status\tLicense status\tLast updated");

            return sb;
        }

        /// <summary>
        /// Writes one tab-separated row ending in a newline. Connection uses the translator label,
        /// so UnknownNoConnection appears as "Unknown". The license info is formatted and then
        /// flattened to plain text so it fits in a single cell.
        /// </summary>
        private void AppendServerInfoForCopy(ObvilinServerViewModel obvilinServerViewModel, StringBuilder sb)
        {
            sb.Append(obvilinServerViewModel.Name);
            sb.Append('\t');
            sb.Append(RelayConnectionStatusTranslator.TranslateText(obvilinServerViewModel.Status));
            sb.Append('\t');
            sb.Append(obvilinServerViewModel.ObvilinVersion);
            sb.Append('\t');
            sb.Append(obvilinServerViewModel.BlocksSummary.ResolvedString);
            sb.Append('\t');
            var licensePlainText = obvilinServerViewModel.LicenseInfo.Format().ToPlainText();
            sb.Append(licensePlainText);
            sb.Append('\t');
            sb.Append(obvilinServerViewModel.LastUpdated.ResolvedString);
            sb.AppendLine();
        }

        #endregion


        private void ButtonAddAccount_OnClick(object sender, RoutedEventArgs e)
        {
            var pairAccountWindow = new PairAccountWindow();
            pairAccountWindow.Owner = this;

            // ShowDialog returns a nullable bool. Only an explicit true counts as a successful
            // pairing; false or null changes nothing.
            var result = pairAccountWindow.ShowDialog();

            if (result.HasValue && result.Value)
            {
                var linkedAccount = pairAccountWindow.ResultLinkedObvilinAccount.LinkedAccount;

                // This entry must be stored before SavedSettings.AddAccount. The tree reload that
                // follows then reuses the paired instance instead of building a new
                // LinkedObvilinAccount for the same account.
                this._initializedLinkedObvilinAccounts[linkedAccount.ObvilinAccount] = pairAccountWindow.ResultLinkedObvilinAccount;

                SavedSettings.AddAccount(linkedAccount);
            }
        }


        /// <summary>
        /// Rebuilds the tree from the given account list. Each account gets a new view model, while
        /// the LinkedObvilinAccount behind it comes from the cache or is created here. The root
        /// item is replaced in a single assignment at the end, so an empty list produces an empty
        /// tree.
        /// </summary>
        private void UpdateTreeViewFromLoadedSettings(IReadOnlyList<LinkedAccount> linkedAccounts)
        {
            var linkedObvilinAccountViewModels = new List<object>();

            // Cleared first, so the list only ever holds view models of the tree being built.
            _currentlyListedAccountViewModels.Clear();

            foreach (var linkedAccount in linkedAccounts)
            {
                LinkedObvilinAccount linkedObvilinAccount;

                // LinkedObvilinAccount instances are kept across reloads, keyed by
                // ObvilinAccount, and only the view models are rebuilt each time. If two listed
                // accounts share a ObvilinAccount, both tree items wrap the same instance.
                if (!_initializedLinkedObvilinAccounts.TryGetValue(linkedAccount.ObvilinAccount, out linkedObvilinAccount))
                {
                    linkedObvilinAccount = new LinkedObvilinAccount(linkedAccount);
                }

                // Logs each account and its saved certificate thumbprint on every rebuild.
                wLog2.Log("Reloading tree view item for account " + linkedAccount.ObvilinAccount + " with certificate thumbprint " + linkedAccount.SavedCertificateThumbprint, 0);

                var linkedObvilinAccountViewModel = new LinkedObvilinAccountViewModel(linkedObvilinAccount, this.Dispatcher, this._viewModelToActionsContextMenuValueConverter);
                // Storing the instance lets the next rebuild reuse it, and with it any state it
                // holds.
                _initializedLinkedObvilinAccounts[linkedAccount.ObvilinAccount] = linkedObvilinAccount;

                linkedObvilinAccountViewModels.Add(linkedObvilinAccountViewModel);
                _currentlyListedAccountViewModels.Add(linkedObvilinAccountViewModel);
            }

            treeAccounts.RootItem = new RootItem(linkedObvilinAccountViewModels.ToArray());
        }


        /// <summary>
        /// Restores the saved size first, then starts a computer refresh for each account already
        /// in the tree. The version subscription is made before CheckOnce, so a result published by
        /// that check reaches HandleNewVersionInfo.
        /// </summary>
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            RestoreMainWindowSize();

            foreach (var accountViewModel in _currentlyListedAccountViewModels)
            {
                accountViewModel.Account.StartComputerRefresh();
            }

            UpdateChecker.CurrentVersionInformation.ObserveOnUIDispatcher().Subscribe(HandleNewVersionInfo);
            UpdateChecker.CheckOnce();
        }


        private void RestoreMainWindowSize()
        {
            // From here on, every change to the sidebar column width signals the throttled save
            // subject.
            DependencyPropertyDescriptor.FromProperty(ColumnDefinition.WidthProperty, typeof(ItemsControl)).AddValueChanged(columnDefinitionSidebar, SidebarWidthChanged);

            if (SavedSettings.LiveSettings is LiveSettings liveSettings)
            {
                var rememberedWindowWidth = liveSettings.RememberedMainWindowWidth;
                var rememberedWindowHeight = liveSettings.RememberedMainWindowHeight;

                var primaryScreenWorkingArea = SystemParameters.WorkArea;
                // A remembered size is used only when it lies within MinWidth..MaxWidth and
                // MinHeight..MaxHeight and is at least 1. It is then capped to the primary work
                // area. Example: a remembered 2500x900 on a 1920x1040 work area becomes 1920x900.
                if (rememberedWindowWidth >= this.MinWidth && rememberedWindowHeight >= this.MinHeight && rememberedWindowWidth <= this.MaxWidth && rememberedWindowHeight <= this.MaxHeight && rememberedWindowWidth >= 1 && rememberedWindowHeight >= 1)
                {
                    rememberedWindowWidth = (int) Math.Min(primaryScreenWorkingArea.Width, rememberedWindowWidth);
                    rememberedWindowHeight = (int) Math.Min(primaryScreenWorkingArea.Height, rememberedWindowHeight);

                    this.Width = rememberedWindowWidth;
                    this.Height = rememberedWindowHeight;
                }
                
                var rememberedSidebarWidth = liveSettings.RememberedMainWindowSidebarWidth;
                // ReSharper disable once CompareOfFloatsByEqualityOperator
                if (liveSettings.RememberedMainWindowSidebarWidthFullReferenceWidth == this.Width && rememberedSidebarWidth >= columnDefinitionSidebar.MinWidth && rememberedSidebarWidth >= 1)
                {
                    columnDefinitionSidebar.Width = new GridLength(rememberedSidebarWidth);
                }
            }

            // Set even when LiveSettings is missing, so later size changes start being saved
            // either way.
            _hasRestoredSizeFromDatabase = true;
        }


        /// <summary>
        /// Pushes a signal into the throttled subject set up in the constructor.
        /// </summary>
        private void SidebarWidthChanged(object sender, EventArgs e)
        {
            _mainWindowWidthOrSidebarWidthChanges.OnNext(Tuple.Create(true));
        }


        /// <summary>
        /// Shows the upgrade badge when GetNewerVersion finds a newer version for this product,
        /// version, OS version and processor architecture. A null result hides the badge and clears
        /// its tooltip. Hidden keeps the badge's layout space, unlike Collapsed.
        /// </summary>
        private void HandleNewVersionInfo(UpdateChecker.VersionInformation versionInformation)
        {
            var newerVersion = versionInformation.GetNewerVersion(Constants.RemoteStatusConsoleProduct, Constants.RemoteStatusConsoleVersion, Environment.OSVersion.Version.ToString(), UpdateChecker.GetProcessorArchitecture());
            if (newerVersion != null)
            {
                badgeUpgrade.ToolTip = $@"Version {newerVersion} of Remote Status Console is available; you have version {Constants.RemoteStatusConsoleVersion}";
                labelUpgradeToVersionNumber.Text = newerVersion;
                badgeUpgrade.Visibility = Visibility.Visible;
            }
            else
            {
                badgeUpgrade.ToolTip = null;
                badgeUpgrade.Visibility = Visibility.Hidden;
            }
        }


        private void ButtonRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            // Refresh acts only on an account row. With a server row or nothing selected, the
            // click does nothing.
            var selectedItem = treeAccounts.SelectedItem;

            if (selectedItem is LinkedObvilinAccountViewModel linkedObvilinAccountViewModel)
            {
                linkedObvilinAccountViewModel.Account.RefreshComputers();
            }
        }

        private void TreeAccounts_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A server row feeds both SelectedServer and the info panel. Any other selection,
            // including an account row, clears all three values.
            var selectedItem = treeAccounts.SelectedItem as ObvilinServerViewModel;

            if (selectedItem != null)
            {
                SelectedServer = selectedItem;
                serverInfoControl.ServerName = selectedItem.Name;
                serverInfoControl.StatusResult = selectedItem.LatestResultWrapperSectioned;
            }

            else
            {
                SelectedServer = null;
                serverInfoControl.ServerName = null;
                serverInfoControl.StatusResult = null;
            }
        }


        public ViewModelToActionsContextMenuValueConverter ViewModelToActionsContextMenuValueConverter
        {
            get
            {
                return _viewModelToActionsContextMenuValueConverter;
            }
        }


        /// <summary>
        /// Registered with a null default and no change callback.
        /// </summary>
        internal static readonly DependencyProperty SelectedServerProperty = DependencyProperty.Register("SelectedServer", typeof(ObvilinServerViewModel), typeof(MainWindow), new UIPropertyMetadata(null));
        internal ObvilinServerViewModel SelectedServer
        {
            get { return (ObvilinServerViewModel)GetValue(SelectedServerProperty); }
            set { SetValue(SelectedServerProperty, value); }
        }


        /// <summary>
        /// The setter replaces the converter field. Only view models built in later tree rebuilds
        /// receive the new converter.
        /// </summary>
        public ViewModelToActionsContextMenuValueConverter ModelToActionsContextMenuValueConverter
        {
            get { return _viewModelToActionsContextMenuValueConverter; }
            set { _viewModelToActionsContextMenuValueConverter = value; }
        }

        /// <summary>
        /// Supplies a freshly built menu for account or server rows. For any other item, e.Menu is
        /// left as it was.
        /// </summary>
        private void TreeAccounts_OnItemMenuRequested(object sender, TreeListBoxItemMenuEventArgs e)
        {
            if (e.Item is LinkedObvilinAccountViewModel linkedObvilinAccountViewModel)
            {
                e.Menu = ConstructContextMenuForLinkedObvilinAccountViewModel(linkedObvilinAccountViewModel);
            }

            else if (e.Item is ObvilinServerViewModel obvilinServerViewModel)
            {
                e.Menu = ConstructContextMenuForServerViewModel(obvilinServerViewModel);
            }
        }


        private void ButtonShowLogs_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the log folder through the shell.
            Process.Start(wLog2.LogFolderPath);
        }

        /// <summary>
        /// The menu is rebuilt each time the popup opens, so enabled items match the server's
        /// current status. Other data contexts leave PopupMenu unchanged.
        /// </summary>
        private void ComputerStatusPopupButton_OnPopupOpening(object sender, CancelRoutedEventArgs e)
        {
            var popupButton = sender as PopupButton;
            if (popupButton.PopupMenuDataContext is ObvilinServerViewModel obvilinServerViewModel)
            {
                var menu = ConstructContextMenuForServerViewModel(obvilinServerViewModel);

                popupButton.PopupMenu = menu;
            }
        }

        private void AccountStatusPopupButton_OnPopupOpening(object sender, CancelRoutedEventArgs e)
        {
            // Same as the server popup above, but for account rows and the account menu.
            var popupButton = sender as PopupButton;
            if (popupButton.PopupMenuDataContext is LinkedObvilinAccountViewModel linkedObvilinAccountViewModel)
            {
                var menu = ConstructContextMenuForLinkedObvilinAccountViewModel(linkedObvilinAccountViewModel);

                popupButton.PopupMenu = menu;
            }
        }

        /// <summary>
        /// Defaults to UTC.
        /// </summary>
        public static readonly DependencyProperty CurrentPreferredTimeDisplayProperty = DependencyProperty.Register(nameof(CurrentPreferredTimeDisplay), typeof(PreferredTimeDisplay), typeof(MainWindow), new UIPropertyMetadata(PreferredTimeDisplay.UTC, CurrentPreferredPropertyChangedCallback));

        /// <summary>
        /// WPF calls this only when the value actually changes, so setting the current value again
        /// does not reach GlobalTime.
        /// </summary>
        private static void CurrentPreferredPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GlobalTime.SetPreferred((PreferredTimeDisplay) e.NewValue);
        }

        public PreferredTimeDisplay CurrentPreferredTimeDisplay
        {
            get { return (PreferredTimeDisplay)GetValue(CurrentPreferredTimeDisplayProperty); }
            set { SetValue(CurrentPreferredTimeDisplayProperty, value); }
        }

        /// <summary>
        /// Maps the selected item's Tag to a PreferredTimeDisplay. The tags "utc", "console" and
        /// "server" are recognised. No selection, a non-string Tag, or any other tag falls back to
        /// UTC.
        /// </summary>
        private void ListBoxTimeZone_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PreferredTimeDisplay pt = PreferredTimeDisplay.UTC;

            if (listBoxTimeZone.SelectedItem is ListBoxItem lbi)
            {
                if (lbi.Tag is string tag)
                {
                    switch (tag)
                    {
                        case "utc":
                            pt = PreferredTimeDisplay.UTC;
                            break;
                        case "console":
                            pt = PreferredTimeDisplay.ConsoleLocal;
                            break;
                        case "server":
                            pt = PreferredTimeDisplay.Server;
                            break;
                    }
                }
            }

            this.CurrentPreferredTimeDisplay = pt;

            // The property update above always happens, but the value is saved to LiveSettings
            // only after InitializeComponent has returned.
            if (_hasInitialized)
            {
                SavedSettings.LiveSettings.PreferredTimeDisplay = pt;
            }
        }

        private void ButtonShowSettings_OnClick(object sender, RoutedEventArgs e)
        {
            // The settings dialog is modal and owned by this window.
            var settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
        }

        private void badgeUpgrade_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the product page through the shell when the upgrade badge is clicked.
            Process.Start("https://obvilin.example/remote-status/");
        }

        private void ButtonAbout_OnClick(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.SetInfo(Constants.ABOUT_CONTRIBUTORS, Constants.ABOUT_COPYRIGHT_STARTYEAR);
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Expanding and collapsing a row both go through WriteTreeNodeExpandedSettings.
        /// </summary>
        private void treeAccounts_ItemExpanded(object sender, TreeListBoxItemExpansionEventArgs e)
        {
            WriteTreeNodeExpandedSettings();
        }

        private void treeAccounts_ItemCollapsed(object sender, TreeListBoxItemExpansionEventArgs e)
        {
            WriteTreeNodeExpandedSettings();
        }

        private void WriteTreeNodeExpandedSettings()
        {
        }

        private void SliderTrialTest_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to whole days, so 12.8 becomes 12.
            FakeTest.TrialDays.Value = (int)sliderTrialTest.Value;
        }
        
        private void MainWindow_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Appends a separator and one checkable item per column, except the column headed "Name",
        /// which cannot be hidden from this menu. Each item captures its column and the visibility
        /// read when the menu was built, and clicking it sets the opposite value.
        /// </summary>
        private void TreeAccounts_OnColumnHeaderMenuRequested(object sender, TreeListViewColumnMenuEventArgs e)
        {
            var columns = this.treeAccounts.Columns;

            e.Menu.Items.Add(new Separator());

            foreach (var treeListViewColumn in columns)
            {
                if (treeListViewColumn.Header.ToString() == "Name")
                {
                    continue;
                }

                var isVisible = treeListViewColumn.IsVisible;

                var menuItem = new MenuItem
                {
                    Header = treeListViewColumn.Header + " column",
                    IsChecked = isVisible
                };

                menuItem.Click += (o, args) =>
                {
                    treeListViewColumn.IsVisible = !isVisible;
                };

                e.Menu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Returns false for infinity, NaN and anything below 1. For example, 0.5 fails and 1
        /// passes.
        /// </summary>
        private bool IsFiniteAndLargerThanZero(double d)
        {
            if (double.IsInfinity(d))
            {
                return false;
            }

            if (double.IsNaN(d))
            {
                return false;
            }

            if (d < 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Window size changes signal the same throttled subject as sidebar width changes, so both
        /// lead to one combined save.
        /// </summary>
        private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _mainWindowWidthOrSidebarWidthChanges.OnNext(Tuple.Create(true));
        }
    }
}
