// Stand-in for System.DirectoryServices.Protocols, whose LdapConnection.SendRequest throws NotImplementedException
// under Mono: the members SelreLia calls, on Novell.Directory.Ldap (comes with Mono).
using System.Collections;
using System.Collections.Generic;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class SearchRequest
    {
        internal string DistinguishedName;
        internal string Filter;
        internal SearchScope Scope;
        internal string[] Attributes;

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }
    }

    public class SearchResponse
    {
        public List<SearchResultEntry> Entries { get; private set; }

        internal SearchResponse()
        {
            Entries = new List<SearchResultEntry>();
        }
    }

    public class SearchResultEntry
    {
        public SearchResultAttributeCollection Attributes { get; private set; }

        internal SearchResultEntry(LdapEntry entry)
        {
            Attributes = new SearchResultAttributeCollection(entry);
        }
    }

    public class SearchResultAttributeCollection
    {
        private readonly LdapEntry entry;

        internal SearchResultAttributeCollection(LdapEntry entry)
        {
            this.entry = entry;
        }

        // null when the entry has no such attribute
        public DirectoryAttribute this[string attributeName]
        {
            get
            {
                LdapAttribute attribute = entry.getAttribute(attributeName);
                return attribute == null ? null : new DirectoryAttribute(attribute);
            }
        }
    }

    // enumerates the attribute's values as byte[]
    public class DirectoryAttribute : IEnumerable
    {
        private readonly LdapAttribute attribute;

        internal DirectoryAttribute(LdapAttribute attribute)
        {
            this.attribute = attribute;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (sbyte[] value in attribute.ByteValueArray)
            {
                yield return (byte[])(Array)value;
            }
        }
    }

    public class LdapConnection
    {
        private readonly string server;

        /// <summary>
        /// AutoBind is stored but never read here, so the search runs without any bind. The .NET
        /// class binds before the request when AutoBind is true.
        /// </summary>
        public bool AutoBind { get; set; }

        // server: host[:port], port 389 by default
        public LdapConnection(string server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each call opens and closes its own Novell connection. An error from Novell's Search or
        /// next comes out as Novell's LdapException, where the .NET class throws
        /// DirectoryOperationException.
        /// </summary>
        public SearchResponse SendRequest(SearchRequest request)
        {
            string[] hostAndPort = server.Split(':');
            Novell.Directory.Ldap.LdapConnection connection = new Novell.Directory.Ldap.LdapConnection();
            connection.Connect(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : Novell.Directory.Ldap.LdapConnection.DEFAULT_PORT);
            try
            {
                SearchResponse response = new SearchResponse();
                LdapSearchResults results = connection.Search(request.DistinguishedName, (int)request.Scope, request.Filter, request.Attributes, false);
                while (results.hasMore())
                {
                    response.Entries.Add(new SearchResultEntry(results.next()));
                }
                return response;
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }
}
