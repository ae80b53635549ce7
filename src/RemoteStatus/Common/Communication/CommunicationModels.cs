/*
 * Defines the data exchanged with a remote status relay. Most types are serialized with MsgPack by
 * member index, and the token and route types use Newtonsoft.Json with fixed property names. A
 * relayed message holds one RelayedOrFlowMessageData subtype, tagged by a one-letter type key. The
 * IPv6 address type packs itself by hand as an array of bytes.
 */
#region

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using MsgPack;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Obvilin.Common;
using Obvilin.Common.BackendTypes;

#endregion

namespace Obvilin.RemoteStatus.Common.Communication
{
    /// <summary>
    /// Packs the address as a MsgPack array of its raw bytes instead of as an object. On unpacking,
    /// only a 16-element array becomes an IPAddress; any other input leaves the address as it was.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayIPv6Address : RemoteStatusRelayIPAddress, IPackable, IUnpackable
    {
        [JsonIgnore]
        private IPAddress _address;

        private const int IPv6AddressBytes = 16;

        [JsonIgnore]
        public IPAddress IPAddress
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// String form for JSON, null when no address is set; MsgPack skips it because the pack
        /// methods write the bytes themselves.
        /// </summary>
        [MessagePackIgnore]
        public string AddressForJson
        {
            get { return _address != null ? _address.ToString() : null; }
        }

        #region IPackable, IUnpackable


        public void PackToMessage(Packer packer, PackingOptions options)
        {
            if (_address == null)
            {
                // A null address is written as MsgPack nil, which UnpackFromMessage does not see
                // as an array header, so it leaves the address unchanged.
                packer.PackNull();
                return;
            }

            // Optimization: Pack IPv6 (and probably IPv4) addresses as small byte array instead of full object

            var bytes = _address.GetAddressBytes();
            // The header carries the byte count (4 for IPv4, 16 for IPv6), and each byte then
            // follows as its own element.
            packer.PackArrayHeader(bytes);
            foreach (var b in bytes)
            {
                packer.Pack(b);
            }
        }

        public void UnpackFromMessage(Unpacker unpacker)
        {
            // Expects the unpacker to be positioned on an array header it has already read; any
            // other value, nil included, returns without touching the address.
            if (!unpacker.IsArrayHeader)
                return;

            // LastReadData holds that header's element count, so a 4-element IPv4 array returns
            // here and the address stays as it was.
            if (unpacker.LastReadData.AsInt32() != IPv6AddressBytes)
                return;

            // UnpackSubtree reads the whole array as one MessagePackObject; a null result ends the
            // read with the address unchanged.
            var addressUnpacked = unpacker.UnpackSubtree();
            if (addressUnpacked == null)
            {
                return;
            }
            var entriesList = addressUnpacked.Value.AsList();
            var address = new byte[IPv6AddressBytes];
            for (var i = 0; i < IPv6AddressBytes; i++)
            {
                address[i] = entriesList[i].AsByte();
            }

            // For example, fifteen zero bytes followed by a 1 give the address ::1.
            _address = new IPAddress(address);
        }

        public override IPAddress GetIPAddress()
        {
            return IPAddress;
        }

        #endregion
    }

    /// <summary>
    /// MessagePackMember indexes fix each property's position in the packed form, so peers can only
    /// read these values if the indexes stay the same on both sides.
    /// </summary>
    [RemoteStatusRelayModel]
    public class RemoteStatusRelayLicenseInfo
    {
        [MessagePackMember(0)] public string Status { get; set; }
        [MessagePackMember(1)] public DateTime? LastCheckedClientUTC { get; set; }
        [MessagePackMember(2)] public DateTime? LastSeenServerUTC { get; set; }
        [MessagePackMember(3)] public DateTime? LicenseExpirationDate { get; set; }
        [MessagePackMember(4)] public DateTime? TokenExpiresUTC { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayExportableSettings
    {
        /// <summary>
        /// Settings come in groups, and each group carries a key, a label and its own array of
        /// keyed, labelled settings.
        /// </summary>
        [MessagePackMember(0)] public RemoteStatusRelayExportableSettingGroup[] Groups { get; set; }

    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayExportableSettingGroup
    {
        [MessagePackMember(0)] public string Key { get; set; }
        [MessagePackMember(1)] public string Label { get; set; }
        [MessagePackMember(2)] public RemoteStatusRelayExportableSetting[] Settings { get; set; }
    }

    [RemoteStatusRelayModel]
    public class RemoteStatusRelayExportableSetting
    {
        [MessagePackMember(0)] public string Key { get; set; }
        [MessagePackMember(1)] public string Label { get; set; }
    }


    /// <summary>
    /// Used with RelayedMessageWrapper
    /// </summary>
    public class RelayedMessageWrapperHeader
    {
        [MessagePackMember(0)]
        public Guid SenderID { get; set; }

        [MessagePackMember(1)]
        public Guid RecipientID { get; set; }

        [MessagePackMember(2)]
        public byte[] EncryptedDataHash { get; set; }

        [MessagePackMember(3)]
        public string[] TargetTypes { get; set; }
    }

    /// <summary>
    /// Holds a header, an encrypted payload and a signature as plain byte arrays; no encryption or
    /// signing happens in this class.
    /// </summary>
    public class RelayedMessageWrapper
    {
        [MessagePackMember(0)]
        public RelayedMessageWrapperHeader Header { get; set; }

        [MessagePackMember(1)]
        public byte[] EncryptedData { get; set; }

        [MessagePackMember(2)]
        public byte[] Signature { get; set; }

    
    }

    /// <summary>
    /// Messages that are sent as-is or wrapped should extend from this.
    /// </summary>
    public abstract class RelayedOrFlowMessageData
    {
    }


    /// <summary>
    /// This message should ALWAYS be sent immediately when a node is seen as connectable.
    /// </summary>
    public class FlowMessageConnectedData : RelayedOrFlowMessageData
    {
        [MessagePackMember(0)]
        public Guid[] NodeIDs { get; set; }

        [MessagePackMember(1)]
        public TargetTypeTally[] TargetTypeTallies { get; set; }
    }

    /// <summary>
    /// This message should ALWAYS be sent immediately when a node is not seen as connectable.
    /// </summary>
    public class FlowMessageDisconnectedData : RelayedOrFlowMessageData
    {
        [MessagePackMember(0)]
        public Guid[] NodeIDs { get; set; }

        [MessagePackMember(1)]
        public TargetTypeTally[] TargetTypeTallies { get; set; }
    }


    public class TargetTypeTally
    {
        [MessagePackMember(0)]
        public String TargetType { get; set; }
        [MessagePackMember(1)]
        public int Count { get; set; }
    }

    /// <summary>
    /// Should not have unencrypted if contains sensitive information.
    /// </summary>
    public class RelayedMessageData : RelayedOrFlowMessageData
    {
        [MessagePackMember(0)]
        public byte[] Data { get; set; }
    }

    public class RelayedMessage
    {
        /// <summary>
        /// MsgPack stores one of these keys with the packed object and reads it back to choose the
        /// concrete class, so the letters x, c and d must match on both ends.
        /// </summary>
        [MessagePackKnownType("x", typeof(FlowMessageDisconnectedData))]
        [MessagePackKnownType("c", typeof(FlowMessageConnectedData))]
        [MessagePackKnownType("d", typeof(RelayedMessageData))]
        public RelayedOrFlowMessageData Data { get; set; }

        public RelayedMessage(RelayedOrFlowMessageData data)
        {
            Data = data;
        }
    }

    [JsonObject]
    public class AuthToken
    {
        /// <summary>
        /// The JSON keys are a, n and k rather than the property names, and changing them changes
        /// the serialized form.
        /// </summary>
        [JsonProperty("a")]
        public Guid AccountID { get; set; }

        [JsonProperty("n")]
        public Guid NodeID { get; set; }

        [JsonProperty("k")]
        public string CertificatePublicKey { get; set; }
    }

    [JsonObject]
    public class PostAuthResponse
    {
        [JsonProperty("t")]
        public string QuickToken { get; set; }
    }

    /// <summary>
    /// The versioned route request and route result use camelCase JSON keys set by JsonProperty.
    /// </summary>
    [JsonObject]
    public class RemoteStatusRouteJson_v1
    {
        [JsonProperty("remoteStatusAccountID")]
        public Guid RemoteStatusAccountID { get; set; }

        [JsonProperty("nodeID")]
        public Guid NodeID { get; set; }
    }

    [JsonObject]
    public class RemoteStatusRouteResult_v1
    {
        [JsonProperty("urlAuthority")]
        public string UrlAuthority { get; set; }
    }

    public class PollMessagesResult
    {
        /// <summary>
        /// Shared empty result whose Messages is a zero-length array rather than null; because
        /// every caller gets this one instance, setting Messages on it affects all of them.
        /// </summary>
        public static PollMessagesResult None
        {
            get { return _none; }
        }

        [MessagePackMember(0, Name = "msgs")]
        public RelayedMessage[] Messages { get; set; }

        static readonly PollMessagesResult _none = new PollMessagesResult()
        {
            Messages = new RelayedMessage[0]
        };
    }
}
