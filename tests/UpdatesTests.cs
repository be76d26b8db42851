/*
 * Checks the update code's hashing, the manifest's text round trip and its refusals, and signature
 * checks with a fixed P-256 key. Each test uses its own inputs, except Sha256File, which writes a
 * temp file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Blackout.Updates;
using Xunit;

namespace Blackout.Tests
{
    public class HashingTests
    {
        /// <summary>
        /// The SHA-256 of "abc", the standard test vector, in lowercase hex.
        /// </summary>
        const string AbcHash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        [Fact]
        public void Sha256_HashesOnlyTheFirstCountBytes()
        {
            // With a count of 3 only "abc" is hashed, so the result matches AbcHash.
            Assert.Equal(AbcHash, Hashing.Sha256(Encoding.ASCII.GetBytes("abc-left-over-bytes"), 3));
        }

        [Fact]
        public void Sha256File_HashesTheWholeFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            Assert.Equal(AbcHash, Hashing.Sha256File(path));
            File.Delete(path);
        }
    }

    public class ManifestTests
    {
        [Fact]
        public void SerializeThenParse_GivesBackTheBuild_AlsoFromCrlfText()
        {
            var built = new Manifest { Version = "1.4.2", Launcher = new ManifestEntry { Sha256 = "aa", Size = 10, Chunks = { "c1" } } };
            // The path has a space, so parsing must not split it there.
            built.Files.Add(new ManifestEntry { Path = "Blackout/Content/Paks/main pak.pak", Sha256 = "bb", Size = 70000000, Chunks = { "c2", "c3", "c4" } });
            // A file with no chunks and size 0 must also come back, its chunk list empty.
            built.Files.Add(new ManifestEntry { Path = "Blackout/empty.txt", Sha256 = "cc", Size = 0 });

            // Turning LF into CRLF checks the parser also accepts CRLF line ends.
            var parsed = Manifest.Parse(built.Serialize().Replace("\n", "\r\n"));

            Assert.Equal("1.4.2", parsed.Version);
            Assert.Equal("aa 10 c1", parsed.Launcher.Sha256 + " " + parsed.Launcher.Size + " " + string.Join(",", parsed.Launcher.Chunks));
            Assert.Equal(new[] { "Blackout/Content/Paks/main pak.pak bb 70000000 c2,c3,c4", "Blackout/empty.txt cc 0 " },
                parsed.Files.Select(f => f.Path + " " + f.Sha256 + " " + f.Size + " " + string.Join(",", f.Chunks)));
        }

        /// <summary>
        /// An unknown format version, a path climbing out with .., and an absolute path each must
        /// throw.
        /// </summary>
        [Theory]
        [InlineData("blackout-manifest 2\nversion 1\n")]
        [InlineData("blackout-manifest 1\nfile aa 1 - Blackout/../../evil.dll\n")]
        [InlineData("blackout-manifest 1\nfile aa 1 - /etc/evil.dll\n")]
        public void Parse_RefusesAnUnknownFormatOrAPathOutsideTheInstallFolder(string text)
        {
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(text));
        }
    }

    public class SigningTests
    {
        // A P-256 key and signature made with Python's cryptography package: the CNG ECC public
        // blob and r followed by s.
        const string PublicKey = "RUNTMSAAAAAtLUpoxHPMs+LdpaPAg7gNOeFXmizoDJWH9FEfdQM09zYJlKDC2tKIvAflnxZZwiCz/od+GMKTUBO+Nr7mYckx";
        const string Signature = "FGkcg5rQ2EYlaYjKaRT4Tr8l7DGewv01hUgQ71rtM/evtP0twg9wypx3qDnS6ojBpPToIPBJFq6Eqgzfwscoyg==";
        const string Text = "blackout-manifest 1\nversion 1.4.2\nfile ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad 3 - Blackout/abc.txt\n";

        [Fact]
        public void Verify_AcceptsTheSignedText_AndRefusesAChangedTextOrSignature()
        {
            var data = Encoding.UTF8.GetBytes(Text);
            var signature = Convert.FromBase64String(Signature);
            Assert.True(Signing.Verify(data, signature, PublicKey));

            // Flipping one bit of the text must break the signature; it is flipped back so the
            // next check changes the signature alone.
            data[25] ^= 1;
            Assert.False(Signing.Verify(data, signature, PublicKey));
            data[25] ^= 1;
            // Byte 40 lies in s, the second 32-byte half of the P-256 signature.
            signature[40] ^= 1;
            Assert.False(Signing.Verify(data, signature, PublicKey));
        }
    }
}
