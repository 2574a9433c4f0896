// Stand-in for Rebex.Security.Cryptography.Curve25519 (paid library): X25519 key agreement (RFC 7748) handed on to
// BouncyCastle.Cryptography. Only the members the converter calls.
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;

namespace Rebex.Security.Cryptography
{
    public class Curve25519
    {
        private X25519PrivateKeyParameters _privateKey;

        private Curve25519()
        {
        }

        /// <summary>
        /// Only the X25519 key exchange ("curve25519-sha256", as the converter asks for it) is offered.
        /// </summary>
        public static Curve25519 Create(string algorithm)
        {
            if (algorithm == null || !algorithm.StartsWith("curve25519", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Algorithm '{algorithm}' is not supported");
            }
            return new Curve25519();
        }

        public void FromPrivateKey(byte[] privateKey)
        {
            _privateKey = new X25519PrivateKeyParameters(privateKey, 0);
        }

        public byte[] GetPublicKey() => _privateKey.GeneratePublicKey().GetEncoded();

        /// <summary>
        /// The raw 32-byte X25519 shared secret with the other side's public key.
        /// </summary>
        public byte[] GetSharedSecret(byte[] otherPublicKey)
        {
            var agreement = new X25519Agreement();
            agreement.Init(_privateKey);
            var secret = new byte[agreement.AgreementSize];
            agreement.CalculateAgreement(new X25519PublicKeyParameters(otherPublicKey, 0), secret, 0);
            return secret;
        }
    }
}
