/*
 * Installs and updates a per-user launcher. FetchLatest asks the release API for the newest stable
 * launcher and accepts it only after field checks and an Ed25519 signature check over a canonical
 * JSON rendering. Download streams the archive into a .part file while hashing it and capping its
 * size, and Install extracts it into versions/<version>, atomically repoints current.json and
 * prunes old versions. All paths hang off Root; setting VAULTSCAN_HOME moves Root and switches to
 * portable mode, which skips shortcuts and registry entries. The rest copies the running
 * executable into place as the stub, manages shortcuts, the Add/Remove Programs entry and
 * uninstall, and starts the installed launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VaultScanBootstrap
{
    /// <summary>
    /// Release fields taken from the manifest; Required is false when update_required is absent.
    /// </summary>
    internal sealed class Release
    {
        public string Product;
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
        public bool Required;
    }

    internal static class Installer
    {
        public const string LauncherExe = "VaultScanLauncher.exe";
        /// <summary>
        /// Start sets this environment variable to StubPath in every child process it launches.
        /// </summary>
        public const string BootstrapEnv = "VAULTSCAN_BOOTSTRAP";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VaultScan";
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Shortcuts with these names are replaced by MigrateShortcuts and deleted by Uninstall.
        /// </summary>
        public static readonly string[] OldShortcutNames = { "VaultScan.lnk", "RM-Scanner.lnk" };
        public const string ShortcutName = "torsaTia.lnk";

        /// <summary>
        /// An empty VAULTSCAN_HOME counts as unset, so Root falls back to
        /// LocalApplicationData\VaultScan.
        /// </summary>
        public static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("VAULTSCAN_HOME");
                if (!String.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VaultScan");
            }
        }

        /// <summary>
        /// True exactly when Root comes from VAULTSCAN_HOME, because both use the same emptiness
        /// test.
        /// </summary>
        public static bool Portable { get { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("VAULTSCAN_HOME")); } }
        public static string StubPath { get { return Path.Combine(Root, LauncherExe); } }
        /// <summary>
        /// Layout under Root\Launcher\app: one folder per version in versions and the current.json
        /// pointer naming the active one.
        /// </summary>
        public static string AppDir { get { return Path.Combine(Root, "Launcher", "app"); } }
        public static string VersionsDir { get { return Path.Combine(AppDir, "versions"); } }
        public static string Pointer { get { return Path.Combine(AppDir, "current.json"); } }
        public static string DownloadsDir { get { return Path.Combine(Root, "Launcher", "downloads"); } }

        /// <summary>
        /// Returns the pointer's version only if it parses and that version folder holds the
        /// launcher exe. A missing file, bad JSON or missing key all give null, which IsNewer
        /// treats as nothing installed.
        /// </summary>
        public static string InstalledVersion()
        {
            try
            {
                var current = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Pointer));
                string v = Convert.ToString(current["version"]);
                return File.Exists(Path.Combine(VersionsDir, v, LauncherExe)) && ParseVersion(v) != null ? v : null;
            }
            catch
            {
                return null;
            }
        }

        public static Version ParseVersion(string value)
        {
            Version v;
            // Null becomes "" so TryParse fails and null is returned. "1.2.3" parses; "1.2-beta"
            // does not.
            return Version.TryParse(value ?? "", out v) ? v : null;
        }

        public static bool IsNewer(string candidate, string current)
        {
            Version cand = ParseVersion(candidate), cur = ParseVersion(current);
            // An unparsable candidate is never newer, and a null or unparsable current loses to
            // any parsable candidate. The comparison is numeric, so "1.10" beats "1.9".
            return cand != null && (cur == null || cand > cur);
        }

        public static Release FetchLatest(string current)
        {
            // current_version is added only when a version is installed, and it is URL-escaped.
            var url = Config.ApiBase + "/app/releases/latest?product=launcher&channel=stable" +
                      (current != null ? "&current_version=" + Uri.EscapeDataString(current) : "");
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "VaultScanBootstrap/" + Config.Version;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            string json;
            using (var res = req.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                json = sr.ReadToEnd();
            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // A missing key throws KeyNotFoundException. The hash is lowercased so it compares
            // equal to the lowercase hex digests from Download and FileSha256.
            var release = new Release
            {
                Product = Convert.ToString(manifest["product"]),
                Version = Convert.ToString(manifest["version"]),
                Url = Convert.ToString(manifest["download_url"]),
                Sha256 = Convert.ToString(manifest["sha256"]).ToLowerInvariant(),
                Size = Convert.ToInt64(manifest["size"]),
                Required = manifest.ContainsKey("update_required") && Convert.ToBoolean(manifest["update_required"])
            };
            // Decoded before the checks, so a malformed base64 signature throws FormatException.
            byte[] signature = Convert.FromBase64String(Convert.ToString(manifest["signature"]));
            if (release.Product != "launcher")
                throw new InvalidDataException("Release manifest is for another product");
            if (!release.Url.StartsWith("https://", StringComparison.Ordinal))
                throw new InvalidDataException("Release download must use HTTPS");
            // A hex SHA-256 has 64 characters, and the size must lie between 1 byte and 1 GiB (1L
            // << 30 = 1073741824).
            if (release.Sha256.Length != 64 || release.Size <= 0 || release.Size > (1L << 30))
                throw new InvalidDataException("Release manifest is malformed");
            // The signature covers bytes rebuilt from the parsed fields, not the raw response, so
            // key order and spacing in the response don't matter. Only download_url, product,
            // sha256, size and version are covered.
            if (!Ed25519.Verify(Convert.FromBase64String(Config.ReleasePublicKey), Canonical(release), signature))
                throw new InvalidDataException("Release signature is invalid");
            return release;
        }

        public static byte[] Canonical(Release r)
        {
            string body = "{\"download_url\":" + JsonString(r.Url) + ",\"product\":" + JsonString(r.Product) +
                          ",\"sha256\":" + JsonString(r.Sha256) + ",\"size\":" + r.Size.ToString() +
                          ",\"version\":" + JsonString(r.Version) + "}";
            // ASCII is lossless here because JsonString has escaped every character outside
            // 32–126.
            return Encoding.ASCII.GetBytes(body);
        }

        private static string JsonString(string value)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Characters above 126, including each half of a surrogate pair, are
                        // escaped one UTF-16 unit at a time.
                        if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Returns the path of a verified archive. A previous archive is reused if its size and
        /// hash match; otherwise the file is fetched into a .part file and renamed only after
        /// verification.
        /// </summary>
        public static string Download(Release release, Action<long, long> progress)
        {
            Directory.CreateDirectory(DownloadsDir);
            string archive = Path.Combine(DownloadsDir, "launcher-" + release.Version + ".zip");
            string partial = archive + ".part";
            if (File.Exists(archive) && new FileInfo(archive).Length == release.Size && FileSha256(archive) == release.Sha256)
                return archive;
            var req = (HttpWebRequest)WebRequest.Create(release.Url);
            req.UserAgent = "VaultScanBootstrap/" + Config.Version;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            long total = 0;
            try
            {
                using (var res = req.GetResponse())
                {
                    // ResponseUri reflects any redirects, so a redirect off HTTPS is rejected
                    // before anything is read.
                    if (res.ResponseUri.Scheme != "https")
                        throw new InvalidDataException("Download left HTTPS");
                    using (var input = res.GetResponseStream())
                    using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write))
                    using (var hash = SHA256.Create())
                    {
                        var buffer = new byte[65536];
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += n;
                            // Stops as soon as the byte count passes the signed size, before that
                            // chunk is written.
                            if (total > release.Size)
                                throw new InvalidDataException("Download is larger than signed");
                            hash.TransformBlock(buffer, 0, n, null, 0);
                            output.Write(buffer, 0, n);
                            // Called after each chunk with bytes so far and the signed total, so
                            // callers must pass a non-null callback.
                            progress(total, release.Size);
                        }
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        string digest = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
                        // A short download is rejected as well as a wrong hash; both need total to
                        // equal Size exactly.
                        if (total != release.Size || digest != release.Sha256)
                            throw new InvalidDataException("Downloaded file failed verification (SHA-256 mismatch)");
                    }
                }
                // File.Move fails when the target exists, so a stale archive that failed the reuse
                // check is removed first.
                if (File.Exists(archive)) File.Delete(archive);
                File.Move(partial, archive);
                return archive;
            }
            catch
            {
                // Any failure, including cancellation by exception, removes the partial file and
                // rethrows.
                TryDelete(partial);
                throw;
            }
        }

        /// <summary>
        /// Extracts into versions/&lt;version&gt;, replacing any folder of that name, and checks
        /// that the launcher exe is there. The pointer is rewritten only after that check, so a
        /// failed install leaves the previous version active. Returns the new exe's path.
        /// </summary>
        public static string Install(string archive, Release release)
        {
            Directory.CreateDirectory(VersionsDir);
            string final = Path.Combine(VersionsDir, release.Version);
            // Retry covers files that are still briefly locked, e.g. by a launcher that is
            // exiting.
            Retry(() => { if (Directory.Exists(final)) Directory.Delete(final, true); });
            try
            {
                ZipFile.ExtractToDirectory(archive, final);
                if (!File.Exists(Path.Combine(final, LauncherExe)))
                    throw new InvalidDataException(LauncherExe + " is missing from the update");
            }
            catch
            {
                TryDeleteDir(final);
                throw;
            }
            // The path is relative to AppDir. InstalledVersion reads only the version key and
            // checks the folder itself.
            WriteAtomic(Pointer, "{\"version\": \"" + release.Version + "\", \"path\": \"versions/" + release.Version + "\"}");
            TryDelete(archive);
            // Runs after the pointer update, so the version just installed is passed as the one to
            // keep.
            Cleanup(release.Version);
            return Path.Combine(final, LauncherExe);
        }

        /// <summary>
        /// Lowercase hex without dashes, the same form as the manifest hash and Download's digest.
        /// </summary>
        private static string FileSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Retries only IOException and UnauthorizedAccessException, up to 10 attempts with sleeps
        /// of 300, 600 … 2700 ms (13.5 s in all), then rethrows. Other exceptions propagate at
        /// once.
        /// </summary>
        private static void Retry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    if (attempt >= 10) throw;
                    Thread.Sleep(300 * attempt);
                }
            }
        }

        public static void Log(string line)
        {
            // Diagnostics are best-effort: an unwritable directory must not
            // fail the run.
            try
            {
                string dir = Path.Combine(Root, "Launcher", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "bootstrap.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a .tmp sibling first. File.Replace then swaps it in, so readers never see a
        /// half-written pointer. The text is UTF-8 without a BOM.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            Retry(() => { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); });
        }

        /// <summary>
        /// Keeps the two highest version folders plus keep, and ignores dot-prefixed or non-version
        /// names. With 1.0, 1.1, 1.2 and 1.3 and keep = 1.3, it deletes 1.0 and 1.1.
        /// </summary>
        private static void Cleanup(string keep)
        {
            var dirs = new DirectoryInfo(VersionsDir).GetDirectories()
                .Where(d => !d.Name.StartsWith(".") && ParseVersion(d.Name) != null)
                .OrderByDescending(d => ParseVersion(d.Name))
                .ToList();
            foreach (var old in dirs.Skip(2))
                if (old.Name != keep) TryDeleteDir(old.FullName);
        }

        // --- Stub reconciliation -----------------------------------------

        public static bool RunningAsInstalledStub()
        {
            // Both paths are normalized and compared case-insensitively, matching Windows path
            // semantics.
            return String.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(StubPath),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the running exe to StubPath unless it already runs from there. Outside portable
        /// mode, shortcuts are recreated on every call.
        /// </summary>
        public static void InstallStub()
        {
            Directory.CreateDirectory(Root);
            if (!RunningAsInstalledStub())
                CopyNewer(Application.ExecutablePath, StubPath);
            if (Portable) return;
            foreach (string dir in ShortcutDirs())
                CreateShortcut(Path.Combine(dir, ShortcutName));
        }

        private static string[] ShortcutDirs()
        {
            return new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                           Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
        }

        /// <summary>
        /// For each old-named shortcut found, a ShortcutName link is made in the same directory.
        /// </summary>
        public static void MigrateShortcuts()
        {
            if (Portable) return;
            foreach (string dir in ShortcutDirs())
                foreach (string old in OldShortcutNames)
                {
                    string path = Path.Combine(dir, old);
                    // The new shortcut is created first and the old link removed only once it
                    // exists, so a failed creation leaves the old link behind.
                    if (File.Exists(path)) { CreateShortcut(Path.Combine(dir, ShortcutName)); if (File.Exists(Path.Combine(dir, ShortcutName))) TryDelete(path); }
                }
        }

        /// <summary>
        /// Copies only when the target is missing, either file version is unparsable, or the
        /// source's version is higher. Errors are swallowed, so the caller never sees a failed
        /// copy.
        /// </summary>
        public static void CopyNewer(string source, string target)
        {
            bool renamed = false;
            try
            {
                if (File.Exists(target))
                {
                    Version have = ParseVersion(FileVersionInfo.GetVersionInfo(target).FileVersion);
                    Version want = ParseVersion(FileVersionInfo.GetVersionInfo(source).FileVersion);
                    if (have != null && want != null && have >= want) return;
                    // the running exe cannot be overwritten, but it can be renamed
                    string old = target + ".old";
                    TryDelete(old);
                    File.Move(target, old); renamed = true;
                }
                File.Copy(source, target, true);
            }
            catch (Exception)
            {
                // the renamed copy is put back, so the installed copy stays usable; retried on the
                // next run
                if (renamed) { TryDelete(target); try { File.Move(target + ".old", target); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Removes the .old copy CopyNewer renames aside, once the process that used it has exited.
        /// </summary>
        public static void RemoveLeftovers()
        {
            TryDelete(StubPath + ".old");
        }

        /// <summary>
        /// Drives the WScript.Shell COM object by late binding. The link points at the stub with
        /// its first icon. Any failure is ignored and leaves no shortcut.
        /// </summary>
        private static void CreateShortcut(string path)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { StubPath });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Root });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { StubPath + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "torsaTia" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception)
            {
            }
        }

        // --- Add/Remove Programs ----------------------------------------

        public static void Register(string launcherVersion)
        {
            if (Portable) return;
            try
            {
                // HKCU needs no elevation and makes the entry per-user.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", "torsaTia");
                    key.SetValue("DisplayIcon", StubPath + ",0");
                    // Uses the bootstrap's own version when no launcher version is known.
                    key.SetValue("DisplayVersion", launcherVersion ?? Config.Version);
                    key.SetValue("Publisher", "Example Publisher");
                    key.SetValue("InstallLocation", Root);
                    key.SetValue("UninstallString", "\"" + StubPath + "\" --uninstall");
                    key.SetValue("URLInfoAbout", Config.Website);
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is stored in kilobytes, so bytes are divided by 1024.
                    key.SetValue("EstimatedSize", (int)(DirectorySize(Root) / 1024), RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sums every file under path; any enumeration error yields 0.
        /// </summary>
        private static long DirectorySize(string path)
        {
            try { return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// After confirmation, it kills launcher processes running from under Root, removes
        /// shortcuts, the uninstall and Run registry values, and Root itself, then reports whether
        /// files remain.
        /// </summary>
        public static void Uninstall()
        {
            if (MessageBox.Show("Remove torsaTia and all its data (settings, downloaded versions) from this PC?",
                                "Uninstall torsaTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            int self = Process.GetCurrentProcess().Id;
            foreach (string name in new[] { "VaultScanLauncher", "VaultScan" })
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // The trailing separator stops a sibling folder such as VaultScan2 from
                    // matching the prefix. MainModule can throw for inaccessible processes; that
                    // is swallowed and the process is left alone.
                    try { if (p.Id != self && p.MainModule.FileName.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } }
                    catch (Exception) { }
                }
            foreach (string dir in ShortcutDirs())
            {
                TryDelete(Path.Combine(dir, ShortcutName));
                foreach (string old in OldShortcutNames) TryDelete(Path.Combine(dir, old));
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (run != null) run.DeleteValue("VaultScan Launcher", false);
            }
            catch (Exception) { }
            // Up to 20 attempts 300 ms apart (about 6 s), because killed processes may release
            // file handles late.
            for (int i = 0; i < 20 && Directory.Exists(Root); i++)
            {
                TryDeleteDir(Root);
                if (Directory.Exists(Root)) Thread.Sleep(300);
            }
            MessageBox.Show(Directory.Exists(Root)
                ? "torsaTia was removed. Some files are still in use; delete this folder later:\n" + Root
                : "torsaTia was removed.", "Uninstall torsaTia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// An exe inside Root can't delete its own folder, so it copies itself to the temp folder
        /// and starts that copy with --uninstall. The copy's path lies outside Root, so it goes
        /// straight to Uninstall. If copying or starting fails, it uninstalls in place.
        /// </summary>
        public static void UninstallEntry()
        {
            string current = Application.ExecutablePath;
            bool ours = current.StartsWith(Root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            if (ours)
            {
                try
                {
                    string copy = Path.Combine(Path.GetTempPath(), "torsaTia-Uninstall.exe");
                    File.Copy(current, copy, true);
                    Process.Start(new ProcessStartInfo(copy, "--uninstall") { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                }
                catch (Exception) { Uninstall(); }
            }
            else
            {
                Uninstall();
            }
        }

        // --- Misc --------------------------------------------------------

        public static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
        public static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { } }

        public static void Start(string exe, string[] args)
        {
            // The working directory is the exe's own folder, and arguments are quoted so each
            // reaches the child as one argument.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe),
                Arguments = String.Join(" ", args.Select(Quote)) };
            psi.EnvironmentVariables[BootstrapEnv] = StubPath;
            Process.Start(psi);
        }

        /// <summary>
        /// For example, C:\my dir\ becomes "C:\my dir\\", and say "hi" becomes "say \"hi\"".
        /// </summary>
        private static string Quote(string arg)
        {
            // Empty arguments and those with spaces, quotes or tabs are wrapped in quotes; inner
            // quotes are backslash-escaped and the backslashes before them or before the closing
            // quote doubled, so they stay literal; others pass unchanged.
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '"', '\t' }) < 0 ? arg
                : "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
