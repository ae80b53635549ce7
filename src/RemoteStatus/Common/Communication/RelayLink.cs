/*
 * Keeps one node connected to a relay and exchanges messages with the account's other nodes. A
 * background loop asks the selector for a relay, authenticates with the relay token to get a quick
 * token, then measures the round trip each minute and long polls until something throws. It then
 * clears the send URL and connection state, waits a growing pause and starts again until
 * cancelled. Polled data either updates the set of connected nodes or carries a wrapped message.
 * That message's hash and signature are checked, it is decrypted if addressed to this node, and it
 * is passed to the contract's recipient.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Obvilin.BackendTypes;
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Common.Communication
{
    /// <summary>
    /// One node's link to the relay: authenticates, long-polls for messages and sends signed
    /// (and, to a single node, encrypted) messages to the other nodes of the account.
    /// </summary>
    public class RelayLink
    {
        /// <summary>
        /// What the link needs from its owner: identity, certificate, selector address, a relay
        /// token, each sender's key, where to deliver messages, and a call made once the loop ends.
        /// </summary>
        public interface IContract
        {
            Guid ActualAccountID { get; }
            Guid RemoteStatusAccountID { get; }
            Guid NodeID { get; }
            X509Certificate2 Certificate { get; }
            string RelaySelectorServerEndpoint { get; }
            Task<string> GetRelayTokenAsync();
            IRelayMessageRecipient MessageRecipient { get; }
            Task<RSACryptoServiceProvider> GetSignatureKeyAsync(Guid senderID);
            void AllowTimeForStop();
        }

        public interface IRelayMessageRecipient
        {
            void ReceivedRelayMessageFromNode(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message);
            void ReceivedRelayMessageFromAccount(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message);
        }

        /// <summary>
        /// AES key size in bytes: 32 gives AES-256, and Decrypt splits the RSA-decrypted block at
        /// this offset into key and IV.
        /// </summary>
        private const int AesKeyLength = 32;

        /// <summary>
        /// Static, so one switch covers every link.
        /// </summary>
        public static bool ProtocolTrace { get; set; }

        private readonly IContract _contract;
        // The relay holds a poll for up to 20 s, so the timeout must be well above that.
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly BehaviorSubject<bool> _connected = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Other nodes the relay reports as connected; this node's own ID is removed on each
        /// update.
        /// </summary>
        private readonly BehaviorSubject<ImmutableHashSet<Guid>> _connectedNodeIDs = new BehaviorSubject<ImmutableHashSet<Guid>>(ImmutableHashSet<Guid>.Empty);
        private readonly MutableCurrentValue<TimeSpan?> _roundTripTime = new MutableCurrentValue<TimeSpan?>(null);
        /// <summary>
        /// Guards reading and replacing _sending, so that two callers never chain onto the same
        /// previous task.
        /// </summary>
        private readonly object _sendLock = new object();
        private Task _sending = Task.CompletedTask;
        // Null while not authenticated at the relay.
        private volatile string _sendUrl;
        /// <summary>
        /// Index into the retry pauses; it is reset to 0 after each successful authentication, so a
        /// new run of failures starts again from the first pause.
        /// </summary>
        private int _retrialIndex;

        public RelayLink(IContract contract)
        {
            _contract = contract;
        }

        public IObservable<bool> ConnectedObservable
        {
            get { return _connected; }
        }

        public IObservable<ImmutableHashSet<Guid>> ConnectedNodeIDs
        {
            get { return _connectedNodeIDs; }
        }

        public ICurrentValue<TimeSpan?> RoundTripTime
        {
            get { return _roundTripTime; }
        }

        /// <summary>
        /// Starts the connect loop on the thread pool and returns at once; the loop runs until the
        /// token is cancelled.
        /// </summary>
        public void AcquireRelayQuickToken(CancellationToken ct)
        {
            Task.Run(() => RunAsync(ct));
        }

        public void SendMessageToNode(byte[] frame, IRelayLinkNode node)
        {
            // Only messages to a single node are encrypted, with that node's public key, and only
            // after Send's connected check.
            Send(frame, node.NodeID, null, () => EncryptFor(frame, node.PublicKey));
        }

        public void SendMessageToAccount(byte[] frame, string[] targetTypes)
        {
            // Account-wide messages carry the frame unencrypted, with Guid.Empty as recipient; the
            // signature still covers its hash.
            Send(frame, Guid.Empty, targetTypes, () => frame);
        }

        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ConnectAndPollAsync(ct);
                }
                catch (Exception e)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        wLog2.Log("Relay link failed: " + e.Message, 3, nameof(RelayLink));
                    }
                }

                // Reached after each exit from ConnectAndPollAsync, which ends only by throwing;
                // clearing _sendUrl first makes Send drop new messages at once.
                _sendUrl = null;
                // False and the empty set are pushed only when they differ from the current value,
                // so subscribers see no repeats.
                if (_connected.Value)
                {
                    _connected.OnNext(false);
                }
                if (!_connectedNodeIDs.Value.IsEmpty)
                {
                    _connectedNodeIDs.OnNext(ImmutableHashSet<Guid>.Empty);
                }

                var pauses = Requests.RetryLogic.LongRetrialPauses;
                // Example: with pauses [a, b, c], failures 1 to 4 wait a, b, c, c, because the
                // index clamps at the last entry.
                var pause = pauses[Math.Min(_retrialIndex++, pauses.Length - 1)];
                try
                {
                    await Task.Delay(pause, ct);
                }
                catch (OperationCanceledException)
                {
                }
            }

            _contract.AllowTimeForStop();
        }

        private async Task ConnectAndPollAsync(CancellationToken ct)
        {
            // The relay token is sent only with the auth request, in the X-Obvilin-RelayToken
            // header.
            var relayToken = await _contract.GetRelayTokenAsync();

            var selector = new Uri(_contract.RelaySelectorServerEndpoint);
            var route = await PostJsonAsync<RemoteStatusRouteResult_v1>(
                _contract.RelaySelectorServerEndpoint + "api/RemoteStatus/Route_v1",
                new RemoteStatusRouteJson_v1 { RemoteStatusAccountID = _contract.RemoteStatusAccountID, NodeID = _contract.NodeID },
                null, ct);
            // The route URL is appended directly to the selector endpoint, so that endpoint needs
            // a trailing slash. The relay address keeps the selector's scheme and takes its
            // authority from the route result.
            var relay = selector.Scheme + "://" + route.UrlAuthority + "/";

            var auth = await PostJsonAsync<PostAuthResponse>(
                relay + "relay/auth",
                new AuthToken { AccountID = _contract.RemoteStatusAccountID, NodeID = _contract.NodeID, CertificatePublicKey = _contract.Certificate.GetPublicKeyString() },
                relayToken, ct);
            // The quick token from auth authenticates every later rtt, poll and send request
            // through the t query parameter.
            var query = "?t=" + Uri.EscapeDataString(auth.QuickToken);

            _sendUrl = relay + "relay/send" + query;
            // Sends become possible from here, and the retry pauses start again from the first.
            _retrialIndex = 0;
            _connected.OnNext(true);

            var nextRoundTrip = DateTime.UtcNow;
            while (true)
            {
                // The first check runs at once, then one minute after each check completes.
                if (DateTime.UtcNow >= nextRoundTrip)
                {
                    var check = RTTCheck.Make();
                    var content = new ByteArrayContent(check.InitialMessage);
                    check.WhenSent();
                    _roundTripTime.Value = check.CheckRTTResponse(await PostAsync(relay + "relay/rtt" + query, content, null, ct));
                    nextRoundTrip = DateTime.UtcNow.AddMinutes(1);
                }

                // Long poll with an empty body; a null Messages list counts as empty.
                var polled = MessagePackSerializer.Get<PollMessagesResult>().UnpackSingleObject(
                    await PostAsync(relay + "relay/poll" + query, new ByteArrayContent(new byte[0]), null, ct));
                foreach (var message in polled.Messages ?? new RelayedMessage[0])
                {
                    try
                    {
                        // Each message is handled on its own, so a failure drops only that message
                        // and polling goes on.
                        await HandleAsync(message.Data);
                    }
                    catch (Exception e)
                    {
                        wLog2.Log("Dropped a relayed message: " + e.Message, 3, nameof(RelayLink));
                    }
                }
            }
        }

        private async Task HandleAsync(RelayedOrFlowMessageData data)
        {
            var connectedData = data as FlowMessageConnectedData;
            if (connectedData != null)
            {
                Trace("Received connected " + string.Join(", ", connectedData.NodeIDs));
                _connectedNodeIDs.OnNext(_connectedNodeIDs.Value.Union(connectedData.NodeIDs).Remove(_contract.NodeID));
                return;
            }

            var disconnectedData = data as FlowMessageDisconnectedData;
            if (disconnectedData != null)
            {
                Trace("Received disconnected " + string.Join(", ", disconnectedData.NodeIDs));
                _connectedNodeIDs.OnNext(_connectedNodeIDs.Value.Except(disconnectedData.NodeIDs));
                return;
            }

            var relayedData = data as RelayedMessageData;
            if (relayedData == null)
            {
                return;
            }

            var wrapper = MessagePackSerializer.Get<RelayedMessageWrapper>().UnpackSingleObject(relayedData.Data);
            var header = wrapper.Header;
            // The SHA-256 of the payload must match the header's hash, and the signature covers
            // the header, which ties the payload to the signature.
            if (!Hash(wrapper.EncryptedData).SequenceEqual(header.EncryptedDataHash))
            {
                wLog2.Log("Dropped a message from " + header.SenderID + ": hash does not match", 3, nameof(RelayLink));
                return;
            }

            // The contract supplies the sender's key; null means no key, and the message is
            // dropped.
            var signatureKey = await _contract.GetSignatureKeyAsync(header.SenderID);
            // The signature covers the packed header, so the header is packed again here just as
            // Send packs it before signing.
            var packedHeader = MessagePackSerializer.Get<RelayedMessageWrapperHeader>().PackSingleObject(header);
            if (signatureKey == null || !signatureKey.VerifyData(packedHeader, wrapper.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                wLog2.Log("Dropped a message from " + header.SenderID + ": no signature key or bad signature", 3, nameof(RelayLink));
                return;
            }

            // Guid.Empty marks an account-wide message; a message for any other node is dropped.
            var toNode = header.RecipientID == _contract.NodeID;
            if (!toNode && header.RecipientID != Guid.Empty)
            {
                wLog2.Log("Dropped a message from " + header.SenderID + " for " + header.RecipientID, 3, nameof(RelayLink));
                return;
            }

            var frame = MessagePackSerializer.Get<RemoteStatusRelayMessageFrame>().UnpackSingleObject(toNode ? Decrypt(wrapper.EncryptedData) : wrapper.EncryptedData);
            Trace("Received " + (frame.Data == null ? "null" : frame.Data.GetType().Name) + " from " + header.SenderID + (toNode ? "" : " to the account"));
            if (toNode)
            {
                _contract.MessageRecipient.ReceivedRelayMessageFromNode(_contract.RemoteStatusAccountID, header.SenderID, frame.Data);
            }
            else
            {
                _contract.MessageRecipient.ReceivedRelayMessageFromAccount(_contract.RemoteStatusAccountID, header.SenderID, frame.Data);
            }
        }

        /// <summary>
        /// Builds the wrapper on the caller's thread and queues its post; errors while building or
        /// posting are logged, not thrown.
        /// </summary>
        private void Send(byte[] frame, Guid recipientID, string[] targetTypes, Func<byte[]> makeEncryptedData)
        {
            // Read once into a local, because RunAsync may set the field to null at any moment.
            var sendUrl = _sendUrl;
            var recipient = recipientID == Guid.Empty ? "the account (" + string.Join(", ", targetTypes) + ")" : recipientID.ToString();
            if (sendUrl == null)
            {
                wLog2.Log("Not connected to the relay; dropped a message to " + recipient, 3, nameof(RelayLink));
                return;
            }

            try
            {
                var encryptedData = makeEncryptedData();
                var header = new RelayedMessageWrapperHeader
                {
                    SenderID = _contract.NodeID,
                    RecipientID = recipientID,
                    EncryptedDataHash = Hash(encryptedData),
                    TargetTypes = targetTypes
                };
                // The signature is RSA PKCS#1 v1.5 over SHA-256 of the packed header, and the
                // header holds the payload hash.
                byte[] signature;
                using (var privateKey = _contract.Certificate.GetRSAPrivateKey())
                {
                    var packedHeader = MessagePackSerializer.Get<RelayedMessageWrapperHeader>().PackSingleObject(header);
                    signature = privateKey.SignData(packedHeader, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                var body = MessagePackSerializer.Get<RelayedMessageWrapper>().PackSingleObject(
                    new RelayedMessageWrapper { Header = header, EncryptedData = encryptedData, Signature = signature });

                Trace("Sending " + frame.Length + " bytes to " + recipient);
                // Replacing the tail under the lock gives each post exactly one predecessor; the
                // wrapper is built outside the lock.
                lock (_sendLock)
                {
                    _sending = PostInTurnAsync(_sending, sendUrl, body, recipient);
                }
            }
            catch (Exception e)
            {
                wLog2.Log("Could not send a message to " + recipient + ": " + e.Message, 3, nameof(RelayLink));
            }
        }

        /// <summary>
        /// Sends one after another, so messages reach the relay in the order they were given.
        /// </summary>
        private async Task PostInTurnAsync(Task previous, string sendUrl, byte[] body, string recipient)
        {
            // previous never faults, because each link catches its own post errors, so one failed
            // send does not block later ones.
            await previous;
            try
            {
                // Posts are not tied to the loop's token, so cancelling does not abort posts
                // already queued.
                await PostAsync(sendUrl, new ByteArrayContent(body), null, CancellationToken.None);
            }
            catch (Exception e)
            {
                wLog2.Log("Could not send a message to " + recipient + ": " + e.Message, 3, nameof(RelayLink));
            }
        }

        private async Task<byte[]> PostAsync(string url, HttpContent content, string relayToken, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
            {
                if (relayToken != null)
                {
                    request.Headers.Add("X-Obvilin-RelayToken", relayToken);
                }
                using (var response = await _httpClient.SendAsync(request, ct))
                {
                    // In the loop this throws out of ConnectAndPollAsync and leads to a reconnect;
                    // for sends it is caught and logged.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }

        private async Task<T> PostJsonAsync<T>(string url, object value, string relayToken, CancellationToken ct)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(await PostAsync(url, content, relayToken, ct)));
        }

        private static byte[] Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// A fresh AES-256 key and IV, RSA-encrypted (OAEP) for the recipient, then the frame
        /// AES-CBC-encrypted with them.
        /// </summary>
        private static byte[] EncryptFor(byte[] frame, string publicKey)
        {
            // The hex text is the DER RSAPublicKey that X509Certificate2.GetPublicKeyString() gives.
            var der = new byte[publicKey.Length / 2];
            // Each pair of hex characters is one byte: for example, 3082 gives 0x30, 0x82.
            for (var i = 0; i < der.Length; i++)
            {
                der[i] = Convert.ToByte(publicKey.Substring(i * 2, 2), 16);
            }
            // Builds an RSA PublicKey from the DER bytes, using the rsaEncryption algorithm OID
            // and NULL parameters.
            var key = new PublicKey(new Oid("1.2.840.113549.1.1.1"), new AsnEncodedData(new byte[] { 0x05, 0x00 }), new AsnEncodedData(der));

            using (var rsa = (RSA)key.Key)
            using (var aes = Aes.Create())
            {
                aes.KeySize = AesKeyLength * 8;
                aes.GenerateKey();
                aes.GenerateIV();
                // Key and IV are encrypted together: 32 + 16 = 48 bytes, within the 214 bytes that
                // OAEP-SHA1 allows for a 2048-bit key.
                var keyAndIV = rsa.Encrypt(aes.Key.Concat(aes.IV).ToArray(), RSAEncryptionPadding.OaepSHA1);
                using (var encryptor = aes.CreateEncryptor())
                {
                    // Output layout: the RSA block, whose length is the key size in bytes, then
                    // the AES ciphertext in the default CBC mode with PKCS7 padding.
                    return keyAndIV.Concat(encryptor.TransformFinalBlock(frame, 0, frame.Length)).ToArray();
                }
            }
        }

        private byte[] Decrypt(byte[] data)
        {
            using (var privateKey = _contract.Certificate.GetRSAPrivateKey())
            using (var aes = Aes.Create())
            {
                // The block was made with this node's public key, so its length is the key size in
                // bytes: 2048 bits gives 256.
                var rsaLength = privateKey.KeySize / 8;
                var keyAndIV = privateKey.Decrypt(data.Take(rsaLength).ToArray(), RSAEncryptionPadding.OaepSHA1);
                // The first 32 decrypted bytes are the AES key and the rest is the IV, the same
                // order EncryptFor uses.
                using (var decryptor = aes.CreateDecryptor(keyAndIV.Take(AesKeyLength).ToArray(), keyAndIV.Skip(AesKeyLength).ToArray()))
                {
                    return decryptor.TransformFinalBlock(data, rsaLength, data.Length - rsaLength);
                }
            }
        }

        private static void Trace(string text)
        {
            if (ProtocolTrace)
            {
                wLog2.Log(text, 0, nameof(RelayLink));
            }
        }
    }
}
