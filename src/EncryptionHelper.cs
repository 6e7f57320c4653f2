/*
 * Encrypts and decrypts bytes with the Windows data protection API at machine scope, optionally
 * with caller-supplied entropy. The string methods add a UTF-8 and Base64 layer so ciphertext can
 * be kept as text.
 */
using System;
using System.Security;
using System.Text;
using System.Security.Cryptography;

namespace WebexPlugin
{
    public class EncryptionHelper
    {
        /// <summary>
        /// Decryption needs the same entropy used for encryption, or Unprotect fails; null means
        /// none.
        /// </summary>
        private byte[] entropy;

        public EncryptionHelper(byte[] Entropy = null)
        {
            entropy = Entropy;
        }

        public byte[] Encrypt(byte[] data)
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Protect(data, entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
            catch (Exception e)
            {
                // Only the underlying exception's message is kept.
                throw new EncryptionException("Error encrypting:" + e.Message);
            }
        }
        public string EncryptString(string data)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(data)));
        }

        public byte[] Decrypt(byte[] data)
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Unprotect(data, entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
            catch (Exception e)
            {
                throw new DecryptionException("Error decrypting:" + e.Message);
            }
        }
        public string DecryptString(string data)
        {
            // Invalid Base64 throws FormatException here, outside Decrypt's wrapping.
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(data)));
        }
    }
}
