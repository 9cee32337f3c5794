/*
 * Computes a signature value over data that arrives in chunks: each chunk goes through
 * CalculateNext, and CalculateFinal takes the last chunk and returns the result. SHA256,
 * HMAC-SHA256 and the certificate variant feed an IncrementalHash, while CRC32 feeds a Crc32. The
 * certificate variant signs the SHA256 with the certificate's RSA private key when there is one,
 * and otherwise returns the bare hash. Verify depends on state that CalculateFinal leaves behind,
 * so it must run after CalculateFinal on the same object.
 */
using System;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// A signature item whose hash comes from an IncrementalHash, made on first use so that a
    /// secret content set after construction is the one used.
    /// </summary>
    abstract class IncrementalHashSignature : SignatureItem
    {
        /// <summary>
        /// Stays null until the first chunk arrives; after that, the same instance is reused for
        /// every later stream.
        /// </summary>
        private IncrementalHash m_hash;

        protected IncrementalHashSignature(string filePart, string type, string secret, byte[] secretContent)
            : base(filePart, type, secret, secretContent) { }

        protected abstract IncrementalHash CreateHash();

        internal override void CalculateNext(byte[] buffer, int offset, int count)
        {
            m_hash ??= CreateHash();
            m_hash.AppendData(buffer, offset, count);
        }

        internal override byte[] CalculateFinal(byte[] buffer, int offset, int count)
        {
            CalculateNext(buffer, offset, count);
            // GetHashAndReset clears the state after finishing, so the same object can hash
            // another stream straight away.
            return m_hash.GetHashAndReset();
        }
    }

    class SHA256Signature : IncrementalHashSignature
    {
        public SHA256Signature(string filePart, string secret, byte[] secretContent) : base(filePart, "SHA256", secret, secretContent) { }

        protected override IncrementalHash CreateHash() => IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }

    class HMACSHA256Signature : IncrementalHashSignature
    {
        public HMACSHA256Signature(string filePart, string secret, byte[] secretContent) : base(filePart, "HMACSHA256", secret, secretContent) { }

        /// <summary>
        /// The HMAC key is taken from SecretContent only when the hash is first made, at the first
        /// CalculateNext.
        /// </summary>
        protected override IncrementalHash CreateHash() => IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, SecretContent);
    }

    class CRC32Signature : SignatureItem
    {
        private readonly Crc32 m_crc = new Crc32();

        public CRC32Signature(string filePart, string secret, byte[] secretContent) : base(filePart, "CRC32", secret, secretContent) { }

        internal override void CalculateNext(byte[] buffer, int offset, int count) => m_crc.Append(new ReadOnlySpan<byte>(buffer, offset, count));

        internal override byte[] CalculateFinal(byte[] buffer, int offset, int count)
        {
            CalculateNext(buffer, offset, count);
            // Gives the 4-byte CRC and resets the checksum for the next stream.
            return m_crc.GetHashAndReset();
        }
    }

    /// <summary>
    /// The SHA256 hash signed with the RSA key of the certificate in the secret content: signing
    /// needs its private key, verifying its public key.
    /// </summary>
    class CertificateSignature : IncrementalHashSignature
    {
        private byte[] m_lastHash;

        public CertificateSignature(string filePart, string secret, byte[] secretContent) : base(filePart, "Certificate", secret, secretContent) { }

        protected override IncrementalHash CreateHash() => IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        internal override byte[] CalculateFinal(byte[] buffer, int offset, int count)
        {
            // Kept so that Verify can check the stored Value against the hash of the most recent
            // run.
            m_lastHash = base.CalculateFinal(buffer, offset, count);
            using var certificate = LoadCertificate();
            using var key = certificate.HasPrivateKey ? certificate.GetRSAPrivateKey() : null;
            // If the certificate has no RSA private key, the result is the 32-byte hash itself,
            // not a signature.
            return key?.SignHash(m_lastHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ?? m_lastHash;
        }

        /// <summary>
        /// A PKCS#12 blob is loaded with no password; any other content is read as a single
        /// certificate.
        /// </summary>
        private X509Certificate2 LoadCertificate() => X509Certificate2.GetCertContentType(SecretContent) == X509ContentType.Pkcs12
            ? X509CertificateLoader.LoadPkcs12(SecretContent, null) : X509CertificateLoader.LoadCertificate(SecretContent);

        internal override bool Verify(byte[] hash)
        {
            // Returns false until CalculateFinal has run, since there is no hash to verify
            // against; apart from the null check, the hash argument plays no part.
            if (hash == null || Value == null || m_lastHash == null) return false;
            using var certificate = LoadCertificate();
            using var key = certificate.GetRSAPublicKey();
            // A certificate without an RSA public key gives a null key, so verification returns
            // false.
            return key != null && key.VerifyHash(m_lastHash, Value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
