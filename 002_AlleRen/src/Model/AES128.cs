/*
 * Symmetric AES helpers. The byte-array Encrypt and Decrypt take the caller's key and IV. The
 * string overloads derive both from the class's constant password and salt, and carry the
 * ciphertext as Base64 text. That derivation is repeated the same way on each call, so
 * Decrypt(string) reverses Encrypt(string) across process restarts. IV4ByteToIV16Byte and
 * RandomCreate4ByteIV let a caller make a short random value and widen it into the 16-byte IV that
 * the byte-array overloads need.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlleRen.Model
{
    public static class AES128
    {
        private const string DerivationPassword = "DERIVATION_PASSWORD_PLACEHOLDER";
        private static readonly byte[] DerivationSalt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Aes.Create defaults to CBC with PKCS7 padding, so output length is the input rounded up
        /// to the next 16-byte block, plus a full block when already aligned: 20 bytes in gives 32,
        /// and 16 gives 32. The key must be 16, 24 or 32 bytes and the IV 16.
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] iv, byte[] data)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var aes = Aes.Create())
                {
                    using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
                    {

                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(data);
                        }
                    }
                }

                // The CryptoStream is disposed before this point, which writes the final padded
                // block; ToArray still works on the MemoryStream after the CryptoStream has closed
                // it.
                return memoryStream.ToArray();
            }
        }

        public static string Encrypt(string clearText)
        {
            // UTF-16 little-endian, two bytes per character; Decrypt(string) decodes with the same
            // encoding.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            using (Aes encryptor = Aes.Create())
            {
                // 1000 PBKDF2 iterations with SHA-1. The first 32 bytes become the key and the
                // next 16 the IV, so the order of the two GetBytes calls matters.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(DerivationPassword, DerivationSalt, 1000, HashAlgorithmName.SHA1);
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static byte[] Decrypt(byte[] key, byte[] iv, byte[] data)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var memoryStreamDec = new MemoryStream(data))
                {
                    using (var aes = Aes.Create())
                    {
                        using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStreamDec, decryptor, CryptoStreamMode.Read))
                            {
                                cryptoStream.CopyTo(memoryStream);
                            }
                        }
                    }
                }

                return memoryStream.ToArray();
            }
        }

        public static string Decrypt(string cipherText)
        {
            // Only the Base64 alphabet with up to two trailing '=' passes; anything else returns
            // an empty string. A matching string can still throw FormatException from
            // FromBase64String, for instance when its length is not a multiple of four, and
            // ciphertext made with other key material can throw from the decryptor.
            if (Regex.IsMatch(cipherText, "^[a-zA-Z0-9\\+/]*={0,2}$"))
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (Aes encryptor = Aes.Create())
                {
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(DerivationPassword, DerivationSalt, 1000, HashAlgorithmName.SHA1);
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                        }
                        return Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }


        public static byte[] IV4ByteToIV16Byte(byte[] iv4)
        {
            // Repeats the four input bytes four times: {1,2,3,4} becomes
            // 1,2,3,4,1,2,3,4,1,2,3,4,1,2,3,4. Input shorter than four bytes makes Array.Copy
            // throw, and bytes past the fourth are ignored.
            byte[] iv16 = new byte[16];
            for(int i = 0; i < 4; i++)
            {
                Array.Copy(iv4, 0, iv16, i * 4, 4);
            }
            return iv16;
        }

        public static byte[] RandomCreate4ByteIV()
        {
            byte[] randomIV = new byte[4];
            RandomNumberGenerator.Fill(randomIV);

            return randomIV;
        }
    }
}
