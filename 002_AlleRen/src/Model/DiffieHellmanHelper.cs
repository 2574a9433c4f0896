/*
 * Returns a new 32-byte array on each call, filled from the cryptographic random number generator.
 */
using System.Security.Cryptography;

namespace AlleRen.Model
{
    public static class DiffieHellmanHelper
    {
        public static byte[] CreateNewPrivateSecret()
        {
            var privateKey = new byte[32];
            RandomNumberGenerator.Fill(privateKey);

            return privateKey;
        }
    }
}
