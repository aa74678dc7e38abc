using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers;
using Xunit;

namespace RenvoVio.Workflow.Plugins.ActiveDirectory.Tests;

/// <summary>
/// An OpenLDAP server (slapd) started on a loopback port with its own config and database. Searches
/// of cn=reader are limited to two entries, as a server's size limit limits a large directory.
/// </summary>
public sealed class SlapdDirectory : IAsyncLifetime
{
    /// <summary>
    /// The ops member is written in another letter case than the user's own DN. The comma in
    /// "Smith, John" is escaped in the DN. ou=teams starts empty for the group creation test.
    /// </summary>
    private const string Entries = """
        dn: dc=example,dc=org
        objectClass: dcObject
        objectClass: organization
        o: Example
        dc: example

        dn: cn=reader,dc=example,dc=org
        objectClass: organizationalRole
        objectClass: simpleSecurityObject
        cn: reader
        userPassword: secret

        dn: ou=users,dc=example,dc=org
        objectClass: organizationalUnit
        ou: users

        dn: ou=roles,dc=example,dc=org
        objectClass: organizationalUnit
        ou: roles

        dn: cn=Ann Lee,ou=users,dc=example,dc=org
        objectClass: inetOrgPerson
        cn: Ann Lee
        sn: Lee

        dn: cn=Smith\, John,ou=users,dc=example,dc=org
        objectClass: inetOrgPerson
        cn: Smith, John
        sn: Smith

        dn: cn=ops,ou=roles,dc=example,dc=org
        objectClass: groupOfNames
        cn: ops
        member: cn=Ann Lee,OU=Users,DC=Example,DC=org

        dn: cn=dev,ou=roles,dc=example,dc=org
        objectClass: groupOfNames
        cn: dev
        member: cn=Ann Lee,ou=users,dc=example,dc=org

        dn: cn=qa,ou=roles,dc=example,dc=org
        objectClass: groupOfNames
        cn: qa
        member: cn=Ann Lee,ou=users,dc=example,dc=org

        dn: ou=teams,dc=example,dc=org
        objectClass: organizationalUnit
        ou: teams
        """;

    /// <summary>
    /// This folder holds the config, the LDIF and the database. DisposeAsync deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("slapd_").FullName;
    private Process _slapd;

    public int Port { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick an unused port. The listener is stopped so that slapd can bind
        // to the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Directory.CreateDirectory(Path.Combine(_folder, "db"));
        // sizelimit size.soft=2 cuts an ordinary search at two entries, while
        // size.prtotal=unlimited still lets paged searches read past it. The rootdn is not held to
        // the limit, so only binds such as cn=reader meet it.
        File.WriteAllText(Path.Combine(_folder, "slapd.conf"), $"""
            include /etc/ldap/schema/core.schema
            include /etc/ldap/schema/cosine.schema
            include /etc/ldap/schema/inetorgperson.schema
            modulepath /usr/lib/ldap
            moduleload back_mdb
            sizelimit size.soft=2 size.prtotal=unlimited
            database mdb
            suffix dc=example,dc=org
            rootdn cn=admin,dc=example,dc=org
            rootpw secret
            directory {_folder}/db
            """);
        File.WriteAllText(Path.Combine(_folder, "entries.ldif"), Entries + "\n");
        // slapadd loads the entries offline and must finish before slapd opens the same database.
        Process.Start("/usr/sbin/slapadd", new[] { "-f", _folder + "/slapd.conf", "-l", _folder + "/entries.ldif" })!.WaitForExit();
        // "-d 0" keeps slapd in the foreground, so this Process is the server and Kill stops it.
        _slapd = Process.Start("/usr/sbin/slapd", new[] { "-d", "0", "-f", _folder + "/slapd.conf", "-h", $"ldap://127.0.0.1:{Port}/" })!;
        // Polls every 100 ms for about five seconds. Once the tries run out or slapd has exited,
        // the SocketException escapes and the fixture fails.
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (i < 50 && !_slapd.HasExited) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        // Null when InitializeAsync failed before slapd started.
        _slapd?.Kill();
        _slapd?.WaitForExit();
        Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The LDAP defaults: users under ou=users, groups under ou=roles.
    /// </summary>
    public NovellMethods Methods(string bindDn = "cn=admin,dc=example,dc=org", GroupSource groups = null) =>
        new(new ActiveDirectorySource("Directory", "127.0.0.1", Port)
            .SetAuth(bindDn, "secret")
            .SetUsersSource(UsersSource.LDAPBaseDn("dc=example,dc=org"))
            .SetGroupsSource(groups ?? GroupSource.LDAPBaseDn("dc=example,dc=org")));
}

public class NovellMethodsTests : IClassFixture<SlapdDirectory>
{
    private readonly SlapdDirectory _directory;

    public NovellMethodsTests(SlapdDirectory directory) => _directory = directory;

    [Fact]
    public void UserWithACommaInTheNameIsFound()
    {
        // The name holds a comma, which is a DN separator unless it is escaped.
        var user = _directory.Methods().GetUserByName("Smith, John", "Directory");

        Assert.NotNull(user);
        Assert.Equal("Smith, John", user.Name);
    }

    [Fact]
    public void MemberWrittenInAnotherLetterCaseThanTheBaseIsInTheGroup()
    {
        // The member value differs from the user entry's DN only in letter case. It must still
        // resolve to Ann Lee.
        var group = _directory.Methods().GetGroupByName("ops", "Directory");

        Assert.Equal("Ann Lee", Assert.Single(group.Users).Name);
    }

    [Fact]
    public void GroupIsCreatedWithoutMembersWhereTheDirectoryAllowsIt()
    {
        // Teams are organizational roles, whose occupants are optional.
        var teams = new GroupSource("ou=teams,dc=example,dc=org", "(objectClass=organizationalRole)", "cn", "roleOccupant",
            new List<string> { "organizationalRole" }, null, null);
        var methods = _directory.Methods(groups: teams);

        // The member list names no existing entry. The group is still expected to exist with no
        // members.
        methods.CreateGroup("night", "Directory", new List<string> { "Nobody" });

        Assert.Empty(methods.GetGroupByName("night", "Directory").Users);
    }

    [Fact]
    public void AllGroupsAreReadPastTheServersSizeLimit()
    {
        // Binding as cn=reader applies the two-entry limit, so all three groups come back only if
        // the reading goes past it.
        var groups = _directory.Methods("cn=reader,dc=example,dc=org").GetAllGroups("Directory");

        Assert.Equal(new[] { "dev", "ops", "qa" }, groups.Select(g => g.Name).OrderBy(n => n));
    }
}
