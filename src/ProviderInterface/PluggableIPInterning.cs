using System;
using System.Net;

namespace Obvilin.ProviderInterface
{
    /// <summary>
    /// Holds process-wide parse and format functions. Swapping them changes how every range in this
    /// library parses addresses and turns them into strings.
    /// </summary>
    public static class PluggableIPInterning
    {
        private static Func<string, IPAddress> _tryParseFunc = DefaultTryParseIPAddress;
        private static Func<IPAddress, string> _toStringFunc = DefaultIPAddressToString;

        /// <summary>
        /// Default implementation of converting a string into IPAddress.
        /// You can plug in your own implementation via InitializeInterning.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static IPAddress DefaultTryParseIPAddress(string str)
        {
            IPAddress ip;
            // TryParse leaves ip null on failure, so callers get null rather than an exception.
            IPAddress.TryParse(str, out ip);
            return (ip);
        }

        /// <summary>
        /// Default implementation of converting an IPAddress into a string.
        /// Normal IPaddress.ToString implementation.
        /// You can plug in your own implementation via InitializeInterning.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private static string DefaultIPAddressToString(IPAddress address)
        {
            // A null address formats as an empty string, not "null".
            if (address == null)
                return String.Empty;

            return address.ToString();
        }

        /// <summary>
        /// Uses a plug-able IP Address resolver function to determine the IP address.
        /// </summary>
        /// <param name="str">String to use for lookup.</param>
        /// <returns>
        /// Returns null if parse fails.
        /// </returns>
        public static IPAddress TryParse(string str)
        {
            return _tryParseFunc(str);
        }

        /// <summary>
        /// This calls a plugable function to convert an IP address into a string.
        /// </summary>
        /// <param name="address">IP Address to convert into a string.</param>
        /// <returns>IP Address as a string.</returns>
        public static string ToString(IPAddress address)
        {
            return (_toStringFunc(address));
        }

        /// <summary>
        /// This method allows functions to be plugged in to convert between strings and IP addresses.
        /// </summary>
        /// <param name="tryParseFunc"></param>
        /// <param name="toStringFunc"></param>
        public static void InitializeInterning(Func<string, IPAddress> tryParseFunc, Func<IPAddress, string> toStringFunc)
        {
            // Neither function is checked for null. Passing null makes later TryParse or ToString
            // calls throw.
            _tryParseFunc = tryParseFunc;
            _toStringFunc = toStringFunc;
        }
    }
}
