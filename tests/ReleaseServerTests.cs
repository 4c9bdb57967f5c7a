/*
 * Runs the built bootstrap under mono as a separate process against the release server named in
 * the environment, then checks its files, registry values and output. NotPortable removes
 * VAULTSCAN_HOME so the bootstrap installs under HOME instead of the test root. These tests cover
 * a first install, an update, a portable run and a bad signature that waits for the user. Download
 * is also checked against a wrong hash and a short size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VaultScanBootstrap.Tests
{
    /// <summary>Against the stand-in release server that stubs/serve starts and names in the environment.</summary>
    public class ReleaseServerTests : Scratch
    {
        /// <summary>
        /// A folder of release zips that the server offers. A test adds a zip to it to make a newer
        /// release appear.
        /// </summary>
        private static readonly string Releases = Environment.GetEnvironmentVariable("VAULTSCAN_RELEASES");
        private static readonly Dictionary<string, string> NotPortable = new Dictionary<string, string> { { "VAULTSCAN_HOME", null } };
        /// <summary>
        /// With VAULTSCAN_HOME removed, this is where the bootstrap installs under the test's HOME.
        /// </summary>
        private string Installed { get { return Path.Combine(Home, ".local", "share", "VaultScan"); } }

        private string Run(string exe, Dictionary<string, string> settings, params string[] args)
        {
            using (var p = Start(exe, settings, args))
            {
                // Read to the end: the launcher started by the bootstrap writes to the same output.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Polls up to 300 times 100 ms, about 30 seconds, then asserts once more so a timeout
        /// fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void FirstInstallCopiesTheStubInstallsRegistersAndStartsTheLauncher()
        {
            // "two three" is one argument, and the launcher joins its arguments with "|", so
            // "one|two three" shows the quoting survived both hops.
            string output = Run(Exe, NotPortable, "one", "two three");
            // The bootstrap copies itself into the install folder under the launcher's exe name,
            // and the launcher gets that path in VAULTSCAN_BOOTSTRAP.
            string stub = Path.Combine(Installed, Installer.LauncherExe);
            Assert.True(File.Exists(stub));
            Assert.True(File.Exists(Path.Combine(Installed, "Launcher", "app", "versions", "1.2.0", Installer.LauncherExe)));
            Assert.Contains("\"version\": \"1.2.0\"", File.ReadAllText(Path.Combine(Installed, "Launcher", "app", "current.json")));
            // Mono keeps the uninstall key as values.xml, where DisplayVersion must match the
            // installed release.
            Assert.Matches("name=\"DisplayVersion\"\\s+type=\"string\">1.2.0<", File.ReadAllText(Path.Combine(UninstallKeyDir, "values.xml")));
            Assert.Contains("args=[one|two three] VAULTSCAN_BOOTSTRAP=" + stub, output);
        }

        [Fact]
        public void LaterRunInstallsANewerReleaseOrStartsTheInstalledOne()
        {
            Run(Exe, NotPortable);
            string stub = Path.Combine(Installed, Installer.LauncherExe), newer = Path.Combine(Releases, "launcher-1.3.0.zip");
            // A copy of the 1.2.0 zip named 1.3.0 makes the server offer 1.3.0.
            File.Copy(Path.Combine(Releases, "launcher-1.2.0.zip"), newer);
            // The launcher prints its BaseDirectory, so "versions/1.3.0/" shows the update was
            // installed and started. The copy is deleted in finally so other tests see only 1.2.0.
            try { Assert.Contains("versions/1.3.0/ args=[]", Run(stub, NotPortable)); }
            finally { File.Delete(newer); }
            // With the API on an unreachable port, the update check fails and the bootstrap must
            // still start the installed 1.3.0.
            var unreachable = new Dictionary<string, string> { { "VAULTSCAN_HOME", null }, { "VAULTSCAN_API", "https://localhost:1/api/v1" } };
            Assert.Contains("versions/1.3.0/ args=[]", Run(stub, unreachable));
        }

        [Fact]
        public void PortableInstallStaysInItsFolderWithoutRegistryEntries()
        {
            // Null settings keep Scratch's VAULTSCAN_HOME, so this run is portable and starts the
            // launcher through Installer.StubPath.
            Assert.Contains("args=[] VAULTSCAN_BOOTSTRAP=" + Installer.StubPath, Run(Exe, null));
            Assert.Equal("1.2.0", Installer.InstalledVersion());
            Assert.False(Directory.Exists(Path.Combine(Home, ".mono", "registry")));
        }

        [Fact]
        public void ABadSignatureInstallsNothingAndWaitsForRetryOrClose()
        {
            string log = Path.Combine(Installer.Root, "Launcher", "logs", "bootstrap.log");
            // Counts "Update check failed" lines in the log, giving zero before the log exists.
            Func<int> failures = () => File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("Update check failed")) : 0;
            // With VAULTSCAN_RELEASE_KEY removed, the release check ends in "Release signature is
            // invalid".
            using (var p = Start(Exe, new Dictionary<string, string> { { "VAULTSCAN_RELEASE_KEY", null } }))
            {
                WaitFor(() => failures() == 1);
                Assert.Contains("Release signature is invalid", File.ReadAllText(log));
                // After the failure the process stays alive, waiting on the window "torsaTia".
                Assert.False(p.HasExited);
                Answer("torsaTia", null, "mousemove --window ID 282 152 click 1");
                // The first click leads to a second check, which fails again and logs a second
                // line.
                WaitFor(() => failures() == 2);
                Answer("torsaTia", null, "mousemove --window ID 386 152 click 1");
                // The second click ends the process with exit code 1.
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(1, p.ExitCode);
            }
            Assert.False(Directory.Exists(Installer.VersionsDir));
        }

        [Fact]
        public void DownloadRefusesAWrongHashOrAShortSizeAndLeavesNoPart()
        {
            var release = Installer.FetchLatest(null);
            string sha = release.Sha256;
            // An all-zero hash cannot match, so Download must throw.
            release.Sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => Installer.Download(release, (received, total) => { }));
            release.Sha256 = sha;
            // A size one byte short must also be refused.
            release.Size -= 1;
            Assert.Throws<InvalidDataException>(() => Installer.Download(release, (received, total) => { }));
            // Neither failure may leave a partial file in DownloadsDir.
            Assert.Empty(Directory.GetFiles(Installer.DownloadsDir));
        }
    }
}
