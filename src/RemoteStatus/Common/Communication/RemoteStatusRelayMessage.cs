/*
 * Defines the messages exchanged over a RelayLink for remote status and the helpers that send
 * them. Each Send helper wraps a message in a RemoteStatusRelayMessageFrame and packs it with
 * MsgPack. It then hands the bytes either to one node or to the account with a one-element tag
 * array. The abstract bases carry MessagePackKnownType codes so the concrete subclass survives
 * packing and unpacking. Status sections share timestamps and entity tags and can be replaced by
 * smaller stubs. The IP wrappers pack addresses as plain values and lazily rebuild and cache the
 * runtime IP objects from them.
 */
using System;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Obvilin.Common.BackendTypes;

namespace Obvilin.RemoteStatus.Common.Communication
{
    /// <summary>
    /// Every helper follows the same shape: pack with WrapForSending, then pass the bytes to
    /// SendMessageToAccount or SendMessageToNode.
    /// </summary>
    internal static class RelayLinkMessageExtensions
    {
        /// <summary>
        /// The frame's Data member is typed as the abstract message base, so the packed bytes also
        /// carry the known-type code of the concrete class, such as "SA" for an announcement. That
        /// code lets a receiver unpack the right subclass.
        /// </summary>
        public static byte[] WrapForSending(this RelayLink relayLink, RemoteStatusRelayMessage message)
        {
            var frame = new RemoteStatusRelayMessageFrame();
            frame.Data = message;
            return MessagePackSerializer.Get<RemoteStatusRelayMessageFrame>().PackSingleObject(frame);
        }

        /// <summary>
        /// Unlike the other account-wide helpers, which pass the tag "a", this one passes "s".
        /// </summary>
        public static void SendPleaseAnnounce(this RelayLink relayLink)
        {
            relayLink.SendMessageToAccount(WrapForSending(relayLink, new RemoteStatusRelayPleaseAnnounceStatus()), new[] { "s" });
        }

        public static void SendConsoleAffectedClientList(this RelayLink relayLink, RemoteStatusRelayConsoleAffectedClientList status)
        {
            relayLink.SendMessageToAccount(WrapForSending(relayLink, status), new[] { "a" });
        }

        public static void SendStatusAnnouncement(this RelayLink relayLink, RemoteStatusRelayStatusResult status)
        {
            // The flat status result is not a message itself, so it is placed inside an
            // announcement, which has the "SA" code, before packing.
            relayLink.SendMessageToAccount(WrapForSending(relayLink, new RemoteStatusRelayStatusAnnouncement(){Status = status}), new[] { "a" });
        }

        /// <summary>
        /// Goes to the single given node, whereas the ...ToAccount variant below sends the same
        /// update to the account with tag "a".
        /// </summary>
        public static void SendSectionStatusUpdate(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelaySectionUpdate update)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, update), node);
        }

        public static void SendSectionStatusUpdateToAccount(this RelayLink relayLink, RemoteStatusRelaySectionUpdate update)
        {
            relayLink.SendMessageToAccount(WrapForSending(relayLink, update), new[] { "a" });
        }

        public static void SendSectionStatusToAccount(this RelayLink relayLink, RemoteStatusRelaySectionedStatusWrapper sectionedStatus)
        {
            relayLink.SendMessageToAccount(WrapForSending(relayLink, sectionedStatus), new[] { "a" });
        }

        public static void SendExportSettingsRequest(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayExportSettingsRequest req)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, req), node);
        }

        public static void SendExportSettingsResponse(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayExportSettingsResponse response)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, response), node);
        }

        public static void SendFullStatusRequest(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayEnableFullStatusRequest req)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, req), node);
        }

        public static void SendBanForgiveRequest(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayBanForgiveRequest req)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, req), node);
        }

        public static void SendBanInfoRequest(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayBanInfoRequest req)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, req), node);
        }

        public static void SendBanInfoResponse(this RelayLink relayLink, IRelayLinkNode node, RemoteStatusRelayBanInfoResponse response)
        {
            relayLink.SendMessageToNode(WrapForSending(relayLink, response), node);
        }
    }

    /// <summary>
    /// This is the single outer object every helper packs; receivers must unpack this frame type
    /// and then read Data.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayMessageFrame
    {
        [MessagePackMember(0)]
        public RemoteStatusRelayMessage Data { get; set; }
    }

    /// <summary>
    /// Each code is written into the packed data to name the concrete class, so changing or reusing
    /// a code stops peers that use the existing codes from decoding that message. A new message
    /// class needs its own unused code here before it can travel in a frame.
    /// </summary>
    [MessagePackKnownType("PA", typeof(RemoteStatusRelayPleaseAnnounceStatus))]
    [MessagePackKnownType("CL", typeof(RemoteStatusRelayConsoleAffectedClientList))]
    [MessagePackKnownType("SA", typeof(RemoteStatusRelayStatusAnnouncement))]
    [MessagePackKnownType("ES>", typeof(RemoteStatusRelayExportSettingsRequest))]
    [MessagePackKnownType("ES<", typeof(RemoteStatusRelayExportSettingsResponse))]
    [MessagePackKnownType("BI>", typeof(RemoteStatusRelayBanInfoRequest))]
    [MessagePackKnownType("BI<", typeof(RemoteStatusRelayBanInfoResponse))]
    [MessagePackKnownType("S+>", typeof(RemoteStatusRelayEnableFullStatusRequest))]
    [MessagePackKnownType("Su", typeof(RemoteStatusRelaySectionUpdate))]
    [MessagePackKnownType("S1", typeof(RemoteStatusRelaySectionedStatusWrapper))]
    [MessagePackKnownType("Bf", typeof(RemoteStatusRelayBanForgiveRequest))]
    public abstract class RemoteStatusRelayMessage
    {
    }

    public class RemoteStatusRelayPleaseAnnounceStatus : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public int Space { get; set; }
    }

    public class RemoteStatusRelayConsoleAffectedClientList : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public int Space { get; set; }
    }

    public class RemoteStatusRelayExportSettingsRequest : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid RequestID { get; set; }
        [MessagePackMember(1)]
        public string[] QualifiedKeys { get; set; }
        [MessagePackMember(2)]
        public bool IncludeLicenseKey { get; set; }
    }

    public class RemoteStatusRelayExportSettingsResponse : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid ResponseToRequestID { get; set; }
        [MessagePackMember(1)]
        public byte[] File { get; set; }
    }

    public class RemoteStatusRelayEnableFullStatusRequest : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid RequestID { get; set; }
        [MessagePackMember(1)]
        public bool Enable { get; set; }
    }

    public class RemoteStatusRelayBanForgiveRequest : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid RequestID { get; set; }
        [MessagePackMember(1)]
        public RemoteStatusRelayIPSingle IPAddress { get; set; }
    }

    public class RemoteStatusRelayBanInfoRequest : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid RequestID { get; set; }
    }

    public class RemoteStatusRelayBanInfoResponse : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public Guid ResponseToRequestID { get; set; }
        [MessagePackMember(1)]
        public RemoteStatusRelayBanInfoWrapper BanInfoWrapper { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayStatusAnnouncement : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public RemoteStatusRelayStatusResult Status { get; set; }
    }

    /// <summary>
    /// The base class takes member indices 0 and 1, which is why every section subclass numbers its
    /// own members from 2. A section sent through RemoteStatusRelaySectionUpdate.Section is
    /// resolved by these one-letter codes.
    /// </summary>
    [MessagePackKnownType("0", typeof(RemoteStatusRelayBasicSectionWrapper))]
    [MessagePackKnownType("L", typeof(RemoteStatusRelayLicenseSectionWrapper))]
    [MessagePackKnownType("O", typeof(RemoteStatusRelayLocaleSectionWrapper))]
    [MessagePackKnownType("B", typeof(RemoteStatusRelayBanSectionWrapper))]
    [RemoteStatusRelayModel]
    public abstract class RemoteStatusRelaySectionWrapper : IRemoteStatusRelayEntityTagging
    {
        [MessagePackMember(0)]
        public DateTime LastUpdatedUtc { get; set; }

        [MessagePackMember(1)]
        public int EntityTag { get; set; }

        /// <summary>
        /// ShouldBeStubbed says whether Stub should replace the section before sending, and
        /// IsStubbed says whether it already lacks its bulky content. Only the ban section does
        /// anything here; the others return false, false and themselves.
        /// </summary>
        public abstract bool ShouldBeStubbed();
        public abstract bool IsStubbed();
        public abstract RemoteStatusRelaySectionWrapper Stub();
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelaySectionUpdate : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public RemoteStatusRelaySectionWrapper Section { get; set; }
    }

    /// <summary>
    /// Members are typed as concrete sections, so no type codes are needed for them; this is also
    /// how the providers section travels, since it has no code under the section base.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelaySectionedStatusWrapper : RemoteStatusRelayMessage
    {
        [MessagePackMember(0)]
        public RemoteStatusRelayBasicSectionWrapper BasicSection { get; set; }

        [MessagePackMember(1)]
        public RemoteStatusRelayLicenseSectionWrapper LicenseSection { get; set; }

        [MessagePackMember(2)]
        public RemoteStatusRelayLocaleSectionWrapper LocaleSection { get; set; }

        [MessagePackMember(3)]
        public RemoteStatusRelayBanSectionWrapper BanSection { get; set; }

        [MessagePackMember(4)]
        public RemoteStatusRelayProvidersSectionWrapper ProvidersSection { get; set; }
    }

    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayBasicSectionWrapper : RemoteStatusRelaySectionWrapper
    {
        [MessagePackMember(2)]
        public string ServiceName { get; set; }

        [MessagePackMember(3)]
        public string WindowsVersion { get; set; }

        [MessagePackMember(4)]
        public bool WindowsVersionIsServer { get; set; }

        [MessagePackMember(5)]
        public RemoteStatusRelayMachineArchitecture MachineArchitecture { get; set; }

        [MessagePackMember(6)]
        public string ClientVersion { get; set; }

        [MessagePackMember(7)]
        public RemoteStatusRelayIPAddress[] IPAddresses { get; set; }

        [MessagePackMember(8)]
        public RemoteStatusRelayExportableSettings ExportableSettings { get; set; }

        /// <summary>
        /// With NilImplication.Null, a nil in the packed data sets this array to null, so readers
        /// must allow for a missing feature list.
        /// </summary>
        [MessagePackMember(9, NilImplication = NilImplication.Null)]
        public string[] AdditionalSupportedFeatures { get; set; }

        public override bool ShouldBeStubbed()
        {
            return false;
        }

        public override bool IsStubbed()
        {
            return false;
        }

        /// <summary>
        /// Returns the same instance rather than a copy, so changes to the result also change this
        /// section.
        /// </summary>
        public override RemoteStatusRelaySectionWrapper Stub()
        {
            return this;
        }
    }

    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayLicenseSectionWrapper : RemoteStatusRelaySectionWrapper
    {
        [MessagePackMember(2)]
        public RemoteStatusRelayLicenseInfo LicenseInfo { get; set; }

        public override bool ShouldBeStubbed()
        {
            return false;
        }

        public override bool IsStubbed()
        {
            return false;
        }

        public override RemoteStatusRelaySectionWrapper Stub()
        {
            return this;
        }
    }

    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayLocaleSectionWrapper : RemoteStatusRelaySectionWrapper
    {
        [MessagePackMember(2)]
        public int UTCOffsetInMinutes { get; set; }

        [MessagePackMember(3)]
        public string TZTimeZoneID { get; set; }

        public override bool ShouldBeStubbed()
        {
            return false;
        }

        public override bool IsStubbed()
        {
            return false;
        }

        public override RemoteStatusRelaySectionWrapper Stub()
        {
            return this;
        }
    }

    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayProvidersSectionWrapper : RemoteStatusRelaySectionWrapper
    {
        [MessagePackMember(2)]
        public int Count { get; set; }

        [MessagePackMember(3)]
        public RemoteStatusRelayProviderInfo[] ProvidersInfo { get; set; }

        public override bool ShouldBeStubbed()
        {
            return false;
        }

        public override bool IsStubbed()
        {
            return false;
        }

        public override RemoteStatusRelaySectionWrapper Stub()
        {
            return this;
        }
    }

    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayProviderInfo
    {
        [MessagePackMember(0)]
        public string ProviderName { get; set; }

        [MessagePackMember(1)]
        public string FriendlyName { get; set; }

        [MessagePackMember(2)]
        public bool IsMetaDetector { get; set; }

        [MessagePackMember(3)]
        public bool IsSystemProvided { get; set; }
    }

    /// <summary>
    /// The only section whose stub differs: it keeps Count but drops the ban list.
    /// </summary>
    [RemoteStatusRelayModel]
    public sealed class RemoteStatusRelayBanSectionWrapper : RemoteStatusRelaySectionWrapper
    {
        [MessagePackMember(2)]
        public int Count { get; set; }

        [MessagePackMember(3)]
        public RemoteStatusRelayBanInfo BanInfo { get; set; }

        public override bool ShouldBeStubbed()
        {
            // The threshold is 100 bans. For example, 150 bans gives true, 99 gives false, and a
            // null BanInfo gives false.
            return BanInfo != null && BanInfo.Bans.Length >= 100;
        }

        public override bool IsStubbed()
        {
            // A null BanInfo is taken as the stubbed state, which is exactly what Stub produces.
            return BanInfo == null;
        }

        /// <summary>
        /// Builds a new object and leaves this one unchanged. LastUpdatedUtc, EntityTag and Count
        /// are copied, so a receiver still sees, say, Count 150 and the same tag, but BanInfo is
        /// null and IsStubbed on the copy returns true.
        /// </summary>
        public override RemoteStatusRelaySectionWrapper Stub()
        {
            return new RemoteStatusRelayBanSectionWrapper()
            {
                LastUpdatedUtc = this.LastUpdatedUtc,
                EntityTag = this.EntityTag,
                Count = Count,
                BanInfo = null
            };
        }
    }

    /// <summary>
    /// A flat status sent by SendStatusAnnouncement. Unlike the sectioned form it holds only IPv4
    /// addresses, and its bans use the RemoteStatusRelayBanInfoOld shape inside
    /// RemoteStatusRelayBanInfoWrapper.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayStatusResult : IRemoteStatusRelayEntityTagging
    {
        [MessagePackMember(0)]
        public string ServiceName { get; set; }

        [MessagePackMember(1)]
        public string WindowsVersion { get; set; }

        [MessagePackMember(2)]
        public bool WindowsVersionIsServer { get; set; }

        [MessagePackMember(3)]
        public bool WindowsVersionIs64Bit { get; set; }

        [MessagePackMember(4)]
        public string ClientVersion { get; set; }

        [MessagePackMember(5)]
        public RemoteStatusRelayIPv4Address[] IPAddresses { get; set; }

        [MessagePackMember(6)]
        public RemoteStatusRelayBanInfoWrapper BanInfo { get; set; }

        [MessagePackMember(7)]
        public RemoteStatusRelayExportableSettings ExportableSettings { get; set; }

        [MessagePackMember(8)]
        public RemoteStatusRelayLicenseInfo LicenseInfo { get; set; }

        /// <summary>
        /// A nil in the packed data gives a null V2, so code reading UTCOffsetInMinutes must check
        /// V2 first.
        /// </summary>
        [MessagePackMember(9, NilImplication = NilImplication.Null)]
        public RemoteStatusRelayStatusResultV2 V2 { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayStatusResultV2
    {
        [MessagePackMember(0)]
        public int UTCOffsetInMinutes { get; set; }
    }

    /// <summary>
    /// Has the same members 0 and 1 as RemoteStatusRelayBanInfo but lacks its Rules and InfoKeys at
    /// 2 and 3; it is the shape used inside RemoteStatusRelayBanInfoWrapper.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayBanInfoOld : IRemoteStatusRelayEntityTagging
    {
        [MessagePackMember(0)]
        public string[] Providers { get; set; }

        [MessagePackMember(1)]
        public RemoteStatusRelayBanInstruction[] Bans { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayBanInfo : IRemoteStatusRelayEntityTagging
    {
        [MessagePackMember(0)]
        public string[] Providers { get; set; }

        [MessagePackMember(1)]
        public RemoteStatusRelayBanInstruction[] Bans { get; set; }

        [MessagePackMember(2)]
        public string[] Rules { get; set; }

        [MessagePackMember(3)]
        public string[] InfoKeys { get; set; }
    }

    /// <summary>
    /// Its EntityTag is a string, unlike the int EntityTag on the section wrappers.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayBanInfoWrapper
    {
        [MessagePackMember(0)]
        public DateTime BansLastUpdated { get; set; }

        [MessagePackMember(1)]
        public int Count { get; set; }

        [MessagePackMember(2)]
        public string EntityTag { get; set; }

        [MessagePackMember(3)]
        public RemoteStatusRelayBanInfoOld BanInfo { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayBanInstructionProviderCondition
    {
        [MessagePackMember(0)]
        public int Provider { get; set; }

        [MessagePackMember(1)]
        public int Rule { get; set; }

        [MessagePackMember(2)]
        public string CountryCodeIfCountryBlock { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayBanInstruction
    {
        [MessagePackMember(0)]
        public RemoteStatusRelayBanInstructionProviderCondition[] ProviderConditions { get; set; }

        [MessagePackMember(1)]
        public DateTime EndDateUTC { get; set; }

        [MessagePackMember(2)]
        public RemoteStatusRelayIPRange FilteredIPRange { get; set; }

        [MessagePackMember(3)]
        public bool FromBlacklist { get; set; }

        [MessagePackMember(4)]
        public bool Reportable { get; set; }

        /// <summary>
        /// With NilImplication.MemberDefault, a nil for this member unpacks as false instead of
        /// failing.
        /// </summary>
        [MessagePackMember(5, NilImplication = NilImplication.MemberDefault)]
        public bool SupportsForgivingBlock { get; set; }
    }

    /// <summary>
    /// The runtime IPRange is excluded from both JSON and MsgPack; only the subclasses' address
    /// members are packed, and IPRange is rebuilt from them on demand.
    /// </summary>
    [RemoteStatusRelayModel]
    [MessagePackKnownType("1", typeof(RemoteStatusRelayIPSingle))]
    [MessagePackKnownType("x", typeof(RemoteStatusRelayIPSpan))]
    public abstract class RemoteStatusRelayIPRange
    {
        [JsonIgnore]
        [MessagePackIgnore]
        public abstract Obvilin.ProviderInterface.IPRange IPRange { get; set; }

        /// <summary>
        /// Picks the subclass from CoversSingleAddress: a one-address range becomes a single (code
        /// "1") holding one address, and any wider range becomes a span (code "x") holding start
        /// and end.
        /// </summary>
        public static RemoteStatusRelayIPRange Make(Obvilin.ProviderInterface.IPRange ipRange)
        {
            if (ipRange.CoversSingleAddress) {
                return new RemoteStatusRelayIPSingle() {IPRange = ipRange};
            } else {
                return new RemoteStatusRelayIPSpan() {IPRange = ipRange};
            }
        }
    }

    public sealed class RemoteStatusRelayIPSpan : RemoteStatusRelayIPRange
    {
        [JsonIgnore]
        [MessagePackIgnore]
        private Obvilin.ProviderInterface.IPRange _range;

        [MessagePackMember(0)]
        public RemoteStatusRelayIPv4Address Start { get; set; }

        [MessagePackMember(1)]
        public RemoteStatusRelayIPv4Address End { get; set; }

        [JsonIgnore]
        [MessagePackIgnore]
        public override Obvilin.ProviderInterface.IPRange IPRange
        {
            // Returns null until both ends are set. Otherwise it builds an IPSpan from the two
            // addresses once and caches it in _range for later calls.
            get {
                if (Start == null || End == null) return null;
                if (_range == null) {
                    _range = new Obvilin.ProviderInterface.IPSpan(Start.IPAddress, End.IPAddress);
                }
                return _range;
            }
            // Null clears both ends and the cache together. Otherwise the given range is cached as
            // is and split into FirstAddress and LastAddress; both go through the IPv4 wrapper's
            // setter, which throws for a non-IPv4 address.
            set {
                if (value == null) { Start = null; End = null; _range = null; return; }
                _range = value;
                Start = new RemoteStatusRelayIPv4Address() { IPAddress = _range.FirstAddress };
                End = new RemoteStatusRelayIPv4Address() { IPAddress = _range.LastAddress };
            }
        }
    }

    public sealed class RemoteStatusRelayIPSingle : RemoteStatusRelayIPRange
    {
        [JsonIgnore]
        [MessagePackIgnore]
        private Obvilin.ProviderInterface.IPRange _range;

        [MessagePackMember(0)]
        public RemoteStatusRelayIPv4Address SingleAddress { get; set; }

        [JsonIgnore]
        [MessagePackIgnore]
        public override Obvilin.ProviderInterface.IPRange IPRange
        {
            // Builds an IPSingle from SingleAddress on first use and reuses the cached object
            // after that; with no address it returns null.
            get {
                if (SingleAddress == null) return null;
                if (_range == null) {
                    _range = new Obvilin.ProviderInterface.IPSingle(SingleAddress.IPAddress);
                }
                return _range;
            }
            // Only FirstAddress of the given range is stored, which matches Make sending just
            // single-address ranges here. A non-IPv4 address makes the IPv4 wrapper throw.
            set {
                if (value == null) { SingleAddress = null; _range = null; return; }
                _range = value;
                SingleAddress = new RemoteStatusRelayIPv4Address() { IPAddress = _range.FirstAddress };
            }
        }
    }

    /// <summary>
    /// Codes "4" and "6" tell a receiver which concrete address class to unpack, as in the mixed
    /// list RemoteStatusRelayBasicSectionWrapper.IPAddresses.
    /// </summary>
    [RemoteStatusRelayModel]
    [MessagePackKnownType("4", typeof(RemoteStatusRelayIPv4Address))]
    [MessagePackKnownType("6", typeof(RemoteStatusRelayIPv6Address))]
    public abstract class RemoteStatusRelayIPAddress
    {
        /// <summary>
        /// A null address gives null rather than an exception. IPv4 and IPv6 get their own
        /// wrappers, and any other address family throws ArgumentOutOfRangeException.
        /// </summary>
        public static RemoteStatusRelayIPAddress Make(System.Net.IPAddress address)
        {
            if (address == null) return null;
            switch (address.AddressFamily) {
                case System.Net.Sockets.AddressFamily.InterNetwork:
                    return new RemoteStatusRelayIPv4Address() { IPAddress = address };
                case System.Net.Sockets.AddressFamily.InterNetworkV6:
                    return new RemoteStatusRelayIPv6Address() { IPAddress = address };
            }
            throw new ArgumentOutOfRangeException("address", "Only IPv4/IPv6 supported");
        }

        public abstract System.Net.IPAddress GetIPAddress();
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayIPv4Address : RemoteStatusRelayIPAddress
    {
        [JsonIgnore]
        [MessagePackIgnore]
        // Shared in a cache for improved performance
        // Corollary: It is not ok to modify this field (not even Dispose()) -- use copies instead
        private System.Net.IPAddress _address;

        /// <summary>
        /// The four bytes are in the order GetAddressBytes returns them, and this tuple is the only
        /// part that gets packed.
        /// </summary>
        [MessagePackMember(0)]
        public Tuple<byte, byte, byte, byte> Address { get; set; }

        [JsonIgnore]
        [MessagePackIgnore]
        public System.Net.IPAddress IPAddress
        {
            // On first use the tuple is turned into dotted text, each byte written in decimal and
            // joined with dots. That text is handed to PluggableIPInterning.TryParse, and the
            // result is cached in _address.
            get {
                if (Address == null) return null;
                if (_address == null) {
                    var fullAddr = Address.Item1 + "." + Address.Item2 + "." + Address.Item3 + "." + Address.Item4;
                    _address = Obvilin.ProviderInterface.PluggableIPInterning.TryParse(fullAddr);
                }
                return _address;
            }
            // Null clears both the tuple and the cache. Any address that is not InterNetwork
            // throws ArgumentException before anything changes; otherwise the given object becomes
            // the cached value and its four bytes fill the tuple.
            set {
                if (value == null) { Address = null; _address = null; return; }
                if (value.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new ArgumentException("IP address must be IPv4");
                _address = value;
                var arr = _address.GetAddressBytes();
                Address = new Tuple<byte, byte, byte, byte>(arr[0], arr[1], arr[2], arr[3]);
            }
        }

        public override System.Net.IPAddress GetIPAddress()
        {
            return IPAddress;
        }
    }
}
