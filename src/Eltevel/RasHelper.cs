using System;
using System.Linq;
using System.Net;
using DotRas;

namespace Eltevel
{
    static class RasHelper
    {
        [Flags]
        public enum RASCM
        {
            UserName = 1,
            Password = 2,
            Domain = 4
        }

        /// <summary>
        /// Returns the credentials saved for the entry, keeping only the parts that options names,
        /// or null when the phone book has no such entry.
        /// </summary>
        public static NetworkCredential GetCredentials(String phoneBookPath, String entryName, RASCM options)
        {
            RasPhoneBook phoneBook = new RasPhoneBook();
            phoneBook.Open(phoneBookPath);
            RasEntry entry = phoneBook.Entries.FirstOrDefault(e => e.Name.Equals(entryName, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return null;
            }
            NetworkCredential saved = entry.GetCredentials();
            return new NetworkCredential(
                options.HasFlag(RASCM.UserName) ? saved.UserName : null,
                options.HasFlag(RASCM.Password) ? saved.Password : null,
                options.HasFlag(RASCM.Domain) ? saved.Domain : null);
        }
    }
}
