/*
 * Reads users from an LDAP directory with the Novell client. Each public call opens and binds its
 * own connection through Connect, using the host, port, SSL and credential settings from LDAPConf.
 * GetUsers then runs a paged subtree search and maps each entry to a User through LdapUtil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Novell.Directory.Ldap;

namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider
{
    public class LdapDataProvider : IIdentityDataProvider
    {
        private readonly LDAPConf _config;

        public LdapDataProvider(LDAPConf config)
        {
            _config = config;
        }

        public bool TestConnection()
        {
            using (var conn = new LdapConnection())
            {
                try
                {
                    Connect(conn);
                    return conn.Connected;
                }
                catch (LdapException ex)
                {
                    // LDAP failures reach the caller as IOException, with the LDAP exception as
                    // the inner exception.
                    throw new IOException(ex.ToString(), ex);
                }
            }
        }

        public IEnumerable<User> GetUsers()
        {
            using (var conn = new LdapConnection())
            {
                Connect(conn);
                var constraints = new LdapSearchConstraints
                {
                    MaxResults = 0
                };
                conn.Constraints = constraints;
                // Scope 2 is the LDAP subtree scope, starting at the configured base DN. An empty
                // attribute list asks the server for all user attributes.
                var searchOptions = new SearchOptions(_config.DistinguishedName, 2, _config.Filter, new string[0]);
                // Results are fetched in pages of 1000 entries.
                return conn.SearchUsingSimplePaging((entry) => LdapUtil.ToUser(_config.AttributeMapping, entry), searchOptions, 1000);
            }
        }

        private void Connect(LdapConnection connection)
        {
            if (_config == null)
            {
                throw new Exception("Please, fill LDAPConf section in config.json before doing import users.");
            }
            connection.SecureSocketLayer = _config.Ssl ?? false;
            // An explicit Port overrides the standard defaults: 636 for LDAPS and 389 for plain
            // LDAP.
            var port = connection.SecureSocketLayer ? 636 : 389;
            connection.Connect(_config.Host, _config.Port ?? port);
            // In anonymous mode, the bind uses a null DN and password, even when credentials are
            // configured.
            var dn = (_config.Anonymous ?? false) ? null : _config.Dn;
            var pwd = (_config.Anonymous ?? false) ? null : _config.Pwd;
            connection.Bind(dn, pwd);
        }
    }
}
