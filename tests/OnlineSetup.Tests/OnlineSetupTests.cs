using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class OnlineSetupTests : IDisposable {
    private static readonly byte[] wizard = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenlaZoOffline-Setup.exe"));
    private static byte[] body;
    private static ManualResetEvent held;
    static OnlineSetupTests() {
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // HttpListener can take that port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
        HttpListener server = new HttpListener(); server.Prefixes.Add(url); server.Start();
        Environment.SetEnvironmentVariable("FENLAZO_PACKAGE_URL", url + "FenlaZoOffline-Setup.exe");
        Environment.SetEnvironmentVariable("FENLAZO_PACKAGE_SIZE", wizard.Length.ToString());
        // The hash is uppercase hex with the dashes removed.
        using (SHA256 sha = SHA256.Create()) Environment.SetEnvironmentVariable("FENLAZO_PACKAGE_SHA256", BitConverter.ToString(sha.ComputeHash(wizard)).Replace("-", ""));
        // The work item reads body and held when it runs, not when the request is accepted, so
        // each request gets the values of the test running at that time.
        new Thread(() => { while (true) { HttpListenerContext context = server.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context, body, held)); } }) { IsBackground = true }.Start();
    }
    private static void Serve(HttpListenerContext context, byte[] sent, ManualResetEvent hold) {
        try {
            context.Response.ContentLength64 = sent.Length;
            // With a hold event only half the bytes are written while ContentLength64 promises all
            // of them, so the download starts but cannot finish until the event is set.
            context.Response.OutputStream.Write(sent, 0, hold == null ? sent.Length : sent.Length / 2);
            context.Response.OutputStream.Flush();
            if (hold != null) hold.WaitOne();
            context.Response.Close();
        } catch (Exception) { }
    }
    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the server to send the intact
    /// package without stalling.
    /// </summary>
    public OnlineSetupTests() { body = wizard; held = null; }
    /// <summary>
    /// Releases any request still held so its worker thread can finish.
    /// </summary>
    public void Dispose() { if (held != null) held.Set(); }
    private static Control[] Run(Func<Control[], bool> done) {
        // The tests rely on this order: 0 status text, 1 progress bar, 2 start/retry button, 3
        // cancel button.
        OnlineSetup window = new OnlineSetup(); Control[] controls = new Control[4]; window.Controls.CopyTo(controls, 0);
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        DateTime end = DateTime.Now.AddSeconds(30); bool late = false;
        // late is only evaluated when done returns false, so it records that the 30-second limit,
        // not the condition, closed the window.
        timer.Tick += (sender, e) => { if (done(controls) || (late = DateTime.Now > end)) window.Close(); };
        window.FormClosed += (sender, e) => timer.Stop();
        // Clicking button 2 starts the download as soon as the window is shown.
        window.Shown += (sender, e) => { timer.Start(); ((Button)controls[2]).PerformClick(); };
        Application.Run(window);
        Assert.False(late, "The window did not finish in time: " + controls[0].Text);
        return controls;
    }
    private static bool Downloading(Control[] controls) { return ((ProgressBar)controls[1]).Value > 0; }

    [Fact]
    public void VerifyChecksSizeThenHashIgnoringCase() {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        // SHA-256 of "abc" in lowercase, checked against the 3-byte file.
        const string hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        OnlineSetup.Verify(file, 3, hash);
        Assert.Equal("Incomplete package.", Assert.Throws<InvalidDataException>(() => OnlineSetup.Verify(file, 4, hash)).Message);
        Assert.Equal("Package verification failed.", Assert.Throws<InvalidDataException>(() => OnlineSetup.Verify(file, 3, hash.Replace('a', 'b'))).Message);
        File.Delete(file);
    }
    [Fact]
    public void InstallRunsTheWizardAndClosesLeavingNoFolder() {
        string[] before = Directory.GetDirectories(Path.GetTempPath(), "FenlaZoSetup-*");
        // done never holds, so this passes only if the window closes itself within 30 seconds.
        Control[] controls = Run(w => false);
        Assert.StartsWith("Download verified.", controls[0].Text);
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "FenlaZoSetup-*"));
    }
    [Fact]
    public void TamperedPackageEndsInRetry() {
        // Flipping one bit keeps the size, so only the hash check can reject the package.
        body = (byte[])wizard.Clone(); body[body.Length / 2] ^= 1;
        Control[] controls = Run(w => w[2].Enabled);
        Assert.StartsWith("Could not download or run the verified setup", controls[0].Text);
        Assert.Equal("Retry", controls[2].Text);
    }
    [Fact]
    public void CancelStopsTheDownload() {
        held = new ManualResetEvent(false);
        Control[] controls = Run(w => { if (Downloading(w) && w[3].Enabled) ((Button)w[3]).PerformClick(); return w[2].Enabled; });
        Assert.Equal("Download cancelled. Click Retry to start again.", controls[0].Text);
    }
    [Fact]
    public void ClosingDuringADownloadCancelsItAndStaysOpen() {
        held = new ManualResetEvent(false); bool stayed = false;
        // Close is attempted once; reading Visible right after shows whether the form stayed open
        // during the download.
        Control[] controls = Run(w => { if (!stayed && Downloading(w)) { w[0].FindForm().Close(); stayed = w[0].FindForm().Visible; } return stayed && w[2].Enabled; });
        Assert.True(stayed);
        Assert.Equal("Download cancelled. Click Retry to start again.", controls[0].Text);
    }
}
