// Stand-in for the maker's helper library (ElvazoHelper), which no registry serves.
// GetLogonId gives an id of the current logon, computed from the current user's name, so that
// every process of that user finds the same manager pipe and another user gets another one.
using System;
using System.Security.Cryptography;
using System.Text;

namespace ElvazoHelper
{
    public static class LookupAccountName
    {
        public static string GetLogonId()
        {
            var account = Environment.UserDomainName + "\\" + Environment.UserName;
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(account.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }
}
