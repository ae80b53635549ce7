/*
 * Adapts one linked account to the relay link's contract so the relay code can identify this
 * access client, sign in with its certificate and hand incoming messages back to the account.
 * Identity values and the certificate are copied from the account once, at construction. The relay
 * token is fetched from the backend on demand, and signature-key lookups are delegated to the
 * account.
 */
using Obvilin.RemoteStatus.Client.Common;
using static Obvilin.RemoteStatus.Common.Communication.RelayLink;
using Obvilin.Common.BackendTypes;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Obvilin.RemoteStatus.Client.Communication
{
    class RelayLinkAccessClientAdapter : IContract
    {
        private LinkedObvilinAccount _linkedObvilinAccount;

        public RelayLinkAccessClientAdapter(LinkedObvilinAccount linkedObvilinAccount)
        {
            // The account is kept so that signature-key lookups can be forwarded to it later.
            _linkedObvilinAccount = linkedObvilinAccount;

            // These IDs and the certificate are read once here, so later changes on the account
            // are not seen by this adapter.
            ActualAccountID = linkedObvilinAccount.LinkedAccount.ActualAccountID;
            RemoteStatusAccountID = linkedObvilinAccount.LinkedAccount.RemoteStatusAccountID;
            NodeID = linkedObvilinAccount.LinkedAccount.AccessClientID;
            Certificate = linkedObvilinAccount.Certificate;
            // The account itself receives relay messages; no separate recipient object is created.
            MessageRecipient = linkedObvilinAccount;
        }

        public Guid ActualAccountID { get; }

        public Guid RemoteStatusAccountID { get; }

        public Guid NodeID { get; }

        public X509Certificate2 Certificate { get; }

        public string RelaySelectorServerEndpoint => Constants.RelaySelectorServerEndpoint;

        public Task<string> GetRelayTokenAsync()
        {
            // The completion source turns the backend call's continuation into a Task<string> that
            // holds only the token.
            var tcs = new TaskCompletionSource<string>();

            var request = new RemoteStatusAccessClientIssueRelayTokenJson_v1
            {
                ClientProduct = Constants.RemoteStatusConsoleProduct,
                ClientVersion = Constants.RemoteStatusConsoleVersion,
            };
            // The continuation task is discarded; callers observe the outcome only through
            // tcs.Task.
            _ = Obvilin.BackendTypes.Requests.RemoteStatus.AccessClientIssueRelayToken_v1Async(Constants.ServerEndpoint, request, Certificate).ContinueWith((t) =>
            {
                if (t.IsFaulted)
                {
                    // Passing InnerExceptions keeps the original exceptions instead of wrapping
                    // them in a second AggregateException.
                    tcs.TrySetException(t.Exception.InnerExceptions);
                    return;
                }
                if (t.IsCanceled)
                {
                    tcs.TrySetCanceled();
                    return;
                }
                // Reached only when the request neither faulted nor was cancelled, so reading
                // Result does not throw here.
                tcs.TrySetResult(t.Result.RelayToken);
            });

            return tcs.Task;
        }

        public IRelayMessageRecipient MessageRecipient { get; }

        public Task<RSACryptoServiceProvider> GetSignatureKeyAsync(Guid senderID)
        {
            return _linkedObvilinAccount.GetSignatureKeyAsync(senderID);
        }

        /// <summary>
        /// Has an empty body, so calling it has no effect.
        /// </summary>
        public void AllowTimeForStop()
        {
        }
    }
}
