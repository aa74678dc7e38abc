/*
 * Checks the server's password encryption: the stored bytes do not show the text, the same salt
 * reads it back, and another salt does not.
 */
using System.Security.Cryptography;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

public class CryptographyTests
{
    [Fact]
    public async Task StoredPasswordReadsBackOnlyWithTheSameSalt()
    {
        var stored = await Cryptography.EncryptAsync("ldap-secret", "salt-one");

        // Decoding the stored bytes as UTF-8 and searching for the text checks that it is not kept
        // in the clear.
        Assert.DoesNotContain("ldap-secret", System.Text.Encoding.UTF8.GetString(stored));
        Assert.Equal("ldap-secret", await Cryptography.DecryptAsync(stored, "salt-one"));
        Assert.NotEqual("ldap-secret", await ReadWithOtherSaltAsync(stored));
    }

    // Another salt gives another key: the text fails its padding check or reads as other bytes.
    private static async Task<string> ReadWithOtherSaltAsync(byte[] stored)
    {
        try
        {
            return await Cryptography.DecryptAsync(stored, "salt-two");
        }
        catch (CryptographicException)
        {
            // A padding failure counts as a wrong read, so null makes the NotEqual assert pass.
            return null;
        }
    }
}
