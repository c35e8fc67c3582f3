/*
 * Checks whether a preference field holds a password, and converts passwords to and from Base64
 * text protected with Windows DPAPI for the current user. Only that user account can restore the
 * text.
 */
using System;
using System.Linq;
using System.Text;

namespace monochrome
{
    public class PasswordOps
    {
        /// <summary>
        /// This is a case-insensitive substring test, so a field named "ServerPassword" matches.
        /// </summary>
        public static bool IsFieldPassword(string field)
        {
            return field.ToLowerInvariant().Contains("password");
        }

        public static string Store(string pwd)
        {
            try
            {
                var wrapped = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(pwd), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(wrapped);
            }
            catch
            {
            }
            // Null signals any failure, including a null pwd.
            return null;
        }

        public static string Restore(string pwdStored)
        {
            try
            {
                var unwrapped = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(pwdStored), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(unwrapped);
            }
            catch
            {
            }
            // Null when the text is not Base64 or cannot be unprotected, such as data stored under
            // another user account.
            return null;
        }
    }
}
