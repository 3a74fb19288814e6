// Stand-in for the parts of Windows CNG (System.Core's CngKey and ECDiffieHellmanCng) that Mono lacks:
// Mono's CngKey.Create/Import throw NotImplementedException and ECDiffieHellmanCng does not exist.
// Only ephemeral ECDH P-256 keys, blob formats EccPublicBlob, and the Hash key derivation function.
// The key agreement is done with BouncyCastle. Mono's CngAlgorithm, CngKeyBlobFormat,
// CngKeyCreationParameters, CngExportPolicies and ECDiffieHellmanPublicKey are used as they are.
using System;
using BcAgreement = Org.BouncyCastle.Crypto.Agreement;
using BcGenerators = Org.BouncyCastle.Crypto.Generators;
using BcMath = Org.BouncyCastle.Math;
using BcParams = Org.BouncyCastle.Crypto.Parameters;
using BcSecurity = Org.BouncyCastle.Security;
using BcUtilities = Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    /// <summary>Key derivation functions of ECDiffieHellmanCng; only Hash is implemented here.</summary>
    public enum ECDiffieHellmanKeyDerivationFunction
    {
        Hash,
        Hmac,
        Tls
    }

    /// <summary>An ECDH P-256 key: a key pair from Create, or a public key from Import.</summary>
    public sealed class CngKey : IDisposable
    {
        // BCRYPT_ECCKEY_BLOB: ULONG magic, ULONG cbKey, then X and Y (big-endian, cbKey bytes each).
        const int EcdhPublicP256Magic = 0x314B4345; // "ECK1"
        const int P256KeySize = 32;
        const int BlobHeaderSize = 8;

        static readonly BcParams.ECDomainParameters s_p256 =
            new BcParams.ECDomainParameters(Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName("P-256"));
        static readonly BcSecurity.SecureRandom s_random = new BcSecurity.SecureRandom();

        readonly BcParams.ECPublicKeyParameters m_public;
        readonly BcParams.ECPrivateKeyParameters m_private; // null for an imported public key
        bool m_disposed;

        CngKey(BcParams.ECPublicKeyParameters pub, BcParams.ECPrivateKeyParameters priv)
        {
            m_public = pub;
            m_private = priv;
        }

        /// <summary>Makes an ephemeral key (keyName must be null); only ECDiffieHellmanP256.</summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm == null)
                throw new ArgumentNullException(nameof(algorithm));
            // Unlike the Windows CngKey.Create, which also makes persisted named keys and keys of
            // other algorithms, this stub throws for both; creationParameters is ignored, so its
            // export policy and other settings have no effect.
            if (keyName != null)
                throw new NotSupportedException("Named (persisted) CNG keys are not supported.");
            if (algorithm.Algorithm != CngAlgorithm.ECDiffieHellmanP256.Algorithm)
                throw new NotSupportedException("Only ECDiffieHellmanP256 keys are supported: " + algorithm.Algorithm);

            var generator = new BcGenerators.ECKeyPairGenerator();
            generator.Init(new BcParams.ECKeyGenerationParameters(s_p256, s_random));
            var pair = generator.GenerateKeyPair();
            return new CngKey((BcParams.ECPublicKeyParameters)pair.Public, (BcParams.ECPrivateKeyParameters)pair.Private);
        }

        /// <summary>Imports an ECDH P-256 public key from an EccPublicBlob ("ECK1", 32, X, Y).</summary>
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (keyBlob == null)
                throw new ArgumentNullException(nameof(keyBlob));
            if (format == null)
                throw new ArgumentNullException(nameof(format));
            // The Windows CngKey.Import accepts other blob formats as well; this stub accepts only
            // EccPublicBlob, and only with the P-256 magic and a key size of 32.
            if (format.Format != CngKeyBlobFormat.EccPublicBlob.Format)
                throw new NotSupportedException("Only EccPublicBlob can be imported: " + format.Format);
            if (keyBlob.Length != BlobHeaderSize + 2 * P256KeySize
                || BitConverter.ToInt32(keyBlob, 0) != EcdhPublicP256Magic
                || BitConverter.ToInt32(keyBlob, 4) != P256KeySize)
                throw new CryptographicException("The key blob is not an ECDH P-256 public key blob.");

            var x = new BcMath.BigInteger(1, keyBlob, BlobHeaderSize, P256KeySize);
            var y = new BcMath.BigInteger(1, keyBlob, BlobHeaderSize + P256KeySize, P256KeySize);
            try
            {
                var q = s_p256.Curve.CreatePoint(x, y);
                if (!q.IsValid())
                    throw new CryptographicException("The public key is not a point of the P-256 curve.");
                return new CngKey(new BcParams.ECPublicKeyParameters(q, s_p256), null);
            }
            catch (ArgumentException e)
            {
                throw new CryptographicException("The public key is not a point of the P-256 curve.", e);
            }
        }

        /// <summary>Exports the public key as an EccPublicBlob.</summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format == null)
                throw new ArgumentNullException(nameof(format));
            CheckNotDisposed();
            // The Windows CngKey.Export can also give private-key blobs when the export policy
            // allows; this stub exports only the public EccPublicBlob.
            if (format.Format != CngKeyBlobFormat.EccPublicBlob.Format)
                throw new NotSupportedException("Only EccPublicBlob can be exported: " + format.Format);

            var q = m_public.Q.Normalize();
            byte[] blob = new byte[BlobHeaderSize + 2 * P256KeySize];
            Buffer.BlockCopy(BitConverter.GetBytes(EcdhPublicP256Magic), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(P256KeySize), 0, blob, 4, 4);
            BcUtilities.BigIntegers.AsUnsignedByteArray(q.AffineXCoord.ToBigInteger(), blob, BlobHeaderSize, P256KeySize);
            BcUtilities.BigIntegers.AsUnsignedByteArray(q.AffineYCoord.ToBigInteger(), blob, BlobHeaderSize + P256KeySize, P256KeySize);
            return blob;
        }

        public void Dispose()
        {
            m_disposed = true;
        }

        internal void CheckNotDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException(nameof(CngKey));
        }

        internal BcParams.ECPublicKeyParameters PublicParameters => m_public;
        internal BcParams.ECPrivateKeyParameters PrivateParameters => m_private;
    }

    /// <summary>ECDH over a CngKey; DeriveKeyMaterial with the Hash function gives
    /// Hash(shared secret X coordinate), with nothing prepended or appended.</summary>
    public sealed class ECDiffieHellmanCng : IDisposable
    {
        const int P256KeySize = 32;

        readonly CngKey m_key;
        ECDiffieHellmanKeyDerivationFunction m_kdf = ECDiffieHellmanKeyDerivationFunction.Hash;
        CngAlgorithm m_hashAlgorithm = CngAlgorithm.Sha256;
        bool m_disposed;

        /// <summary>The object does not own the key: disposing it leaves the key usable.</summary>
        public ECDiffieHellmanCng(CngKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            key.CheckNotDisposed();
            m_key = key;
        }

        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction
        {
            get { return m_kdf; }
            set
            {
                if (value < ECDiffieHellmanKeyDerivationFunction.Hash || value > ECDiffieHellmanKeyDerivationFunction.Tls)
                    throw new ArgumentOutOfRangeException(nameof(value));
                m_kdf = value;
            }
        }

        public CngAlgorithm HashAlgorithm
        {
            get { return m_hashAlgorithm; }
            set { m_hashAlgorithm = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        /// <summary>The public key; ToByteArray gives its EccPublicBlob.</summary>
        public ECDiffieHellmanPublicKey PublicKey
        {
            get
            {
                CheckNotDisposed();
                return new CngPublicKey(m_key.Export(CngKeyBlobFormat.EccPublicBlob));
            }
        }

        public byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey)
        {
            if (otherPartyPublicKey == null)
                throw new ArgumentNullException(nameof(otherPartyPublicKey));
            CheckNotDisposed();
            otherPartyPublicKey.CheckNotDisposed();
            if (m_key.PrivateParameters == null)
                throw new CryptographicException("The key has no private part.");
            // Windows also derives key material with Hmac and Tls; here the setter accepts those
            // values, but deriving with them throws.
            if (m_kdf != ECDiffieHellmanKeyDerivationFunction.Hash)
                throw new NotSupportedException("Only the Hash key derivation function is supported.");

            var agreement = new BcAgreement.ECDHBasicAgreement();
            agreement.Init(m_key.PrivateParameters);
            byte[] secret = BcUtilities.BigIntegers.AsUnsignedByteArray(P256KeySize, agreement.CalculateAgreement(otherPartyPublicKey.PublicParameters));
            try
            {
                using (var hash = CreateHash(m_hashAlgorithm))
                    return hash.ComputeHash(secret);
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
            }
        }

        static global::System.Security.Cryptography.HashAlgorithm CreateHash(CngAlgorithm algorithm)
        {
            string name = algorithm.Algorithm;
            if (name == CngAlgorithm.Sha256.Algorithm) return SHA256.Create();
            if (name == CngAlgorithm.Sha1.Algorithm) return SHA1.Create();
            if (name == CngAlgorithm.Sha384.Algorithm) return SHA384.Create();
            if (name == CngAlgorithm.Sha512.Algorithm) return SHA512.Create();
            if (name == CngAlgorithm.MD5.Algorithm) return MD5.Create();
            throw new NotSupportedException("Unsupported hash algorithm: " + name);
        }

        public void Dispose()
        {
            m_disposed = true;
        }

        void CheckNotDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException(nameof(ECDiffieHellmanCng));
        }

        sealed class CngPublicKey : ECDiffieHellmanPublicKey
        {
            public CngPublicKey(byte[] blob) : base(blob) { }
        }
    }
}
