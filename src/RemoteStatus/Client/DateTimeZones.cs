/*
 * Holds one server's UTC offset in minutes and an optional tz database ID, which is resolved once
 * through NodaTime's Tzdb provider. It formats UTC times as yyyy-MM-dd HH:mm:ss, in invariant
 * culture, for each display choice. An unknown or null ID leaves the zone null, and server times
 * then use the fixed offset.
 */
using System;
using System.Globalization;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// A server's UTC offset and time zone ID, and the formatting of times for each
    /// PreferredTimeDisplay.
    /// </summary>
    public class DateTimeZones
    {
        private const string _format = "yyyy-MM-dd HH:mm:ss";

        private readonly int _utcOffsetInMinutes;
        private readonly string _tzTimeZoneID;
        private readonly NodaTime.DateTimeZone _tzTimeZone;

        public DateTimeZones(int utcOffsetInMinutes, string tzTimeZoneID)
        {
            _utcOffsetInMinutes = utcOffsetInMinutes;
            _tzTimeZoneID = tzTimeZoneID;
            // GetZoneOrNull gives null for an ID that Tzdb does not know, rather than throwing.
            _tzTimeZone = tzTimeZoneID == null ? null : NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(tzTimeZoneID);
        }

        public static readonly DateTimeZones UTC = new DateTimeZones(0, null);

        public TimeSpan ServerUTCOffset
        {
            get { return TimeSpan.FromMinutes(_utcOffsetInMinutes); }
        }

        /// <summary>
        /// Positive when the server's clock is ahead of this computer's.
        /// </summary>
        public TimeSpan OffsetFromServerToLocal
        {
            // Example: a server at +120 minutes and this computer now at +60 gives +1 hour.
            get { return ServerUTCOffset - TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow); }
        }

        public bool IsEqualToUTCOffsetInMinutes(int utcOffsetInMinutes)
        {
            return _utcOffsetInMinutes == utcOffsetInMinutes;
        }

        public bool IsEqualToTZTimeZoneID(string tzTimeZoneID)
        {
            return _tzTimeZoneID == tzTimeZoneID;
        }

        public string FormatDateTime(DateTime utc, PreferredTimeDisplay preferredTimeDisplay)
        {
            // Instant.FromDateTimeUtc needs the Utc kind, so the kind is set whatever it was; the
            // ticks stay unchanged.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            switch (preferredTimeDisplay)
            {
                case PreferredTimeDisplay.ConsoleLocal:
                    return utc.ToLocalTime().ToString(_format, CultureInfo.InvariantCulture);
                case PreferredTimeDisplay.Server:
                    // The server's time zone, where NodaTime knows its ID; else its current offset.
                    var server = _tzTimeZone == null
                        ? utc + ServerUTCOffset
                        : NodaTime.Instant.FromDateTimeUtc(utc).InZone(_tzTimeZone).ToDateTimeUnspecified();
                    return server.ToString(_format, CultureInfo.InvariantCulture);
                // UTC, and any value not listed, prints the time as given.
                default:
                    return utc.ToString(_format, CultureInfo.InvariantCulture);
            }
        }
    }
}
