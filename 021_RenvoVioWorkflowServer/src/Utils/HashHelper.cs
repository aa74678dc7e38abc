/*
 * Turns a string into a salted hash, returned as raw bytes or as Base64 text. The input is encoded
 * as UTF-16 (Encoding.Unicode), and the salt arrives as Base64 text. A keyed algorithm takes the
 * salt as its key, fitted to the key size it already has. Any other algorithm hashes the salt
 * bytes placed in front of the input.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RenvoVio.WorkflowServer.Utils
{
    internal class HashHelper
    {
        public static string GenerateStringHash(string stringForHashing)
        {
            // Uses a new MD5 instance and an empty salt argument, so the result is the Base64 form
            // of MD5's 16-byte digest, which is 24 characters.
            return GenerateStringHash(stringForHashing, string.Empty, MD5.Create());
        }

        public static string GenerateStringHash(string stringForHashing, string salt, HashAlgorithm hashAlgorithm)
        {
            var hash = GenerateBinaryHash(stringForHashing, salt, hashAlgorithm);
            return Convert.ToBase64String(hash);
        }

        public static byte[] GenerateBinaryHash(string stringForHashing, string salt, HashAlgorithm hashAlgorithm)
        {
            var bytes = Encoding.Unicode.GetBytes(stringForHashing);
            // The salt must be valid Base64, otherwise Convert.FromBase64String throws a
            // FormatException before any hashing.
            var saltBytes = Convert.FromBase64String(salt);
            byte[] hash;
            if (hashAlgorithm is KeyedHashAlgorithm)
            {
                var algorithm = (KeyedHashAlgorithm) hashAlgorithm;
                if (algorithm.Key.Length == saltBytes.Length)
                {
                    // keys are already same length...
                    algorithm.Key = saltBytes;
                }
                else if (algorithm.Key.Length < saltBytes.Length)
                {
                    // Key is shorter so copy bytes from start of salt
                    var rgbKey = new byte[algorithm.Key.Length];
                    // The key keeps the length of the algorithm's current key, so only the leading
                    // bytes of the salt are used.
                    Buffer.BlockCopy(saltBytes, 0, rgbKey, 0, rgbKey.Length);
                    algorithm.Key = rgbKey;
                }
                else
                {
                    // key is longer than salt so fill key with repeated salt values
                    var rgbKey = new byte[algorithm.Key.Length];
                    var offset = 0;
                    while (offset < rgbKey.Length)
                    {
                        // Example: a 64-byte key and a 24-byte salt copy 24, then 24, then 16
                        // bytes, ending with offset at 64.
                        var count = Math.Min(saltBytes.Length, rgbKey.Length - offset);
                        Buffer.BlockCopy(saltBytes, 0, rgbKey, offset, count);
                        offset += count;
                    }
                    algorithm.Key = rgbKey;
                }

                hash = algorithm.ComputeHash(bytes);
            }
            else
            {
                // The salt comes first and the input follows, so the same text with a different
                // salt gives a different digest.
                var bytesWithSalt = new byte[saltBytes.Length + bytes.Length];
                Buffer.BlockCopy(saltBytes, 0, bytesWithSalt, 0, saltBytes.Length);
                Buffer.BlockCopy(bytes, 0, bytesWithSalt, saltBytes.Length, bytes.Length);
                hash = hashAlgorithm.ComputeHash(bytesWithSalt);
            }

            return hash;
        }
    }
}
