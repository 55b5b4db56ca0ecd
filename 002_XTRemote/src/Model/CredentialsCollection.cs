/*
 * Holds network credentials keyed by device MAC and converts them to and from a flat serializable
 * form. Wrapper turns each entry into a MAC string with a user name and password, and AddRange
 * parses such an array back into entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using XTRemote.Core;

namespace XTRemote.Model
{
    public sealed class CredentialsCollection : ObservableDictionary<MAC, NetworkCredential>
    {
        public new NetworkCredential this[MAC index]
        {
            // A missing MAC yields null instead of throwing.
            get => ContainsKey(index) ? base[index] : default;
            set => base[index] = value;
        }

        [Serializable]
        internal sealed class Wrapper
        {
            internal string mac;
            internal string username;
            internal string password;

            internal static Wrapper[] FromCredentialsCollection(CredentialsCollection collection)
            {
                var list = new List<Wrapper>();

                foreach (KeyValuePair<MAC, NetworkCredential> kvp in collection)
                {
                    var w = new Wrapper()
                    {
                        mac = kvp.Key.ToString(),
                        username = kvp.Value.UserName ?? string.Empty,
                        password = kvp.Value.Password ?? string.Empty
                    };

                    list.Add(w);
                }

                return list.ToArray();
            }
        }

        internal void AddRange(Wrapper[] items)
        {
            for(int i = 0; i < items.Length; i++)
            {
                // Entries whose MAC string does not parse are skipped without error.
                if (MAC.TryParse(items[i].mac, out MAC mac))
                {
                    var cred = new NetworkCredential(items[i].username, items[i].password);

                    this.Add(mac, cred);
                }
            }
        }
    }
}
