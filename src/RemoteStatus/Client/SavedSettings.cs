using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Client.Database;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// The settings and the linked accounts kept in the database. Load runs once at start-up,
    /// after the database has been created and migrated; the accounts are then changed only on the
    /// UI thread.
    /// </summary>
    public static class SavedSettings
    {
        /// <summary>
        /// The older settings file in the local app data folder; only its accounts are migrated.
        /// </summary>
        private const string _oldSettingsFile = "settings.json";

        private static DatabaseContext _context;

        private static readonly MutableCurrentValue<IReadOnlyList<LinkedAccount>> _linkedAccounts =
            new MutableCurrentValue<IReadOnlyList<LinkedAccount>>(new LinkedAccount[0]);

        public static LiveSettings LiveSettings { get; private set; }

        public static ICurrentValue<IReadOnlyList<LinkedAccount>> LinkedAccountsCurrentValue
        {
            get { return _linkedAccounts; }
        }

        internal static void Load()
        {
            _context = new DatabaseContext();
            LiveSettings = new LiveSettings(_context);
            PublishAccounts();
        }

        public static void AddAccount(LinkedAccount account)
        {
            _context.LinkedAccounts.Add(DBLinkedAccount.FromLinkedAccount(account));
            _context.SaveChanges();
            PublishAccounts();
        }

        /// <summary>
        /// Removes every row of this access client.
        /// </summary>
        public static void DeleteAccount(LinkedAccount account)
        {
            var rows = _context.LinkedAccounts.ToList().Where(a => a.AccessClientID == account.AccessClientID).ToList();
            _context.LinkedAccounts.RemoveRange(rows);
            _context.SaveChanges();
            PublishAccounts();
        }

        private static void PublishAccounts()
        {
            _linkedAccounts.Value = _context.LinkedAccounts.ToList().Select(a => a.ToLinkedAccount()).ToArray();
        }

        /// <summary>
        /// No file, or an empty one, gives no accounts.
        /// </summary>
        public static OldSavedSettingsModel GetOldSettingsForMigration()
        {
            var path = Path.Combine(LocalAppDataFolder.FolderPath, _oldSettingsFile);
            var settings = File.Exists(path) ? JsonConvert.DeserializeObject<OldSavedSettingsModel>(File.ReadAllText(path)) : null;
            return new OldSavedSettingsModel { LinkedAccounts = settings?.LinkedAccounts ?? new LinkedAccount[0] };
        }
    }
}
