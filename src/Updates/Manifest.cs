/*
 * Defines a build manifest: a version, an optional launcher entry and a list of files, each
 * described by SHA-256, size and chunk ids. Serialize writes the line format and Parse reads it
 * back. Parse rejects absolute paths and paths containing "..". Signing checks an ECDSA
 * P-256-style signature over raw bytes with a public key blob given as base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Blackout.Updates
{
    // One file and the ordered chunk ids needed to rebuild it.
    public sealed class ManifestEntry
    {
        public string Path;          // relative path
        public string Sha256;
        public long Size;
        /// <summary>
        /// The order of the ids is the order in which chunks are joined to rebuild the file.
        /// </summary>
        public List<string> Chunks = new List<string>();
    }

    // The description of one build. The text format is line based:
    //   blackout-manifest 1
    //   version <ver>
    //   launcher <sha256> <size> <chunk-ids comma separated>
    //   file <sha256> <size> <chunk-ids comma separated|-> <path>
    public sealed class Manifest
    {
        public string Version = "";
        public ManifestEntry Launcher;
        public List<ManifestEntry> Files = new List<ManifestEntry>();

        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes per chunk.
        /// </summary>
        public const int ChunkSize = 32 * 1024 * 1024;

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("blackout-manifest 1\n");
            sb.Append("version ").Append(Version).Append('\n');
            if (Launcher != null)
                sb.Append("launcher ").Append(Launcher.Sha256).Append(' ').Append(Launcher.Size)
                  .Append(' ').Append(string.Join(",", Launcher.Chunks)).Append('\n');
            // Files are sorted ordinally by path, so the same set of files always serializes to
            // the same text, whatever the list order.
            foreach (var f in Files.OrderBy(f => f.Path, StringComparer.Ordinal))
                sb.Append("file ").Append(f.Sha256).Append(' ').Append(f.Size).Append(' ')
                  .Append(f.Chunks.Count == 0 ? "-" : string.Join(",", f.Chunks)).Append(' ')
                  .Append(f.Path).Append('\n');
            return sb.ToString();
        }

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            var lines = text.Replace("\r", "").Split('\n');
            // The header must be exactly the first line, with no leading blank lines or trailing
            // spaces.
            if (lines.Length == 0 || lines[0] != "blackout-manifest 1")
                throw new InvalidDataException("Unknown manifest format.");
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                // 8 is the length of "version ", so the rest of the line, including any spaces,
                // becomes the version.
                if (line.StartsWith("version ")) { m.Version = line.Substring(8); continue; }
                // A limit of 5 on file lines keeps spaces inside the path. For example, "file h 10
                // - My Dir/a.txt" gives parts[4] = "My Dir/a.txt".
                var parts = line.Split(new[] { ' ' }, line.StartsWith("file ") ? 5 : 4);
                // Lines with any other keyword are still split and their size parsed before being
                // dropped, so they need at least four fields.
                var entry = new ManifestEntry
                {
                    Sha256 = parts[1],
                    Size = long.Parse(parts[2]),
                    Chunks = parts[3] == "-" ? new List<string>() : parts[3].Split(',').ToList(),
                };
                if (parts[0] == "launcher") { m.Launcher = entry; continue; }
                if (parts[0] == "file")
                {
                    entry.Path = parts[4];
                    // Any ".." substring is refused, even inside a name such as "a..b", as is any
                    // rooted path.
                    if (entry.Path.Contains("..") || Path.IsPathRooted(entry.Path))
                        throw new InvalidDataException("Unsafe path in manifest: " + entry.Path);
                    m.Files.Add(entry);
                }
            }
            return m;
        }
    }

    public static class Signing
    {
        // Verifies an ECDSA signature over the SHA-256 hash of the exact bytes.
        public static bool Verify(byte[] data, byte[] signature, string publicKeyBase64)
        {
            // Convert.FromBase64String throws on malformed base64, so a bad key string raises an
            // exception rather than returning false.
            using (var key = CngKey.Import(Convert.FromBase64String(publicKeyBase64), CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key))
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
    }
}
