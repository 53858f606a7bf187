/*
 * Encrypts text with AES under a key and IV fixed in the class: the text's UTF-8 bytes are
 * transformed in one final block and returned as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorlaTix.Common
{
    internal static class AESHelper
    {
        /// <summary>
        /// The 32-byte key selects AES-256 and the IV is 16 bytes; because both are fixed, equal
        /// texts give equal output.
        /// </summary>
        private static readonly byte[] _key = Encoding.UTF8.GetBytes("NorlaTix-Storage-Log-AES-256-Key");
        private static readonly byte[] _iv = Encoding.UTF8.GetBytes("NorlaTix-Log-IV!");

        /// <summary>
        /// Cifra un texto con AES.
        /// </summary>
        /// <param name="text">Texto a cifrar.</param>
        /// <returns>Texto cifrado en Base64.</returns>
        internal static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(_key, _iv))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
