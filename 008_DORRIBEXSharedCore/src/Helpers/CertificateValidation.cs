using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class CertificateValidation
    {
        /// <summary>
        /// Loads the bundled root from the embedded resource (the instrument's by default; the amplifier's
        /// pings name theirs) and builds a chain object that accepts
        /// it as an extra store, skipping revocation and allowing an unknown authority.
        /// </summary>
        public static (X509Certificate2, X509Chain) GetWebXiCertificateChain(string resourceName = "DORRIBEX.Shared.Core.webxi_root.pem")
        {
            var currentAssembly = typeof(CertificateValidation).Assembly;
            byte[] certificate;
            using (var certStream = currentAssembly.GetManifestResourceStream(resourceName))
            {
                certificate = new byte[certStream?.Length ?? 0];
                int _ = certStream?.Read(certificate, 0, certificate.Length) ?? 0;
            }
            // Without an embedded bundled root, only certificates that the system trusts pass.
            var localCertificate = certificate.Length > 0 ? X509CertificateLoader.LoadCertificate(certificate) : null;
            var localChain =new X509Chain();
            if (localCertificate != null) localChain.ChainPolicy.ExtraStore.Add(localCertificate);
            // Needed because the bundled root is not in the system trust store; the thumbprint
            // check in the callback stands in for that trust.
            localChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            localChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            return (localCertificate, localChain);
        }
        public static bool CertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors errors, X509Chain localChain, X509Certificate2 localCertificate)
        {
            // Return if certificate is the same
            if (errors == SslPolicyErrors.None) return true;

            //  Remote certificate did not match -> check that certificate chain 
            bool isCertificateAndChainValid;
            // The shared chain object is not safe for concurrent builds, so callbacks from
            // parallel connections are serialized here.
            lock (localChain)
            {
                isCertificateAndChainValid = localChain.Build(new X509Certificate2(cert)) &&
                                             localChain.ChainElements[^1].Certificate.Thumbprint == localCertificate?.Thumbprint;
                // Reset clears the built elements so the next call starts from an empty chain.
                localChain.Reset();
            }
            return isCertificateAndChainValid;
        }
    }
}
