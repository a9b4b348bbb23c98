/*
 * Downloads one installer package over HTTPS into a fresh temporary folder, checks its byte count
 * and SHA-256 hash against expected values, then runs it and waits for it to exit. Package holds
 * the expected location, hash and size, and an environment variable can replace each one when the
 * type is first used. The install button drives RunInstall, which streams the file on a worker
 * thread, sends whole-percent progress back to the UI, calls Verify, starts the installer and
 * closes the form when it exits with code zero. A shared CancellationTokenSource and the busy flag
 * connect the cancel button and window closing to the running download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

internal static class Package {
    internal static readonly string Url = Environment.GetEnvironmentVariable("FENLAZO_PACKAGE_URL") ?? "https://downloads.vendor.example/updates/windows/FenlaZoOffline-Setup-2.1.0.0.exe";
    internal static readonly string Sha256 = Environment.GetEnvironmentVariable("FENLAZO_PACKAGE_SHA256") ?? "a2f5dd5778ac25feb33f4201c6a14c6f93bbd9c015bf0ba2371812b9d0b98661";
    /// <summary>
    /// long.Parse throws on a non-numeric override. The default of 272225792 bytes shows as 259.6
    /// MB in the status text (272225792 / 1048576).
    /// </summary>
    internal static readonly long Size = long.Parse(Environment.GetEnvironmentVariable("FENLAZO_PACKAGE_SIZE") ?? "272225792");
}
internal class OnlineSetup : Form {
    private readonly Label status = new Label { Left = 24, Top = 24, Width = 510, Height = 100 };
    private readonly ProgressBar progress = new ProgressBar { Left = 24, Top = 130, Width = 510 };
    private readonly Button install = new Button { Left = 24, Top = 175, Width = 220, Height = 36, Text = "Download and install" };
    private readonly Button cancel = new Button { Left = 374, Top = 175, Width = 160, Height = 36, Text = "Cancel download", Enabled = false };
    /// <summary>
    /// Created fresh for each attempt and set back to null in RunInstall's finally block, so both
    /// handlers check for null.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// True from the start of an attempt until its finally block. It blocks a second attempt and
    /// makes FormClosing refuse to close.
    /// </summary>
    private bool busy;
    [STAThread]
    private static void Main() { Application.EnableVisualStyles(); Application.Run(new OnlineSetup()); }
    public OnlineSetup() {
        Text = "FenlaZo Online Setup";
        ClientSize = new System.Drawing.Size(560, 235);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        status.Text = "Install FenlaZo for Windows 10/11 (64-bit).\n\nInternet required: approximately " + (Package.Size / 1024.0 / 1024.0).ToString("F1") + " MB will be downloaded. After verification, the installation wizard will open.";
        Controls.AddRange(new Control[] { status, progress, install, cancel });
        install.Click += async (sender, e) => await RunInstall();
        cancel.Click += (sender, e) => { if (cancellation != null) cancellation.Cancel(); };
        // While an attempt runs, closing cancels the download and the window stays open. A later
        // close succeeds once the finally block clears busy.
        FormClosing += (sender, e) => { if (busy) { e.Cancel = true; if (cancellation != null) cancellation.Cancel(); } };
    }
    /// <summary>
    /// The size is checked first, so a short or overlong file fails without being hashed. The hex
    /// comparison ignores case, so the uppercase BitConverter output matches a lowercase expected
    /// hash.
    /// </summary>
    public static void Verify(string file, long expectedSize, string expectedHash) {
        if (new FileInfo(file).Length != expectedSize) throw new InvalidDataException("Incomplete package.");
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file)) {
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package verification failed.");
        }
    }
    private async Task RunInstall() {
        if (busy) return;
        if (!Environment.Is64BitOperatingSystem) { status.Text = "FenlaZo requires 64-bit Windows."; return; }
        busy = true; install.Enabled = false; cancel.Enabled = true; progress.Value = 0;
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        // Each attempt gets a new GUID-named folder, so FileMode.CreateNew never meets a leftover
        // file. The finally block deletes the whole folder.
        string directory = Path.Combine(Path.GetTempPath(), "FenlaZoSetup-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(directory, "FenlaZoOffline-Setup.exe");
        // Progress<int> is built on the UI thread and keeps that thread's context, so the callback
        // updates controls safely even though Report is called inside Task.Run.
        IProgress<int> report = new Progress<int>(value => { progress.Value = value; status.Text = "Downloading FenlaZo: " + value + "%\nKeep your internet connection active."; });
        try {
            Directory.CreateDirectory(directory);
            status.Text = "Connecting to download server...";
            await Task.Run(() => {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Package.Url);
                // Redirects are not followed, so a 3xx reply fails the status check below.
                request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                // On cancel the request is aborted, which unblocks a pending GetResponse or Read
                // and makes it throw.
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Download unavailable.");
                    // A ContentLength of -1 means the length is unknown. The running total check
                    // then guards the size on its own.
                    if (response.ContentLength >= 0 && response.ContentLength != Package.Size) throw new InvalidDataException("Unexpected package size.");
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[65536]; long total = 0; int last = -1, read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            token.ThrowIfCancellationRequested();
                            total += read; if (total > Package.Size) throw new InvalidDataException("Unexpected package size.");
                            // Example: after 136112896 of 272225792 bytes the percentage is 50.
                            // Report runs only when the whole percent changes, so the UI gets at
                            // most 101 updates.
                            output.Write(buffer, 0, read); int percentage = (int)(total * 100 / Package.Size);
                            if (percentage != last) { report.Report(percentage); last = percentage; }
                        }
                    }
                }
                token.ThrowIfCancellationRequested(); Verify(file, Package.Size, Package.Sha256);
            }, token);
            // A cancel that arrives after verification but before launch still keeps the installer
            // from starting.
            token.ThrowIfCancellationRequested();
            cancel.Enabled = false; status.Text = "Download verified. Complete the installation in the setup window.\nThis window will close when that wizard exits.";
            using (Process process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = false })) {
                // Waiting on a worker thread keeps the form responsive while the wizard runs.
                await Task.Run(() => process.WaitForExit());
                if (process.ExitCode != 0) throw new IOException("Installation wizard failed.");
            }
            // busy is cleared before Close, so the FormClosing handler lets this close go through.
            busy = false; Close();
        } catch (Exception) {
            // Every failure ends up here. The token's state, not the exception type, chooses the
            // message.
            status.Text = token.IsCancellationRequested ? "Download cancelled. Click Retry to start again." :
                "Could not download or run the verified setup. Check internet, available disk space and that this release is published. Click Retry to try again.";
            install.Text = "Retry";
        } finally {
            // Deletion errors are ignored so that the controls below are always reset. The folder
            // is also removed after a successful run.
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            cancellation.Dispose(); cancellation = null; busy = false; install.Enabled = true; cancel.Enabled = false;
        }
    }
}
