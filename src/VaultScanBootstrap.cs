/*
 * A setup window runs a background worker that prepares and then starts a launcher, and an Ed25519
 * checker verifies signatures using plain BigInteger arithmetic. When the form is shown, StartWork
 * starts Work on a new thread. Work calls Installer in a fixed order: clean up, optionally install
 * the stub, read the installed version, and fetch the latest release. If that release is newer, it
 * downloads and installs it, then registers, migrates shortcuts and starts the chosen version.
 * Progress and errors reach the window only through Ui, which posts them to the UI thread. Config
 * supplies the server address and release key, which environment variables can replace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VaultScanBootstrap
{
    internal static class Config
    {
        public const string Version = "1.0.1";
        public const string Website = "https://updates.example";

        // VAULTSCAN_API and VAULTSCAN_RELEASE_KEY point the program at another release server; the
        // built-in values are the default.
        public static string ApiBase { get { return Setting("VAULTSCAN_API", "https://updates.example/api/v1"); } }
        public static string ReleasePublicKey { get { return Setting("VAULTSCAN_RELEASE_KEY", "WIbcwAuN8fuegmTWCj57GO7H/FB8RZEmIoz3nBCuW34="); } }

        /// <summary>
        /// An environment variable that is set but empty counts as unset, so the built-in fallback
        /// is returned.
        /// </summary>
        private static string Setting(string name, string fallback)
        {
            string env = Environment.GetEnvironmentVariable(name);
            return String.IsNullOrEmpty(env) ? fallback : env;
        }
    }

    /// <summary>
    /// Verification-only Ed25519. Points are held as extended coordinates {X, Y, Z, T}, where x =
    /// X/Z, y = Y/Z and T = XY/Z, all modulo P.
    /// </summary>
    internal static class Ed25519
    {
        /// <summary>
        /// The field prime 2^255 - 19. Mod and Inv read it, so it must be declared first.
        /// </summary>
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// The prime order of the base point. Valid scalars and reduced hashes lie in [0, L).
        /// </summary>
        private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// The curve constant -121665/121666 mod P.
        /// </summary>
        private static readonly BigInteger D = Mod(-121665 * Inv(121666));
        /// <summary>
        /// Because P ≡ 5 mod 8, 2^((P-1)/4) is a square root of -1. RecoverX uses it to fix up a
        /// wrong candidate root.
        /// </summary>
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
        /// <summary>
        /// Static initializers run in textual order, and BasePoint reads D and SqrtM1 through
        /// RecoverX. So G must stay below them.
        /// </summary>
        private static readonly BigInteger[] G = BasePoint();

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder is shifted up. For example,
        /// -3 becomes P - 3.
        /// </summary>
        private static BigInteger Mod(BigInteger a) { var result = a % P; return result.Sign >= 0 ? result : result + P; }
        /// <summary>
        /// Computes a^(P-2) mod P, the inverse by Fermat's little theorem. An input of zero yields
        /// zero.
        /// </summary>
        private static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }
        private static BigInteger[] BasePoint()
        {
            // The base point has y = 4/5 and the x whose low bit is 0.
            BigInteger y = Mod(4 * Inv(5));
            BigInteger x = RecoverX(y, 0);
            return new[] { x, y, BigInteger.One, Mod(x * y) };
        }
        /// <summary>
        /// Solves x² = (y² - 1)/(d·y² + 1) and returns -1 as the failure marker. That happens for
        /// an out-of-range y, for a non-square, or when x = 0 but a sign of 1 is asked for.
        /// </summary>
        private static BigInteger RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return BigInteger.MinusOne;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2.IsZero) return sign == 1 ? BigInteger.MinusOne : BigInteger.Zero;
            // Raising to (P+3)/8 gives a root of either x2 or -x2. If its square misses,
            // multiplying by √-1 corrects the second case.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return BigInteger.MinusOne;
            // P is odd, so P - x flips the parity. This picks the root whose low bit equals the
            // requested sign.
            if ((x & 1) != sign) x = P - x;
            return x;
        }
        /// <summary>
        /// This addition formula for the a = -1 twisted Edwards curve also works when p and q are
        /// the same point. Multiply relies on that to double.
        /// </summary>
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger b = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger c = Mod(2 * p[3] * q[3] * D);
            BigInteger d = Mod(2 * p[2] * q[2]);
            BigInteger e = b - a, f = d - c, h = d + c, g = b + a;
            return new[] { Mod(e * f), Mod(h * g), Mod(f * h), Mod(e * g) };
        }
        /// <summary>
        /// Double-and-add from the least significant bit, starting at the identity (0, 1, 1, 0).
        /// For s = 5 (binary 101), it adds the point, doubles twice, then adds 4·point, giving
        /// 5·point. When s is 0, the identity is returned.
        /// </summary>
        private static BigInteger[] Multiply(BigInteger s, BigInteger[] point)
        {
            var result = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            while (s.Sign > 0) { if (!s.IsEven) result = Add(result, point); point = Add(point, point); s >>= 1; }
            return result;
        }
        /// <summary>
        /// Cross-multiplying by the other point's Z compares affine x and y. Two representations
        /// with different Z therefore still count as equal.
        /// </summary>
        private static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }
        /// <summary>
        /// new BigInteger(byte[]) reads little-endian two's complement, so the extra zero byte
        /// keeps the value non-negative. The byte {0xFF} alone would be -1, but {0xFF, 0x00} is
        /// 255.
        /// </summary>
        private static BigInteger LittleEndian(byte[] data, int offset, int count)
        {
            var copy = new byte[count + 1];
            Array.Copy(data, offset, copy, 0, count);
            return new BigInteger(copy);
        }
        /// <summary>
        /// The low 255 bits of the 32 bytes hold y, and the top bit holds the parity of x. The
        /// result is null when no matching x exists.
        /// </summary>
        private static BigInteger[] Decompress(byte[] data, int offset)
        {
            BigInteger y = LittleEndian(data, offset, 32);
            int sign = (int)(y >> 255);
            y &= (BigInteger.One << 255) - 1;
            BigInteger x = RecoverX(y, sign);
            return x.Sign < 0 ? null : new[] { x, y, BigInteger.One, Mod(x * y) };
        }
        /// <summary>
        /// Checks the Ed25519 equation [s]G = R + [SHA-512(R ‖ A ‖ M) mod L]A. Here R is the first
        /// half of the signature, s is the second half and A is the public key. A key of the wrong
        /// length, a signature of the wrong length or a point that cannot be decoded returns false.
        /// </summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64) return false;
            var a = Decompress(publicKey, 0);
            var r = Decompress(signature, 0);
            if (a == null || r == null) return false;
            BigInteger s = LittleEndian(signature, 32, 32);
            // Requiring s < L rejects a second encoding of the same signature made by adding L to
            // s.
            if (s >= L) return false;
            var input = new byte[64 + message.Length];
            Array.Copy(signature, 0, input, 0, 32);
            Array.Copy(publicKey, 0, input, 32, 32);
            Array.Copy(message, 0, input, 64, message.Length);
            byte[] digest;
            using (var sha = SHA512.Create()) digest = sha.ComputeHash(input);
            // The 64-byte digest is read as a little-endian 512-bit integer and then reduced mod
            // L.
            BigInteger hram = LittleEndian(digest, 0, 64) % L;
            return Equal(Multiply(s, G), Add(r, Multiply(hram, a)));
        }
    }

    /// <summary>
    /// A custom-drawn bar that fills the given fraction of its width with a horizontal gradient.
    /// </summary>
    internal sealed class ProgressStrip : Control
    {
        private float value;
        public ProgressStrip() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Values are clamped to [0, 1], so 1.3 is stored as 1. Every assignment triggers a
        /// repaint.
        /// </summary>
        public float Value { get { return value; } set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(30, 33, 45));
            int w = (int)(Width * value);
            if (w <= 0) return;
            // The brush spans the full control width, so the gradient colours stay fixed as the
            // bar grows. Math.Max(1, …) keeps the brush rectangle from having zero width.
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Height), SetupForm.Accent, SetupForm.Purple, 0f))
                e.Graphics.FillRectangle(brush, 0, 0, w, Height);
        }
    }

    /// <summary>
    /// A borderless window that drives Work on a worker thread and shows its progress. ExitCode
    /// stays 1 unless a launcher is started successfully.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        internal static readonly Color Background = Color.FromArgb(14, 16, 23), Border = Color.FromArgb(40, 44, 58), Muted = Color.FromArgb(150, 156, 175), Accent = Color.FromArgb(91, 140, 255), Purple = Color.FromArgb(139, 92, 246);
        private readonly bool firstRun;
        private readonly string[] args;
        private readonly Label title = new Label(), status = new Label(), detail = new Label(), credit = new Label();
        private readonly ProgressStrip progress = new ProgressStrip();
        private readonly Button retry = new Button(), close = new Button();
        private readonly System.Windows.Forms.Timer reveal = new System.Windows.Forms.Timer();
        private Icon appIcon;
        private bool done;
        public int ExitCode { get; private set; }

        public SetupForm(bool firstRun, string[] args)
        {
            this.firstRun = firstRun;
            this.args = args;
            ExitCode = 1;
            Text = "torsaTia"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            // On a later run the window starts invisible. The reveal timer, progress updates and
            // failures make it visible.
            ClientSize = new Size(460, 188); DoubleBuffered = true; Opacity = firstRun ? 1 : 0;
            // If the icon cannot be extracted, it is left null and OnPaint skips drawing it.
            try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Icon = appIcon; } catch { }
            title.Text = "torsaTia"; title.Font = new Font("Segoe UI Semibold", 15F); title.ForeColor = Color.White; title.AutoSize = true;
            title.Location = new Point(84, 26); title.BackColor = Color.Transparent;
            status.Text = firstRun ? "Installing torsaTia…" : "Starting…"; status.Font = new Font("Segoe UI", 10F); status.ForeColor = Muted; status.AutoSize = false;
            status.Size = new Size(350, 22); status.Location = new Point(86, 58); status.BackColor = Color.Transparent;
            progress.Location = new Point(28, 112); progress.Size = new Size(404, 6);
            detail.Font = new Font("Segoe UI", 9F); detail.ForeColor = Muted; detail.AutoSize = false; detail.Size = new Size(404, 20); detail.Location = new Point(28, 126); detail.BackColor = Color.Transparent;
            credit.Text = "Developed by Jane Doe · powered by Northwind Crew"; credit.Font = new Font("Segoe UI", 8F); credit.ForeColor = Color.FromArgb(96, 102, 122); credit.AutoSize = true; credit.Location = new Point(26, 160); credit.BackColor = Color.Transparent;
            // Retry reruns all of Work from the beginning on a new thread.
            StyleButton(retry, "Retry", true); retry.Location = new Point(236, 136); retry.Visible = false; retry.Click += delegate { StartWork(); };
            StyleButton(close, "Close", false); close.Location = new Point(340, 136); close.Visible = false; close.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { title, status, progress, detail, credit, retry, close });
            MouseDown += DragWindow; title.MouseDown += DragWindow; status.MouseDown += DragWindow;
            // After 700 ms the window is shown, but only if Work has not already finished. A quick
            // run therefore never appears on screen.
            reveal.Interval = 700; reveal.Tick += delegate { reveal.Stop(); if (!done) Opacity = 1; };
            // Work starts only after Shown, so the window handle exists before Ui calls
            // BeginInvoke.
            Shown += delegate { reveal.Start(); StartWork(); };
        }

        private static void StyleButton(Button b, string text, bool primary)
        {
            b.Text = text; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = primary ? Accent : Border;
            b.BackColor = primary ? Color.FromArgb(32, 44, 80) : Color.FromArgb(24, 27, 38);
            b.ForeColor = Color.White; b.Font = new Font("Segoe UI Semibold", 9.5F); b.Size = new Size(92, 32); b.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// The form has no frame, so it draws its own one-pixel border and the 44-pixel icon.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Border)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            if (appIcon != null) using (var icon = new Icon(appIcon, 44, 44)) e.Graphics.DrawIcon(icon, new Rectangle(28, 28, 44, 44));
        }
        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button acts. Mouse capture is released before the message is sent to
            // the form's handle.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
        }
        /// <summary>
        /// BeginInvoke posts the action without blocking the worker. A disposed form is skipped,
        /// and the InvalidOperationException raised when there is no usable handle is swallowed so
        /// the worker can finish.
        /// </summary>
        private void Ui(Action action) { if (IsDisposed) return; try { BeginInvoke(action); } catch (InvalidOperationException) { } }
        private void SetStatus(string text, string sub) { Ui(delegate { status.Text = text; detail.Text = sub ?? ""; }); }
        /// <summary>
        /// Also makes the window visible, so a download is always shown. For example, 5242880 of
        /// 10485760 bytes sets the bar to 0.5 and the text to "5.0 / 10.0 MB". A total of zero or
        /// less leaves the bar empty.
        /// </summary>
        private void SetProgress(long received, long total)
        {
            Ui(delegate
            {
                Opacity = 1;
                progress.Value = total > 0 ? (float)received / total : 0;
                detail.Text = string.Format("{0:0.0} / {1:0.0} MB", received / 1048576.0, total / 1048576.0);
            });
        }
        /// <summary>
        /// Shows the window and switches to the error layout: red status text, taller to fit two
        /// lines, with the bar hidden and Retry and Close visible.
        /// </summary>
        private void Fail(string message)
        {
            Ui(delegate
            {
                Opacity = 1;
                status.Text = message; status.ForeColor = Color.FromArgb(255, 120, 120);
                status.Size = new Size(350, 44); detail.Text = ""; progress.Visible = false; retry.Visible = close.Visible = true;
            });
        }
        /// <summary>
        /// Runs on the UI thread, from Shown or Retry, and undoes the error layout before starting
        /// the worker. As a background thread, the worker does not keep the process alive once the
        /// form closes.
        /// </summary>
        private void StartWork()
        {
            retry.Visible = close.Visible = false; progress.Visible = true; progress.Value = 0;
            status.ForeColor = Muted; status.Size = new Size(350, 22);
            new Thread(Work) { IsBackground = true, Name = "bootstrap" }.Start();
        }
        private void Work()
        {
            try
            {
                Installer.RemoveLeftovers();
                if (firstRun) { SetStatus("Installing torsaTia…", ""); Installer.InstallStub(); }
                string installed = Installer.InstalledVersion();
                SetStatus(installed == null ? "Connecting to torsaTia…" : "Checking for updates…", "");
                Release release = null;
                // When a version is already installed, a failed update check is only logged and
                // Work continues with that version. With nothing installed, it is rethrown.
                try { release = Installer.FetchLatest(installed); }
                catch (Exception e) { Installer.Log("Update check failed: " + e); if (installed == null) throw; }
                if (release != null && Installer.IsNewer(release.Version, installed))
                {
                    string artifact = null;
                    try
                    {
                        SetStatus("Downloading torsaTia Launcher " + release.Version, "");
                        artifact = Installer.Download(release, SetProgress);
                        SetStatus("Installing torsaTia Launcher " + release.Version, "");
                        Installer.Install(artifact, release); installed = release.Version;
                    }
                    catch (Exception e)
                    {
                        Installer.Log("Launcher " + release.Version + " install failed: " + e);
                        // A failed download or install falls back to the version already
                        // installed. This does not happen when nothing is installed or the release
                        // is marked Required.
                        if (installed == null || release.Required) throw;
                    }
                }
                string active = Path.Combine(Installer.VersionsDir, installed, "bootstrap", Installer.LauncherExe);
                // When the active version ships its own bootstrap executable, it is passed to
                // CopyNewer together with the stub path.
                if (File.Exists(active)) Installer.CopyNewer(active, Installer.StubPath);
                Installer.Register(installed);
                Installer.MigrateShortcuts();
                SetStatus("Starting torsaTia Launcher…", "");
                Installer.Log("Starting launcher " + installed);
                Installer.Start(Path.Combine(Installer.VersionsDir, installed, Installer.LauncherExe), args);
                // Setting done stops the reveal timer from showing the window. Close is posted
                // because this runs on the worker thread.
                done = true; ExitCode = 0; Ui(Close);
            }
            catch (WebException e) { Installer.Log(e.ToString()); Fail("Could not reach torsaTia. Check your internet connection and try again."); }
            catch (InvalidDataException e) { Installer.Log(e.ToString()); Fail("The download could not be verified (" + e.Message + "). Try again later."); }
            catch (Exception e) { Installer.Log(e.ToString()); Fail("Installation failed: " + e.Message); }
        }
    }
}
