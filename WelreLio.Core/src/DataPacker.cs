/*
 * Turns any object into a self-checking string and back. Pack serializes the object to JSON,
 * hashes the UTF-8 bytes with a salt, and places half of the hash on each side of the Base64 text.
 * TryUnpack takes that layout apart, restores the Base64 padding, recomputes the hash over the
 * decoded bytes and deserializes only when it matches. Both directions share GetMD5String, so any
 * change to its salt or letter casing makes all earlier packed strings fail to unpack.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace WelreLio.Core
{
    /// <summary>
    /// Packs an object as JSON into a string: the first 16 characters of a salted MD5 checksum,
    /// then the Base64 encoded data (without padding), then the remaining 16 checksum characters.
    /// Unpacking verifies the checksum before deserializing.
    /// </summary>
    public sealed class DataPacker {
        /// <summary>
        /// Rejects malformed Base64 before Convert.FromBase64String, which would otherwise throw.
        /// </summary>
        static readonly Regex checkBase64 = new Regex(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$");
        /// <summary>
        /// Hashed ahead of the data bytes, so the checksum depends on both.
        /// </summary>
        static readonly byte[] SALT = Encoding.UTF8.GetBytes("REPLACE_WITH_SALT");

        public static string Pack(object obj)
        {
            var str = JsonConvert.SerializeObject(obj);
            var objectBytes = Encoding.UTF8.GetBytes(str);
            var hash = GetMD5String(objectBytes);
            var b64 = Convert.ToBase64String(objectBytes).TrimEnd('=');
            // Example: an int 1 serializes to "1", which encodes to "MQ==". That is trimmed to
            // "MQ", giving a 34-character packed string.
            return hash.Substring(0, 16) + b64 + hash.Substring(16);
        }


        public static bool TryUnpack<T>(string data, out T obj)
        {
            obj = default;
            // 32 characters are checksum alone, so a valid string must be longer. data must not be
            // null.
            if (data.Length <= 32)
                return false;

            var checksummoi = data.Substring(0, 16);
            var checksummoi2 = data.Substring(data.Length - 16);
            var checksum = checksummoi + checksummoi2;
            var base64 = data.Substring(16, data.Length - 32);
            // Restores the padding that Pack trimmed. For example, "MQ" becomes "MQ==".
            while (base64.Length % 4 != 0)
                base64 += "=";

            if (!checkBase64.IsMatch(base64))
                return false;

            var objectBytes = Convert.FromBase64String(base64);
            var hash = GetMD5String(objectBytes);

            // The comparison is ordinal, so the mixed letter casing from GetMD5String must match
            // exactly.
            if (hash != checksum)
                return false;

            var str = Encoding.UTF8.GetString(objectBytes);
            obj = JsonConvert.DeserializeObject<T>(str);

            return true;
        }


        static string GetMD5String(byte[] objectBytes)
        {
            using var md5 = MD5.Create();
            // The salt goes in as the first block and the data as the final block, so the digest
            // covers the salt followed by the data.
            md5.TransformBlock(SALT, 0, SALT.Length, null, 0);
            md5.TransformFinalBlock(objectBytes, 0, objectBytes.Length);
            var md5Hash = BitConverter.ToString(md5.Hash).Replace("-", "");

            // keep even hex digits uppercase, make odd ones lowercase
            string sb = "";
            // Produces 32 hex characters with alternating case. For example, "ABCD" becomes
            // "AbCd", while digits are unaffected.
            for (int i = 0; i < md5Hash.Length; i++)
                if (i % 2 == 0)
                    sb += md5Hash[i];
                else
                    sb += md5Hash[i].ToString().ToLower();

            return sb;
        }
    }
}
