// A stand-in for Novell.Directory.Ldap's LdapConnection (package not served for net10.0): connect,
// bind, search, add, delete and modify, each sent through System.DirectoryServices.Protocols.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using ProtocolsConnection = System.DirectoryServices.Protocols.LdapConnection;

namespace Novell.Directory.Ldap
{
    public class LdapConnection : IDisposable
    {
        // Same number as the LDAP protocol's whole-subtree scope.
        public const int ScopeSub = 2;

        private ProtocolsConnection _connection;

        /// <summary>
        /// Use ldaps; read by Connect.
        /// </summary>
        public bool SecureSocketLayer { get; set; }

        /// <summary>
        /// Sets up the connection to host:port with LDAP v3; the network connection itself is made
        /// by the first request, which is the bind.
        /// </summary>
        public void Connect(string host, int port)
        {
            _connection?.Dispose();
            _connection = new ProtocolsConnection(new LdapDirectoryIdentifier(host, port));
            _connection.SessionOptions.ProtocolVersion = 3;
            _connection.SessionOptions.SecureSocketLayer = SecureSocketLayer;
        }

        /// <summary>
        /// A simple bind; a null or empty dn binds anonymously.
        /// </summary>
        public void Bind(string dn, string passwd)
        {
            var connection = GetConnection();
            if (string.IsNullOrEmpty(dn))
            {
                connection.AuthType = AuthType.Anonymous;
                connection.Bind();
                return;
            }

            connection.AuthType = AuthType.Basic;
            connection.Bind(new NetworkCredential(dn, passwd));
        }

        /// <summary>
        /// Null attrs returns every user attribute of each entry found.
        /// </summary>
        public IEnumerable<LdapEntry> Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
        {
            var request = new SearchRequest(@base, filter, (SearchScope)scope, attrs) { TypesOnly = typesOnly };
            var response = (SearchResponse)GetConnection().SendRequest(request);

            var result = new List<LdapEntry>();
            foreach (SearchResultEntry entry in response.Entries)
            {
                var attributes = new LdapAttributeSet();
                foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                {
                    attributes.Add(new LdapAttribute(attribute.Name, GetStringValues(attribute)));
                }

                result.Add(new LdapEntry(entry.DistinguishedName, attributes));
            }

            return result;
        }

        public void Add(LdapEntry entry)
        {
            var attributes = entry.GetAttributeSet()
                .Select(a => new DirectoryAttribute(a.Name, a.StringValueArray.Cast<object>().ToArray()))
                .ToArray();
            GetConnection().SendRequest(new AddRequest(entry.Dn, attributes));
        }

        public void Delete(string dn)
        {
            GetConnection().SendRequest(new DeleteRequest(dn));
        }

        public void Modify(string dn, LdapModification[] mods)
        {
            var modifications = mods.Select(m =>
            {
                var modification = new DirectoryAttributeModification
                {
                    Name = m.Attribute.Name,
                    Operation = (DirectoryAttributeOperation)m.Op
                };
                foreach (var value in m.Attribute.StringValueArray)
                {
                    modification.Add(value);
                }

                return modification;
            }).ToArray();
            GetConnection().SendRequest(new ModifyRequest(dn, modifications));
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private ProtocolsConnection GetConnection()
        {
            return _connection ?? throw new InvalidOperationException("Connect must be called first");
        }

        /// <summary>
        /// Values that are not valid UTF-8 (binary attributes) come back as bytes and are decoded
        /// with replacement characters.
        /// </summary>
        private static string[] GetStringValues(DirectoryAttribute attribute)
        {
            var values = new string[attribute.Count];
            for (var i = 0; i < attribute.Count; i++)
            {
                values[i] = attribute[i] as string ?? Encoding.UTF8.GetString((byte[])attribute[i]);
            }

            return values;
        }
    }
}
