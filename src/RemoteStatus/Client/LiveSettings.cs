/*
 * Stores application settings as string key/value rows in a database table and mirrors them in an
 * in-memory immutable dictionary. The constructor loads every row into that cache once. From then
 * on, getters read only the cache and parse the text into a bool, int or enum, falling back to a
 * per-property default when the key is missing or the text does not parse. Setters turn the value
 * back into text, update or insert the row, save at once, and then refresh the cache.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Obvilin.RemoteStatus.Client.Database;
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Applies a persistent storage layer to application settings
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public class LiveSettings
    {
        /// <summary>
        /// Each setter uses this context and calls SaveChanges on it, so every property assignment
        /// is a separate database write.
        /// </summary>
        private DatabaseContext _context;
        private static EnumStringConverter<PreferredTimeDisplay> _preferredTimeDisplayConverter;
        /// <summary>
        /// Builds the time-display converter once for all instances, with ConsoleLocal as the
        /// fallback when a stored string is missing or not in the table.
        /// </summary>
        static LiveSettings()
        {
            var preferredTimeDisplayDict = new Dictionary<PreferredTimeDisplay, string>
            {
                { PreferredTimeDisplay.UTC, "utc" },
                { PreferredTimeDisplay.ConsoleLocal, "console" },
                { PreferredTimeDisplay.Server, "server" }
            };
            _preferredTimeDisplayConverter = new EnumStringConverter<PreferredTimeDisplay>(
                preferredTimeDisplayDict, PreferredTimeDisplay.ConsoleLocal);
        }

        public LiveSettings(DatabaseContext context)
        {
            _context = context;
            // The cache must be filled before any getter runs, otherwise every property would
            // return its default.
            LoadAllSettings();
        }

        private void LoadAllSettings()
        {
            // ToArray reads all rows before the loop; SetItem overwrites, so if two rows share a
            // key, the later one wins.
            foreach (var s in _context.Settings.ToArray())
            {
                _settingsEntries = _settingsEntries.SetItem(s.SettingKey, s.SettingValue);
            }
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so the cache is empty when
        /// LoadAllSettings starts; each change replaces the reference with a new dictionary.
        /// </summary>
        private ImmutableDictionary<string, string> _settingsEntries = ImmutableDictionary<string, string>.Empty;

        public static int LogLevel(bool logFull)
        {
            // Maps true to 0 and false to 3; it is static and does not read the stored LogFull
            // value.
            return logFull ? 0 : 3;
        }

        public bool LogFull
        {
            // Missing keys and any text other than exactly "true" or "false" give the default
            // shown here.
            get { return GetBoolean("LogFull", true); }
            set { SetBoolean("LogFull", value); }
        }

        public bool LogProtocolTrace
        {
            get { return GetBoolean("LogProtocolTrace", false); }
            set { SetBoolean("LogProtocolTrace", value); }
        }

        public bool ShowServerDetail
        {
            get { return GetBoolean("ShowServerDetail", true); }
            set { SetBoolean("ShowServerDetail", value); }
        }

        public bool ShowBlockDetail
        {
            get { return GetBoolean("ShowBlockDetail", false); }
            set { SetBoolean("ShowBlockDetail", value); }
        }

        public int RememberedMainWindowWidth
        {
            // -1 is returned when the key is absent or its text does not parse as an int.
            get { return GetInt("RememberedMainWindowWidth", -1); }
            set { SetInt("RememberedMainWindowWidth", value); }
        }

        public int RememberedMainWindowHeight
        {
            get { return GetInt("RememberedMainWindowHeight", -1); }
            set { SetInt("RememberedMainWindowHeight", value); }
        }

        public int RememberedMainWindowSidebarWidth
        {
            get { return GetInt("RememberedMainWindowSidebarWidth", -1); }
            set { SetInt("RememberedMainWindowSidebarWidth", value); }
        }

        public int RememberedMainWindowSidebarWidthFullReferenceWidth
        {
            get { return GetInt("RememberedMainWindowSidebarWidthFullReferenceWidth", -1); }
            set { SetInt("RememberedMainWindowSidebarWidthFullReferenceWidth", value); }
        }

        internal static EnumStringConverter<PreferredTimeDisplay> PreferredTimeDisplayConverter { get { return _preferredTimeDisplayConverter; } }
        public PreferredTimeDisplay PreferredTimeDisplay 
        { 
            // For example, a stored "server" gives Server, but "Server" does not match the
            // case-sensitive table and gives ConsoleLocal.
            get { return this.GetEnum("PreferredTimeDisplay", _preferredTimeDisplayConverter); }
            set { this.SetEnum("PreferredTimeDisplay", _preferredTimeDisplayConverter, value); }
        }

        #region Helper methods

        private void SetEnum<T>(string key, EnumStringConverter<T> enumConverter, T value)
        {
            // A value not in the table is stored as the default's string, "console".
            var str = enumConverter.LookupOrDefault(value);
            SetString(key, str);
        }

        private T GetEnum<T>(string key, EnumStringConverter<T> enumConverter)
        {
            var str = GetString(key);
            return enumConverter.LookupOrDefault(str);
        }

        /// <summary>
        /// An absent key gives null, which the enum converter turns into its default.
        /// </summary>
        private string GetString(string key)
        {
            string value;
            if (_settingsEntries.TryGetValue(key, out value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }

        private void SetBoolean(string settingsKey, bool value)
        {
            const string trueString = "true";
            const string falseString = "false";
            var stringValue = value ? trueString : falseString;
            SetString(settingsKey, stringValue);
        }

        private void SetString(string settingsKey, string stringValue)
        {
            // The row is looked up in the database rather than the cache, so an existing row is
            // updated and a new one is added only when none matches the key.
            var setting = _context.Settings.FirstOrDefault(s => s.SettingKey == settingsKey);
            if (setting != null)
            {
                setting.SettingValue = stringValue;
            }
            else
            {
                setting = new DBSetting
                {
                    SettingKey = settingsKey,
                    SettingValue = stringValue,
                };
                _context.Settings.Add(setting);
            }
            _context.SaveChanges();
            // The cache is refreshed only after SaveChanges returns, so if saving throws, the
            // cache keeps its old value.
            _settingsEntries = _settingsEntries.SetItem(settingsKey, stringValue);
        }

        private bool GetBoolean(string settingsKey, bool defaultValue)
        {
            const string trueString = "true";
            const string falseString = "false";
            string stringValue;
            if (_settingsEntries.TryGetValue(settingsKey, out stringValue))
            {
                // The comparison is exact, so "True" or " true" falls through to the default.
                if (stringValue == trueString)
                {
                    return true;
                }
                else if (stringValue == falseString)
                {
                    return false;
                }
            }
            return defaultValue;
        }

        private int GetInt(string settingsKey, int defaultValue)
        {
            string stringValue;
            int result;
            // NumberStyles.Any with the invariant culture accepts text such as " 1,024 " as 1024,
            // while text that overflows an int fails and gives the default.
            if (_settingsEntries.TryGetValue(settingsKey, out stringValue)
                && int.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        private void SetInt(string settingsKey, int value)
        {
            // Written with the invariant culture so GetInt reads it back; for example, -5 is
            // stored as "-5".
            var stringValue = value.ToString(CultureInfo.InvariantCulture);
            SetString(settingsKey, stringValue);
        }
        #endregion
    }
}
