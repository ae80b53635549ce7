// Stand-in for the backend, the relay selector and the relay that the console and the servers talk
// to: the api/RemoteStatus calls of Requests.cs, api/RemoteStatus/Route_v1 and the relay's
// relay/auth, relay/poll, relay/send and relay/rtt, as RelayLink speaks them. All state is held in
// memory, seeded from the JSON data file named by --data; it grants no licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Obvilin.Common;
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Common.Communication;

namespace RemoteStatusBackend
{
    public static class Program
    {
        static readonly TimeSpan PollHold = TimeSpan.FromSeconds(20);

        public static async Task Main(string[] args)
        {
            var app = await StartAsync(args);
            await app.WaitForShutdownAsync();
        }

        /// <summary>
        /// Starts on the addresses of --urls (http://127.0.0.1:0 takes a free port; app.Urls then
        /// names it), with the data file of --data. --idleTimeoutSeconds (default 30) is how long a
        /// relay node stays connected without polling.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var dataPath = builder.Configuration["data"] ?? throw new ArgumentException("--data <path of the data file> is missing");
            var state = new State(JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(dataPath)),
                TimeSpan.FromSeconds(builder.Configuration.GetValue("idleTimeoutSeconds", 30.0)));
            var app = builder.Build();
            app.Lifetime.ApplicationStopping.Register(() => state.Reaper.Dispose());
            MapBackend(app, state);
            MapRelay(app, state);
            await app.StartAsync();
            return app;
        }

        static void MapBackend(WebApplication app, State s)
        {
            Backend<RemoteStatusAccessClientRegisterJson_v1>(app, s, "RegisterAccessClient_v1", null, (req, _) =>
            {
                var account = s.Data.Accounts.FirstOrDefault(a => a.ObvilinAccount == req.ObvilinAccount && a.Password == req.Password);
                if (account == null || req.AccessCertificate == null)
                    return new RemoteStatusAccessClientRegisterResult_v1 { ResultStatus = PlainStatus.Failure };
                var node = s.Add(account, "a", req.AccessCertificate);
                return new RemoteStatusAccessClientRegisterResult_v1 { ResultStatus = PlainStatus.Success, AccountID = account.AccountID, RemoteStatusAccountID = account.RemoteStatusAccountID, RemoteStatusAccessClientID = node.ID, Computers = s.Computers(account) };
            });
            Backend<RemoteStatusAccessClientIssueRelayTokenJson_v1>(app, s, "AccessClientIssueRelayToken_v1", "a", (req, node) =>
                new RemoteStatusAccessClientIssueRelayTokenResult_v1 { ResultStatus = PlainStatus.Success, AccountID = node.Account.AccountID, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusAccessClientID = node.ID, RelayToken = s.IssueRelayToken(node) });
            Backend<RemoteStatusAccessClientGetClientsJson_v1>(app, s, "AccessClientGetClients_v1", "a", (req, node) =>
                new RemoteStatusAccessClientGetClientsResult_v1 { ResultStatus = PlainStatus.Success, AccountID = node.Account.AccountID, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusAccessClientID = node.ID, Computers = s.Computers(node.Account) });
            Backend<RemoteStatusAccessClientDisableJson_v1>(app, s, "AccessClientDisable_v1", "a", (req, node) =>
            {
                node.Disabled = true;
                return new RemoteStatusAccessClientDisableResult_v1 { ResultStatus = PlainStatus.Success, AccountID = node.Account.AccountID, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusAccessClientID = node.ID };
            });
            Backend<RemoteStatusAccessClientDisableClientJson_v1>(app, s, "AccessClientDisableClient_v1", "a", (req, node) =>
            {
                var computer = s.Live(node.Account, "s").FirstOrDefault(n => n.ID == req.RemoteStatusComputerID);
                if (computer != null)
                    computer.Disabled = true;
                return new RemoteStatusAccessClientDisableClientResult_v1 { ResultStatus = computer != null ? PlainStatus.Success : PlainStatus.Failure, AccountID = node.Account.AccountID, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusAccessClientID = node.ID, RemoteStatusComputerID = req.RemoteStatusComputerID };
            });

            Backend<RemoteStatusClientRegisterJson_v1>(app, s, "RegisterClient_v1", null, (req, _) =>
            {
                var account = s.Data.Accounts.FirstOrDefault(a => req.LicenseCheck != null && a.LicenseKey == req.LicenseCheck.LicenseKey);
                if (account == null || req.ClientCertificate == null)
                    return new RemoteStatusClientRegisterResult_v1 { ResultStatus = PlainStatus.Failure };
                // A server that registers again with the same certificate keeps its computer ID.
                var node = s.Live(account, "s").FirstOrDefault(n => n.Thumbprint == req.ClientCertificate.Thumbprint) ?? s.Add(account, "s", req.ClientCertificate);
                node.Seen(req.LicenseCheck);
                return new RemoteStatusClientRegisterResult_v1 { ResultStatus = PlainStatus.Success, RemoteStatusAccountID = account.RemoteStatusAccountID, RemoteStatusComputerID = node.ID, AccessClients = s.AccessClients(account) };
            });
            Backend<RemoteStatusClientIssueRelayTokenJson_v1>(app, s, "ClientIssueRelayToken_v1", "s", (req, node) =>
            {
                node.Seen(req.LicenseCheck);
                return new RemoteStatusClientIssueRelayTokenResult_v1 { ResultStatus = PlainStatus.Success, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusComputerID = node.ID, RelayToken = s.IssueRelayToken(node) };
            });
            Backend<RemoteStatusClientGetAccessClientsJson_v1>(app, s, "ClientGetAccessClients_v1", "s", (req, node) =>
            {
                node.Seen(req.LicenseCheck);
                return new RemoteStatusClientGetAccessClientsResult_v1 { ResultStatus = PlainStatus.Success, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusComputerID = node.ID, AccessClients = s.AccessClients(node.Account) };
            });
            Backend<RemoteStatusClientDisableJson_v1>(app, s, "DisableClient_v1", "s", (req, node) =>
            {
                node.Disabled = true;
                return new RemoteStatusClientDisableResult_v1 { ResultStatus = PlainStatus.Success, RemoteStatusAccountID = node.Account.RemoteStatusAccountID, RemoteStatusComputerID = node.ID };
            });

            Backend<RemoteStatusGetCurrentVersionsJson_v1>(app, s, "GetCurrentVersions_v1", null, (req, _) =>
                new RemoteStatusGetCurrentVersionsResult_v1 { ResultStatus = PlainStatus.Success, AvailableVersions = s.Data.AvailableVersions ?? new RemoteStatusAvailableVersion[0] });
        }

        /// <summary>
        /// A backend call: POST JSON in, JSON out. With signedBy ("a" access client, "s" server)
        /// the body must carry a valid signature of a registered node of that type, else 401.
        /// </summary>
        static void Backend<TRequest>(WebApplication app, State s, string name, string signedBy, Func<TRequest, Node, object> answer)
        {
            app.MapPost("api/RemoteStatus/" + name, async (HttpContext ctx) =>
            {
                var body = await ReadBytes(ctx);
                object result = null;
                lock (s.Gate)
                {
                    var signer = signedBy == null ? null : s.Signer(ctx, body, signedBy);
                    if (signedBy == null || signer != null)
                        result = answer(JsonConvert.DeserializeObject<TRequest>(Encoding.UTF8.GetString(body)), signer);
                }
                if (result == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(JsonConvert.SerializeObject(result));
            });
        }

        static void MapRelay(WebApplication app, State s)
        {
            // The relay selector sends every node to the relay in this same program.
            app.MapPost("api/RemoteStatus/Route_v1", async (HttpContext ctx) =>
            {
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(JsonConvert.SerializeObject(new RemoteStatusRouteResult_v1 { UrlAuthority = ctx.Request.Host.Value }));
            });

            app.MapPost("relay/auth", async (HttpContext ctx) =>
            {
                var auth = JsonConvert.DeserializeObject<AuthToken>(Encoding.UTF8.GetString(await ReadBytes(ctx)));
                string quickToken = null;
                lock (s.Gate)
                {
                    if (auth != null && s.RelayTokens.TryGetValue(ctx.Request.Headers["X-Obvilin-RelayToken"].ToString(), out var node)
                        && !node.Disabled && auth.AccountID == node.Account.RemoteStatusAccountID && auth.NodeID == node.ID)
                        quickToken = s.Connect(node);
                }
                if (quickToken == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(JsonConvert.SerializeObject(new PostAuthResponse { QuickToken = quickToken }));
            });

            app.MapPost("relay/poll", async (HttpContext ctx) =>
            {
                Session session;
                Task queued = null;
                lock (s.Gate)
                {
                    session = s.SessionOf(ctx);
                    if (session != null)
                    {
                        session.ActivePolls++;
                        session.LastPollUtc = DateTime.UtcNow;
                        if (session.Queue.Count == 0)
                            queued = (session.Signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                    }
                }
                if (session == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                if (queued != null)
                    await Task.WhenAny(queued, Task.Delay(PollHold, ctx.RequestAborted));
                RelayedMessage[] messages;
                lock (s.Gate)
                {
                    session.ActivePolls--;
                    session.LastPollUtc = DateTime.UtcNow;
                    messages = session.Queue.ToArray();
                    session.Queue.Clear();
                }
                await WriteBytes(ctx, MessagePackSerializer.Get<PollMessagesResult>().PackSingleObject(new PollMessagesResult { Messages = messages }));
            });

            app.MapPost("relay/send", async (HttpContext ctx) =>
            {
                var body = await ReadBytes(ctx);
                var wrapper = MessagePackSerializer.Get<RelayedMessageWrapper>().UnpackSingleObject(body);
                lock (s.Gate)
                {
                    var session = s.SessionOf(ctx);
                    if (session == null)
                        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    else if (wrapper == null || wrapper.Header == null || wrapper.Header.SenderID != session.Node.ID)
                        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    else
                        s.Forward(session, wrapper.Header, body);
                }
            });

            app.MapPost("relay/rtt", async (HttpContext ctx) =>
            {
                var body = await ReadBytes(ctx);
                bool known;
                lock (s.Gate)
                    known = s.SessionOf(ctx) != null;
                if (!known)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await WriteBytes(ctx, body);
            });
        }

        static async Task<byte[]> ReadBytes(HttpContext ctx)
        {
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        static async Task WriteBytes(HttpContext ctx, byte[] bytes)
        {
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    class DataFile
    {
        public Account[] Accounts { get; set; }
        public RemoteStatusAvailableVersion[] AvailableVersions { get; set; }
    }

    class Account
    {
        public string ObvilinAccount { get; set; }
        public string Password { get; set; }
        public string LicenseKey { get; set; }
        [JsonIgnore] public Guid AccountID { get; } = Guid.NewGuid();
        [JsonIgnore] public Guid RemoteStatusAccountID { get; } = Guid.NewGuid();
    }

    /// <summary>A registered access client (Type "a") or server (Type "s").</summary>
    class Node
    {
        public Guid ID;
        public string Type;
        public Account Account;
        public string PublicKey;
        public string Thumbprint;
        public bool Disabled;
        public LicenseCheckLicenseJson_v2 LicenseCheck;
        public DateTime LastSeenUtc;

        public void Seen(LicenseCheckLicenseJson_v2 licenseCheck)
        {
            LicenseCheck = licenseCheck ?? LicenseCheck;
            LastSeenUtc = DateTime.UtcNow;
        }
    }

    /// <summary>A node connected at the relay, from relay/auth until it stops polling.</summary>
    class Session
    {
        public Node Node;
        public string QuickToken;
        public readonly List<RelayedMessage> Queue = new List<RelayedMessage>();
        public TaskCompletionSource Signal;
        public DateTime LastPollUtc;
        public int ActivePolls;
    }

    /// <summary>Everything the backend and the relay share; used under the Gate lock.</summary>
    class State
    {
        public readonly object Gate = new object();
        public readonly DataFile Data;
        public readonly List<Node> Nodes = new List<Node>();
        public readonly Dictionary<string, Node> RelayTokens = new Dictionary<string, Node>();
        readonly Dictionary<Guid, Session> _sessions = new Dictionary<Guid, Session>();
        readonly TimeSpan _idleTimeout;
        public readonly Timer Reaper;

        public State(DataFile data, TimeSpan idleTimeout)
        {
            Data = data;
            Data.Accounts = Data.Accounts ?? new Account[0];
            _idleTimeout = idleTimeout;
            var period = TimeSpan.FromTicks(Math.Min(idleTimeout.Ticks / 4, TimeSpan.TicksPerSecond));
            Reaper = new Timer(_ => DropIdle(), null, period, period);
        }

        public Node Add(Account account, string type, RemoteStatusCertificateJson_v1 certificate)
        {
            var node = new Node { ID = Guid.NewGuid(), Type = type, Account = account, PublicKey = certificate.CertificatePublicKey, Thumbprint = certificate.Thumbprint };
            Nodes.Add(node);
            return node;
        }

        public IEnumerable<Node> Live(Account account, string type)
        {
            return Nodes.Where(n => n.Account == account && n.Type == type && !n.Disabled);
        }

        public RemoteStatusAvailableComputer_v1[] Computers(Account account)
        {
            return Live(account, "s").Select(n => new RemoteStatusAvailableComputer_v1
            {
                RemoteStatusComputerID = n.ID,
                ComputerName = n.LicenseCheck?.ComputerName,
                WindowsVersion = n.LicenseCheck?.WindowsVersion,
                WindowsVersionIsServer = n.LicenseCheck?.WindowsIsServer ?? false,
                WindowsVersionIs64Bit = n.LicenseCheck?.WindowsIs64Bit ?? false,
                ClientVersion = n.LicenseCheck?.ClientVersion,
                IPAddress = n.LicenseCheck?.IPAddress,
                CertificatePublicKey = n.PublicKey,
                CertificateThumbprint = n.Thumbprint,
                LicenseInfo = new RemoteStatusAvailableComputerLicenseInfo_v1 { Status = "NoValidLicense", LastSeenServerUTC = n.LastSeenUtc },
            }).ToArray();
        }

        public RemoteStatusAvailableAccessClient_v1[] AccessClients(Account account)
        {
            return Live(account, "a").Select(n => new RemoteStatusAvailableAccessClient_v1 { RemoteStatusAccessClientID = n.ID, CertificatePublicKey = n.PublicKey, CertificateThumbprint = n.Thumbprint }).ToArray();
        }

        /// <summary>
        /// The node of that type whose registered certificate has the thumbprint in
        /// X-Obvilin-Thumbprint and whose key verifies X-Obvilin-Signature over the body; else null.
        /// </summary>
        public Node Signer(HttpContext ctx, byte[] body, string type)
        {
            var thumbprint = ctx.Request.Headers["X-Obvilin-Thumbprint"].ToString();
            var node = Nodes.FirstOrDefault(n => n.Type == type && !n.Disabled && string.Equals(n.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            if (node == null)
                return null;
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportRSAPublicKey(Convert.FromHexString(node.PublicKey), out _);
                    var signature = Convert.FromBase64String(ctx.Request.Headers["X-Obvilin-Signature"].ToString());
                    return rsa.VerifyData(body, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? node : null;
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return null;
            }
        }

        public string IssueRelayToken(Node node)
        {
            var token = Guid.NewGuid().ToString("N");
            RelayTokens[token] = node;
            return token;
        }

        public Session SessionOf(HttpContext ctx)
        {
            var quickToken = ctx.Request.Query["t"].ToString();
            return _sessions.Values.FirstOrDefault(x => x.QuickToken == quickToken);
        }

        IEnumerable<Session> Connected(Account account)
        {
            return _sessions.Values.Where(x => x.Node.Account == account);
        }

        TargetTypeTally[] Tallies(Account account)
        {
            return Connected(account).GroupBy(x => x.Node.Type).Select(g => new TargetTypeTally { TargetType = g.Key, Count = g.Count() }).ToArray();
        }

        static void Enqueue(Session session, RelayedOrFlowMessageData data)
        {
            session.Queue.Add(new RelayedMessage(data));
            session.Signal?.TrySetResult();
        }

        /// <summary>
        /// A fresh session for the node. The others of the account hear of it unless it was
        /// connected already; it gets one message listing the others.
        /// </summary>
        public string Connect(Node node)
        {
            var isNew = !_sessions.TryGetValue(node.ID, out var old);
            var session = new Session { Node = node, QuickToken = Guid.NewGuid().ToString("N"), LastPollUtc = DateTime.UtcNow };
            _sessions[node.ID] = session;
            old?.Signal?.TrySetResult();
            var others = Connected(node.Account).Where(x => x != session).ToList();
            var tallies = Tallies(node.Account);
            if (isNew)
                foreach (var other in others)
                    Enqueue(other, new FlowMessageConnectedData { NodeIDs = new[] { node.ID }, TargetTypeTallies = tallies });
            Enqueue(session, new FlowMessageConnectedData { NodeIDs = others.Select(x => x.Node.ID).ToArray(), TargetTypeTallies = tallies });
            return session.QuickToken;
        }

        /// <summary>
        /// To the recipient if connected in the same account; for Guid.Empty to each other node of
        /// the account whose type is in TargetTypes.
        /// </summary>
        public void Forward(Session from, RelayedMessageWrapperHeader header, byte[] wrapper)
        {
            var recipients = header.RecipientID != Guid.Empty
                ? Connected(from.Node.Account).Where(x => x.Node.ID == header.RecipientID)
                : Connected(from.Node.Account).Where(x => x != from && header.TargetTypes != null && header.TargetTypes.Contains(x.Node.Type));
            foreach (var recipient in recipients.ToList())
                Enqueue(recipient, new RelayedMessageData { Data = wrapper });
        }

        void DropIdle()
        {
            lock (Gate)
            {
                foreach (var idle in _sessions.Values.Where(x => x.ActivePolls == 0 && DateTime.UtcNow - x.LastPollUtc > _idleTimeout).ToList())
                {
                    _sessions.Remove(idle.Node.ID);
                    var tallies = Tallies(idle.Node.Account);
                    foreach (var other in Connected(idle.Node.Account))
                        Enqueue(other, new FlowMessageDisconnectedData { NodeIDs = new[] { idle.Node.ID }, TargetTypeTallies = tallies });
                }
            }
        }
    }
}
