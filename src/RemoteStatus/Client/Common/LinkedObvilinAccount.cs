/*
 * Holds one linked account's state. It loads the account's client certificate from the current
 * user's store and fetches the account's computer list from the backend with that certificate. The
 * first list that arrives starts a relay link, whose connection and connected-node changes are
 * pushed onto the computer objects. Incoming relay messages either update a computer's status
 * sections, reload the list, or complete a request made through HandleRelayRequestResponse. Each
 * computer's full-detail subscription moves between NotSubscribed, Subscribed and
 * UnsubscriptionPending, and a timer sends the real unsubscribe once a pending one is older than
 * thirty seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Obvilin.ClientCommon;
using Obvilin.Common.BackendTypes;
using Obvilin.ProviderInterface;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Client.Communication;
using Obvilin.RemoteStatus.Common.Communication;
using System.Collections.Immutable;

namespace Obvilin.RemoteStatus.Client.Common
{
    /// <summary>
    /// Implements the relay recipient interface; its two Received methods handle traffic from
    /// single nodes and from the account as a whole.
    /// </summary>
    class LinkedObvilinAccount : RelayLink.IRelayMessageRecipient
    {
        // list of computers (we want a copy of this array to not change under us when we are enumerating it)
        private LinkedAccount _linkedAccount;
        /// <summary>
        /// Null until the first UpdateComputers call; several lookups below read it directly.
        /// </summary>
        private LinkedObvilinComputer[] _computers;
        /// <summary>
        /// Maps NodeID to the same objects held in _computers. It is rebuilt by UpdateComputers and
        /// used to set connection state and to resolve the sender of a reply.
        /// </summary>
        private Dictionary<Guid, LinkedObvilinComputer> _nodes = new Dictionary<Guid, LinkedObvilinComputer>();
        private X509Certificate2 _certificate;

        /// <summary>
        /// Debounce window. An unsubscribe noted at t = 0 s is only sent on the first periodic tick
        /// after t = 30 s, and renewed interest before then cancels it with no relay traffic.
        /// </summary>
        private TimeSpan _reallyUnsubscribeAfter = TimeSpan.FromSeconds(30);

        public LinkedAccount LinkedAccount
        {
            get { return _linkedAccount;  }
        }
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
        }

        // active refresh
        private bool _isRefreshing = false;

        /// <summary>
        /// Starts as Disconnected; once the relay link exists, it only switches between Connecting
        /// and Connected.
        /// </summary>
        private readonly MutableCurrentValue<RelayConnectionStatus> _relayConnectionStatus
            = new MutableCurrentValue<RelayConnectionStatus>(RelayConnectionStatus.Disconnected);
        /// <summary>
        /// Version counter combined with the relay's connected-ID stream, so a new computer list
        /// re-runs the connected-state pass even when the connected IDs are unchanged.
        /// </summary>
        private BehaviorSubject<int> _computerListVersionSubject = new BehaviorSubject<int>(0);

        // message relay
        private RelayLink _relayLink;
        private string _relayQuickToken;
        /// <summary>
        /// An EventLoopScheduler runs its work on one dedicated thread, so sending requests and
        /// matching replies are serialized and _pendingResponses is only touched from that thread.
        /// </summary>
        private readonly EventLoopScheduler _messageHandlingEventLoopScheduler = new EventLoopScheduler();

        /// <summary>
        /// Requests awaiting a reply; an entry is removed when its first matching reply arrives.
        /// </summary>
        private List<PendingResponses> _pendingResponses = new List<PendingResponses>();

        /// <summary>
        /// Per-computer full-detail state. NotSubscribed is the enum's first member and so its
        /// default value.
        /// </summary>
        private readonly Dictionary<LinkedObvilinComputer, FullDetailSubscription> _fetchingFullDetails =
            new Dictionary<LinkedObvilinComputer, FullDetailSubscription>();
        /// <summary>
        /// UTC time of the last deferred unsubscribe per computer. It is set when an unsubscribe is
        /// deferred and cleared when that unsubscribe is sent, cancelled by renewed interest, or
        /// forced.
        /// </summary>
        private readonly Dictionary<LinkedObvilinComputer, DateTime> _fetchingFullDetailsLastUnsubscribeTimestamp =
            new Dictionary<LinkedObvilinComputer, DateTime>();
        private enum FullDetailSubscription
        {
            NotSubscribed,
            Subscribed,
            UnsubscriptionPending,
        }

        private ImmutableHashSet<Guid> _knownConnectedNodeIDs;

        /// <summary>
        /// Distinct nodes that have reported status; its size feeds _loadedNodeCount.
        /// </summary>
        private HashSet<Guid> _nodeIDsHavingStatus = new HashSet<Guid>();
        private MutableCurrentValue<int> _loadedNodeCount = new MutableCurrentValue<int>(0);


        public LinkedObvilinAccount(LinkedAccount linkedAccount)
        {
            _linkedAccount = linkedAccount;
            // The lookup yields null when no certificate with that thumbprint and a private key is
            // in the store; Certificate is then passed as null to the backend calls below.
            _certificate = GetRemoteStatusCertificate(linkedAccount.SavedCertificateThumbprint);

            
            // Ticks are observed on the UI dispatcher, so DoPeriodicTasks runs there.
            GlobalUI.ObserveOnUIDispatcher(GlobalUI.FourTimesPerMinuteObservable).Subscribe(_ => DoPeriodicTasks());
        }

        /// <summary>
        /// Finds computers whose unsubscribe has been pending longer than _reallyUnsubscribeAfter
        /// and sends their real unsubscribe.
        /// </summary>
        private void DoPeriodicTasks()
        {
            // unsubscribe from full updates
            var cutoff = DateTime.UtcNow - _reallyUnsubscribeAfter;
            var computersToReallyUnsubscribeFrom = ImmutableList<LinkedObvilinComputer>.Empty;
            foreach (var computerStatus in _fetchingFullDetails)
            {
                if (computerStatus.Value == FullDetailSubscription.UnsubscriptionPending)
                {
                    var computer = computerStatus.Key;
                    DateTime lastUnsubscribed;
                    if (_fetchingFullDetailsLastUnsubscribeTimestamp.TryGetValue(computer, out lastUnsubscribed))
                    {
                        wLog2.Log(string.Format("Node {0} last unsubscribed to full details {1:yyyy-MM-dd HH:mm:ss}", computer.NodeID, lastUnsubscribed), 2);
                        // Example: with the 30 s window, an unsubscribe noted at t = 0 is kept on
                        // a tick at t = 20 and collected on the first tick after t = 30.
                        if (lastUnsubscribed < cutoff)
                        {
                            wLog2.Log("- late enough to actually unsubscribe", 2);
                            computersToReallyUnsubscribeFrom = computersToReallyUnsubscribeFrom.Add(computer);
                            // Removing from the timestamp map here is separate from the dictionary
                            // being enumerated.
                            _fetchingFullDetailsLastUnsubscribeTimestamp.Remove(computer);
                        }
                    }
                }
            }

            // The real unsubscribe writes _fetchingFullDetails, so it runs after the enumeration
            // above has finished rather than inside it.
            foreach (var c in computersToReallyUnsubscribeFrom)
            {
                ReallyUnsubscribeServerFromFullDetails(c);
            }
        }

        public event Action ComputersUpdated;

        public string AccountName
        {
            get { return _linkedAccount.ObvilinAccount; }
        }

        public LinkedObvilinComputer[] Computers
        {
            get { return _computers; }
        }


        
        // finding client certificate corresponding to thumbprint
        internal static X509Certificate2 GetMatchingRemoteStatusCertificate(string certificateThumbprint)
        {
            X509Certificate2 foundCertificate = null;
            wLog2.Log("attempting to find certificate with thumbprint " + certificateThumbprint, 0);

            // A null or blank thumbprint skips the store entirely and the method returns null.
            if (!string.IsNullOrWhiteSpace(certificateThumbprint))
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Exact thumbprint match; validOnly is false, so expired or untrusted
                    // certificates are still returned.
                    var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, false);
                    if (certCollection.Count > 0)
                    {
                        foreach (var c in certCollection)
                        {
                            // Only a certificate that carries its private key is accepted, and the
                            // first such one is taken.
                            if (c.HasPrivateKey)
                            {
                                foundCertificate = c;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    store.Close();
                }

            }

            if (foundCertificate != null)
            {
                wLog2.Log("found certificate with thumbprint " + certificateThumbprint + ", public key " + foundCertificate.GetPublicKeyString(), 0);
            }
            else
            {
                wLog2.Log("!!!! could not find certificate with thumbprint " + certificateThumbprint, 0);
            }

            return foundCertificate;
        }
        private X509Certificate2 GetRemoteStatusCertificate(string certificateThumbprint)
        {
            return GetMatchingRemoteStatusCertificate(certificateThumbprint);
        }

        /// <summary>
        /// Adds the generated certificate to the current user's personal store before the account
        /// is constructed, because the constructor looks the certificate up again by thumbprint
        /// there. In the reverse order, Certificate would come back null.
        /// </summary>
        internal static LinkedObvilinAccount CreateWithGeneratedCertificate(string obvilinAccount, CertificateGeneration.GeneratedCertificateBundle generatedCertificate, Guid actualAccountID, Guid remoteStatusAccountID, Guid accessClientID, Dispatcher dispatcher)
        {
            var thumbprint = generatedCertificate.Thumbprint;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(generatedCertificate.X509Cert);    // "persist it to your computer's store", apparently
            }
            finally
            {
                store.Close();
            }

            // BackendAuthority is recorded from the current endpoint constant at creation time.
            return new LinkedObvilinAccount(new LinkedAccount
            {
                ObvilinAccount = obvilinAccount,
                SavedCertificateThumbprint = thumbprint,
                BackendAuthority = Constants.ServerEndpointUrlAuthority,
                ActualAccountID = actualAccountID,
                RemoteStatusAccountID = remoteStatusAccountID,
                AccessClientID = accessClientID,
            });
        }

        public RelayLink RelayLink
        {
            get
            {
                return _relayLink;
            }
        }



        /// <summary>
        /// Only one refresh runs at a time; a call made while one is in flight is dropped, not
        /// queued. A faulted or cancelled request only ends the refresh, so a later one can run.
        /// </summary>
        public void StartComputerRefresh()
        {
            wLog2.Log("Refreshing computers for account " + _linkedAccount.ObvilinAccount, 0);

            if (_isRefreshing)
            {
                wLog2.Log("(is already refreshing)", 0);
                return;
            }
            // The flag is set before the request is issued, so a second call arriving before the
            // continuation runs is dropped by the check above.
            _isRefreshing = true;

            Obvilin.BackendTypes.Requests.RemoteStatus.AccessClientGetClients_v1Async(Constants.ServerEndpoint,
                new RemoteStatusAccessClientGetClientsJson_v1
                {
                    ClientProduct = Constants.RemoteStatusConsoleProduct,
                    ClientVersion = Constants.RemoteStatusConsoleVersion,
                },
                Certificate).ContinueWith(t =>
                {
                    // A faulted or cancelled task would throw on t.Result, so it is handled first
                    // and only clears the flag.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        wLog2.Log("Failed to refresh computers for account " + _linkedAccount.ObvilinAccount + ": " + t.Exception, 0);
                        _isRefreshing = false;
                        return;
                    }
                    var result = t.Result;
                    // On success the list is applied. Any other status means the account is
                    // unlinked and removed from saved settings.
                    if (result.ResultStatus == PlainStatus.Success)
                    {
                        if (RelayLink.ProtocolTrace)
                        {
                            wLog2.Log("Refreshed computers for account " + _linkedAccount.ObvilinAccount + " = " + ObjectDumper.DumpObjectToString(result), 0);
                        }
                        UpdateComputers(result.Computers);
                    }
                    else
                    {
                        wLog2.Log("Unsuccessfully refreshed computers for account " + _linkedAccount.ObvilinAccount + " = " + ObjectDumper.DumpObjectToString(result), 0);

                        // remove this account. we aren't allowed to access it anymore
                        GlobalUI.BeginInvoke(() =>
                        {
                            PrepareForUnlinkingAccount();
                            SavedSettings.DeleteAccount(_linkedAccount);
                        });
                    }
                    // Cleared on both the success and non-success paths, so a later refresh can
                    // run.
                    _isRefreshing = false;
                });

        }

        /// <summary>
        /// Creates the relay link only on the first call; later calls do nothing, so the link, its
        /// subscriptions and the token request exist once per account.
        /// </summary>
        private void StartRelayLinkIfNotAlreadyStarted()
        {
            if (_relayLink == null)
            {
                wLog2.Log("No relay quick token; acquire first", 0);

                var relayLinkClient = new RelayLinkAccessClientAdapter(this);
                _relayLink = new RelayLink(relayLinkClient);
                _relayLink.ConnectedObservable.Subscribe(connected => WhenRelayLinkConnected(connected));
                // CombineLatest emits once both sources have a value. The version subject already
                // holds 0, so the first connected-ID set triggers a pass, and every later version
                // bump repeats it with the latest connected set.
                GlobalUI.ObserveOnUIDispatcher(_relayLink.ConnectedNodeIDs.CombineLatest(_computerListVersionSubject, Tuple.Create))
                    .Subscribe(t =>
                    {
                        var connectedNodeIDs = t.Item1;
                        WhenRelayLinkConnectedIDsChange(connectedNodeIDs);
                    });
                // Token acquisition is tied to the application-wide cancellation token.
                _relayLink.AcquireRelayQuickToken(((App)System.Windows.Application.Current).CancellationToken);
            }
            
        }

        /// <summary>
        /// Only computers in the current _nodes map are touched; connected IDs with no entry there
        /// are ignored.
        /// </summary>
        private void WhenRelayLinkConnectedIDsChange(ImmutableHashSet<Guid> connectedNodeIDs)
        {
            wLog2.Log(string.Format("connected IDs changed: {0} nodes", connectedNodeIDs.Count), 0);

            foreach (var kvp in _nodes)
            {
                var isConnected = connectedNodeIDs.Contains(kvp.Key);
                kvp.Value.SetConnected(isConnected);
                if (!isConnected)
                {
                    // Dropping the entry lets the next NoteInterestedInFullDetails send a fresh
                    // enable request once the computer is connected again.
                    ClearPerComputerState(kvp.Value);
                }
            }

        }

        private void ClearPerComputerState(LinkedObvilinComputer computer)
        {
            _fetchingFullDetails.Remove(computer);
        }

        public ICurrentValue<RelayConnectionStatus> CurrentRelayConnectionStatus
        {
            get { return _relayConnectionStatus; }
        }
        private void WhenRelayLinkConnected(bool connected)
        {
            // A lost connection is reported as Connecting; Disconnected appears only as the
            // initial value.
            _relayConnectionStatus.Value = connected ? RelayConnectionStatus.Connected : RelayConnectionStatus.Connecting;

            if (connected)
            {
                // Sent on every connect, including reconnects.
                _relayLink.SendPleaseAnnounce();
            }
        }

        /// <summary>
        /// Reuses computer objects through LinkedObvilinComputer.GetComputer so existing views
        /// keep their instances. Computers are sorted by name. _computers and _nodes are replaced
        /// wholesale, never mutated, so readers that enumerate an older array are unaffected.
        /// </summary>
        public void UpdateComputers(RemoteStatusAvailableComputer_v1[] newComputers)
        {
            // The first computer list received is what brings up the relay link.
            StartRelayLinkIfNotAlreadyStarted();

            // update existing computer objects

            wLog2.Log("Refreshed computers to list of " + newComputers.Length, 0);

            var updatedComputers = new List<LinkedObvilinComputer>();


            foreach (var computer in newComputers)
            {                
                var linkedObvilinComputer = LinkedObvilinComputer.GetComputer(computer.RemoteStatusComputerID, this);
                wLog2.Log("Computer: " + linkedObvilinComputer.NodeID, 0);
                linkedObvilinComputer.UpdateComputer(computer);
                updatedComputers.Add(linkedObvilinComputer);
            }

            // UpdateComputer runs before sorting, so the sort reads the names just received; for
            // example, names B, A, C give the order A, B, C.
            _computers = updatedComputers.OrderBy(c => c.CurrentValues.Value.ServerComputer.ComputerName).ToArray();
            // A duplicate NodeID in the list makes ToDictionary throw.
            _nodes = _computers.ToDictionary(d => d.NodeID);
            // Bumped only now, so the connected-ID handler it re-fires sees the new node map.
            _computerListVersionSubject.OnNext(_computerListVersionSubject.Value + 1);

            // The delegate is copied before the null check, so an unsubscribe between the check
            // and the call cannot null it.
            var handler = ComputersUpdated;
            if (handler != null) handler();
        }


        /// <summary>
        /// Removes this account's node IDs from the static computer registry and detaches all
        /// ComputersUpdated handlers. With no list loaded yet, only the handlers are cleared.
        /// </summary>
        public void PrepareForUnlinkingAccount()
        {
            // clean up static list of unique computer ids
            if (_computers != null)
            {
                LinkedObvilinComputer.BulkRemoveComputerWithUniqueIDs(_computers.Select(c => c.NodeID).ToArray());
            }

            ComputersUpdated = null;
        }

        /// <summary>
        /// Blocks up to 15 seconds for the backend disable. On timeout, Wait returns false and
        /// local cleanup still runs; a faulted request makes Wait throw before cleanup.
        /// </summary>
        public void UnlinkAccount()
        {
            // disable on backend

            Obvilin.BackendTypes.Requests.RemoteStatus.AccessClientDisable_v1Async(Constants.ServerEndpoint,
                new RemoteStatusAccessClientDisableJson_v1
                {
                    ClientProduct = Constants.RemoteStatusConsoleProduct,
                    ClientVersion = Constants.RemoteStatusConsoleVersion,
                },
                Certificate).Wait(TimeSpan.FromSeconds(15));
            
            PrepareForUnlinkingAccount();
        }


        /// <summary>
        /// Alias for StartComputerRefresh, so the one-refresh-at-a-time rule applies here too.
        /// </summary>
        public void RefreshComputers()
        {
            StartComputerRefresh();
        }

        


        /// <summary>
        /// Section updates from a node are applied at once on the caller's thread and the method
        /// returns. Every other message goes to the event loop to be matched against pending
        /// requests.
        /// </summary>
        public void ReceivedRelayMessageFromNode(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message)
        {
            var sectionUpdate = message as RemoteStatusRelaySectionUpdate;
            if (sectionUpdate != null)
            {
                // special case for sectioned
                var computer = _computers.FirstOrDefault(c => c.NodeID == nodeID);
                if (computer != null)
                {
                    computer.RefreshedStatusSection(sectionUpdate);
                }
                return;
            }

            _messageHandlingEventLoopScheduler.Schedule(() =>
            {
                // see if any pending requests match this reply
                PendingResponses found = null;
                foreach (var pending in _pendingResponses)
                {
                    LinkedObvilinComputer linkedObvilinComputer;
                    // The sender must be in the current node map; a reply from a node absent from
                    // _nodes completes nothing.
                    if (_nodes.TryGetValue(nodeID, out linkedObvilinComputer))
                    {
                        // The first pending request whose handler accepts the message wins; its
                        // task is completed inside that handler.
                        if (pending.TryMatchResponse(message, linkedObvilinComputer))
                        {
                            found = pending;
                            break;
                        }
                    }
                    
                }

                if (found != null)
                {
                    // Removal happens after the loop, because the list cannot change while it is
                    // being enumerated. A message that matches nothing is dropped.
                    _pendingResponses.Remove(found);

                }

            });
        }

        /// <summary>
        /// Account-level messages. A full sectioned status or a single section update is routed to
        /// the computer with the matching NodeID, and an affected-client-list notice reloads the
        /// list. The three checks are independent, not else-ifs.
        /// </summary>
        public void ReceivedRelayMessageFromAccount(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message)
        {
            var sectionedStatusWrapper = message as RemoteStatusRelaySectionedStatusWrapper;
            if (sectionedStatusWrapper != null)
            {
                var computer = _computers.FirstOrDefault(c => c.NodeID == nodeID);
                if (computer != null)
                {
                    computer.RefreshedStatusFromSectioned(sectionedStatusWrapper);
                }
            }

            var sectionUpdate = message as RemoteStatusRelaySectionUpdate;
            if (sectionUpdate != null)
            {
                var computer = _computers.FirstOrDefault(c => c.NodeID == nodeID);
                if (computer != null)
                {
                    computer.RefreshedStatusSection(sectionUpdate);
                }
            }


            if (message is RemoteStatusRelayConsoleAffectedClientList)
            {
                wLog2.Log("Told to reload client list", 0);
                // This is the message type that RemoveServer sends after a successful removal.
                RefreshComputers();
            }



        }

        /// <summary>
        /// Resolves an RSA public key for a sender ID. The access client's own ID uses this
        /// account's certificate, and a known computer uses the key string from its server record.
        /// An unknown ID triggers a silent list refresh and a second lookup, which yields null if
        /// the ID is still absent. The first two paths return an already-completed task.
        /// </summary>
        public Task<RSACryptoServiceProvider> GetSignatureKeyAsync(Guid computerID)
        {
            var tcs = new TaskCompletionSource<RSACryptoServiceProvider>();

            if (computerID == LinkedAccount.AccessClientID)
            {
                var key = GetPublicKeyAsKey(Certificate.GetPublicKeyString());
                tcs.TrySetResult(key);
                return tcs.Task;
            }

            // maybe it's one of the computers we already know about
            var computer = _computers.FirstOrDefault(c => c.NodeID == computerID);
            if (computer != null)
            {
                var value = computer.CurrentValues.Value.ServerComputer.CertificatePublicKey;
                var key = GetPublicKeyAsKey(value);
                tcs.TrySetResult(key);
            }
            else
            {
                // find this computer in the refreshed computer list
                // start background stuff, wait for results
                TryRefreshComputerInfoSilently().ContinueWith(t =>
                {
                    var refreshedComputer = _computers.FirstOrDefault(c => c.NodeID == computerID);
                    if (refreshedComputer != null)
                    {
                        var value = refreshedComputer.CurrentValues.Value.ServerComputer.CertificatePublicKey;
                        var key = GetPublicKeyAsKey(value);
                        tcs.TrySetResult(key);
                    }
                    else
                    {
                        tcs.TrySetResult(null);
                    }
                    
                });
            }
            return tcs.Task;

        }

        /// <summary>
        /// Unlike StartComputerRefresh, this has no in-flight guard and does not unlink the account
        /// on a non-success status. It reports true only after UpdateComputers has run on the UI
        /// dispatcher.
        /// </summary>
        public Task<bool> TryRefreshComputerInfoSilently()
        {
            var tcs = new TaskCompletionSource<bool>();

            var request = Obvilin.BackendTypes.Requests.RemoteStatus.AccessClientGetClients_v1Async(Constants.ServerEndpoint,
                new RemoteStatusAccessClientGetClientsJson_v1
                {
                    ClientProduct = Constants.RemoteStatusConsoleProduct,
                    ClientVersion = Constants.RemoteStatusConsoleVersion,
                },
                Certificate);

            // Exactly one of the two continuations runs: this one when the request completed, the
            // next one when it faulted or was cancelled.
            request.ContinueWith(t =>
            {
                var result = t.Result;
                if (result.ResultStatus == PlainStatus.Success)
                {
                    if (RelayLink.ProtocolTrace)
                    {
                        wLog2.Log("Refreshed computers for account " + _linkedAccount.ObvilinAccount, 0);
                    }
                    GlobalUI.UIDispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateComputers(result.Computers);
                        tcs.TrySetResult(true);
                    }));
                }
                else
                {
                    wLog2.Log("Unsuccessfully refreshed computers for account " + _linkedAccount.ObvilinAccount + " = " + ObjectDumper.DumpObjectToString(result), 0);
                    tcs.TrySetResult(false);
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            request.ContinueWith(t =>
            {
                // A faulted or cancelled request reports false instead of propagating its
                // exception.
                tcs.TrySetResult(false);
            }, TaskContinuationOptions.NotOnRanToCompletion);

            return tcs.Task;
        }

        /// <summary>
        /// Converts a hex string to bytes, two digits per byte with the high nibble first; for
        /// example, "1F" gives (1 &lt;&lt; 4) + 15 = 31. An odd length throws, and an empty string
        /// gives an empty array.
        /// </summary>
        public static byte[] StringToByteArrayFastest(string hex)
        {
            if (hex.Length%2 == 1)
            {
                throw new Exception("The binary key cannot have an odd number of digits");
            }

            var arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte) ((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Maps a digit by its character code. Below 58 it subtracts 48, below 97 it subtracts 55,
        /// and otherwise it subtracts 87. For example, '7' is 55 - 48 = 7, 'C' is 67 - 55 = 12, and
        /// 'c' is 99 - 87 = 12.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            var val = (int) hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }


        /// <summary>
        /// Builds a public key object from a hex-encoded key blob. The OID is the standard RSA
        /// encryption identifier, which is why PublicKey.Key can be cast to an RSA provider.
        /// </summary>
        private static RSACryptoServiceProvider GetPublicKeyFromPublicKeyString(string publicKey)
        {
            var binaryPubKey = StringToByteArrayFastest(publicKey);
            const string oidString = "1.2.840.113549.1.1.1";
            var oid = new Oid(oidString);
            var asnEncodedData = new AsnEncodedData(binaryPubKey);
            var parameters = new AsnEncodedData(new byte[] { 0x05, 0x00 });
            var requestPublicKey = new PublicKey(oid, parameters, asnEncodedData);
            return (RSACryptoServiceProvider)requestPublicKey.Key;
        }



        private RSACryptoServiceProvider GetPublicKeyAsKey(string publicKey)
        {
            return GetPublicKeyFromPublicKeyString(publicKey);
        }

        /// <summary>
        /// Sends a request to one computer and returns a task completed by the first reply from
        /// that node that is a TResponse and passes responsePredicate. Wrapping, registration and
        /// sending all run on the message event loop, with registration before the send. Because
        /// reply matching is queued on that same loop, it always finds the record.
        /// </summary>
        public Task<TResponse> HandleRelayRequestResponse<TRequest, TResponse>(
            LinkedObvilinComputer linkedObvilinComputer,
            TRequest request,
            Predicate<TResponse> responsePredicate)
            where TRequest : RemoteStatusRelayMessage
            where TResponse : RemoteStatusRelayMessage
        {
            var tcs = new TaskCompletionSource<TResponse>();

            _messageHandlingEventLoopScheduler.Schedule(() =>
            {
                byte[] bytes = _relayLink.WrapForSending(request);

                var record = new PendingResponses(
                    obj =>
                    {
                        // Messages of another type are declined, so other pending requests can
                        // still claim them.
                        var response = obj as TResponse;
                        if (response == null)
                        {
                            return false;
                        }

                        if (responsePredicate(response))
                        {
                            tcs.TrySetResult(response);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }, linkedObvilinComputer.NodeID);

                _pendingResponses.Add(record);

                _relayLink.SendMessageToNode(bytes, linkedObvilinComputer);
            });

            return tcs.Task;
        }

        

        /// <summary>
        /// One outstanding request: a sender check followed by the typed handler built in
        /// HandleRelayRequestResponse.
        /// </summary>
        private class PendingResponses
        {
            private readonly Func<object, bool> _responseHandler;
            private readonly Guid _expectedSenderNodeID;

            
            public PendingResponses(Func<object, bool> responseHandler, Guid expectedSenderNodeID)
            {
                _responseHandler = responseHandler;
                _expectedSenderNodeID = expectedSenderNodeID;
            }

            /// <summary>
            /// replies true if it is a match for this query
            /// </summary>
            public bool TryMatchResponse(RemoteStatusRelayMessage message, LinkedObvilinComputer sender)
            {
                // The sender check comes first, so a reply of the right shape from a different
                // node never reaches the handler.
                if (sender.NodeID != _expectedSenderNodeID)
                {
                    return false;
                }

                return _responseHandler(message);
            }
        }

        /// <summary>
        /// First clears any deferred-unsubscribe timestamp. Subscribed then needs nothing, and
        /// UnsubscriptionPending returns to Subscribed with no relay message. Otherwise an enable
        /// request is sent, but only while the computer's relay status is Connected.
        /// </summary>
        public void NoteInterestedInFullDetails(LinkedObvilinComputer linkedObvilinComputer)
        {
            _fetchingFullDetailsLastUnsubscribeTimestamp.Remove(linkedObvilinComputer);

            var existingStatus = _fetchingFullDetails.GetOrDefault(linkedObvilinComputer);
            if (existingStatus == FullDetailSubscription.Subscribed)
            {
                // don't need to do anything if subscribed and not pending unsub
                return;
            }
            else if (existingStatus == FullDetailSubscription.UnsubscriptionPending)
            {
                // cancel the unsub
                _fetchingFullDetails[linkedObvilinComputer] = FullDetailSubscription.Subscribed;
            }
            else
            {
                // While the computer is not connected, its state is left untouched, so a later
                // call can still subscribe.
                if (linkedObvilinComputer.CurrentCommunicationStatus.Value == RelayConnectionStatus.Connected)
                {
                    // tell backend pid to do a status refresh
                    var requestID = Guid.NewGuid();
                    // Each enable request carries a new RequestID.
                    _relayLink.SendFullStatusRequest(linkedObvilinComputer, new RemoteStatusRelayEnableFullStatusRequest { Enable = true, RequestID = requestID} );
                    _fetchingFullDetails[linkedObvilinComputer] = FullDetailSubscription.Subscribed;
                    wLog2.Log(string.Format("Interested in full details for {0}", linkedObvilinComputer.NodeID), 2);
                }
                else
                {
                    // don't do anything now; next time it connects it will do it

                }
            }
        }

        /// <summary>
        /// A forced (disconnection) call marks NotSubscribed at once and sends no relay message.
        /// Otherwise only a Subscribed computer changes: it becomes UnsubscriptionPending with a
        /// timestamp that DoPeriodicTasks later checks against the thirty-second window.
        /// </summary>
        public void NoteNoLongerInterestedInFullDetails(LinkedObvilinComputer linkedObvilinComputer, bool disconnectedForceUnsubscribed)
        {
            if (disconnectedForceUnsubscribed)
            {
                _fetchingFullDetails[linkedObvilinComputer] = FullDetailSubscription.NotSubscribed;
                _fetchingFullDetailsLastUnsubscribeTimestamp.Remove(linkedObvilinComputer);
                wLog2.Log(string.Format("Noted disconnection; assume will have to resubscribe to full details for {0}", linkedObvilinComputer.NodeID), 2);
            }
            else
            {
                // if we want to debouce, set a time for pending unsub
                if (_fetchingFullDetails.GetOrDefault(linkedObvilinComputer) != FullDetailSubscription.Subscribed)
                {
                    // nothing to do; only unsubscribe from pending
                }
                else
                {
                    _fetchingFullDetailsLastUnsubscribeTimestamp[linkedObvilinComputer] = DateTime.UtcNow;
                    _fetchingFullDetails[linkedObvilinComputer] = FullDetailSubscription.UnsubscriptionPending;
                    wLog2.Log(string.Format("No longer interested in full details for {0}", linkedObvilinComputer.NodeID), 2);
                }
            }

        }

        /// <summary>
        /// Last step of the debounce, reached from DoPeriodicTasks: it marks NotSubscribed and
        /// sends the disable request with a new RequestID.
        /// </summary>
        private void ReallyUnsubscribeServerFromFullDetails(LinkedObvilinComputer unsubscribeComputer)
        {
            // forget the subscription
            {
                wLog2.Log(string.Format("Actually unsubscribing to full details for {0}", unsubscribeComputer.NodeID), 2);
                _fetchingFullDetails[unsubscribeComputer] = FullDetailSubscription.NotSubscribed;

                var requestID = Guid.NewGuid();
                _relayLink.SendFullStatusRequest(unsubscribeComputer, new RemoteStatusRelayEnableFullStatusRequest { Enable = false, RequestID = requestID });
            }
        }

        public ICurrentValue<int> LoadedNodeCount
        {
            get { return _loadedNodeCount; }
        }
        /// <summary>
        /// Marshalled to the UI thread. Because a set is used, repeated status from the same node
        /// leaves the count unchanged.
        /// </summary>
        public void MarkAsHavingStatus(LinkedObvilinComputer linkedObvilinComputer)
        {
            GlobalUI.BeginInvoke(() =>
            {
                _nodeIDsHavingStatus.Add(linkedObvilinComputer.NodeID);
                _loadedNodeCount.Value = _nodeIDsHavingStatus.Count;
            });
        }

        /// <summary>
        /// Computers with no current values are skipped. On backend success it sends the
        /// affected-client-list notice over the relay and then reloads this account's list.
        /// </summary>
        public void RemoveServer(LinkedObvilinComputer linkedObvilinComputer)
        {
            var currentValues = linkedObvilinComputer.CurrentValues.Value;
            if (currentValues != null)
            {
                var remoteStatusComputerID = currentValues.ServerComputer.RemoteStatusComputerID;
                wLog2.Log("Remove server " + remoteStatusComputerID, 0);
                Obvilin.BackendTypes.Requests.RemoteStatus.AccessClientDisableClient_v1Async(Constants.ServerEndpoint,
                        new RemoteStatusAccessClientDisableClientJson_v1
                        {
                            ClientProduct = Constants.RemoteStatusConsoleProduct,
                            ClientVersion = Constants.RemoteStatusConsoleVersion,
                            RemoteStatusComputerID = remoteStatusComputerID
                        },
                        Certificate)
                        .ContinueWith(t =>
                        {
                            if (t.IsCompleted && t.Result.ResultStatus == PlainStatus.Success)
                            {
                                wLog2.Log("Successful removal of server " + remoteStatusComputerID + "; refresh list", 0);
                                _relayLink.SendConsoleAffectedClientList(new RemoteStatusRelayConsoleAffectedClientList());
                                RefreshComputers();
                            }
                        });
            }
        }

        /// <summary>
        /// Asks the computer to lift a block on exactly one address, using a new request ID.
        /// </summary>
        public void ForgiveBlock(LinkedObvilinComputer linkedObvilinComputer, IPAddress ipAddress)
        {
            _relayLink.SendBanForgiveRequest(linkedObvilinComputer, new RemoteStatusRelayBanForgiveRequest{ RequestID = Guid.NewGuid(), IPAddress = new RemoteStatusRelayIPSingle{ IPRange = new IPSingle(ipAddress)}  });
        }

        // ReSharper disable MemberCanBeInternal
        [JsonObject]
        public class PostAuthResponse
        {
            /// <summary>
            /// The short JSON property name "t" is mapped to QuickToken.
            /// </summary>
            [JsonProperty("t")]
            public string QuickToken { get; set; }
        }

        // ReSharper restore MemberCanBeInternal
    }
}
