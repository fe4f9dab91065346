/*
 * Builds SHA-256 fingerprints as 64 lowercase hex characters. An instance accumulates typed values
 * with BinaryWriter, and HashCode hashes every byte written so far. The static
 * GetStringRepresentation hashes a fixed prefix followed by the given JSON text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pribedex.License.Data.UsageTracker
{
    public class Hasher
    {
        private readonly MemoryStream data;
        private readonly BinaryWriter writer;

        public Hasher()
        {
            data = new MemoryStream();
            writer = new BinaryWriter(data, Encoding.UTF8);
        }

        public string HashCode => BytesToHash(data.ToArray());

        /// <summary>
        /// The fixed prefix is prepended before the UTF-8 bytes are hashed, so the result differs
        /// from a plain SHA-256 of the JSON.
        /// </summary>
        public static string GetStringRepresentation(string json)
        {
            return BytesToHash(Encoding.UTF8.GetBytes("HASH_SALT_PLACEHOLDER" + json));
        }

        private static string BytesToHash(byte[] bytes)
        {
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(bytes);
            return string.Join("", hash.Select(x => string.Format("{0:x2}", x)));
        }

        /// <summary>
        /// BinaryWriter writes a length prefix before each string, so "ab" then "c" hashes
        /// differently from "a" then "bc". A null writes nothing at all.
        /// </summary>
        internal void Hash(string value)
        {
            if (value == null) return;
            writer.Write(value);
        }

        internal void Hash(int value)
        {
            writer.Write(value);
        }

        internal void Hash(long value)
        {
            writer.Write(value);
        }
    }
}
