/*
 * SHA-256 helpers that return 64 lower-case hex characters, for a byte range or for a whole file
 * read through a 1 MiB buffer.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Blackout.Updates
{
    // SHA-256 helpers returning lower-case hex.
    public static class Hashing
    {
        /// <summary>
        /// Only the first `count` bytes of `data` are hashed, so a reused buffer can be partly
        /// filled.
        /// </summary>
        public static string Sha256(byte[] data, int count)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data, 0, count));
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return ToHex(sha.ComputeHash(stream));
        }

        public static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // "x2" gives two lower-case digits per byte, so a 32-byte hash becomes 64 characters.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
