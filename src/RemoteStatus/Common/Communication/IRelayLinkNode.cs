using System;

namespace Obvilin.RemoteStatus.Common.Communication
{
    /// <summary>
    /// Another node of the account that a relay link can send to.
    /// </summary>
    public interface IRelayLinkNode
    {
        Guid NodeID { get; }

        /// <summary>
        /// Hex text of the node's RSA public key, as X509Certificate2.GetPublicKeyString() gives it.
        /// </summary>
        string PublicKey { get; }
    }
}
