// A stand-in for Novell.Directory.Ldap's LdapConnection (package not served for net10.0): connect,
// bind, search (also paged), add, delete and modify, each sent through
// System.DirectoryServices.Protocols; its failures are thrown as LdapException.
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
        /// Limits of the searches sent on this connection; null sets none.
        /// </summary>
        public LdapSearchConstraints Constraints { get; set; }

        /// <summary>
        /// True once a request has gone through: the network connection is only made by the first
        /// request (the bind).
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Sets up the connection to host:port with LDAP v3; the network connection itself is made
        /// by the first request, which is the bind.
        /// </summary>
        public void Connect(string host, int port)
        {
            _connection?.Dispose();
            Connected = false;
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
            try
            {
                if (string.IsNullOrEmpty(dn))
                {
                    connection.AuthType = AuthType.Anonymous;
                    connection.Bind();
                }
                else
                {
                    connection.AuthType = AuthType.Basic;
                    connection.Bind(new NetworkCredential(dn, passwd));
                }
            }
            catch (DirectoryException ex)
            {
                throw new LdapException(ex.Message, ex);
            }

            Connected = true;
        }

        /// <summary>
        /// Null attrs returns every user attribute of each entry found.
        /// </summary>
        public IEnumerable<LdapEntry> Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
        {
            var request = CreateSearchRequest(@base, scope, filter, attrs);
            request.TypesOnly = typesOnly;
            var response = (SearchResponse)Send(request);

            var result = new List<LdapEntry>();
            foreach (SearchResultEntry entry in response.Entries)
            {
                result.Add(ToLdapEntry(entry));
            }

            return result;
        }

        /// <summary>
        /// Reads the whole result page by page (the paged results control), so directories whose
        /// server limits the entries of one response are read in full. Each entry is converted as
        /// it arrives; the list is complete before the connection is closed.
        /// </summary>
        public List<T> SearchUsingSimplePaging<T>(Func<LdapEntry, T> converter, SearchOptions options, int pageSize)
        {
            var request = CreateSearchRequest(options.SearchBase, options.Scope, options.SearchFilter, options.TargetAttributes);
            var pageControl = new PageResultRequestControl(pageSize);
            request.Controls.Add(pageControl);

            var result = new List<T>();
            while (true)
            {
                var response = (SearchResponse)Send(request);
                foreach (SearchResultEntry entry in response.Entries)
                {
                    result.Add(converter(ToLdapEntry(entry)));
                }

                // The server ends the paging with an empty cookie.
                var pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (pageResponse == null || pageResponse.Cookie == null || pageResponse.Cookie.Length == 0)
                    return result;

                pageControl.Cookie = pageResponse.Cookie;
            }
        }

        public void Add(LdapEntry entry)
        {
            var attributes = entry.GetAttributeSet()
                .Select(a => new DirectoryAttribute(a.Name, a.StringValueArray.Cast<object>().ToArray()))
                .ToArray();
            Send(new AddRequest(entry.Dn, attributes));
        }

        public void Delete(string dn)
        {
            Send(new DeleteRequest(dn));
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
            Send(new ModifyRequest(dn, modifications));
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
            Connected = false;
        }

        private ProtocolsConnection GetConnection()
        {
            return _connection ?? throw new InvalidOperationException("Connect must be called first");
        }

        private DirectoryResponse Send(DirectoryRequest request)
        {
            var connection = GetConnection();
            try
            {
                var response = connection.SendRequest(request);
                Connected = true;
                return response;
            }
            catch (DirectoryException ex)
            {
                throw new LdapException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Null or empty attrs returns every user attribute; MaxResults of the constraints is the
        /// size limit (zero: none).
        /// </summary>
        private SearchRequest CreateSearchRequest(string @base, int scope, string filter, string[] attrs)
        {
            return new SearchRequest(@base, filter, (SearchScope)scope, attrs)
            {
                SizeLimit = Constraints?.MaxResults ?? 0
            };
        }

        private static LdapEntry ToLdapEntry(SearchResultEntry entry)
        {
            var attributes = new LdapAttributeSet();
            foreach (DirectoryAttribute attribute in entry.Attributes.Values)
            {
                attributes.Add(new LdapAttribute(attribute.Name, GetStringValues(attribute)));
            }

            return new LdapEntry(entry.DistinguishedName, attributes);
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
