/*
 * Reads users from an LDAP directory through the Novell client, using an LDAPConf for connection,
 * bind and search settings. Each public method opens its own connection through Connect.
 * TestConnection reports whether the connection succeeded. GetUsers runs a paged subtree search
 * from DistinguishedName with Filter and turns each entry into a User through LdapUtil.ToUser.
 */
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.IO;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    public class LdapDataProvider : IIdentityDataProvider
    {
        private readonly LDAPConf _config;

        public LdapDataProvider(LDAPConf config)
        {
            _config = config;
        }

        /// <summary>
        /// LdapException is rethrown as IOException carrying the full exception text. Other
        /// exceptions, including the one Connect throws for a missing config, pass through
        /// unchanged.
        /// </summary>
        public bool TestConnection()
        {
            using (var connection = new LdapConnection())
            {
                try
                {
                    Connect(connection);
                    return connection.Connected;
                }
                catch (LdapException e)
                {
                    throw new IOException(e.ToString(), e);
                }
            }
        }

        public IEnumerable<User> GetUsers()
        {
            using (var connection = new LdapConnection())
            {
                Connect(connection);
                var searchConstraints = new LdapSearchConstraints {MaxResults = 0};
                connection.Constraints = searchConstraints;
                // An empty attribute list asks the server for all user attributes, which ToUser
                // needs in order to find every mapped name.
                var strOptions = new SearchOptions(_config.DistinguishedName, LdapConnection.ScopeSub, _config.Filter, new string[0]);
                // Pages of 1000 entries each.
                return connection.SearchUsingSimplePaging(entry => LdapUtil.ToUser(_config.AttributeMapping, entry), strOptions, 1000);
            }
        }

        /// <summary>
        /// With Ssl true and Port unset, the connection uses DefaultSslPort. With Ssl unset or
        /// false and Port unset, it uses DefaultPort. An explicit Port always wins.
        /// </summary>
        private void Connect(LdapConnection connection)
        {
            if (_config == null)
                throw new Exception("Please, fill LDAPConf section in config.json before doing import users.");
            
            connection.SecureSocketLayer = _config.Ssl ?? false;
            var port = (connection.SecureSocketLayer) ? LdapConnection.DefaultSslPort : LdapConnection.DefaultPort;
            connection.Connect(_config.Host, _config.Port ?? port);
            // In anonymous mode the connection binds with a null DN and password, and the
            // configured Dn and Pwd are ignored.
            var dn = (_config.Anonymous ?? false) ? null : _config.Dn;
            var pwd = (_config.Anonymous ?? false) ? null : _config.Pwd;
            connection.Bind(dn, pwd);
        }
    }
}
