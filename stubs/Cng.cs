// Stand-in for Windows CNG (System.Core's CngKey and ECDsaCng), which Mono does not implement.
// It holds only what Signing.Verify calls and is compiled into Launcher.exe only where the OS is
// not Windows. It reads a CNG ECC public blob and verifies ECDSA signatures over SHA-256 with
// BouncyCastle's curve arithmetic.
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters PublicKey;
        internal int KeyLength;

        // The blob is a 4-byte magic, the 4-byte little-endian key length, then X and Y, each that
        // long and big-endian. The length names the curve.
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            int length = BitConverter.ToInt32(keyBlob, 4);
            var curve = NistNamedCurves.GetByName(length == 32 ? "P-256" : length == 48 ? "P-384" : length == 66 ? "P-521" : null);
            if (curve == null || keyBlob.Length != 8 + 2 * length)
                throw new CryptographicException("Not an ECC public blob of P-256, P-384 or P-521.");
            var point = curve.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, length), new BigInteger(1, keyBlob, 8 + length, length));
            return new CngKey { KeyLength = length, PublicKey = new ECPublicKeyParameters(point, new ECDomainParameters(curve)) };
        }

        public void Dispose() { }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        // The signature is r followed by s, each as long as the key.
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported.");
            if (signature.Length != 2 * key.KeyLength) return false;
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var signer = new ECDsaSigner();
            signer.Init(false, key.PublicKey);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, key.KeyLength), new BigInteger(1, signature, key.KeyLength, key.KeyLength));
        }

        public void Dispose() { }
    }
}
