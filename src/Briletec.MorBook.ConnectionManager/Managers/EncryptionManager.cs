/*
 * Encrypts and decrypts strings with AES-256 (Rijndael with 128-bit blocks) in ECB mode, deriving
 * the key from the SHA-256 hash of a text key. Each call builds a fresh cipher, and text travels
 * as UTF-8 bytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Briletec.MorBook.ConnectionManager.Contracts;

namespace Briletec.MorBook.ConnectionManager.Managers
{
    public class EncryptionManager : IEncryptionManager
    {
        #region instance methods

        private static readonly HashAlgorithm HashAlg = SHA256.Create();

        /// <summary>
        /// SHA-256 yields 32 bytes, matching KeySize 256; ECB takes no IV, so equal input and key
        /// always give equal output.
        /// </summary>
        private static SymmetricAlgorithm GetCipher(string key)
            => new RijndaelManaged() 
            {
                BlockSize = 128,
                KeySize = 256,
                Mode = CipherMode.ECB,
                Key = HashAlg.ComputeHash(Encoding.UTF8.GetBytes(key)),                
            };

        public byte[] EncryptValue(string value, string key)
        {
            // Empty strings are refused as well as null, so an empty password cannot be saved.
            if (String.IsNullOrEmpty(value))            
                throw new ArgumentException("Value cannot be null or an empty.", nameof(value));
            if (String.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty.", nameof(key));

            var buffer = Encoding.UTF8.GetBytes(value);

            using (var cipher = GetCipher(key))
            {
                using (var transformer = cipher.CreateEncryptor())
                {
                    // Default PKCS7 padding rounds up to whole 16-byte blocks: a 5-byte value
                    // gives 16 bytes, a 16-byte value gives 32.
                    return transformer.TransformFinalBlock(buffer, 0, buffer.Length);
                }
            }
        }

        public string DecryptValue(byte[] value, string key)
        {
            if (value == null || value.Length == 0)
                throw new ArgumentException("Value cannot be null or an empty collection.", nameof(value));
            if (String.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty.", nameof(key));

            using (var cipher = GetCipher(key))
            {
                using (var transformer = cipher.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(transformer.TransformFinalBlock(value, 0, value.Length));
                }
            }
        }

        #endregion
    }
}
