/*
 * Encrypts strings with AES using a key derived from a text password, both to protect values and
 * to check a value against its encrypted form. Encrypt emits Base64 of a 16-byte random IV
 * followed by the ciphertext, and DecryptContent reverses that layout. VerifyString and Decrypt
 * both wrap DecryptContent and differ only in how they report failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Briletec.MorBook.Api.Helpers
{
    public static class SigningHelper
    {
        public static bool VerifyString(string signedString, string encryptedString, string key)
        {
            string decryptedString;
            try
            {
                decryptedString = DecryptContent(encryptedString, key);
            }
            catch (Exception)
            {
                // Any decryption error, such as bad Base64, a wrong key or corrupted padding,
                // makes verification return false instead of throwing; the match itself is an
                // exact ordinal comparison.
                return false;
            }
            return signedString.Equals(decryptedString);
        }


        public static string Encrypt(string text, string keyString)
        {
            // Null or empty text or key yields an empty string rather than an error.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (string.IsNullOrEmpty(keyString)) return string.Empty;
            var encrypted = string.Empty;
            // Only the first 16 UTF-8 bytes of the key are used, giving AES-128; a key that
            // encodes to fewer than 16 bytes is not a valid AES key size and makes CreateEncryptor
            // throw.
            var key = Encoding.UTF8.GetBytes(keyString).Take(16).ToArray();
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Padding = PaddingMode.PKCS7;
                using var encryptor = aesAlg.CreateEncryptor(key, aesAlg.IV);
                using var msEncrypt = new MemoryStream();
                using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
                // Disposing the writer here closes the CryptoStream, which writes the final padded
                // block; reading msEncrypt before this scope ends would miss that block.
                using (var swEncrypt = new StreamWriter(csEncrypt)) swEncrypt.Write(text);
                var iv = aesAlg.IV;
                var encryptedContent = msEncrypt.ToArray();
                // Example: five ASCII characters pad to one 16-byte block, so the IV plus
                // ciphertext come to 32 bytes, or 44 Base64 characters.
                var result = new byte[iv.Length + encryptedContent.Length];
                Array.Copy(iv, 0, result, 0, iv.Length);
                Array.Copy(encryptedContent, 0, result, iv.Length, encryptedContent.Length);
                encrypted = Convert.ToBase64String(result);
            }

            return encrypted;
        }

        public static string Decrypt(string cipherText, string keyString)
        {
            try
            {
                return DecryptContent(cipherText, keyString);
            }
            catch (Exception)
            {
               // On failure the input is returned unchanged, so a value that was never encrypted
               // passes through as is.
               return cipherText;
            }
        }

        private static string DecryptContent(string cipherText, string keyString)
        {
            {
                if (string.IsNullOrEmpty(cipherText)) return string.Empty;
                if (string.IsNullOrEmpty(keyString)) return string.Empty;
                string plainText = string.Empty;
                byte[] iv = new byte[16];
                // Fewer than 16 decoded bytes make the buffer size negative and throw; both public
                // callers catch that exception.
                byte[] decryption = Convert.FromBase64String(cipherText);
                byte[] buffer = new byte[decryption.Length - iv.Length];
                Array.Copy(decryption, 0, iv, 0, iv.Length);
                Array.Copy(decryption, iv.Length, buffer, 0, buffer.Length);
                byte[] key = Encoding.UTF8.GetBytes(keyString).Take(16).ToArray();

                using (Aes aes = Aes.Create())
                {
                    // Padding matches Encrypt, and both methods rely on the same default Aes mode.
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(buffer))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader streamReader = new StreamReader(cryptoStream))
                                {
                                    plainText = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                }

                return plainText;
            }

           
        }
    }
}
