using System.Security.Cryptography;
using System.Text;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Encrypts secrets kept in global parameters (e.g. the LDAP password) with AES. The key is
    /// derived from the Salt of config.json, so text encrypted on one server is read back only where
    /// the same Salt is configured.
    /// </summary>
    public static class Cryptography
    {
        private const int KeySize = 32;
        private const int Iterations = 10000;

        /// <summary>
        /// Returns a fresh IV followed by the cipher text (LDAPConf.PwdEncrypted keeps these bytes).
        /// Null or empty text gives null.
        /// </summary>
        public static async Task<byte[]> EncryptAsync(string plainText, string salt)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using var aes = Aes.Create();
            aes.Key = GetKey(salt);
            aes.GenerateIV();

            await using var result = new MemoryStream();
            await result.WriteAsync(aes.IV).ConfigureAwait(false);
            await using (var cryptoStream = new CryptoStream(result, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
            {
                await cryptoStream.WriteAsync(Encoding.UTF8.GetBytes(plainText)).ConfigureAwait(false);
            }

            return result.ToArray();
        }

        /// <summary>
        /// The inverse of EncryptAsync. With another Salt the text does not read back: most often the
        /// padding check throws CryptographicException.
        /// </summary>
        public static async Task<string> DecryptAsync(byte[] data, string salt)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            using var aes = Aes.Create();
            aes.Key = GetKey(salt);
            var iv = new byte[aes.BlockSize / 8];
            if (data.Length <= iv.Length)
            {
                throw new CryptographicException("The encrypted text is too short.");
            }

            Array.Copy(data, iv, iv.Length);
            aes.IV = iv;

            await using var source = new MemoryStream(data, iv.Length, data.Length - iv.Length);
            await using var cryptoStream = new CryptoStream(source, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var reader = new StreamReader(cryptoStream, Encoding.UTF8);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        private static byte[] GetKey(string salt)
        {
            var secret = Encoding.UTF8.GetBytes(salt ?? string.Empty);
            return Rfc2898DeriveBytes.Pbkdf2(secret, SHA256.HashData(secret), Iterations, HashAlgorithmName.SHA256, KeySize);
        }
    }
}
