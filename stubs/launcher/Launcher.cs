// Stand-in for the product's launcher (VaultScanLauncher.exe inside a release zip), which is
// another program: it only reports how the bootstrap started it, and exits 0.
using System;

internal static class Launcher
{
    private static int Main(string[] args)
    {
        Console.WriteLine("launcher in " + AppDomain.CurrentDomain.BaseDirectory + " args=[" + String.Join("|", args) +
                          "] VAULTSCAN_BOOTSTRAP=" + Environment.GetEnvironmentVariable("VAULTSCAN_BOOTSTRAP"));
        return 0;
    }
}
