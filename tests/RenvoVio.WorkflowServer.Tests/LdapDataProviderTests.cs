using System.IO;
using System.Net;
using System.Net.Sockets;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests
{
    public class LdapDataProviderTests
    {
        /// <summary>
        /// The admin panel's "test LDAP settings" gets an IOException carrying the library's error
        /// when no directory answers.
        /// </summary>
        [Fact]
        public void TestConnectionToAClosedPortThrowsIOException()
        {
            // A port that was free a moment ago: nothing listens on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var config = LDAPConf.Default();
            config.Host = "localhost";
            config.Port = port;
            config.Dn = "cn=admin,dc=example,dc=org";
            config.Pwd = "secret";

            Assert.Throws<IOException>(() => new LdapDataProvider(config).TestConnection());
        }
    }
}
