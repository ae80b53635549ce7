/*
 * Exercises the backend's HTTP calls and the relay link against a RemoteStatusBackend.Program
 * instance started in-process with a one-account data file. Pairing a console certificate with the
 * account password, and registering a server certificate with the license key, give each side the
 * IDs that ConsoleNode and ServerNode pass to RelayLink. Each test node answers RelayLink's
 * callbacks: it fetches its relay token through the matching Requests call, hands out the peer's
 * public key for signature checks, and queues received messages in a channel that NextAsync reads
 * with a timeout. The nodes are built from the pairing and registration results, so those calls
 * must come first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Obvilin.BackendTypes;
using Obvilin.Common;
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Common.Communication;
using Xunit;

namespace Obvilin.Tests
{
    /// <summary>
    /// The backend calls and the relay link against the stand-in server, started in-process on a
    /// free loopback port.
    /// </summary>
    public class RemoteStatusBackendTests
    {
        /// <summary>
        /// These account values are the ones written into each data file, so pairing and
        /// registration succeed only with them.
        /// </summary>
        const string Account = "ops@example.com";
        const string Password = "secret";
        const string LicenseKey = "TEST-1111-2222";
        /// <summary>
        /// Upper bound for every wait in these tests, so a message that never arrives fails the
        /// test instead of hanging it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        static async Task<(WebApplication App, string Url)> StartStandInAsync()
        {
            // A fresh file name for each start keeps concurrent tests from sharing or deleting
            // each other's data.
            var data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(data, "{ \"Accounts\": [ { \"ObvilinAccount\": \"" + Account + "\", \"Password\": \"" + Password + "\", \"LicenseKey\": \"" + LicenseKey + "\" } ] }");
            try
            {
                // Port 0 lets the OS pick a free port, which is then read back from app.Urls; the
                // trailing slash is added so request paths can be appended.
                var app = await RemoteStatusBackend.Program.StartAsync(new[] { "--urls", "http://127.0.0.1:0", "--data", data, "--idleTimeoutSeconds", "1" });
                return (app, app.Urls.First() + "/");
            }
            finally
            {
                // Deleted in finally, so the file is removed whether StartAsync returns or throws.
                File.Delete(data);
            }
        }

        static X509Certificate2 NewCertificate(string name)
        {
            // A fresh 2048-bit RSA self-signed certificate, backdated by a day so that it is
            // already valid at any check made now, and valid for 30 days ahead.
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        }

        /// <summary>
        /// The backend receives only the public key string and the thumbprint, not the certificate
        /// itself.
        /// </summary>
        static RemoteStatusCertificateJson_v1 CertificateJson(X509Certificate2 certificate) =>
            new RemoteStatusCertificateJson_v1 { CertificatePublicKey = certificate.GetPublicKeyString(), Thumbprint = certificate.Thumbprint };

        static Task<RemoteStatusAccessClientRegisterResult_v1> PairAsync(string url, X509Certificate2 console, string password) =>
            Requests.RemoteStatus.RegisterAccessClient_v1Async(url, new RemoteStatusAccessClientRegisterJson_v1 { ObvilinAccount = Account, Password = password, AccessCertificate = CertificateJson(console) });

        static Task<RemoteStatusClientRegisterResult_v1> RegisterServerAsync(string url, X509Certificate2 server) =>
            Requests.RemoteStatus.RegisterClient_v1Async(url, new RemoteStatusClientRegisterJson_v1 { LicenseCheck = new LicenseCheckLicenseJson_v2 { LicenseKey = LicenseKey, ComputerName = "web-1" }, ClientCertificate = CertificateJson(server) });

        [Fact]
        public async Task Pairing_NeedsThePassword_ThenListsTheAccountsServer_ToSignedRequestsOnly()
        {
            var (app, url) = await StartStandInAsync();
            await using (app)
            {
                var console = NewCertificate("console");
                // A wrong password must not pair. Only the result status is checked, so the call
                // is expected to return rather than throw.
                Assert.NotEqual(PlainStatus.Success, (await PairAsync(url, console, "wrong")).ResultStatus);
                var paired = await PairAsync(url, console, Password);
                Assert.Equal(PlainStatus.Success, paired.ResultStatus);
                // All three IDs must be assigned, not left empty.
                Assert.DoesNotContain(Guid.Empty, new[] { paired.AccountID, paired.RemoteStatusAccountID, paired.RemoteStatusAccessClientID });

                var server = NewCertificate("server");
                var registered = await RegisterServerAsync(url, server);
                // The server registered by license key must land in the same remote-status account
                // that the console paired into.
                Assert.Equal(paired.RemoteStatusAccountID, registered.RemoteStatusAccountID);

                var listed = await Requests.RemoteStatus.AccessClientGetClients_v1Async(url, new RemoteStatusAccessClientGetClientsJson_v1(), console);
                var computer = Assert.Single(listed.Computers);
                // The listed computer must match the registered one by ID, computer name and
                // public key, with license status NoValidLicense.
                Assert.Equal((registered.RemoteStatusComputerID, "web-1", server.GetPublicKeyString(), "NoValidLicense"),
                    (computer.RemoteStatusComputerID, computer.ComputerName, computer.CertificatePublicKey, computer.LicenseInfo.Status));

                // Never registered, and registered by its thumbprint but with the console's key.
                var stranger = NewCertificate("stranger");
                var impostor = NewCertificate("impostor");
                // Registers the impostor's thumbprint together with the console's public key; both
                // the never-registered certificate and the impostor are then expected to be
                // refused.
                await Requests.RemoteStatus.RegisterAccessClient_v1Async(url, new RemoteStatusAccessClientRegisterJson_v1 { ObvilinAccount = Account, Password = Password, AccessCertificate = new RemoteStatusCertificateJson_v1 { CertificatePublicKey = console.GetPublicKeyString(), Thumbprint = impostor.Thumbprint } });
                foreach (var unknown in new[] { stranger, impostor })
                {
                    // Any exception type is accepted, and the refusal is recognized by 401 in its
                    // message text.
                    var refused = await Assert.ThrowsAnyAsync<Exception>(() => Requests.RemoteStatus.AccessClientGetClients_v1Async(url, new RemoteStatusAccessClientGetClientsJson_v1(), unknown));
                    Assert.Contains("401", refused.Message);
                }
            }
        }

        [Fact]
        public async Task BackendCalls_Fail_WhenASuccessfulAnswerIsNotJson()
        {
            // A bare ASP.NET host, separate from the backend, is used to test how the client
            // handles a success status with a body that is not JSON.
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using (var app = builder.Build())
            {
                // The catch-all route answers a POST to any path with the plain text "not json".
                app.MapPost("/{**path}", () => "not json");
                await app.StartAsync();
                var url = app.Urls.First() + "/";
                // WaitAsync bounds each call, and both calls must fail with a JsonException
                // subtype rather than return a default.
                await Assert.ThrowsAnyAsync<JsonException>(() => Requests.RemoteStatus.GetCurrentVersions_v1Async(url, new RemoteStatusGetCurrentVersionsJson_v1()).WaitAsync(Wait));
                await Assert.ThrowsAnyAsync<JsonException>(() => Requests.Account.GetSuspectedCountry_v1Async(url).WaitAsync(Wait));
            }
        }

        [Fact]
        public async Task RelayLinks_OfAConsoleAndAServer_SeeEachOther_AndExchangeSignedMessages()
        {
            var (app, url) = await StartStandInAsync();
            await using (app)
            {
                var consoleCertificate = NewCertificate("console");
                var serverCertificate = NewCertificate("server");
                var paired = await PairAsync(url, consoleCertificate, Password);
                var registered = await RegisterServerAsync(url, serverCertificate);
                var console = new ConsoleNode(url, paired, consoleCertificate, serverCertificate);
                var server = new ServerNode(url, registered, serverCertificate, consoleCertificate);
                // Each link takes its node as the contract that supplies the endpoint, IDs, relay
                // token, signature keys and message recipient.
                var consoleLink = new RelayLink(console);
                var serverLink = new RelayLink(server);
                using (var consoleStop = new CancellationTokenSource())
                using (var serverStop = new CancellationTokenSource())
                {
                    // Each link gets its own cancellation token, so the two sides can be stopped
                    // separately at the end.
                    consoleLink.AcquireRelayQuickToken(consoleStop.Token);
                    serverLink.AcquireRelayQuickToken(serverStop.Token);
                    // Sending starts only after each side lists the other as connected.
                    await consoleLink.ConnectedNodeIDs.FirstAsync(ids => ids.Contains(server.NodeID)).Timeout(Wait);
                    await serverLink.ConnectedNodeIDs.FirstAsync(ids => ids.Contains(console.NodeID)).Timeout(Wait);
                    // The test expects a round-trip time to be measured by the time the console
                    // sees the server.
                    Assert.NotNull(consoleLink.RoundTripTime.Value);

                    // A message sent to the account arrives with FromNode false and the console's
                    // node ID as the sender.
                    consoleLink.SendPleaseAnnounce();
                    var announce = await server.NextAsync();
                    Assert.Equal((false, console.NodeID), (announce.FromNode, announce.SenderID));
                    Assert.IsType<RemoteStatusRelayPleaseAnnounceStatus>(announce.Message);

                    serverLink.SendSectionStatusToAccount(new RemoteStatusRelaySectionedStatusWrapper { BasicSection = new RemoteStatusRelayBasicSectionWrapper { LastUpdatedUtc = DateTime.UtcNow, ServiceName = "web-1" } });
                    var status = await console.NextAsync();
                    Assert.Equal((false, server.NodeID), (status.FromNode, status.SenderID));
                    Assert.Equal("web-1", Assert.IsType<RemoteStatusRelaySectionedStatusWrapper>(status.Message).BasicSection.ServiceName);

                    // The first request meets a wrong signature key at the server and is dropped.
                    server.WrongKeys = 1;
                    // This request meets the stranger's key: WrongKeys goes from 1 to 0 during the
                    // look-up, so the next look-up returns the console's real key.
                    consoleLink.SendExportSettingsRequest(server, new RemoteStatusRelayExportSettingsRequest { RequestID = Guid.NewGuid(), QualifiedKeys = new[] { "dropped" } });
                    var requestID = Guid.NewGuid();
                    consoleLink.SendExportSettingsRequest(server, new RemoteStatusRelayExportSettingsRequest { RequestID = requestID, QualifiedKeys = new[] { "bans.rules" }, IncludeLicenseKey = true });
                    // Only the second request reaches the queue, so the first message read must
                    // carry requestID.
                    var request = await server.NextAsync();
                    // A message addressed to a node arrives with FromNode true.
                    Assert.Equal((true, console.NodeID), (request.FromNode, request.SenderID));
                    var exportRequest = Assert.IsType<RemoteStatusRelayExportSettingsRequest>(request.Message);
                    Assert.Equal((requestID, "bans.rules", true), (exportRequest.RequestID, exportRequest.QualifiedKeys.Single(), exportRequest.IncludeLicenseKey));

                    serverLink.SendExportSettingsResponse(console, new RemoteStatusRelayExportSettingsResponse { ResponseToRequestID = requestID, File = new byte[] { 1, 2, 3 } });
                    var response = await console.NextAsync();
                    Assert.Equal((true, server.NodeID), (response.FromNode, response.SenderID));
                    var exportResponse = Assert.IsType<RemoteStatusRelayExportSettingsResponse>(response.Message);
                    Assert.Equal(requestID, exportResponse.ResponseToRequestID);
                    Assert.Equal(new byte[] { 1, 2, 3 }, exportResponse.File);

                    // Stopping the server must complete its Stopped signal, and the console's
                    // connected list must then drop the server's node ID.
                    serverStop.Cancel();
                    await server.Stopped.Task.WaitAsync(Wait);
                    await consoleLink.ConnectedNodeIDs.FirstAsync(ids => !ids.Contains(server.NodeID)).Timeout(Wait);
                    consoleStop.Cancel();
                    await console.Stopped.Task.WaitAsync(Wait);
                }
            }
        }

        /// <summary>
        /// One node's side of the relay link; the received messages queue up for the test to read.
        /// </summary>
        abstract class TestNode : RelayLink.IContract, RelayLink.IRelayMessageRecipient, IRelayLinkNode
        {
            /// <summary>
            /// The other side's certificate, whose public key is used to check that side's
            /// signatures.
            /// </summary>
            readonly X509Certificate2 _peer;
            /// <summary>
            /// Unbounded, so TryWrite in the receive callbacks does not wait on the test reading
            /// its messages.
            /// </summary>
            readonly Channel<(bool FromNode, Guid SenderID, RemoteStatusRelayMessage Message)> _received = Channel.CreateUnbounded<(bool, Guid, RemoteStatusRelayMessage)>();

            protected TestNode(string url, Guid remoteStatusAccountID, Guid nodeID, X509Certificate2 certificate, X509Certificate2 peer)
            {
                Url = url;
                RemoteStatusAccountID = remoteStatusAccountID;
                NodeID = nodeID;
                Certificate = certificate;
                _peer = peer;
            }

            protected string Url { get; }
            public Guid ActualAccountID { get; protected set; }
            public Guid RemoteStatusAccountID { get; }
            public Guid NodeID { get; }
            public X509Certificate2 Certificate { get; }
            public string PublicKey => Certificate.GetPublicKeyString();
            public string RelaySelectorServerEndpoint => Url;
            public RelayLink.IRelayMessageRecipient MessageRecipient => this;
            /// <summary>
            /// Completed when RelayLink calls AllowTimeForStop; the test awaits it after cancelling
            /// the link.
            /// </summary>
            public TaskCompletionSource Stopped { get; } = new TaskCompletionSource();

            /// <summary>How many of the next signature key look-ups hand a stranger's key.</summary>
            public int WrongKeys;

            public abstract Task<string> GetRelayTokenAsync();

            /// <summary>
            /// Builds a new RSACryptoServiceProvider from only the public parameters of the chosen
            /// certificate, so the key can check signatures but cannot sign. The senderID argument
            /// is not used.
            /// </summary>
            public Task<RSACryptoServiceProvider> GetSignatureKeyAsync(Guid senderID)
            {
                var key = new RSACryptoServiceProvider();
                // Example: with WrongKeys at 1 the decrement yields 0, which counts as wrong, so
                // the stranger's key is returned. The next call yields -1 and returns the peer's
                // key, as does every later call.
                var certificate = Interlocked.Decrement(ref WrongKeys) >= 0 ? NewCertificate("stranger") : _peer;
                key.ImportParameters(certificate.GetRSAPublicKey().ExportParameters(false));
                return Task.FromResult(key);
            }

            /// <summary>
            /// TrySetResult lets repeated calls pass without throwing.
            /// </summary>
            public void AllowTimeForStop() => Stopped.TrySetResult();

            /// <summary>
            /// Messages addressed to this node are queued with FromNode true and the sender's node
            /// ID.
            /// </summary>
            public void ReceivedRelayMessageFromNode(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message) => _received.Writer.TryWrite((true, nodeID, message));

            /// <summary>
            /// Messages sent to the account are queued with FromNode false.
            /// </summary>
            public void ReceivedRelayMessageFromAccount(Guid accountID, Guid nodeID, RemoteStatusRelayMessage message) => _received.Writer.TryWrite((false, nodeID, message));

            public async Task<(bool FromNode, Guid SenderID, RemoteStatusRelayMessage Message)> NextAsync()
            {
                // The read is cancelled after Wait and throws OperationCanceledException, so a
                // missing message fails the test.
                using (var timeout = new CancellationTokenSource(Wait))
                {
                    return await _received.Reader.ReadAsync(timeout.Token);
                }
            }
        }

        sealed class ConsoleNode : TestNode
        {
            /// <summary>
            /// The console's node ID is the access-client ID from pairing, and its peer is the
            /// server's certificate.
            /// </summary>
            public ConsoleNode(string url, RemoteStatusAccessClientRegisterResult_v1 paired, X509Certificate2 certificate, X509Certificate2 server)
                : base(url, paired.RemoteStatusAccountID, paired.RemoteStatusAccessClientID, certificate, server)
            {
                // Only the console sets ActualAccountID, so a server node leaves it at Guid.Empty.
                ActualAccountID = paired.AccountID;
            }

            /// <summary>
            /// Asks for the relay token as an access client, presenting the console certificate.
            /// </summary>
            public override async Task<string> GetRelayTokenAsync() =>
                (await Requests.RemoteStatus.AccessClientIssueRelayToken_v1Async(Url, new RemoteStatusAccessClientIssueRelayTokenJson_v1(), Certificate)).RelayToken;
        }

        sealed class ServerNode : TestNode
        {
            /// <summary>
            /// The server's node ID is the computer ID from registration, and its peer is the
            /// console's certificate.
            /// </summary>
            public ServerNode(string url, RemoteStatusClientRegisterResult_v1 registered, X509Certificate2 certificate, X509Certificate2 console)
                : base(url, registered.RemoteStatusAccountID, registered.RemoteStatusComputerID, certificate, console)
            {
            }

            /// <summary>
            /// The server's token request sends the license key along with the server certificate.
            /// </summary>
            public override async Task<string> GetRelayTokenAsync() =>
                (await Requests.RemoteStatus.ClientIssueRelayToken_v1Async(Url, new RemoteStatusClientIssueRelayTokenJson_v1 { LicenseCheck = new LicenseCheckLicenseJson_v2 { LicenseKey = LicenseKey } }, Certificate)).RelayToken;
        }
    }
}
