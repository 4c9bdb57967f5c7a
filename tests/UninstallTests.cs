/*
 * Runs the bootstrap with --uninstall against a made-up install and answers its dialogs with
 * xdotool. Declining must leave everything in place. Confirming must remove the root folder and
 * the uninstall key and exit with 0.
 */
using System.IO;
using System.Collections.Generic;
using Xunit;

namespace VaultScanBootstrap.Tests
{
    public class UninstallTests : Scratch
    {
        [Fact]
        public void UninstallAsksThenRemovesRootAndTheUninstallKey()
        {
            Directory.CreateDirectory(Installer.VersionsDir);
            File.WriteAllText(Installer.Pointer, "{\"version\": \"1.0\"}");
            Directory.CreateDirectory(UninstallKeyDir);
            File.WriteAllText(Path.Combine(UninstallKeyDir, "values.xml"), "<values></values>");
            // VAULTSCAN_HOME is pinned to the root so the started exe sees the made-up install.
            var settings = new Dictionary<string, string> { { "VAULTSCAN_HOME", Installer.Root } };

            var no = Start(Exe, settings, "--uninstall");
            // Tab then Return declines, so the pointer and the key stay.
            Answer("Uninstall torsaTia", null, "key --window ID Tab Return");
            Assert.True(no.WaitForExit(20000));
            Assert.True(File.Exists(Installer.Pointer));
            Assert.True(Directory.Exists(UninstallKeyDir));

            var yes = Start(Exe, settings, "--uninstall");
            // Return confirms, and a second window with a different id then appears and is closed
            // with Return.
            string asked = Answer("Uninstall torsaTia", null, "key --window ID Return");
            Answer("Uninstall torsaTia", asked, "key --window ID Return");
            Assert.True(yes.WaitForExit(20000));
            Assert.Equal(0, yes.ExitCode);
            // Both the root folder and the Mono registry key must be gone.
            Assert.False(Directory.Exists(Installer.Root));
            Assert.False(Directory.Exists(UninstallKeyDir));
        }
    }
}
