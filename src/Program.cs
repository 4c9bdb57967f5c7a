/*
 * Entry point. With --uninstall it goes straight to uninstalling; otherwise it runs SetupForm,
 * telling it whether setup is needed, and returns the form's exit code.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace VaultScanBootstrap
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Set before any web request so release and download calls use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Contains("--uninstall"))
            {
                Installer.UninstallEntry();
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool setupNeeded = !Installer.RunningAsInstalledStub();
            var form = new SetupForm(setupNeeded, args);
            Application.Run(form);
            return form.ExitCode;
        }
    }
}
