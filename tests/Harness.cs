using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real launcher: its Root is this test folder, where the build copies the worker's
/// stand-ins into tools/. Each test starts from a Root with nothing set up.
/// </summary>
static class Harness {
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Scratch = Path.Combine(Path.GetTempPath(), "burner-tests");
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
        BindingFlags.Static;

    internal static void Reset() {
        foreach (string name in new[] { "GameData", "assets", "update", "settings.json" }) {
            string path = Path.Combine(Root, name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            if (File.Exists(path)) File.Delete(path);
        }
        File.WriteAllText(Path.Combine(Root, "tools", "version.txt"), "0.18\n");
        if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
        Directory.CreateDirectory(Scratch);
    }

    /// <summary>A small disc image: zeros with marker written at offset.</summary>
    internal static string Image(string name, string marker = "MICROSOFT*XBOX*MEDIA",
            int offset = 0x10000, int size = 0x12000) {
        var bytes = new byte[size];
        System.Text.Encoding.ASCII.GetBytes(marker).CopyTo(bytes, offset);
        string path = Path.Combine(Scratch, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    internal static object Get(object target, string name) {
        return typeof(BurnerLauncher).GetField(name, Any).GetValue(target);
    }

    internal static object Call(object target, string name, params object[] args) {
        return typeof(BurnerLauncher).GetMethod(name, Any).Invoke(target, args);
    }

    /// <summary>Runs a worker action through the launcher's ReadWorker, off the window's thread.</summary>
    internal static Tuple<int, string, string> Work(string action) {
        return ((Task<Tuple<int, string, string>>)Call(null, "ReadWorker", action)).Result;
    }

    internal static void Ready() {
        Assert.Equal(0, Work("use-iso --iso " + BurnerLauncher.Quote(Image("game.iso"))).Item1);
    }

    static readonly SynchronizationContext Window = StartWindowThread();

    /// <summary>
    /// Windows Forms under Mono keeps to one UI thread, so every window of the tests lives on this
    /// one, which runs a message loop for the whole run.
    /// </summary>
    static SynchronizationContext StartWindowThread() {
        SynchronizationContext context = null;
        var started = new ManualResetEventSlim();
        var thread = new Thread(() => {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return context;
    }

    /// <summary>Runs body on the window thread and waits for it to end.</summary>
    internal static void OnWindowThread(Func<Task> body) {
        var done = new TaskCompletionSource<bool>();
        Window.Post(async delegate {
            try { await body(); done.SetResult(true); } catch (Exception e) { done.SetException(e); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The window thread did not finish.");
    }

    /// <summary>
    /// Opens the launcher window, waits for its start-up work, runs body and closes the window.
    /// </summary>
    internal static void Run(Func<BurnerLauncher, Task> body) {
        OnWindowThread(async () => {
            var shown = new TaskCompletionSource<bool>();
            var form = new BurnerLauncher();
            form.Shown += delegate { shown.SetResult(true); };
            try {
                form.Show(); await shown.Task; await Idle(form); await body(form);
            } finally {
                if (!form.IsDisposed) { typeof(BurnerLauncher).GetField("busy", Any).SetValue(form, false); form.Close(); }
            }
        });
    }

    internal static async Task Idle(BurnerLauncher form) {
        for (int i = 0; (bool)Get(form, "busy"); i++) {
            if (i > 600) throw new TimeoutException("The launcher stayed busy.");
            await Task.Delay(50);
        }
    }

    internal static Task Operation(BurnerLauncher form, string action, string extra) {
        return (Task)Call(form, "Operation", action, extra);
    }

    internal static void WaitUntil(Func<bool> done) {
        for (int i = 0; !done(); i++) {
            if (i > 1200) throw new TimeoutException("Waited a minute in vain.");
            Thread.Sleep(50);
        }
    }

    /// <summary>Process ids whose command line holds every one of the given words.</summary>
    internal static List<int> Processes(params string[] words) {
        var found = new List<int>();
        foreach (string folder in Directory.GetDirectories("/proc")) {
            int id;
            if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
            try {
                string line = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
                if (words.All(line.Contains)) found.Add(id);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>Starts the built launcher in folder as its own process, with LAUNCH_DIRECTLY=1.</summary>
    internal static int StartDirectly(string folder) {
        var start = new ProcessStartInfo("mono", BurnerLauncher.Quote(Path.Combine(folder, "BurnerLauncher.exe"))) {
            UseShellExecute = false };
        start.EnvironmentVariables["LAUNCH_DIRECTLY"] = "1";
        using (var launcher = Process.Start(start)) {
            Assert.True(launcher.WaitForExit(60000));
            return launcher.ExitCode;
        }
    }

    internal static string Config() {
        return File.ReadAllText(Path.Combine(Root, "GameData", "xbe-runtime", "config.json"));
    }

    internal static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    internal static Button Find(Form form, string text) {
        return All(form).OfType<Button>().Single(b => b.Text == text || b.Name == text);
    }

    /// <summary>Clicks as a person would, then waits until the work it started has ended.</summary>
    internal static async Task Click(BurnerLauncher form, params string[] texts) {
        foreach (string text in texts) { Find(form, text).PerformClick(); await Idle(form); }
    }

    internal static string Status(BurnerLauncher form) { return ((Label)Get(form, "status")).Text; }

    /// <summary>Closes the next message box with answer as its result.</summary>
    internal static void Answer(DialogResult answer) {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) {
                if (open is BurnerLauncher) continue;
                timer.Dispose(); open.DialogResult = answer;
            }
        };
        timer.Start();
    }
}
