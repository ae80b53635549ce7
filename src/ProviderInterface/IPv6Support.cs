using System.Net;
using System.Net.Sockets;
using System;

namespace Obvilin.ProviderInterface
{
    /// <summary>
    /// This class provides extension methods for verifying IPv4 support.
    /// This library was written with IPv4 in mind.
    /// This it was decided to use checks to ensure that functions are not called with IPv6 IP addresses.
    /// Later these checks will hopefully be used as a compass for developing IPv6 support into this library.
    /// </summary>
    public static class IPv6Support
    {
        /// <summary>
        /// Verifies that an IP address uses IPv4.
        /// </summary>
        /// <param name="address">An IP address.</param>
        /// <param name="paramName">The name of the parameter that holds the IP address.</param>
        /// <exception cref="ArgumentException">
        /// This IP address does not use IPv4.
        /// Only IPv4 is supported by this library.
        /// </exception>
        public static void ThrowIfNotIPv4(this IPAddress address, string paramName)
        {
            // Only InterNetwork (IPv4) passes. IPv6 addresses, including IPv4-mapped ones, throw
            // ArgumentException.
            if (address.AddressFamily != AddressFamily.InterNetwork)
                ThrowThisIsNotIPv4(paramName);
        }

        public static void ThrowThisIsNotIPv4(string paramName)
        {
            throw new ArgumentException("Only IPv4 is supported", paramName);
        }
    }
}
