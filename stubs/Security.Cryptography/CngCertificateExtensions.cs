// Stand-in for the Security.Cryptography library (CLR Security): only the two certificate
// extension methods that Requests.cs calls, written over System.Security.Cryptography.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Cryptography.X509Certificates
{
    public static class CngCertificateExtensions
    {
        /// <summary>True when the certificate's private key is held by CNG.</summary>
        public static bool HasCngKey(this X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey && certificate.GetRSAPrivateKey() is RSACng;
        }

        /// <summary>The CNG key that holds the certificate's private key.</summary>
        public static CngKey GetCngPrivateKey(this X509Certificate2 certificate)
        {
            return ((RSACng)certificate.GetRSAPrivateKey()).Key;
        }
    }
}
