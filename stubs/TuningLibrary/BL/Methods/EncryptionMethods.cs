// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// Decrypts what the portal sends encrypted (the blacklist): Base64 of a 16-byte IV followed by
    /// the AES-256-CBC cipher text (PKCS7) of UTF-8 text, under the library's key.
    /// </summary>
    public static class EncryptionMethods
    {
        private const string KeyText = "TuningLibrary blacklist key";

        /// <summary>
        /// The plain text, or "" for what cannot be decrypted.
        /// </summary>
        public static string DecryptString(string cipherText)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherText);
                using (Aes aes = Aes.Create())
                using (SHA256 sha = SHA256.Create())
                {
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(KeyText));
                    byte[] iv = new byte[16];
                    Array.Copy(data, iv, 16);
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured decrypting a string. Error: " + ex.Message);
                return "";
            }
        }
    }
}
