/*
 * Creates and reads license keys. CreateLicenseKey serializes LicenseData to UTF-8 JSON and
 * encrypts it with AES under the class's fixed Base64 key and a fresh random 16-byte IV. It
 * returns Base64 of the IV followed by the ciphertext. ParseLicenseKey splits off the IV and
 * reverses the steps, returning null when any step throws.
 */
using JaldaTro;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlleRen.Tools
{
    public static class LicenseParser
    {
        public class LicenseData
        {
            public uint Serial { get; set; }
            public byte MaxMeasurePoints { get; set; }
            public bool DeviceServiceGateway { get; set; }
        }

        private const string Key = "BASE64_AES_KEY_PLACEHOLDER";

        public static string CreateLicenseKey(LicenseData license)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(Key);
                // A new IV per call means the same license data gives a different key string every
                // time. The IV is stored in the clear in front so the parser can recover it.
                aes.IV = RandomNumberGenerator.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV);

                    string json = JsonSerializer.Serialize(license);
                    byte[] data = Encoding.UTF8.GetBytes(json);

                    using (var cryptoStream = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data);
                        // Writes the final padded block before ms.ToArray reads the buffer;
                        // without it the last block would be missing from the key.
                        cryptoStream.FlushFinalBlock();

                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        public static LicenseData ParseLicenseKey(string licenseKey)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(licenseKey)))
                {
                    byte[] IV = ms.ReadByteArray(16);
                    using (var aes = Aes.Create())
                    {
                        aes.Key = Convert.FromBase64String(Key);
                        aes.IV = IV;

                        using (var cryptoStream = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (MemoryStream msOut = new MemoryStream())
                            {
                                cryptoStream.CopyTo(msOut);
                                // Default System.Text.Json settings match property names
                                // case-sensitively, so the JSON must use Serial, MaxMeasurePoints
                                // and DeviceServiceGateway as written by CreateLicenseKey.
                                return JsonSerializer.Deserialize<LicenseData>(msOut.ToArray());
                            }
                        }
                    }
                }
            }
            catch
            {
                ;
            }

            return null;
        }

    }
}
