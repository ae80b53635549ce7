/*
 * Builds a round-trip-time probe: an eight-byte message made of the ASCII prefix "RTT" and five
 * random bytes from a BouncyCastle SecureRandom. WhenSent starts timing, and CheckRTTResponse
 * returns the elapsed time only if the echoed bytes equal the probe.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Obvilin.RemoteStatus.Common.Communication
{
    internal class RTTCheck
    {
        public const int PrefixRTTMessageLength = 3;
        public const int RandomRTTMessageLength = 5;
        public const int FullRTTMessageLength = PrefixRTTMessageLength + RandomRTTMessageLength;

        private readonly byte[] _initialMessage;
        public byte[] InitialMessage
        {
            get { return _initialMessage; }
        }

        public static RTTCheck Make()
        {
            var rnd = new Org.BouncyCastle.Security.SecureRandom();
            int hashCode = rnd.Next();
            var ascii = new byte[] { (byte)'R', (byte)'T', (byte)'T' };
            var rndBytes = new byte[RandomRTTMessageLength];
            rnd.NextBytes(rndBytes);
            return new RTTCheck(ascii.Concat(rndBytes).ToArray(), hashCode);
        }

        private readonly int _hashCode;
        /// <summary>
        /// Returns the random value drawn in Make, not one derived from the message, so probes with
        /// equal bytes may still hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return _hashCode;
        }

        private RTTCheck(byte[] initialMessage, int hashCode)
        {
            _initialMessage = initialMessage;
            _hashCode = hashCode;
        }

        private Stopwatch _stopwatch;
        /// <summary>
        /// WhenSent must run first, since until then _stopwatch is null. Elapsed time is read
        /// before the compare, so the compare is not timed; a reply of any other length or content
        /// gives null.
        /// </summary>
        public TimeSpan? CheckRTTResponse(byte[] rttResponse)
        {
            var timeSpan = _stopwatch.Elapsed;
            if (rttResponse.SequenceEqual(_initialMessage)) {
                return timeSpan;
            }
            return null;
        }

        public void WhenSent()
        {
            _stopwatch = Stopwatch.StartNew();
        }
    }

}
