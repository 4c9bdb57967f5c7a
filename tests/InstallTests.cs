/*
 * Tests for Installer's file handling, each in its own temp root. A bad archive must leave the
 * current version and pointer untouched. A good one switches the pointer, deletes the archive and
 * prunes old version folders. Download must reuse an archive that already matches, and CopyNewer
 * must replace the stub only with a newer file version.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace VaultScanBootstrap.Tests
{
    public class InstallTests : Scratch
    {
        [Fact]
        public void InstallRefusesAnArchiveWithoutTheLauncher()
        {
            Directory.CreateDirectory(Installer.AppDir);
            // The pointer names 1.0 first, so the test can later prove a failed install left it
            // unchanged.
            File.WriteAllText(Installer.Pointer, "{\"version\": \"1.0\"}");
            // The archive holds only README.txt and lacks Installer.LauncherExe, which Install
            // must refuse.
            string archive = Zip(Path.Combine(Dir, "bad.zip"), "README.txt");
            Assert.Throws<InvalidDataException>(() => Installer.Install(archive, new Release { Version = "2.0" }));
            // A refused archive must not leave a half-made version folder behind.
            Assert.False(Directory.Exists(Path.Combine(Installer.VersionsDir, "2.0")));
            Assert.Equal("{\"version\": \"1.0\"}", File.ReadAllText(Installer.Pointer));
        }

        [Fact]
        public void InstallSwitchesThePointerAndKeepsTheTwoHighestVersions()
        {
            // ".2.5" and "notes" are names that are not versions, and pruning must leave them
            // alone.
            foreach (string name in new[] { "3.0", "2.0", "1.0", ".2.5", "notes" })
                Directory.CreateDirectory(Path.Combine(Installer.VersionsDir, name));
            string archive = Zip(Path.Combine(Dir, "good.zip"), Installer.LauncherExe);
            // Installing 0.5 keeps it as current plus the two highest others, 3.0 and 2.0, so 1.0
            // is removed even though it is higher than 0.5.
            Installer.Install(archive, new Release { Version = "0.5" });
            Assert.Equal("0.5", Installer.InstalledVersion());
            // Install deletes the archive once it has been unpacked.
            Assert.False(File.Exists(archive));
            // Ordinal sorting puts ".2.5" first, which gives a fixed expected order.
            Assert.Equal(new[] { ".2.5", "0.5", "2.0", "3.0", "notes" },
                         Directory.GetDirectories(Installer.VersionsDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void DownloadReusesAVerifiedArchiveWithoutARequest()
        {
            Directory.CreateDirectory(Installer.DownloadsDir);
            // The file name launcher-1.0.zip in DownloadsDir is where Download looks for an
            // archive it may reuse.
            string archive = Zip(Path.Combine(Installer.DownloadsDir, "launcher-1.0.zip"), Installer.LauncherExe);
            string sha;
            using (var hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(archive))).Replace("-", "").ToLowerInvariant();
            // Port 1 on localhost cannot serve the file, so getting the path back proves no
            // request was made.
            var release = new Release { Version = "1.0", Url = "https://localhost:1/never", Size = new FileInfo(archive).Length, Sha256 = sha };
            Assert.Equal(archive, Installer.Download(release, (received, total) => { }));
        }

        [Fact]
        public void CopyNewerReplacesOnlyAnOlderStub()
        {
            // The test assembly has file version 1.0.0.0, the bootstrap 1.0.1.0.
            string older = typeof(InstallTests).Assembly.Location;
            Directory.CreateDirectory(Installer.Root);
            File.Copy(older, Installer.StubPath);
            // The stub is older, so it is moved aside to ".old" and replaced.
            Installer.CopyNewer(Exe, Installer.StubPath);
            Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(Installer.StubPath));
            Assert.Equal(File.ReadAllBytes(older), File.ReadAllBytes(Installer.StubPath + ".old"));
            Installer.RemoveLeftovers();
            Assert.False(File.Exists(Installer.StubPath + ".old"));
            // Copying the older file over the newer stub must change nothing.
            Installer.CopyNewer(older, Installer.StubPath);
            Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(Installer.StubPath));
        }
    }
}
