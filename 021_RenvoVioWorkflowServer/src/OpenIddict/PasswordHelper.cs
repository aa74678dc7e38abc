/*
 * Creates a random 16-byte salt from the system cryptographic generator, returned as 24 Base64
 * characters. Hashes a password with a given salt through HashHelper.GenerateStringHash, using a
 * new SHA-1 instance on each call.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RenvoVio.WorkflowServer.Utils;

// ReSharper disable CheckNamespace
namespace RenvoVio.WorkflowServer.OpenIddict
// ReSharper restore CheckNamespace
{
    public static class PasswordHelper
    {
        public static string GenerateSalt()
        {
            byte[] saltBytes = new byte[16];

            RandomNumberGenerator
                .Create()
                .GetBytes(saltBytes);

            return Convert.ToBase64String(saltBytes);
        }

        public static string GeneratePasswordHash(string password, string salt)
        {
            return HashHelper.GenerateStringHash(password, salt, SHA1.Create());
        }
    }
}
