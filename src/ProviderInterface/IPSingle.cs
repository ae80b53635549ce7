/*
 * Represents a one-address IPv4 range, storing the address and its numeric value for ordering and
 * building its display text lazily through the pluggable formatter. Equality and hashing both
 * derive from that text, ordering goes through the shared range comparer, and removal or overlap
 * questions are answered by asking the other range whether it holds this address.
 */
using System;
using System.Net;

namespace Obvilin.ProviderInterface
{
    [Serializable]
    public class IPSingle : IPRange
    {
        private readonly IPAddress _address;
        private readonly uint _compareAddress;
        /// <summary>
        /// Filled on the first ToString call and reused afterwards; Equals and GetHashCode both
        /// rely on it.
        /// </summary>
        private string _knownString;

        public override bool Equals(IPRange other)
        {
            return IPRangeEqualityComparer.Instance.Equals(this, other);
        }

        /// <summary>
        /// Non-range objects are unequal, and any other range is compared by its text.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is IPRange))
            {
                return false;
            }

            return Equals((IPRange)obj);
        }

        /// <summary>
        /// Hashing the string keeps equal texts mapping to equal hash codes, as the text-based
        /// equality requires.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override int CompareTo(IPRange other)
        {
            return IPRangeComparer.Instance.Compare(this, other);
        }

        public override string ToString()
        {
            if (_knownString == null)
            {
                _knownString = PluggableIPInterning.ToString(_address);
            }

            return _knownString;
        }

        /// <summary>
        /// Anything that is not a range, null included, sorts before this range.
        /// </summary>
        public override int CompareTo(object obj)
        {
            var testObj = obj as IPRange;
            if (testObj == null)
                return 1;
            return CompareTo(testObj);
        }

        public IPSingle(IPAddress address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new ArgumentException("Only IPv4 is supported", nameof(address));

            _address = address;
            _compareAddress = IPMath.ipToInt(address);
        }

        public override bool IsIPAddressInRange(IPAddress address)
        {
            // Relies on IPAddress.Equals, so an address of another family never matches.
            return address.Equals(_address);
        }

        public override IPAddress FirstAddress
        {
            get { return _address; }
        }

        public override IPAddress LastAddress
        {
            get { return _address; }
        }

        public override long CompareFirstAddress
        {
            get { return _compareAddress; }
        }

        /// <summary>
        /// Both numeric bounds are the same value, so ordering by start then end reduces to
        /// ordering by the address.
        /// </summary>
        public override long CompareLastAddress
        {
            get { return _compareAddress; }
        }

        public override IPRange[] RangesWithoutIPAddress(IPAddress address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new ArgumentException("Only IPv4 is supported", nameof(address));
            // Removing the address itself leaves nothing; any other address leaves the range
            // unchanged.
            if (address.Equals(_address))
                return new IPRange[0];
            return new IPRange[] { this };
        }

        public override IPRange[] RangesWithoutIPRange(IPRange range)
        {
            if (range == null)
                throw new ArgumentNullException(nameof(range));

            // Whether the other range contains this address decides between an empty result and
            // the unchanged range.
            if (range.IsIPAddressInRange(_address))
                return new IPRange[0];
            return new IPRange[] { this };
        }

        public override IPCIDRMask[] GetCIDRMasks()
        {
            return new IPCIDRMask[] { new IPCIDRMask(_address, 32) };
        }

        public override bool ContainsOverlap(IPRange range)
        {
            return range.IsIPAddressInRange(_address);
        }
    }
}
