/*
 * Encrypts secrets with DPAPI (ProtectedData) for the current user or the machine. Stored text is
 * "DPAPI:" followed by the Base64 of the protected bytes, so plain text is told apart.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alsarex.Shared
{
    internal static class SecretStore
    {
        private const string PREFIX = "DPAPI:";

        private static DataProtectionScope Scope(SecretScope scope)
        {
            return scope == SecretScope.LocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        public static bool IsProtected(string stored)
        {
            return stored != null && stored.StartsWith(PREFIX, StringComparison.Ordinal);
        }

        public static byte[] ProtectBytes(byte[] data, byte[] entropy, SecretScope scope)
        {
            return ProtectedData.Protect(data, entropy, Scope(scope));
        }

        public static byte[] UnprotectBytes(byte[] data, byte[] entropy, SecretScope scope)
        {
            return ProtectedData.Unprotect(data, entropy, Scope(scope));
        }

        public static string Protect(string plain, string entropy, SecretScope scope)
        {
            return PREFIX + Convert.ToBase64String(ProtectBytes(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes(entropy), scope));
        }

        /// <summary>
        /// Throws FormatException for text that is not protected, CryptographicException when it
        /// cannot be decrypted.
        /// </summary>
        public static string Unprotect(string stored, string entropy, SecretScope scope)
        {
            if (!IsProtected(stored)) throw new FormatException("not protected");
            byte[] data = Convert.FromBase64String(stored.Substring(PREFIX.Length));
            return Encoding.UTF8.GetString(UnprotectBytes(data, Encoding.UTF8.GetBytes(entropy), scope));
        }

        public static bool TryUnprotect(string stored, string entropy, SecretScope scope, out string plain, out string error)
        {
            try
            {
                plain = Unprotect(stored, entropy, scope);
                error = null;
                return true;
            }
            catch (Exception e)
            {
                plain = null;
                error = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }
    }
}
