using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ConnectOrderPrint;
using Xunit;

// Disk.Root and L are static, and two forms at once crash libcairo, so no two tests run together.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectOrderPrint.exe");
    public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
    public const string Pdf = "PDF datoteka (bez pisača)";

    static string Up(string dir) => File.Exists(Path.Combine(dir, "stubs", "server.py")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/')));

    public static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cop-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        Directory.CreateDirectory(dir); return dir;
    }

    /// <summary>Points Disk at an empty folder and sets the language back to Croatian.</summary>
    public static void FreshDisk() { Disk.Root = Temp(); L.Code = "hr"; }

    /// <summary>Pumps the message loop until done holds.</summary>
    public static void WaitFor(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("The window did not reach the expected state.");
            Application.DoEvents(); Thread.Sleep(20);
        }
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    public static SoftButton Button(Control root, string text) => All(root).OfType<SoftButton>().First(b => b.Text == text);
    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    /// <summary>A shown MainForm on the saved settings, with a WinForms context for its awaits.</summary>
    public static MainForm Window(Settings settings)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Disk.Save("settings.dat", settings);
        var form = new MainForm(false); form.Show(); Application.DoEvents();
        return form;
    }

    public static void Click(Control root, string text) { Button(root, text).PerformClick(); Application.DoEvents(); }

    public static List<Entry> Journal(Settings s) => Disk.Load(Disk.Journal(s), new List<Entry>());

    /// <summary>Runs the program as a process; null env values remove the variable.</summary>
    public static int Run(string args, Dictionary<string, string> env = null, int seconds = 120)
    {
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
        foreach (var pair in env ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (var process = Process.Start(start))
        {
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(args); }
            return process.ExitCode;
        }
    }
}

/// <summary>
/// Answers the modal dialogs a test opens: message boxes are recorded and answered, and any other
/// dialog goes to OnForm.
/// </summary>
sealed class Dialogs : IDisposable
{
    public readonly List<string> Texts = new List<string>();
    public DialogResult Answer = DialogResult.OK;
    public Action<Form> OnForm;
    /// <summary>Runs while a message box is still open, before it is answered.</summary>
    public Action OnMessage;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
    readonly HashSet<Form> seen = new HashSet<Form>();

    public Dialogs()
    {
        timer.Tick += delegate
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToArray())
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Handled after the tick, so a dialog that OnForm opens is answered too.
                if (text == null) { if (OnForm != null) form.BeginInvoke(OnForm, form); continue; }
                Texts.Add((string)text.GetValue(form)); OnMessage?.Invoke(); form.DialogResult = Answer;
            }
        };
        timer.Start();
    }

    public void Dispose() { timer.Dispose(); }
}

/// <summary>
/// The server stand-in from stubs/ on a free loopback port, on a copy of its data.
/// </summary>
sealed class StubServer : IDisposable
{
    public const string Key = "demo-device-key";
    public readonly string Data, Url, Pdfs = Harness.Temp();
    readonly Process process;

    public StubServer(int port = 0)
    {
        Data = Path.Combine(Harness.Temp(), "data.json");
        File.Copy(Path.Combine(Harness.Repo, "stubs", "data.json"), Data);
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Harness.Repo, "stubs", "server.py") + "\" --port " + port + " \"" + Data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        Url = process.StandardOutput.ReadLine().Split(' ').Last();
    }

    public Settings Settings(string printer = Harness.Pdf) => new Settings { Url = Url, Token = Key, LocalHttp = true, Printer = printer, PdfDirectory = Pdfs, Language = "hr", Sound = "Isključeno" };

    /// <summary>Queues more print attempts, as the administration does for a new order or a reprint.</summary>
    public void Queue(params object[] orderAndAttempt)
    {
        var data = Disk.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Data));
        var attempts = (System.Collections.ArrayList)data["attempts"];
        for (int i = 0; i < orderAndAttempt.Length; i += 2) attempts.Add(new Dictionary<string, object> { { "order_id", orderAndAttempt[i] }, { "attempt", orderAndAttempt[i + 1] } });
        File.WriteAllText(Data, Disk.Json.Serialize(data));
    }

    public Reply Call(string action, Job job = null, string target = null, string expected = null) => new Api(Settings()).Call(action, job, null, target, expected);

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}
