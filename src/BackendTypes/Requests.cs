/*
 * Wraps the JSON-over-HTTPS calls a client makes to its backend, together with the process-wide
 * TLS settings, logging and retry helpers around them. Each endpoint method in the nested area
 * classes only builds a path and hands off to one of two MakeRequestAsync overloads. Those
 * overloads serialize the body, can sign it with a certificate's private key, POST it to server +
 * path, and turn the HTTP outcome into a Task through a TaskCompletionSource. RetryLogic takes any
 * factory of such tasks and re-issues the call on a timer, following a list of pauses. The class's
 * own log lines go to one logger installed with SetLogger, and up to 50 lines are held and
 * replayed until one is set. EnableWindowsServer2003Mode has to run before
 * SetGlobalSecurityProtocol for its TLS 1.0 choice to apply, because the protocol method reads the
 * mode flag at call time.
 */
using Newtonsoft.Json;
using Security.Cryptography;
using Security.Cryptography.X509Certificates;
using Obvilin.Common;
using Obvilin.Common.BackendTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obvilin.BackendTypes
{
    /// <summary>
    /// All state here is static, so the logger, timeout, mode flag and the ServicePointManager
    /// changes are shared by every caller in the process.
    /// </summary>
    public static class Requests
    {
        /// <summary>
        /// Set once by EnableWindowsServer2003Mode and never cleared; SetGlobalSecurityProtocol
        /// reads it to force TLS 1.0 ahead of any override.
        /// </summary>
        static bool _isInWindowsServer2003Mode = false;
        public static bool IsInWindowsServer2003Mode
        {
            get { return _isInWindowsServer2003Mode; }
        }

        /// <summary>
        /// Detail marks per-request tracing and certificate checks; Important marks protocol
        /// configuration, exceptions and diagnostic results.
        /// </summary>
        public enum LogType
        {
            Detail = 0,
            Important = 1
        }

        /// <summary>
        /// Installs the sink for all later log lines and first replays, in order, whatever was
        /// backlogged before any logger existed; the logger is called while the backlog lock is
        /// held, so its calls are serialized.
        /// </summary>
        public static void SetLogger(Action<string, LogType> logger)
        {
            // The backlog is written from request continuations on several threads, so it is
            // only touched under its lock.
            lock (_backLoggedLogs)
            {
                _logger = logger;
                if (_backLoggedLogs.Any())
                {
                    foreach (var backLoggedPair in _backLoggedLogs)
                    {
                        // Each replayed line carries the local time it was first recorded, because
                        // it is delivered later than it happened.
                        _logger("backlogged (recorded at local time " + backLoggedPair.Item3 + "): " + backLoggedPair.Item1, backLoggedPair.Item2);
                    }
                    // Clearing keeps a later SetLogger call from replaying the same lines a second
                    // time.
                    _backLoggedLogs.Clear();
                }
            }
        }
        /// <summary>
        /// Null until SetLogger runs; while it is null, LogOrBackLog stores lines instead of
        /// sending them anywhere.
        /// </summary>
        static Action<string, LogType> _logger = null;
        /// <summary>
        /// Entries are message, level and local capture time, oldest first; the list also serves as
        /// the lock object for the logger field.
        /// </summary>
        static readonly List<Tuple<string, LogType, DateTime>> _backLoggedLogs = new List<Tuple<string, LogType, DateTime>>(backLoggedCapacity);
        /// <summary>
        /// Upper bound on held lines; past it the oldest entry is dropped, so only the most recent
        /// 50 survive until a logger is set.
        /// </summary>
        const int backLoggedCapacity = 50;

        /// <summary>
        /// Unwraps AggregateExceptions recursively and keeps only the first leaf. Example: an
        /// AggregateException holding another AggregateException that holds an HttpRequestException
        /// yields that HttpRequestException. An aggregate with no inner exceptions yields null,
        /// which prints as nothing when concatenated. Any other object is returned unchanged.
        /// </summary>
        static object PickExceptionToLog(object exc)
        {
            if (exc is AggregateException)
            {
                // Pick the first inner exception, unwrapping nested AggregateExceptions
                return (exc as AggregateException).InnerExceptions
                    .Select(innerException => PickExceptionToLog(innerException))
                    .FirstOrDefault();
            }
            return exc;
        }

        /// <summary>
        /// Single path for every log line: it forwards straight to the logger when one is set, and
        /// otherwise appends to the bounded backlog under the same lock SetLogger uses.
        /// </summary>
        static void LogOrBackLog(string str, LogType logType)
        {
            lock (_backLoggedLogs)
            {
                if (_logger != null)
                {
                    _logger(str, logType);
                }
                else
                {
                    _backLoggedLogs.Add(new Tuple<string, LogType, DateTime>(str, logType, DateTime.Now));
                    // Example: with 50 lines already held, the 51st is added, the count becomes
                    // 51, and index 0, the oldest, is removed to get back to 50.
                    if (_backLoggedLogs.Count > backLoggedCapacity)
                    {
                        _backLoggedLogs.RemoveAt(0);
                    }
                }
            }
        }

        static void LogDetail(string str)
        {
            LogOrBackLog(str, LogType.Detail);
        }

        static void LogImportantDetail(string str)
        {
            LogOrBackLog(str, LogType.Important);
        }

        static void LogException(string str, Exception exc)
        {
            // Only the first innermost exception is written, so a request failure logs its
            // underlying cause rather than the aggregate wrapper.
            LogOrBackLog(str + "; exception: " + PickExceptionToLog(exc), LogType.Important);
        }

        /// <summary>
        /// Type.GetType with throwOnError false returns null instead of throwing when the type is
        /// absent, which turns the lookup into a yes/no runtime check.
        /// </summary>
        public static bool IsNet45OrNewer()
        {
            // Class "ReflectionContext" exists from .NET 4.5 onwards.
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        /// <summary>
        /// Chooses one protocol for all later ServicePointManager connections. The order of
        /// precedence is the 2003 mode first (TLS 1.0), then an explicit override, then the default
        /// attempt at TLS 1.2. Each assignment replaces the whole protocol set rather than adding
        /// to it. When nothing is assigned, the runtime's existing setting stays and only the
        /// reason is logged.
        /// </summary>
        public static void SetGlobalSecurityProtocol(GlobalSecurityProtocolOverride protocolOverride)
        {
            bool protocolSet = false;
            string protocolSetName = null;
            // The 2003 mode wins even when a TLS 1.2 override is passed in.
            if (IsInWindowsServer2003Mode)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                protocolSetName = "TLS 1.0";
                protocolSet = true;
            }
            else if (protocolOverride == GlobalSecurityProtocolOverride.ForceTls10)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                protocolSetName = "TLS 1.0 [manual override]";
                protocolSet = true;
            }
            else if (protocolOverride == GlobalSecurityProtocolOverride.ForceTls12)
            {
                // TLS 1.2 is assigned only after the runtime check passes; the try still guards
                // it, because the assignment can throw where the platform rejects the value.
                if (IsNet45OrNewer())
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        protocolSetName = "TLS 1.2 [manual override]";
                        protocolSet = true;
                    }
                    catch
                    {
                        LogImportantDetail("Tried and failed to set SecurityProtocol to TLS 1.2 [manual override]; however, detected using .NET 4.5 or newer");
                    }
                }
                else
                {
                    LogImportantDetail("Could not set SecurityProtocol to TLS 1.2 [manual override]; not using .NET 4.5 or newer");
                }
            }
            else
            {
                if (IsNet45OrNewer())
                {
                    // On this platform check the default path deliberately leaves the protocol
                    // untouched, though an explicit ForceTls12 override above still attempts it.
                    if (WindowsVersion.IsWindowsServer2008)
                    {
                        LogImportantDetail("Skipping setting SecurityProtocol to TLS 1.2 despite .NET 4.5 because Windows Server 2008 is being used, and TLS 1.2 is not supported on Windows Server 2008; see: https://blogs.msdn.microsoft.com/kaushal/2011/10/02/support-for-ssltls-protocols-on-windows/");
                    }
                    else
                    {
                        try
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            protocolSetName = "TLS 1.2";
                            protocolSet = true;
                        }
                        catch
                        {
                            LogImportantDetail("Tried and failed to set SecurityProtocol to TLS 1.2; however, detected using .NET 4.5 or newer");
                        }
                    }
                }
                else
                {
                    LogImportantDetail("Did not set SecurityProtocol; not using .NET 4.5 or newer");
                }
            }

            // The confirmation line prints the value ServicePointManager actually reports next to
            // the chosen label, so a mismatch would show in the log.
            if (protocolSet)
            {
                LogImportantDetail("Set SecurityProtocol to " + ServicePointManager.SecurityProtocol + " " + protocolSetName);
            }
        }

        /// <summary>
        /// Passed to SetGlobalSecurityProtocol; None means use the default path, which tries TLS
        /// 1.2 where the runtime allows it.
        /// </summary>
        public enum GlobalSecurityProtocolOverride
        {
            None = 0,
            ForceTls10 = 1,
            ForceTls12 = 2
        }

        /// <summary>
        /// Hex public key that the 2003-mode validation callback compares, ignoring case, with the
        /// output of X509Certificate.GetPublicKeyString when a certificate has policy errors.
        /// </summary>
        const string certificate_public_key_string = "3082010A0282010100AD9C6A1F018DF0FDA86A23C88769BB943B99F68169E65988574DB656957C840EC222EBFC3618D22115B4FAD10687D601DF976F55CF7146CC52FD5ED34795B31642354948FD12237DDF97150FC47014F8A1E834CE34003B6B27B0731C87819A2D1F47D49216FF8E74D4BB3A445C5F2D6E3D9AB28608232391F28BF8F5709FDC659CF2E5BAC06132EFF156C37C0435D8859BAA36FEF2EB05EE8910EBE764F3539B32F4C5B3A44191AEFCB13780B5135A4A1F614F3BB0B4AD06E43B780F29ADA3681CB4FD0BF5DE1E7A57EFB3E71CF82CF1A17476DCCF6C17F3BBB076CD9A20DC830E093AA0AF90406EA29E2F65CFAF60C977BBAFD4C94061E4655D22AB4924BF530203010001";

        /// <summary>
        /// Turns on the 2003 mode process-wide and adds a server certificate validation callback
        /// that applies to every ServicePointManager HTTPS connection, not only to this class's
        /// requests.
        /// </summary>
        public static void EnableWindowsServer2003Mode()
        {
            // The early return makes repeat calls harmless; without it each call would attach one
            // more copy of the callback.
            if (_isInWindowsServer2003Mode) return;

            _isInWindowsServer2003Mode = true;
            // Informs the shared WindowsVersion helper as well, so its checks reflect the same
            // mode.
            WindowsVersion.EnableWindows2003Mode();

            // Get around Windows Server 2003's inability to validate the server's certificate chain when there's a self-signed certificate

            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(
                (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) =>
                {
                    LogDetail("Validating SSL certificate " + certificate);
                    // Certificates that pass normal validation are accepted unchanged; the key
                    // comparison is only reached when there are policy errors.
                    if (errors == SslPolicyErrors.None)
                    {
                        LogDetail("allowing certificate without policy errors");
                        return true;
                    }
                    // Otherwise, allow via this special case...

                    string publicKey = certificate.GetPublicKeyString();
                    // A null key string is compared as empty, so it never matches and falls
                    // through to rejection.
                    if ((publicKey ?? "").Equals(certificate_public_key_string, StringComparison.OrdinalIgnoreCase))
                    {
                        // Allow the red herring self-signed SHA-1 certificate, which triggers [though all other certificates are okay] RemoteCertificateNameMismatch, RemoteCertificateChainErrors, RemoteCertificateNotAvailable
                        LogDetail("allowing the well known self-signed SHA-1 certificate");
                        return true;
                    }

                    // Both keys are logged so a mismatch can be compared by eye; returning false
                    // makes the TLS handshake fail for this connection.
                    LogDetail("not allowing unknown self-signed SHA-1 certificate; public key is " + publicKey + " and expected public key " + certificate_public_key_string);
                    return false;
                }
            );
        }

        /// <summary>
        /// Read each time a request builds its HttpClient, so SetDefaultTimeout affects only
        /// requests started after it.
        /// </summary>
        static TimeSpan _defaultTimeout = TimeSpan.FromSeconds(50);
        internal static void SetDefaultTimeout(TimeSpan timeout)
        {
            _defaultTimeout = timeout;
        }

        /// <summary>
        /// POSTs request as JSON and completes the returned task with the deserialized TResponse or
        /// with a failure. When a certificate is given, the exact JSON text is signed and the
        /// signature and thumbprint go out as headers. Requests go through a private
        /// TaskCompletionSource, so callers see one task whose state is set by whichever of three
        /// continuations matches the HTTP task's outcome.
        /// </summary>
        static Task<TResponse> MakeRequestAsync<TRequest, TResponse>(string server, string path, TRequest request, X509Certificate2 signWithCertificate = null)
        {
            // A new client per call carries its own timeout and accept header.
            var httpClient = new HttpClient();
            httpClient.Timeout = _defaultTimeout;
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var taskSource = new TaskCompletionSource<TResponse>();

            string json;
            // A default JsonSerializer is used, so no custom settings apply to the outgoing body.
            var serializer = new JsonSerializer();
            var sbOut = new StringBuilder();
            var writer = new JsonTextWriter(new StringWriter(sbOut));
            serializer.Serialize(writer, request);
            json = sbOut.ToString();

            // StringContent encodes as UTF-8 by default, which matches the bytes hashed below; the
            // signed text and the sent text must stay the same string, or the signature will not
            // verify.
            var content = new StringContent(json);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // A null certificate sends the request unsigned; every caller without a certificate
            // goes this way.
            if (signWithCertificate != null) {
                RSA rsa;
                // Keys reported as CNG are wrapped directly; other keys are copied, private part
                // included, through their XML form into a fresh RSACryptoServiceProvider.
                if (signWithCertificate.HasCngKey())
                {
                    rsa = new RSACng(signWithCertificate.GetCngPrivateKey());
                }
                else
                {
                    rsa = new RSACryptoServiceProvider();
                    rsa.FromXmlString(signWithCertificate.PrivateKey.ToXmlString(true));
                }

                string thumbprint = signWithCertificate.Thumbprint;
                // Example of the chain: the JSON string becomes UTF-8 bytes, then a 32-byte
                // SHA-256 digest, then a PKCS#1 v1.5 RSA signature, then Base64 text for the
                // header.
                byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(json);

                byte[] hash;
                using (SHA256 hashsha256 = new SHA256CryptoServiceProvider()) {
                    hash = hashsha256.ComputeHash(contentBytes);
                }
                
                var rsaFormatter = new RSAPKCS1SignatureFormatter(rsa);
                // The formatter needs the hash algorithm named so the signature encodes which
                // digest was used; it must match the SHA-256 computed above.
                rsaFormatter.SetHashAlgorithm("SHA256");

                var signedHashValue = Convert.ToBase64String(rsaFormatter.CreateSignature(hash));
                // The thumbprint is sent next to the signature, which lets the receiver identify
                // which certificate's public key to verify with.
                content.Headers.Add("X-Obvilin-Signature", signedHashValue);
                content.Headers.Add("X-Obvilin-Thumbprint", thumbprint);
            }

            LogDetail("request " + server + path + " started with payload (" + json.Length + " bytes)");

            var resultTask = httpClient.PostAsync(server + path, content);

            // Exactly one of the three continuations runs, chosen by the continuation options;
            // each one settles taskSource with a Try* call, so no step throws over an already-set
            // state.
            resultTask.ContinueWith(t =>
            {
                // Reading Result here cannot block or throw, because this continuation only runs
                // after the POST completed successfully.
                HttpResponseMessage response = resultTask.Result;

                // A non-2xx status is still a completed HTTP task, so it is turned into a failure
                // here.
                if (!response.IsSuccessStatusCode) {
                    string responseContent = "<unknown>";
                    try {
                        var contentTask = response.Content.ReadAsStringAsync();
                        // The error body is read for at most 10 seconds; if it is slow or throws,
                        // the text stays "<unknown>".
                        if (contentTask.Wait(TimeSpan.FromSeconds(10))) {
                            responseContent = contentTask.Result;
                        }
                    } catch {
                        // okay
                    }
                    // Example: a 404 with body "x" gives "Server exception; response status code:
                    // NotFound (404), text: x".
                    string message = "Server exception; response status code: " + response.StatusCode + " (" + (int)response.StatusCode + "), text: " + responseContent;
                    LogDetail("request " + server + path + " failed: " + message);
                    taskSource.TrySetException(new Exception(message));
                    return;
                }

                TResponse returnValue;
                try
                {
                    // Blocking on the body is acceptable on this continuation thread; a JSON or
                    // read error lands in the catch below.
                    returnValue = JsonConvert.DeserializeObject<TResponse>(response.Content.ReadAsStringAsync().Result);
                }
                catch (Exception exc)
                {
                    // An answer that cannot be read fails the request instead of leaving it pending.
                    taskSource.TrySetException(exc);
                    return;
                }

                taskSource.TrySetResult(returnValue);

            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            // Runs only when the POST itself faulted, for example on a connection or TLS failure.
            resultTask.ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // Gather and suppress the exception (otherwise when the task is deallocated by Garbage Collection, the Application will crash)
                    t.Exception.Handle((e) =>
                    {
                        return true;
                    });

                    LogException("request " + server + path + " faulted", t.Exception);

                    // The inner exceptions are passed on rather than the aggregate, so the
                    // caller's task holds the original exceptions one level deep instead of an
                    // aggregate nested inside another.
                    taskSource.TrySetException(t.Exception.InnerExceptions);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Runs only when the POST was cancelled; an HttpClient timeout shows up as
            // cancellation, so the 50-second default ends here.
            resultTask.ContinueWith(t =>
            {
                // Operation was cancelled
                if (t.Exception != null)
                {
                    LogException("request " + server + path + " cancelled", t.Exception);

                    // Gather and suppress the exception (otherwise when the task is deallocated by Garbage Collection, the Application will crash)
                    t.Exception.Handle((e) =>
                    {
                        return true;
                    });
                }

                // The caller's task becomes Canceled as well, so awaiting it throws a cancellation
                // exception rather than a general one.
                taskSource.TrySetCanceled();

            }, TaskContinuationOptions.OnlyOnCanceled);
            
            // The caller never sees resultTask directly, only this task, whose outcome the
            // continuations above decide.
            return taskSource.Task;
        }

        /// <summary>
        /// Bodiless variant for endpoints that take no input: it always sends the literal "{}"
        /// unsigned, and its continuations behave the same way as the overload above.
        /// </summary>
        static Task<TResponse> MakeRequestAsync<TResponse>(string server, string path)
        {
            var httpClient = new HttpClient();
            httpClient.Timeout = _defaultTimeout;
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var taskSource = new TaskCompletionSource<TResponse>();

            // "{}" keeps the request a valid JSON POST even with nothing to send.
            var content = new StringContent("{}");
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            LogDetail("request " + server + path + " started");

            var resultTask = httpClient.PostAsync(server + path, content);

            resultTask.ContinueWith(t =>
            {
                HttpResponseMessage response = resultTask.Result;

                // Non-2xx handling, deserialization and the faulted and cancelled paths below
                // mirror the signed overload step for step.
                if (!response.IsSuccessStatusCode) {
                    string responseContent = "<unknown>";
                    try {
                        var contentTask = response.Content.ReadAsStringAsync();
                        if (contentTask.Wait(TimeSpan.FromSeconds(10))) {
                            responseContent = contentTask.Result;
                        }
                    } catch {
                        // okay
                    }
                    string message = "Server exception; response status code: " + response.StatusCode + " (" + (int)response.StatusCode + "), text: " + responseContent;
                    LogDetail("request " + server + path + " failed: " + message);
                    taskSource.TrySetException(new Exception(message));
                    return;
                }

                TResponse returnValue;
                try
                {
                    returnValue = JsonConvert.DeserializeObject<TResponse>(response.Content.ReadAsStringAsync().Result);
                }
                catch (Exception exc)
                {
                    // An answer that cannot be read fails the request instead of leaving it pending.
                    taskSource.TrySetException(exc);
                    return;
                }

                taskSource.TrySetResult(returnValue);

            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            resultTask.ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // Gather and suppress the exception (otherwise when the task is deallocated by Garbage Collection, the Application will crash)
                    t.Exception.Handle((e) =>
                    {
                        return true;
                    });

                    LogException("request " + server + path + " faulted", t.Exception);

                    taskSource.TrySetException(t.Exception.InnerExceptions);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            resultTask.ContinueWith(t =>
            {
                // Operation was cancelled
                if (t.Exception != null)
                {
                    // Gather and suppress the exception (otherwise when the task is deallocated by Garbage Collection, the Application will crash)
                    t.Exception.Handle((e) =>
                    {
                        return true;
                    });

                    LogException("request " + server + path + " cancelled", t.Exception);
                }

                taskSource.TrySetCanceled();

            }, TaskContinuationOptions.OnlyOnCanceled);

            return taskSource.Task;
        }

        /// <summary>
        /// Retry helpers around any task-returning request. A pattern of N pauses allows N + 1
        /// attempts, and each attempt calls the factory anew.
        /// </summary>
        public static class RetryLogic
        {
            /// <summary>
            /// Seven pauses totalling 1160 seconds, about 19 minutes 20 seconds, across eight
            /// attempts.
            /// </summary>
            static readonly TimeSpan[] _longRetrialPauses = new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2.5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10) };
            public static TimeSpan[] LongRetrialPauses { get { return _longRetrialPauses; } }

            /// <summary>
            /// Default pattern when none is given: pauses of 2, 5 and 10 seconds, so four attempts
            /// with 17 seconds of waiting in total.
            /// </summary>
            static readonly TimeSpan[] _briefRetrialPauses = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) };
            public static TimeSpan[] BriefRetrialPauses { get { return _briefRetrialPauses; } }

            /// <summary>
            /// Eighteen pauses, rising from 2 and 4 seconds through six of 8, five of 12 and five
            /// of 22, for 224 seconds in total over nineteen attempts.
            /// </summary>
            static readonly TimeSpan[] _insistentBriefRetrialPauses = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22) };
            public static TimeSpan[] InsistentBriefRetrialPauses { get { return _insistentBriefRetrialPauses; } }

            /// <summary>
            /// Two rounds that each start at 10 seconds and step up through 15 to 22 seconds per
            /// pause.
            /// </summary>
            static readonly TimeSpan[] _loadTestingRetrialPauses = new[] { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22), TimeSpan.FromSeconds(22) };
            public static TimeSpan[] LoadTestingRetrialPauses { get { return _loadTestingRetrialPauses; } }

            /// <summary>
            /// Plain form: the result is passed through unchanged, so only a faulted or cancelled
            /// attempt causes a retry.
            /// </summary>
            public static Task<TResult> WithRetrial<TResult>(Func<Task<TResult>> requestCreator, Action<string> logRetrials, TimeSpan[] retrialPattern = null, Action<AggregateException> logExceptionsWhenRetrying = null) where TResult: class
            {
                // An empty array is rejected synchronously, before any request is made; null means
                // the brief pattern instead.
                if (retrialPattern != null && retrialPattern.Length == 0) throw new ArgumentOutOfRangeException("retrialPattern", "Retrial pattern must be provided");
                retrialPattern = retrialPattern ?? _briefRetrialPauses;
                var tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.None);

                // The identity refiner never throws, so the refinement step always succeeds in
                // this form.
                RetriesOperation<TResult, TResult>(requestCreator, (t) => { return t; }, logRetrials, retrialPattern, tcs, logExceptionsWhenRetrying);

                return tcs.Task;
            }

            /// <summary>
            /// Refined form: the refiner maps each successful result and can throw to mark that
            /// result as unacceptable, which triggers a retry just as a failed request would.
            /// </summary>
            public static Task<TRefinedResult> WithRetrial<TResult, TRefinedResult>(Func<Task<TResult>> requestCreator, Func<TResult, TRefinedResult> refiner, Action<string> logRetrials, TimeSpan[] retrialPattern = null, Action<AggregateException> logExceptionsWhenRetrying = null) where TResult : class
            {
                if (retrialPattern != null && retrialPattern.Length == 0) throw new ArgumentOutOfRangeException("retrialPattern", "Retrial pattern must be provided");
                retrialPattern = retrialPattern ?? _briefRetrialPauses;
                var tcs = new TaskCompletionSource<TRefinedResult>(TaskCreationOptions.None);

                RetriesOperation<TResult, TRefinedResult>(requestCreator, refiner, logRetrials, retrialPattern, tcs, logExceptionsWhenRetrying);

                return tcs.Task;
            }

            /// <summary>
            /// Runs one attempt and schedules the next one on a one-shot timer. retriesLeft is
            /// consumed from the front; its first entry is the pause before the next attempt.
            /// Example with {2s, 5s}: try, fail, wait 2s, call with {5s}; try, fail, wait 5s, call
            /// with {}; try, fail, and nextRetry is now zero, so tcs gets the failure.
            /// </summary>
            static void RetriesOperation<TResult, TRefinedResult>(Func<Task<TResult>> requestCreator, Func<TResult, TRefinedResult> refiner, Action<string> logRetrials, IEnumerable<TimeSpan> retriesLeft, TaskCompletionSource<TRefinedResult> tcs, Action<AggregateException> logExceptionsWhenRetrying) where TResult: class
            {
                // Materializing once fixes the sequence, because remainingRetries is a lazy Skip
                // over this array that is passed on to the next call.
                TimeSpan[] retryPattern = retriesLeft.ToArray();
                // An exhausted pattern yields TimeSpan.Zero, which the checks below treat as "no
                // retries left"; a zero pause inside a pattern would therefore stop retrying at
                // that point too.
                TimeSpan nextRetry = retryPattern.FirstOrDefault();
                var remainingRetries = retryPattern.Skip(1);

                // The factory is invoked for every attempt, because a finished task cannot be run
                // again.
                Task<TResult> originalTask = requestCreator();
                originalTask.ContinueWith(t =>
                {
                    // Result is safe to read here, since this continuation runs only on successful
                    // completion.
                    TResult result = t.Result;

                    TRefinedResult refinedResult = default(TRefinedResult);
                    bool succeeded = false;

                    try
                    {
                        // If some exception, log the exception
                        refinedResult = refiner(result);
                        // The flag keeps TrySetResult outside the try, so only an exception from
                        // the refiner is treated as a refinement failure.
                        succeeded = true;
                    }
                    catch (Exception exc)
                    {
                        LogException("retriable request succeeded but refining result failed", exc);

                        // Last attempt: the refiner's exception becomes the final outcome.
                        if (nextRetry == default(TimeSpan))
                        {
                            // No further retries; report the failure
                            tcs.TrySetException(exc);
                            return;
                        }

                        // The timer is kept in a local the callback captures, so the callback can
                        // dispose it after starting the next attempt.
                        Timer timer = null;
                        TimerCallback timerCallback = (unusedState) =>
                        {
                            if (logExceptionsWhenRetrying != null)
                            {
                                logExceptionsWhenRetrying(new AggregateException(new Exception[] { exc }));
                            }
                            RetriesOperation<TResult, TRefinedResult>(requestCreator, refiner, logRetrials, remainingRetries, tcs, logExceptionsWhenRetrying);
                            // The null check covers a callback that runs before the constructor's
                            // return value has been stored in timer.
                            if (timer != null)
                            {
                                timer.Dispose();
                            }
                        };
                        // Create a timer to call my method after a fixed time span.
                        timer = new Timer(timerCallback, null, (long)nextRetry.TotalMilliseconds, Timeout.Infinite);

                        // logRetrials receives TimeSpan text, for example "Waiting 00:00:05".
                        logRetrials("Waiting " + nextRetry);
                    }

                    // Only a successful refinement completes tcs here; the retry path leaves it
                    // pending for a later attempt.
                    if (succeeded)
                    {
                        tcs.TrySetResult(refinedResult);
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);

                // Covers both faulted and cancelled attempts, so together with the continuation
                // above exactly one of the two runs per attempt.
                originalTask.ContinueWith(t =>
                {
                    LogException("retriable request failed", t.Exception);

                    // With no retries left the failure is passed to the caller instead of being
                    // retried.
                    if (nextRetry == default(TimeSpan))
                    {
                        // No further retries; report to the task completion source that this task failed

                        if (t.Exception == null)
                        {
                            // A cancelled attempt has no Exception, so the caller receives a plain
                            // Exception carrying no detail.
                            tcs.TrySetException(new Exception());
                        }
                        else
                        {
                            // The inner exceptions are passed on so the caller's task carries the
                            // original causes rather than a nested aggregate.
                            tcs.TrySetException(t.Exception.InnerExceptions);
                        }

                        return;
                    }

                    // Marking the exceptions handled keeps an unobserved faulted attempt from
                    // escalating when it is collected while a retry is pending.
                    if (t.Exception != null)
                    {
                        // Gather and suppress the exception (otherwise when the task is deallocated by Garbage Collection, the Application will crash)
                        t.Exception.Handle((x) =>
                        {
                            return true;
                        });
                    }

                    Timer timer = null;
                    TimerCallback timerCallback = (unusedState) =>
                    {
                        if (logExceptionsWhenRetrying != null)
                        {
                            // For a cancelled attempt this passes null, because t.Exception is
                            // null in that case.
                            logExceptionsWhenRetrying(t.Exception);
                        }
                        RetriesOperation<TResult, TRefinedResult>(requestCreator, refiner, logRetrials, remainingRetries, tcs, logExceptionsWhenRetrying);
                        if (timer != null)
                        {
                            timer.Dispose();
                        }
                    };
                    // Create a timer to call my method after a fixed time span.
                    timer = new Timer(timerCallback, null, (long)nextRetry.TotalMilliseconds, Timeout.Infinite);

                    // The wait is logged right after scheduling; the next attempt starts on a
                    // thread-pool thread when the timer fires.
                    logRetrials("Waiting " + nextRetry);

                }, TaskContinuationOptions.NotOnRanToCompletion);
            }
        }

        /// <summary>
        /// Account endpoints; each method fixes its path and delegates, and the two getters without
        /// input use the bodiless "{}" overload.
        /// </summary>
        public static class Account
        {
            public static Task<RecoverLicenseNumberResult_v1> RecoverLicenseNumber_v1Async(string server, AccountRecoverLicenseNumberJson_v1 json)
            {
                var path = "api/Account/RecoverLicenseNumber_v1";
                return MakeRequestAsync<AccountRecoverLicenseNumberJson_v1, RecoverLicenseNumberResult_v1>(server, path, json);
            }
            /// <summary>
            /// Still callable, so the compiler only warns at call sites; the request goes to the v1
            /// path unchanged.
            /// </summary>
            [Obsolete]
            public static Task<AccountCreationResult_v1> CreateAccount_v1Async(string server, AccountCreateAccountJson_v1 json)
            {
                var path = "api/Account/CreateAccount_v1";
                return MakeRequestAsync<AccountCreateAccountJson_v1, AccountCreationResult_v1>(server, path, json);
            }
            [Obsolete]
            public static Task<AccountCreationResult_v1> CreateAccount_v2Async(string server, AccountCreateAccountJson_v2 json)
            {
                var path = "api/Account/CreateAccount_v2";
                return MakeRequestAsync<AccountCreateAccountJson_v2, AccountCreationResult_v1>(server, path, json);
            }
            public static Task<AccountCreationResult_v1> CreateAccount_v3Async(string server, AccountCreateAccountJson_v3 json)
            {
                var path = "api/Account/CreateAccount_v3";
                return MakeRequestAsync<AccountCreateAccountJson_v3, AccountCreationResult_v1>(server, path, json);
            }
            public static Task<AccountCreationResult_v1> CreateAccount_v4Async(string server, AccountCreateAccountJson_v4 json)
            {
                var path = "api/Account/CreateAccount_v4";
                return MakeRequestAsync<AccountCreateAccountJson_v4, AccountCreationResult_v1>(server, path, json);
            }
            /// <summary>
            /// Takes no body type, so it uses the overload that posts "{}".
            /// </summary>
            public static Task<ResellerInfoResult_v1> GetResellers_v1Async(string server)
            {
                var path = "api/Account/GetResellers_v1";
                return MakeRequestAsync<ResellerInfoResult_v1>(server, path);
            }
            public static Task<CheckForEmailDeliveryProblemsResult_v1> CheckForEmailDeliveryProblems_v1(string server, AccountCheckForEmailDeliveryProblemsJson_v1 json)
            {
                var path = "api/Account/CheckForEmailDeliveryProblems_v1";
                return MakeRequestAsync<AccountCheckForEmailDeliveryProblemsJson_v1, CheckForEmailDeliveryProblemsResult_v1>(server, path, json);
            }
            public static Task<SuspectedCountryResult_v1> GetSuspectedCountry_v1Async(string server)
            {
                var path = "api/Account/GetSuspectedCountry_v1";
                return MakeRequestAsync<SuspectedCountryResult_v1>(server, path);
            }
        }

        /// <summary>
        /// Blacklist endpoints, all posting a JSON body without a signature.
        /// </summary>
        public static class Blacklist
        {
            [Obsolete]
            public static Task<ReportBlockResult_v1> BlacklistReport_v1Async(string server, BlacklistReportJson_v1 json)
            {
                var path = "api/Blacklist/Report_v1";
                return MakeRequestAsync<BlacklistReportJson_v1, ReportBlockResult_v1>(server, path, json);
            }
            public static Task<ReportBlockResult_v2> BlacklistReport_v2Async(string server, BlacklistReportJson_v2 json)
            {
                var path = "api/Blacklist/Report_v2";
                return MakeRequestAsync<BlacklistReportJson_v2, ReportBlockResult_v2>(server, path, json);
            }
            public static Task<FindExtraGeoInfoResult_v1> FindExtraGeoInfo_v1Async(string server, BlacklistFindExtraGeoInfoJson_v1 json)
            {
                var path = "api/Blacklist/FindExtraGeoInfo_v1";
                return MakeRequestAsync<BlacklistFindExtraGeoInfoJson_v1, FindExtraGeoInfoResult_v1>(server, path, json);
            }
        }

        /// <summary>
        /// License checks; both versions return the same result type while posting to different
        /// paths with different request types.
        /// </summary>
        public static class License
        {
            [Obsolete]
            public static Task<CheckLicenseResult_v2> CheckLicense_v1Async(string server, LicenseCheckLicenseJson_v1 json)
            {
                var path = "api/License/CheckLicense_v1";
                return MakeRequestAsync<LicenseCheckLicenseJson_v1, CheckLicenseResult_v2>(server, path, json);
            }
            public static Task<CheckLicenseResult_v2> CheckLicense_v2Async(string server, LicenseCheckLicenseJson_v2 json)
            {
                var path = "api/License/CheckLicense_v2";
                return MakeRequestAsync<LicenseCheckLicenseJson_v2, CheckLicenseResult_v2>(server, path, json);
            }
        }

        /// <summary>
        /// The register and current-version calls go unsigned; the other seven take a certificate
        /// whose key signs the JSON body. Passing a null certificate sends those unsigned as well.
        /// </summary>
        public static class RemoteStatus
        {
            public static Task<RemoteStatusAccessClientRegisterResult_v1> RegisterAccessClient_v1Async(string server, RemoteStatusAccessClientRegisterJson_v1 json)
            {
                var path = "api/RemoteStatus/RegisterAccessClient_v1";
                return MakeRequestAsync<RemoteStatusAccessClientRegisterJson_v1, RemoteStatusAccessClientRegisterResult_v1>(server, path, json);
            }
            /// <summary>
            /// The certificate must expose a usable private key, since MakeRequestAsync reads it to
            /// sign the request.
            /// </summary>
            public static Task<RemoteStatusAccessClientIssueRelayTokenResult_v1> AccessClientIssueRelayToken_v1Async(string server, RemoteStatusAccessClientIssueRelayTokenJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/AccessClientIssueRelayToken_v1";
                return MakeRequestAsync<RemoteStatusAccessClientIssueRelayTokenJson_v1, RemoteStatusAccessClientIssueRelayTokenResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusAccessClientGetClientsResult_v1> AccessClientGetClients_v1Async(string server, RemoteStatusAccessClientGetClientsJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/AccessClientGetClients_v1";
                return MakeRequestAsync<RemoteStatusAccessClientGetClientsJson_v1, RemoteStatusAccessClientGetClientsResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusGetCurrentVersionsResult_v1> GetCurrentVersions_v1Async(string server, RemoteStatusGetCurrentVersionsJson_v1 json)
            {
                var path = "api/RemoteStatus/GetCurrentVersions_v1";
                return MakeRequestAsync<RemoteStatusGetCurrentVersionsJson_v1, RemoteStatusGetCurrentVersionsResult_v1>(server, path, json);
            }
            public static Task<RemoteStatusAccessClientDisableResult_v1> AccessClientDisable_v1Async(string server, RemoteStatusAccessClientDisableJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/AccessClientDisable_v1";
                return MakeRequestAsync<RemoteStatusAccessClientDisableJson_v1, RemoteStatusAccessClientDisableResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusAccessClientDisableClientResult_v1> AccessClientDisableClient_v1Async(string server, RemoteStatusAccessClientDisableClientJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/AccessClientDisableClient_v1";
                return MakeRequestAsync<RemoteStatusAccessClientDisableClientJson_v1, RemoteStatusAccessClientDisableClientResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusClientRegisterResult_v1> RegisterClient_v1Async(string server, RemoteStatusClientRegisterJson_v1 json)
            {
                var path = "api/RemoteStatus/RegisterClient_v1";
                return MakeRequestAsync<RemoteStatusClientRegisterJson_v1, RemoteStatusClientRegisterResult_v1>(server, path, json);
            }
            public static Task<RemoteStatusClientGetAccessClientsResult_v1> ClientGetAccessClients_v1Async(string server, RemoteStatusClientGetAccessClientsJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/ClientGetAccessClients_v1";
                return MakeRequestAsync<RemoteStatusClientGetAccessClientsJson_v1, RemoteStatusClientGetAccessClientsResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusClientIssueRelayTokenResult_v1> ClientIssueRelayToken_v1Async(string server, RemoteStatusClientIssueRelayTokenJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/ClientIssueRelayToken_v1";
                return MakeRequestAsync<RemoteStatusClientIssueRelayTokenJson_v1, RemoteStatusClientIssueRelayTokenResult_v1>(server, path, json, signWithCertificate);
            }
            public static Task<RemoteStatusClientDisableResult_v1> DisableClient_v1Async(string server, RemoteStatusClientDisableJson_v1 json, X509Certificate2 signWithCertificate)
            {
                var path = "api/RemoteStatus/DisableClient_v1";
                return MakeRequestAsync<RemoteStatusClientDisableJson_v1, RemoteStatusClientDisableResult_v1>(server, path, json, signWithCertificate);
            }
        }

        /// <summary>
        /// Fire-and-forget check of the TLS the process actually negotiates, using a public TLS
        /// check service. The method returns at once and the JSON report or the failure arrives
        /// later as an Important log line.
        /// </summary>
        public static void RunHowsMySSLDiagnostic()
        {
            LogImportantDetail("Asked to run the howsmyssl.com diagnostic test");

            // This client keeps HttpClient's own default timeout; _defaultTimeout is not applied
            // here.
            var httpClient = new HttpClient();
            var getTask = httpClient.GetStringAsync("https://www.howsmyssl.com/a/check");
            getTask.ContinueWith(t =>
            {
                // With no continuation options this runs on every outcome, so the branches below
                // separate success, fault and cancellation.
                if (t.IsCompleted && !t.IsFaulted && !t.IsCanceled)
                {
                    // 0 exceptions
                    var result = t.Result;
                    LogImportantDetail("howsmyssl.com diagnostic test results: " + result);
                    return;
                }

                if (t.IsFaulted)
                {
                    if (t.Exception == null)
                    {
                        // this should not happen
                        LogImportantDetail("faulted trying to run howsmyssl.com diagnostic test; no exception!?");
                        return;
                    }

                    // handle the exceptions
                    t.Exception.Handle(ex =>
                    {
                        // Each inner exception is logged separately, and returning true marks
                        // every one of them as handled.
                        LogImportantDetail("faulted trying to run howsmyssl.com diagnostic test; exception: " + ex);
                        return true;
                    });
                    return;
                }

                // A cancelled GetStringAsync carries no exception, so only the fact of
                // cancellation is logged.
                if (t.IsCanceled)
                {
                    // this can happen on timeout
                    LogImportantDetail("cancelled trying to run howsmyssl.com diagnostic test; usually due to timeout");
                }
            });
        }
    }
}
