/*
 * Computes SHA-256 and HMAC-SHA256 digests, produces URL-safe random tokens and reads the current
 * Unix time in seconds. Every hex result passes through the shared Hex helper, so digests come out
 * as uppercase hexadecimal.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BradaLor
{
    internal static class CryptoTools
    {
        public static string Sha256File(string path)
        {
            // Opens the file read-only and lets other readers share it, so a file another process
            // is only reading can still be hashed.
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(stream));
        }

        public static string Sha256Hex(byte[] value)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(value));
        }

        public static byte[] Hmac(byte[] key, string value)
        {
            using (var mac = new HMACSHA256(key))
                return mac.ComputeHash(Encoding.UTF8.GetBytes(value));
        }

        public static string HmacHex(byte[] key, string value)
        {
            return Hex(Hmac(key, value));
        }

        public static string RandomToken(int bytes)
        {
            var random = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            // Produces base64url without padding. For example, 32 bytes give 44 base64 characters
            // ending in one '=', which is trimmed to leave 43.
            return Convert.ToBase64String(random).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static long UnixTime()
        {
            // The cast truncates toward zero, so fractional seconds are dropped.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string Hex(byte[] value)
        {
            var builder = new StringBuilder(value.Length * 2);
            // Each byte becomes two uppercase digits, so a 32-byte SHA-256 digest yields 64
            // characters.
            foreach (var b in value) builder.Append(b.ToString("X2"));
            return builder.ToString();
        }
    }
}
