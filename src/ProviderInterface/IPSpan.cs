using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Obvilin.ProviderInterface
{
    /// <summary>
    ///     A range of IP addresses, from a network or broadcast to another.
    /// </summary>
    [Serializable]
    public class IPSpan : IPRange
    {
        /// <summary>
        /// A single shared comparer orders addresses in the constructor and in the edge sort of
        /// RangesWithoutIPRange.
        /// </summary>
        private static readonly IPAddressComparer _comparer = IPAddressComparer.Instance;
        private readonly IPAddress _minAddress;
        private readonly IPAddress _maxAddress;
        private readonly uint _minCompareAddress;
        private readonly uint _maxCompareAddress;
        /// <summary>
        /// The text is built lazily on first use and then reused, so GetHashCode does not format
        /// the addresses again each time.
        /// </summary>
        private string _knownString;

        /// <summary>
        ///     Compares this range to another.
        /// </summary>
        /// <param name="other">
        ///     The other range.
        /// </param>
        /// <returns>
        ///     True if both equals, false if they don't.
        /// </returns>
        public override bool Equals(IPRange other)
        {
            return IPRangeEqualityComparer.Instance.Equals(this, other);
        }


        /// <summary>
        ///     Compares this range to another object.
        /// </summary>
        /// <param name="obj">
        ///     The other object.
        /// </param>
        /// <returns>
        ///     True if both equals, false if they don't.
        /// </returns>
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

            return Equals((IPRange) obj);
        }

        /// <summary>
        ///     Gets the hash code for this range.
        /// </summary>
        /// <returns>
        ///     The hash code for this range.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash is taken from the text form, which matches equality only while equal ranges
            // format to the same text. A span whose ends are the same address formats like a
            // single address.
            return ToString().GetHashCode();
        }

        /// <summary>
        ///     Initializes an IP address range record.
        /// </summary>
        /// <param name="minAddress">
        ///     The range network address or the first address.
        /// </param>
        /// <param name="maxAddress">
        ///     The range broadcast address or the last address.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     If either address is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     If either address is not an IPv4 address, or if maxAddress is lower than minAddress.
        /// </exception>
        public IPSpan(IPAddress minAddress, IPAddress maxAddress)
        {
            if (minAddress == null)
            {
                throw new ArgumentNullException("minAddress");
            }

            if (maxAddress == null)
            {
                throw new ArgumentNullException("maxAddress");
            }

            const AddressFamily allowed = AddressFamily.InterNetwork;

            if (minAddress.AddressFamily != allowed)
            {
                throw new ArgumentException("Only IPv4 is supported", "minAddress");
            }

            if (maxAddress.AddressFamily != allowed)
            {
                throw new ArgumentException("Only IPv4 is supported", "maxAddress");
            }

            // Equal ends are allowed, so a span may hold exactly one address.
            if (_comparer.Compare(minAddress, maxAddress) > 0)
            {
                throw new ArgumentException("Max address must be higher than or equal to min address", "maxAddress");
            }

            _minAddress = minAddress;
            _maxAddress = maxAddress;

            // The numeric forms are cached once, so CompareFirstAddress and CompareLastAddress
            // cost nothing per comparison. A uint covers every IPv4 address, and widening it to
            // long keeps the values non-negative.
            _minCompareAddress = IPMath.ipToInt(_minAddress);
            _maxCompareAddress = IPMath.ipToInt(_maxAddress);
        }

        /// <summary>
        ///     Determines whether an IP address is within this range.
        /// </summary>
        /// <param name="address">
        ///     The IP address to check.
        /// </param>
        /// <returns>
        ///     Whether the IP address is in this range.
        /// </returns>
        public override bool IsIPAddressInRange(IPAddress address)
        {
            if (address == null)
            {
                return false;
            }

            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 is supported", "address");
            }

            // The exact ends are matched first, so the ordered checks below only decide addresses
            // strictly inside or outside.
            if (address.Equals(_minAddress))
            {
                return true;
            }

            if (address.Equals(_maxAddress))
            {
                return true;
            }

            if (address.IsSmallerThan(_minAddress))
            {
                return false;
            }

            if (address.IsLargerThan(_maxAddress))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        ///     Compares this range to another.
        /// </summary>
        /// <param name="other">
        ///     The other range.
        /// </param>
        /// <returns>
        ///     -1 if <paramref name="other" /> begins from smaller IP address than this one, 1 if it begins from a higher one,
        ///     or 0 if they begins from the same. If they begins from the same IP address but one ends to a smaller IP address
        ///     than another, -1 is returned, and vice versa.
        /// </returns>
        public override int CompareTo(IPRange other)
        {
            return IPRangeComparer.Instance.Compare(this, other);
        }

        /// <summary>
        ///     Gets a <see cref="string" /> that represents this range.
        /// </summary>
        /// <returns>
        ///     A <see cref="string" /> that represents this range.
        /// </returns>
        public override string ToString()
        {
            if (_knownString == null)
            {
                if (_minAddress.Equals(_maxAddress))
                {
                    _knownString = _minAddress.ToString();
                }
                else
                {
                    _knownString = _minAddress + "-" + _maxAddress;
                }
            }
            return _knownString;
        }
        
        public override int CompareTo(object obj)
        {
            var other = obj as IPRange;
            if (other == null)
            {
                return 1;
            }

            return CompareTo(other);
        }

        /// <summary>
        ///     Gets the first IP address of this range.
        /// </summary>
        public override IPAddress FirstAddress
        {
            get { return _minAddress; }
        }

        /// <summary>
        ///     Gets the last IP address of this range.
        /// </summary>
        public override IPAddress LastAddress
        {
            get { return _maxAddress; }
        }

        /// <summary>
        ///     Gets the first IP address in a value used for comparing ranges.
        /// </summary>
        public override long CompareFirstAddress
        {
            get { return _minCompareAddress; }
        }

        /// <summary>
        ///     Gets the last IP address in a value used for comparing ranges.
        /// </summary>
        public override long CompareLastAddress
        {
            get { return _maxCompareAddress; }
        }

        /// <summary>
        ///     Cuts this range so that it won't contain a specific IP address. If it contains the address but not on an edge,
        ///     it'll be split into two ranges. If the address is not in this range, this range is returned as-is.
        /// </summary>
        /// <param name="address">
        ///     An IP address to exclude from this range.
        /// </param>
        /// <returns>
        ///     A range that doesn't contain the IP address.
        /// </returns>
        public override IPRange[] RangesWithoutIPAddress(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 is supported", "address");
            }

            if (!IsIPAddressInRange(address))
            {
                return new IPRange[] {this};
            }

            if (address.Equals(_minAddress))
            {
                IPAddress min = _minAddress.NextIPAddress();
                // Stepping past the last IPv4 address gives null, or an address outside the span.
                // In either case the span held only the removed address, so nothing is left.
                if (min == null || !IsIPAddressInRange(min))
                {
                    return new IPRange[0]; // range is empty
                }

                // Exactly one address remains here, so it is returned as a single address rather
                // than a span of one.
                if (min.Equals(_maxAddress))
                {
                    return new IPRange[] {new IPSingle(min)};
                }

                return new IPRange[] {new IPSpan(min, _maxAddress)};
            }

            if (address.Equals(_maxAddress))
            {
                IPAddress max = _maxAddress.PreviousIPAddress();
                if (max == null || !IsIPAddressInRange(max))
                {
                    return new IPRange[0]; // range is empty
                }

                if (max.Equals(_minAddress))
                {
                    return new IPRange[] {new IPSingle(max)};
                }

                return new IPRange[] {new IPSpan(_minAddress, max)};
            }

            IPAddress previous = address.PreviousIPAddress();
            IPAddress next = address.NextIPAddress();
            return new IPRange[]
            {
                _minAddress.Equals(previous)
                    ? new IPSingle(previous)
                    : new IPSpan(_minAddress, previous),
                _maxAddress.Equals(next)
                    ? new IPSingle(next)
                    : new IPSpan(next, _maxAddress)
            };
        }
        
        // Declared in the order edges on the same address are walked.
        private enum EdgeInfo
        {
            RemoveStart,
            KeepStart,
            KeepEnd,
            RemoveEnd,
        }

        /// <summary>
        ///     Cuts this range so that it won't contain another range. If the ranges equals, an empty range is returned.
        ///     If the ranges overlaps but not on an edge, one to three ranges are returned. Otherwise, each disjoint part of
        ///     the ranges is returned separately.
        /// </summary>
        /// <param name="range">
        ///     A range to exclude from this range.
        /// </param>
        /// <returns>
        ///     A range that doesn't contain the range.
        /// </returns>
        public override IPRange[] RangesWithoutIPRange(IPRange range)
        {
            if (range == null)
            {
                throw new ArgumentNullException("range");
            }
            
            
            IPAddress startAddress = range.FirstAddress;
            IPAddress endAddress = range.LastAddress;

            // When there is no overlap at all, this span is returned unchanged, as one element.
            if (_maxAddress.IsSmallerThan(startAddress))
            {
                return new IPRange[] {this}; // the address is completely outside
            }

            if (_minAddress.IsLargerThan(endAddress))
            {
                return new IPRange[] {this}; // the address is completely outside
            }

            // A removal range of one address takes the simpler single-address path.
            if (startAddress.Equals(endAddress))
            {
                return RangesWithoutIPAddress(startAddress);
            }
            
            //build a collection and sort it
            var edges = new[]
            {
                new {Address = _minAddress, Info = EdgeInfo.KeepStart},
                new {Address = _maxAddress, Info = EdgeInfo.KeepEnd},
                new {Address = startAddress, Info = EdgeInfo.RemoveStart},
                new {Address = endAddress, Info = EdgeInfo.RemoveEnd},
            }.OrderBy(x => x.Address, _comparer)
                .ThenBy(x => x.Info)
                .ToArray();

            
            IPAddress currentStart = null;
            var results = new List<IPRange>();

            bool edgesRemoved = false;
            // The edges are walked in ascending address order. currentStart is the first address
            // of the kept piece now open, or null when none is open.
            foreach (var edge in edges)
            {
                switch (edge.Info)
                {
                    case EdgeInfo.KeepStart:
                        // mark further keeps
                        if (!edgesRemoved)
                        {
                            currentStart = edge.Address;
                        }

                        break;
                    
                    
                    case EdgeInfo.RemoveEnd:
                        // mark cleanup after removed range
                        currentStart = edge.Address.NextIPAddress();
                        edgesRemoved = false;

                        break;
                    
                    
                    case EdgeInfo.RemoveStart:
                        // mark cleanup before removed range. Found a 'keep' in previous cycle
                        // -or- mark subsequent keeps as removes
                        edgesRemoved = true;

                        if (currentStart != null)
                        {
                            // The kept piece ends one address before the removed range starts. It
                            // is added only if it is not empty.
                            var prev = edge.Address.PreviousIPAddress();
                            if (prev.IsLargerThanOrEqualTo(currentStart))
                            {
                                results.Add(new IPSpan(currentStart, prev));
                            }

                            currentStart = null;
                        }

                        break;


                    case EdgeInfo.KeepEnd:
                        // A null currentStart means the end of this span fell inside the removed
                        // range, so nothing after it is kept.
                        if (currentStart != null)
                        {
                            var end = edge.Address;
                            // When the removed range ends at the last IPv4 address, NextIPAddress
                            // above yields null and this branch is skipped.
                            if (end.IsLargerThanOrEqualTo(currentStart))
                            {
                                results.Add(new IPSpan(currentStart, end));
                            }

                            currentStart = null;
                        }


                        break;


                    // Only the four EdgeInfo values are ever built, so this branch is not reached.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return results.ToArray();
        }

        /// <summary>
        ///     Splits this range to Classless InterDomain Routing CIDR masks.
        /// </summary>
        /// <returns>
        ///     The CIDR masks.
        /// </returns>
        public override IPCIDRMask[] GetCIDRMasks()
        {
            // The CIDR blocks together cover exactly the addresses from the first address to the
            // last.
            return RangeToCidr.range2cidrlist(_minAddress, _maxAddress)
                .ToArray();
        }

        ///<summary>
        /// Determines if range overlaps IP address on it's edge
        ///</summary>
        /// <param name="range">
        /// Range that is checked for IP address overlap
        /// </param>
        ///<returns>
        /// true if ip address is overlapped, else false
        /// </returns>
        public override bool ContainsOverlap(IPRange range)
        {
            // Overlap is found by subtraction. Any change to this span, whether it is split,
            // emptied or trimmed at either end, means the ranges share at least one address.
            var edges = RangesWithoutIPRange(range);
            
            // An empty result means the whole span was removed. More than one piece means the
            // other range lies strictly inside this span.
            if (edges.Length > 1 || edges.Length == 0)
            {
                return true;
            }

            if (edges[0].FirstAddress.Equals(FirstAddress) == false)
            {
                return true;
            }
            
            if (edges[0].LastAddress.Equals(LastAddress) == false)
            {
                return true;
            }

            return false;
        }
    }
}
