// Stand-in for DotRas's phone book, written from the project's calls: reads a phone book, an INI
// file with one [entry name] section per entry holding PhoneNumber=host:port and, as this
// stand-in's credential store, UserName=, Password= and Domain=.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DotRas
{
    public class RasPhoneBook
    {
        public List<RasEntry> Entries { get; } = new List<RasEntry>();

        public void Open(String path)
        {
            RasEntry entry = null;
            foreach (String line in File.ReadAllLines(path))
            {
                String text = line.Trim();
                Int32 equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    entry = new RasEntry(text.Substring(1, text.Length - 2));
                    this.Entries.Add(entry);
                }
                else if (entry != null && equals > 0)
                {
                    entry.Values[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
                }
            }
        }
    }

    public class RasEntry
    {
        internal readonly Dictionary<String, String> Values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        internal RasEntry(String name)
        {
            this.Name = name;
        }

        public String Name { get; }

        public String PhoneNumber => this.GetValue("PhoneNumber");

        public NetworkCredential GetCredentials()
        {
            return new NetworkCredential(this.GetValue("UserName"), this.GetValue("Password"), this.GetValue("Domain"));
        }

        private String GetValue(String key)
        {
            return this.Values.TryGetValue(key, out String value) ? value : null;
        }
    }
}
