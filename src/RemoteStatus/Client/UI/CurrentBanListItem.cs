/*
 * Turns one relayed ban instruction into a row for a WPF list, filling display text, icon,
 * tooltip, sort rank and expiration from the ban, its lookup tables and the provider details. The
 * constructor and ChangeTo set the same properties, so one row can be refilled in place when its
 * ban changes. ChangeTo resolves each provider condition's indices into names. It then picks an
 * expiration: shared marker values for blacklists, a formatted date otherwise. Finally it chooses
 * icon, tooltip and rank, checking for a country block first, then local blacklist, global
 * blacklist and ordinary block. The notifying setters raise PropertyChanged only when a value
 * differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obvilin.ClientCommon;
using Obvilin.ClientCommon.Core;
using Obvilin.RemoteStatus.Client.Annotations;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.ProviderInterface;

namespace Obvilin.RemoteStatus.Client.UI
{
    internal class CurrentBanListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the normal images are assigned in this class.
        /// </summary>
        private static readonly BitmapImage _localBlacklistNormalImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_black.png"));
        private static readonly BitmapImage _localBlacklistSelectedImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_black_sel.png"));
        private static readonly BitmapImage _blockNormalImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_block.png"));
        private static readonly BitmapImage _blockSelectedImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_block_sel.png"));
        private static readonly BitmapImage _globalBlacklistNormalImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_globe.png"));
        private static readonly BitmapImage _globalBlacklistSelectedImage = new BitmapImage(new Uri("pack://application:,,,/Icons/s_globe_sel.png"));

        public CurrentBanListItem(RemoteStatusRelayBanInstruction ban, 
                                  RemoteStatusRelayBanInfo info,
                                  IDictionary<string, RemoteStatusRelayProviderInfo> providerInfo, 
                                  DateTimeZones dateTimeZones, 
                                  PreferredTimeDisplay currentPreferredTimeDisplay)
        {
            // The constructor and refresh share one path, so a new row and a refilled row are
            // built the same way.
            this.ChangeTo(ban, info, providerInfo, dateTimeZones, currentPreferredTimeDisplay);
        }

        /// <summary>
        /// Maps an index from a provider condition to an entry of a lookup array, giving default
        /// (null for strings) instead of throwing. For example, index 2 on a two-element array, or
        /// -1, yields null.
        /// </summary>
        private T LookUp<T>(int distinctIndex, T[] x)
        {
            if (distinctIndex == -1)
            {
                return default(T);
            }
            // Negative indices other than -1 also fall through to default here.
            return (distinctIndex > -1 && distinctIndex < x.Length)
                       ? x[distinctIndex]
                       : default(T);
        }

        public void ChangeTo(RemoteStatusRelayBanInstruction ban,
                             RemoteStatusRelayBanInfo info,
                             IDictionary<string, RemoteStatusRelayProviderInfo> providerInfo,
                             DateTimeZones dateTimeZones,
                             PreferredTimeDisplay currentPreferredTimeDisplay)
        {
            //  Set IP Address to display

            IPAddress = ban.FilteredIPRange.IPRange.ToString();

            //  Get provider info

            var providerConditions = ban.ProviderConditions.Select(pc => new
            {
                pc,
                provider = LookUp(pc.Provider, info.Providers),
                rule = LookUp(pc.Rule, info.Rules)
            }).ToArray();
            // A provider index that could not be resolved gives null, so it never matches a
            // provider name here.
            var isGlobalBlacklist = providerConditions.Any(p => p.provider == ProviderNames.GlobalBlacklist);

            //  Set expiration date

            bool isLocalBlacklist = ban.FromBlacklist;
            DateTime expirationUTC = ban.EndDateUTC;

            
            // Global blacklist takes priority over local blacklist for expiration. Both cases
            // reuse the shared static marker values; only ordinary blocks get a date formatted
            // through dateTimeZones in the preferred display.
            ExpirationDate = isGlobalBlacklist ? globalBlacklistExpirationSortable : isLocalBlacklist ? localBlacklistExpirationSortable : new Sortable<DateTime>(dateTimeZones.FormatDateTime(expirationUTC, currentPreferredTimeDisplay), expirationUTC);
                
            IPRange = ban.FilteredIPRange.IPRange;

            // CanForgive and the visual fields below are all rewritten on every call, so no state
            // from an earlier ban survives a refresh.
            CanForgive = ban.SupportsForgivingBlock;
            
            //  If it's a country block, set that icon specially

            var countryInfo = ban.ProviderConditions.FirstOrDefault(d => !String.IsNullOrWhiteSpace(d.CountryCodeIfCountryBlock));

            // A country code on any condition outranks every other case, even when blacklist
            // providers are also present.
            if (countryInfo != null)
            {
                Icon = FlagImages.GetFlagImage(countryInfo.CountryCodeIfCountryBlock, FlagSize.Small16);
                var country = SharedCountryInfo.GetCountryNameWithIsFallback(countryInfo.CountryCodeIfCountryBlock);
                // An unrecognised code still gets a tooltip, built by formatting the returned
                // country info object.
                ToolTip = "Country rule block caused by activity from " + (country.IsKnownCountry ? country.CountryNameOrFallbackString : string.Format("Unknown country {0}", country));
                SortableEntryType = entryTypeOrderCountryBlock;
                CountryCode = countryInfo.CountryCodeIfCountryBlock;
            }
            else
            {
                // CountryCode is cleared so that a row refilled from a country block to another
                // kind does not keep the old code.
                CountryCode = null;
                // The icon checks local before global, while the expiration checks global first. A
                // ban with both providers therefore shows the local icon but the global expiration
                // text.
                if (providerConditions.Any(pc => pc.provider == ProviderNames.LocalBlacklist))
                {
                    Icon = _localBlacklistNormalImage;
                    ToolTip = "Locally blacklisted";
                    SortableEntryType = entryTypeOrderLocalBlacklist;
                }
                else if (isGlobalBlacklist)
                {
                    Icon = _globalBlacklistNormalImage;
                    ToolTip = "Globally blacklisted";
                    SortableEntryType = entryTypeOrderGlobalBlacklist;
                }
                else
                {
                    Icon = _blockNormalImage;

                    // Conditions whose provider has no entry in providerInfo are dropped by the
                    // null filter, so the tooltip can list fewer names than there are conditions,
                    // or none at all.
                    var blockingProviders =
                        providerConditions.Select(pc => new { pc, provInfo = providerInfo.GetOrDefault(pc.provider) })
                                          .Where(a => a.provInfo != null).Select(a => a.provInfo).ToArray();

                    ToolTip = "Blocked due to activity matched by rule (" +
                              String.Join(", ", blockingProviders.Select(bp => bp.FriendlyName)) + ")";
                    SortableEntryType = entryTypeOrderBlock;
                }
            }

            // This must run after ExpirationDate is set above, because both checks read that
            // field.
            if (IsGlobalBlacklistExpiration)
                ExpiresLongForm = "Expires when removed from global blacklist";
            else if (IsLocalBlacklistExpiration)
                ExpiresLongForm = "Expires when removed from blacklist";
            else ExpiresLongForm = "Expires at " + ExpirationDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        internal static class BlacklistConstants
        {
            /// <summary>
            /// Serves as the sort date for local blacklist rows, so they sort after any real expiry
            /// date.
            /// </summary>
            public static readonly DateTime BlacklistDistantDate = new DateTime(3000, 1, 1);
        }

        /// <summary>Names of Providers.</summary>
        private static class ProviderNames
        {
            public const string LocalBlacklist = "LocalBlacklist";
            public const string GlobalBlacklist = "GlobalBlacklist";
            public const string CountryMetaDetector = "CountryMeta";
        }

        /// <summary>
        /// Sort ranks for SortableEntryType: ordinary block 1, local blacklist 2, global blacklist
        /// 3, country block 5.
        /// </summary>
        private const int entryTypeOrderBlock = 1;
        private const int entryTypeOrderLocalBlacklist = 2;
        private const int entryTypeOrderGlobalBlacklist = 3;
        private const int entryTypeOrderCountryBlock = 5;
        #region Properties

        /// <summary>
        /// Unlike the properties below, SortableEntryType, CountryCode and IPRange raise no change
        /// notification, so a bound view will not see their updates.
        /// </summary>
        public int SortableEntryType { get; set; }
        public string CountryCode { get; set; } 
        private string _ipAddress;
        private Sortable<DateTime> _expirationDate;

        private ImageSource _icon;
        private string _toolTip;

        private bool _canForgive;
        private static readonly Sortable<DateTime> localBlacklistExpirationSortable =
            new Sortable<DateTime>(lbExp, BlacklistConstants.BlacklistDistantDate);

        /// <summary>
        /// Global blacklist rows sort one day before local ones, on 2999-12-31, which still places
        /// them after ordinary dates.
        /// </summary>
        private static readonly Sortable<DateTime> globalBlacklistExpirationSortable =
            new Sortable<DateTime>(gbExp, BlacklistConstants.BlacklistDistantDate.AddDays(-1));

        public string ToolTip
        {
            get { return _toolTip; }
            set
            {
                // Skipping equal values avoids raising PropertyChanged when a refresh leaves the
                // text unchanged.
                if (value == _toolTip) return;
                _toolTip = value;
                OnPropertyChanged();
            }
        }

        private const string gbExp = "—";
        private const string lbExp = "∞";
        private string _expiresLongForm;

        public string ExpiresLongForm
        {
            get { return _expiresLongForm; }
            set
            {
                if (value == _expiresLongForm) return;
                _expiresLongForm = value;
                OnPropertyChanged();
            }
        }

        public bool CanForgive
        {
            get { return _canForgive; }
            set
            {
                if (value == _canForgive) return;
                _canForgive = value;
                OnPropertyChanged();
            }
        }

        public ImageSource Icon
        {
            get { return _icon; }
            set
            {
                // Uses Equals rather than ==, so reassigning the same shared static image raises
                // no notification.
                if (Equals(value, _icon)) return;
                _icon = value;
                OnPropertyChanged();
            }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set
            {
                if (value == _ipAddress) return;
                _ipAddress = value;
                OnPropertyChanged();
            }
        }
        
        public IPRange IPRange { get; set; }

        /// <summary>
        /// Recognises a local blacklist row by its sort date rather than by reference. Any
        /// expiration whose Value equals the sentinel date counts as a match.
        /// </summary>
        public bool IsLocalBlacklistExpiration { get { return _expirationDate != null && _expirationDate.Value == localBlacklistExpirationSortable.Value; } }

        /// <summary>
        /// Matches when the Value equals the global marker date, 2999-12-31.
        /// </summary>
        public bool IsGlobalBlacklistExpiration { get { return _expirationDate != null && _expirationDate.Value == globalBlacklistExpirationSortable.Value; } }

        public Sortable<DateTime> ExpirationDate
        {
            get { return _expirationDate; }
            set
            {
                // Relies on Sortable's Equals. The blacklist markers are shared instances, so
                // assigning the same marker again is skipped.
                if (Equals(value, _expirationDate)) 
                    return;
                _expirationDate = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            // CallerMemberName fills propertyName with the calling property's name, so the setters
            // pass no argument.
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
