using BrariNia.Models;
using System;
using System.Security.Cryptography;

namespace BrariNia.Services
{
    public static class EncryptionService
    {
        /// <summary>
        /// A new AES key and IV, both as Base64, for a Flow instance's local encryption.
        /// </summary>
        public static Encryption Generate()
        {
            using var aes = Aes.Create();
            return new Encryption(Convert.ToBase64String(aes.Key), Convert.ToBase64String(aes.IV));
        }
    }
}
