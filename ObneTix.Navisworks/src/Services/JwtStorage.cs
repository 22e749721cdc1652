/*
 * Keeps the login token in the current user's registry hive, encrypted with Windows DPAPI in
 * CurrentUser scope and stored as Base64, so only the same Windows user can read it back. SaveJwt
 * encrypts and then writes, GetJwt reads and then decrypts, and ClearJwt deletes the value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObneTix.Navisworks.Services
{
    public static class JwtStorage
    {
        const string RegistryKey = @"SOFTWARE\ObneTix\Navisworks";
        const string JwtValueName = "JWT";

        public static void SaveJwt(string jwt)
        {
            try
            {
                string encryptedJwt = Encrypt(jwt);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
                {
                    key.SetValue(JwtValueName, encryptedJwt);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static string GetJwt()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey))
                {
                    // A missing key, a missing or non-string value and an empty string all return
                    // null.
                    if (key?.GetValue(JwtValueName) is string encryptedJwt && !string.IsNullOrEmpty(encryptedJwt))
                    {
                        return Decrypt(encryptedJwt);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a value that can't be decrypted, also returns null, so
                // callers treat it as logged out.
                return null;
            }
            return null;
        }

        public static void ClearJwt()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey, true))
                {
                    // Passing false makes a missing value a no-op, and the null check skips the
                    // call when the key is missing.
                    key?.DeleteValue(JwtValueName, false);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        static string Encrypt(string clearText)
        {
            // Uses UTF-16 bytes. Decrypt must use the same encoding and reverse the steps: Base64
            // decode, unprotect, then decode the text.
            byte[] bytes = Encoding.Unicode.GetBytes(clearText);
            byte[] encoded = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encoded);
        }

        static string Decrypt(string encryptedText)
        {
            byte[] decoded = Convert.FromBase64String(encryptedText);
            byte[] bytes = ProtectedData.Unprotect(decoded, null, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
