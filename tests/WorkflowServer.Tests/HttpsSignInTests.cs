/*
 * Starts the server over HTTPS with a self-signed certificate made here, then gets tokens from
 * connect/token and sends them as Bearer headers. A client-credentials token must open the
 * Workflow API, while the same header and claims signed with a fresh RSA key must be refused.
 * After auth is switched on and the admin logs in through the config API, the authorization-code
 * flow must give a token that the config API accepts.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The server over HTTPS with only its own CertificateFile (a self-signed one made here): tokens of
/// its OpenIddict sign-in are accepted by the Workflow API and the config API.
/// </summary>
public class HttpsSignInTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public HttpsSignInTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task ClientCredentialsAndAdminCodeFlowTokensAreAcceptedAndAnotherKeysAreRefused()
    {
        await using var server = new TestServer("https");
        // Trimmed so that the registered redirect host and the redirect_uri sent in the code flow
        // are the same string.
        var url = server.Url.TrimEnd('/');
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from a day back to a day ahead, so the current time falls well inside the
            // window.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // TestServer's constructor has already made its temporary folder current, so the file
            // lands there and is deleted with it; the password matches CertificatePassword.
            File.WriteAllBytes("server.pfx", certificate.Export(X509ContentType.Pfx, "pfx"));
        }

        await server.StartAsync(new
        {
            Provider = "Postgres",
            _fixture.ConnectionString,
            _fixture.SchemaName,
            CertificateFile = Path.GetFullPath("server.pfx"),
            CertificatePassword = "pfx",
            OpenIddictServerSettings = new { ClientCredentials = new[] { new { ClientId = "client", ClientSecret = "secret" } }, RedirectHosts = new[] { url } }
        });

        // Any server certificate is accepted because this one is self-signed; redirects are not
        // followed, so the authorize response's Location, which carries the code, can be read.
        using var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            AllowAutoRedirect = false
        }) { BaseAddress = new Uri(server.Url) };
        // Arguments alternate key and value: Chunk(2) turns ("a","1","b","2") into a=1 and b=2, so
        // the count must be even.
        Task<HttpResponseMessage> Post(string path, params string[] form) => client.PostAsync(path,
            new FormUrlEncodedContent(form.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]))));
        async Task<string> Token(params string[] form) =>
            (string)JObject.Parse(await (await Post("connect/token", form)).Content.ReadAsStringAsync())["access_token"];
        async Task<HttpStatusCode> Get(string path, string token)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, path);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await client.SendAsync(message)).StatusCode;
        }

        var token = await Token("grant_type", "client_credentials", "client_id", "client", "client_secret", "secret");
        Assert.Equal(HttpStatusCode.OK, await Get("workflow-api/data/schemes", token));

        // The same header and claims, signed by another key.
        var parts = token.Split('.');
        using var otherKey = RSA.Create(2048);
        // A JWS signature covers the ASCII text header.payload; signing it with a key the server
        // never saw keeps the token well formed, but the signature cannot verify.
        var forged = parts[0] + "." + parts[1] + "." + Base64Url.EncodeToString(otherKey.SignData(
            Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("workflow-api/data/schemes", forged));

        await Post("configapi", "operation", "updatesecuritysettings", "data", "{\"AuthEnabled\":true,\"AdminLogin\":\"admin\",\"AdminPassword\":\"secret\"}");
        // The responses are not checked; the login cookie kept by the handler authenticates the
        // authorize request that follows.
        await Post("configapi", "operation", "login", "login", "admin", "password", "secret");
        var authorize = await client.GetAsync($"connect/authorize?client_id=client&response_type=code&scope=AdminPanel&state=s&redirect_uri={Uri.EscapeDataString(url)}");
        Assert.Equal(HttpStatusCode.Redirect, authorize.StatusCode);
        // Takes the code as the first query parameter: for ?code=abc&state=s this gives abc.
        var code = authorize.Headers.Location!.Query.Split('&')[0].Substring("?code=".Length);

        // The redirect_uri must match the one sent to authorize.
        var adminToken = await Token("grant_type", "authorization_code", "code", code, "redirect_uri", url, "client_id", "client", "client_secret", "secret");
        Assert.Equal(HttpStatusCode.OK, await Get("configapi?operation=load", adminToken));
    }
}
