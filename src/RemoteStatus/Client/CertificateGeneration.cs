using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Makes the self-signed certificate that identifies this console to the backend and the relay.
    /// </summary>
    internal static class CertificateGeneration
    {
        public class GeneratedCertificateBundle
        {
            public X509Certificate2 X509Cert { get; set; }
            public string Thumbprint { get; set; }
            public string PublicKey { get; set; }
        }

        /// <summary>
        /// A 2048-bit RSA key. The certificate goes through PFX so that its private key is
        /// persisted with it when added to the CurrentUser\My store, and stays exportable for
        /// signing.
        /// </summary>
        public static GeneratedCertificateBundle GenerateSelfSignedCertificate(string hostname)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + hostname, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20)))
                {
                    var cert = new X509Certificate2(ephemeral.Export(X509ContentType.Pfx), (string)null,
                        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                    return new GeneratedCertificateBundle
                    {
                        X509Cert = cert,
                        Thumbprint = cert.Thumbprint,
                        PublicKey = cert.GetPublicKeyString()
                    };
                }
            }
        }
    }
}
