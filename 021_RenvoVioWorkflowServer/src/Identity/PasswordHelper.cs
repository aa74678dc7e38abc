/*
 * Creates random salts and salted password hashes, using SHA-1 through HashHelper.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core;

namespace RenvoVio.WorkflowServer.Identity
{
    public static class PasswordHelper
    {
        public static string GenerateSalt()
        {
            // 16 random bytes encode to a 24-character Base64 string.
            byte[] salt = new byte[16];

            RandomNumberGenerator.Create().GetBytes(salt);
            return Convert.ToBase64String(salt);
        }

        public static string GeneratePasswordHash(string password, string salt)
        {
            // Each call creates a new SHA1 instance and passes the salt string to HashHelper
            // unchanged.
            return HashHelper.GenerateStringHash(password, salt, SHA1.Create());
        }
    }
}
