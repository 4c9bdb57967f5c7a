using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

// Installer reads VAULTSCAN_HOME from the process environment, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VaultScanBootstrap.Tests
{
    /// <summary>
    /// A temp folder of the test's own: VAULTSCAN_HOME points Installer at Dir/root, and a started
    /// exe gets Dir/home as HOME (Mono keeps HKCU under it).
    /// </summary>
    public abstract class Scratch : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "vaultscan-test-" + Guid.NewGuid().ToString("N"));
        protected string Home { get { return Path.Combine(Dir, "home"); } }
        protected string UninstallKeyDir { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "vaultscan"); } }
        protected static readonly string Exe = typeof(Installer).Assembly.Location;

        protected Scratch()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("VAULTSCAN_HOME", Path.Combine(Dir, "root"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VAULTSCAN_HOME", null);
            Directory.Delete(Dir, true);
        }

        protected static string Zip(string path, params string[] entries)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(entry);
            return path;
        }

        /// <summary>Starts an exe under mono as a user would; a setting given as null is removed.</summary>
        protected Process Start(string exe, Dictionary<string, string> settings, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + String.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            foreach (var s in settings ?? new Dictionary<string, string>())
                if (s.Value == null) psi.EnvironmentVariables.Remove(s.Key); else psi.EnvironmentVariables[s.Key] = s.Value;
            return Process.Start(psi);
        }

        /// <summary>Waits for a window of that name other than <paramref name="previous"/> and sends it xdotool's words.</summary>
        protected static string Answer(string title, string previous, string action)
        {
            for (int i = 0; i < 150; i++)
            {
                string id = Xdotool("search --name \"" + title + "\"").Split('\n')[0].Trim();
                if (id != "" && id != previous)
                {
                    Thread.Sleep(500);
                    Xdotool(action.Replace("ID", id));
                    return id;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("No window " + title);
        }

        private static string Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
