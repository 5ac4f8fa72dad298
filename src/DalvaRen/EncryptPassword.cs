using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DalvaRen
{
    /// <summary>
    /// Keeps passwords encrypted for the current Windows user (DPAPI), as Base64 text, so that the
    /// instance files never hold them in plain text. Only the same user on the same machine can
    /// decrypt them.
    /// </summary>
    public static class EncryptPassword
    {
        public static string EncryptString(SecureString input)
        {
            var encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// An empty or null text gives an empty secret: a form whose password was never typed.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            if (string.IsNullOrEmpty(encryptedData))
            {
                return ToSecureString(string.Empty);
            }
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser);
            return ToSecureString(Encoding.Unicode.GetString(decrypted));
        }

        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
