/*
 * Unit checks on Installer's rules, run in the test process without the bootstrap exe.
 * Ed25519.Verify must accept one valid signature and refuse a changed message, a short key and a
 * malleable s. Canonical must escape values the way the signed body does. IsNewer must refuse an
 * unparsable candidate. FetchLatest is fed bad manifests from a one-shot local HTTP server.
 * InstalledVersion must need both a readable pointer and the launcher file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VaultScanBootstrap.Tests
{
    public class RulesTests : Scratch
    {
        private static byte[] Hex(string hex)
        {
            // Reads two hex digits per byte, so an odd final digit is dropped.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        [Fact]
        public void Ed25519AcceptsTheRfc8032VectorAndNothingNearIt()
        {
            byte[] key = Hex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
            byte[] signature = Hex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da" +
                                   "085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
            byte[] message = { 0x72 };
            Assert.True(Ed25519.Verify(key, message, signature));
            // A message changed by one byte must fail.
            Assert.False(Ed25519.Verify(key, new byte[] { 0x73 }, signature));
            // A 31-byte key must be refused rather than padded.
            Assert.False(Ed25519.Verify(key.Take(31).ToArray(), message, signature));
            // s + L names the same scalar, so only the range check refuses it.
            var l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // The appended zero byte keeps BigInteger from reading the little-endian s as
            // negative.
            byte[] s = (new BigInteger(signature.Skip(32).Concat(new byte[1]).ToArray()) + l).ToByteArray();
            // Keeps R, puts in the low 32 bytes of s + L, pads with zeros in case ToByteArray gave
            // fewer bytes, and cuts to 64.
            byte[] malleable = signature.Take(32).Concat(s.Take(32)).Concat(new byte[32]).Take(64).ToArray();
            Assert.False(Ed25519.Verify(key, message, malleable));
        }

        [Fact]
        public void CanonicalEscapesLikeTheSignedBody()
        {
            var release = new Release { Url = "https://h/a\"b\\c", Product = "launcher", Sha256 = "ab", Size = 12, Version = "1.0-\u00e9" };
            Assert.Equal(@"{""download_url"":""https://h/a\""b\\c"",""product"":""launcher"",""sha256"":""ab"",""size"":12,""version"":""1.0-\u00e9""}",
                         Encoding.ASCII.GetString(Installer.Canonical(release)));
        }

        [Fact]
        public void IsNewerNeedsAParsableCandidate()
        {
            // "latest" cannot be parsed as a version, so it is never newer.
            Assert.False(Installer.IsNewer("latest", "1.0"));
            // With nothing installed, any parsable candidate counts as newer.
            Assert.True(Installer.IsNewer("0.0.1", null));
        }

        [Theory]
        [InlineData("scanner", "https://localhost/l.zip", "Release manifest is for another product")]
        [InlineData("launcher", "http://localhost/l.zip", "Release download must use HTTPS")]
        [InlineData("launcher", "https://localhost/l.zip", "Release manifest is malformed")]
        public void FetchLatestRefusesABadManifestBeforeItsSignature(string product, string url, string expected)
        {
            // Binding port 0 picks a free port, which is then released for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string api = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port, before = Environment.GetEnvironmentVariable("VAULTSCAN_API");
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(api + "/");
                listener.Start();
                // Serves exactly one request with a manifest whose signature is empty, so each
                // error must come from a check made before the signature.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("{\"product\":\"" + product + "\",\"version\":\"9.0\",\"download_url\":\"" + url +
                                                         "\",\"sha256\":\"ab\",\"size\":1,\"signature\":\"\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                Environment.SetEnvironmentVariable("VAULTSCAN_API", api);
                // VAULTSCAN_API is restored in finally because the process environment is shared
                // by all tests.
                try { Assert.Equal(expected, Assert.Throws<InvalidDataException>(() => Installer.FetchLatest(null)).Message); }
                finally { Environment.SetEnvironmentVariable("VAULTSCAN_API", before); }
            }
        }

        [Fact]
        public void InstalledVersionNeedsAGoodPointerAndTheLauncher()
        {
            Directory.CreateDirectory(Path.Combine(Installer.VersionsDir, "1.0"));
            // A truncated pointer must read as not installed instead of throwing.
            File.WriteAllText(Installer.Pointer, "{\"version\": ");
            Assert.Null(Installer.InstalledVersion());
            File.WriteAllText(Installer.Pointer, "{\"version\": \"1.0\"}");
            // A valid pointer is not enough while the version folder has no launcher file.
            Assert.Null(Installer.InstalledVersion());
            // An empty launcher file is enough, so only its presence is checked.
            File.WriteAllText(Path.Combine(Installer.VersionsDir, "1.0", Installer.LauncherExe), "");
            Assert.Equal("1.0", Installer.InstalledVersion());
        }
    }
}
