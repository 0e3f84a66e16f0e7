using System;
using System.Security.Cryptography;
using System.Text;

namespace VulcanShared
{
    /// <summary>
    /// Helper class for hashing API keys before storage.
    /// SECURITY: API keys are hashed with SHA256 before database storage.
    /// </summary>
    public static class ApiKeyHasher
    {
        /// <summary>
        /// Hash an API key using SHA256 for secure storage in the database.
        /// </summary>
        /// <param name="apiKey">The raw API key to hash</param>
        /// <returns>Hex-encoded SHA256 hash of the API key</returns>
        public static string HashApiKey(string apiKey)
        {
            using (var sha256 = SHA256.Create())
            {
                // UTF-8 bytes are hashed, so the same key always yields the same hash and lookups
                // compare hashes only.
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(apiKey));
                // Lowercase hex without dashes, 64 characters; stored values must use the same
                // format to match.
                return BitConverter.ToString(bytes).Replace("-", "").ToLower();
            }
        }
    }
}
