/*
 * Runs the built program as a separate process, through Harness.Run or mono directly, and checks
 * what each command-line mode leaves behind. Checks cover the exit code (0 for success, 1 for
 * failure), result files written beside the test binaries, error files in TMPDIR, screenshots,
 * rendered receipts, and an installed copy with its .lnk shortcut. Tests that need isolation point
 * HOME or TMPDIR at a new folder from Harness.Temp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ConnectOrderPrint;
using Xunit;

/// <summary>
/// Program's command-line modes, run as a user runs them.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// The self-test and API-test modes write their result files into this base directory.
    /// </summary>
    static string Beside(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    [Fact]
    public void SelfTestPasses()
    {
        // Deleting the old result first means a PASS left by an earlier run cannot satisfy the
        // check.
        File.Delete(Beside("self-test-result.txt"));
        Assert.Equal(0, Harness.Run("--self-test"));
        Assert.StartsWith("PASS", File.ReadAllText(Beside("self-test-result.txt")));
    }

    [Fact]
    public void FailureWritesErrorFileAndExitCode()
    {
        var temp = Harness.Temp();
        // A missing config file makes --api-test end with code 1. The error file lands in the
        // TMPDIR given to the process and names FileNotFoundException.
        Assert.Equal(1, Harness.Run("--api-test " + Path.Combine(temp, "missing.json"), new Dictionary<string, string> { { "TMPDIR", temp } }));
        Assert.Contains("FileNotFoundException", File.ReadAllText(Path.Combine(temp, "connect-order-print-error.txt")));
    }

    [Fact]
    public void PlainStartOpensMainWindow()
    {
        var home = Harness.Temp();
        // No mode argument is passed, so the program starts normally; HOME and TMPDIR point at an
        // empty folder.
        var start = new ProcessStartInfo("mono", "\"" + Harness.Exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["TMPDIR"] = home;
        using (var process = Process.Start(start))
        {
            // The test waits up to 40 seconds for the data folder under .local/share, then 3 more
            // seconds. The process must still be running, because a window keeps it alive.
            var end = DateTime.Now.AddSeconds(40);
            while (!Directory.Exists(Path.Combine(home, ".local", "share", "ConnectOrderPrint")) && DateTime.Now < end) Thread.Sleep(200);
            Thread.Sleep(3000);
            var open = !process.HasExited;
            // The window never closes by itself, so the process is killed once the check has been
            // made.
            if (open) process.Kill();
            Assert.True(open, "the program ended instead of showing its window");
            Assert.False(File.Exists(Path.Combine(home, "connect-order-print-error.txt")));
        }
    }

    [Fact]
    public void InstallCopiesProgramAndWritesShortcut()
    {
        var home = Harness.Temp();
        var start = new ProcessStartInfo("mono", "\"" + Harness.Exe + "\" --install") { UseShellExecute = false };
        // The XDG variables are removed, so the process has only HOME to go on, matching the
        // Desktop and .local/share paths expected below.
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables.Remove("XDG_DATA_HOME"); start.EnvironmentVariables.Remove("XDG_DESKTOP_DIR");
        var link = Path.Combine(home, "Desktop", "Connect Order Print.lnk");
        var copy = Path.Combine(home, ".local", "share", "ConnectOrderPrint", "App", "ConnectOrderPrint.exe");
        using (var process = Process.Start(start))
        {
            // The loop stops when the link appears, 40 seconds pass, or the process exits; the
            // half-second pause lets the writes finish.
            var end = DateTime.Now.AddSeconds(40);
            while (!File.Exists(link) && DateTime.Now < end && !process.HasExited) Thread.Sleep(200);
            Thread.Sleep(500);
            if (!process.HasExited) process.Kill();
        }
        // The installed copy must match the built program byte for byte.
        Assert.Equal(File.ReadAllBytes(Harness.Exe), File.ReadAllBytes(copy));
        var bytes = File.ReadAllBytes(link);
        // A shell link starts with header size 0x4C (76) followed by its 16-byte class id.
        Assert.Equal(0x4C, BitConverter.ToInt32(bytes, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(bytes.Skip(4).Take(16).ToArray()));
        // LinkInfo follows the 76-byte header; its LocalBasePath is the copied program.
        int info = 76, basePath = info + BitConverter.ToInt32(bytes, info + 16);
        // LinkInfo's field at offset 16 is the offset of LocalBasePath, a zero-terminated string
        // read up to the first zero byte.
        Assert.Equal(copy, Encoding.UTF8.GetString(bytes, basePath, Array.IndexOf(bytes, (byte)0, basePath) - basePath));
        // The string after LinkInfo is the working directory: a 2-byte character count N followed
        // by 2N bytes of UTF-16.
        int workingDir = info + BitConverter.ToInt32(bytes, info);
        Assert.Equal(Path.GetDirectoryName(copy), Encoding.Unicode.GetString(bytes, workingDir + 2, BitConverter.ToInt16(bytes, workingDir) * 2));
    }

    [Fact]
    public void ScreenshotModesSaveImages()
    {
        var dir = Harness.Temp();
        Assert.Equal(0, Harness.Run("--screenshot " + Path.Combine(dir, "main.png")));
        Assert.Equal(0, Harness.Run("--settings-screenshot " + Path.Combine(dir, "settings.png")));
        // Only minimum sizes are checked: the main window at least 960 × 600, and the settings
        // dialog at least 660 wide.
        using (var main = Image.FromFile(Path.Combine(dir, "main.png"))) Assert.True(main.Width >= 960 && main.Height >= 600);
        using (var settings = Image.FromFile(Path.Combine(dir, "settings.png"))) Assert.True(settings.Width >= 660);
    }

    [Fact]
    public void ApiTestDecodesTheStageOrder()
    {
        File.Delete(Beside("client-api-test.txt"));
        var config = Path.Combine(Harness.Temp(), "config.json");
        // The config holds only the StubServer key; the mode reads the server address from
        // elsewhere.
        File.WriteAllText(config, "{\"token\": \"" + StubServer.Key + "\"}");
        // The mode polls its fixed address, which /etc/hosts maps to this machine (see README).
        using (new StubServer(80)) Assert.Equal(0, Harness.Run("--api-test " + config));
        Assert.StartsWith("PASS", File.ReadAllText(Beside("client-api-test.txt")));
    }

    [Fact]
    public void RenderReceiptsDrawsEachWidth()
    {
        var dir = Harness.Temp();
        Assert.Equal(0, Harness.Run("--render-receipts " + dir));
        // Page 0 of each width is saved as receipt-width-0.png. For 80 mm: 8000 / 25.4 = 314.96
        // hundredths of an inch, × 1.5 = 472.4 pixels, with 3 pixels allowed either way.
        foreach (var width in new[] { 58, 80, 82, 210 })
            using (var page = Image.FromFile(Path.Combine(dir, "receipt-" + width + "-0.png")))
                // 1.5 pixels per hundredth of an inch.
                Assert.InRange(page.Width, width * 100 / 25.4 * 1.5 - 3, width * 100 / 25.4 * 1.5 + 3);
    }
}
