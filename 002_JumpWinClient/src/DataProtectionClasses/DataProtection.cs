using System;
using System.Text;
using System.Security.Cryptography;

namespace JumpWinClient.DataProtectionClasses
{
    public class DataProtection
    {
        // Byte array specific functions.
        public static byte[] m_entropy = Encoding.Unicode.GetBytes("Jumpcord");
        
        /// <summary>
        /// Encrypts the plaintext using System.Security.Cryptography.ProtectedData.Protect.
        /// </summary>
        /// <param name="data">The plaintext to encrypt.</param>
        /// <returns>The encrypted ciphertext.</returns>
        public static byte[] Protect(byte[] data)
        {    
            try
            {
                // CurrentUser scope means only the same Windows user can decrypt, and m_entropy
                // must match in Protect and Unprotect or stored data becomes unreadable.
                return ProtectedData.Protect(data, m_entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Null signals failure; callers of the byte overloads must check for it.
                return null;
            }
        }

        /// <summary>
        /// Decrypts the ciphertext using System.Security.Cryptography.ProtectedData.Unprotect.
        /// </summary>
        /// <param name="data">The ciphertext of what the method Protect returns.</param>
        /// <returns>The decrypted plaintext value.</returns>
        public static byte[] Unprotect(byte[] data)
        {  
            try
            {    
                // Fails on data from another user or different entropy.
                return ProtectedData.Unprotect(data, m_entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {    
                return null;
            }
        }

        // Overloaded functions for strings.

        /// <summary>
        /// Encrypts a string using ProtectedData.Protect().
        /// </summary>
        /// <param name="data">The plaintext value to encrypt.</param>
        /// <returns>A base64 encoded ciphertext.</returns>
        public static string Protect(string data)
        {
            // Encoding.Unicode (UTF-16LE) must match the decoding in Unprotect(string).
            byte[] dataBytes = Encoding.Unicode.GetBytes(data);
            dataBytes = Protect(dataBytes);

            return Convert.ToBase64String(dataBytes);
        }

        /// <summary>
        /// Decrypts a base64 encoded ciphertext.
        /// </summary>
        /// <param name="data">The text returned in the Protect method.</param>
        /// <returns>The decrypted plaintext value.</returns>
        public static string Unprotect(string data)
        {    
            byte[] dataBytes;

            try
            {
                dataBytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                // Bad base64, failed decryption and bad UTF-16 all return an empty string, so
                // failure looks the same as an empty plaintext.
                return "";
            }

            dataBytes = Unprotect(dataBytes);

            if (dataBytes == null)
            { 
                return "";
            }

            try
            {
                return Encoding.Unicode.GetString(dataBytes);
            }
            catch (DecoderFallbackException)
            {
                return "";
            }
        }
    }
}
