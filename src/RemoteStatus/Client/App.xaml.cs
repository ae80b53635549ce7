/*
 * Starts the console application. On start-up it opens the log writer, routes request logging into
 * it, records the UI dispatcher, creates or migrates the database, loads the saved settings and
 * applies their logging options, then shows the main window. On exit it cancels the shared token.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Obvilin.BackendTypes;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Client.Database;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client
{
    public partial class App : Application
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Cancelled when the application exits; stops the log writer and the relay links.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get { return _cancellationTokenSource.Token; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Logging starts before anything else, so the steps below can write to the log.
            wLog2.StartwLog(CancellationToken, Path.Combine(LocalAppDataFolder.FolderPath, "Logs"), "", Constants.AppDataFolderName);
            // Important request messages go to the log at level 10, all others at 0.
            Requests.SetLogger((text, logType) => wLog2.Log(text, logType == Requests.LogType.Important ? 10 : 0));
            GlobalUI.UIDispatcher = Dispatcher;

            // This context is disposed right after migration, and SavedSettings.Load opens its
            // own, so the database must exist before Load runs.
            using (var context = new DatabaseContext())
            {
                DatabaseOperations.CreateAndMigrateDatabaseIfNotExists(context);
            }
            SavedSettings.Load();
            ApplyLogSettings(SavedSettings.LiveSettings);

            new MainWindow().Show();
        }

        /// <summary>
        /// Used at start-up and whenever the settings window changes the logging settings.
        /// </summary>
        internal static void ApplyLogSettings(LiveSettings liveSettings)
        {
            wLog2.ChangeLogThreshold(LiveSettings.LogLevel(liveSettings.LogFull));
            RelayLink.ProtocolTrace = liveSettings.LogProtocolTrace;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _cancellationTokenSource.Cancel();
            base.OnExit(e);
        }
    }
}
