using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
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

    internal static void Ready(string image = "game.iso") {
        Assert.Equal(0, Work("use-iso --iso " + BurnerLauncher.Quote(Image(image))).Item1);
    }

    /// <summary>
    /// Opens the launcher window on its own UI thread, waits for its start-up work, runs body
    /// there and closes the window.
    /// </summary>
    internal static void Run(Func<BurnerLauncher, Task> body) {
        Exception error = null;
        var thread = new Thread(() => {
            var form = new BurnerLauncher();
            form.Shown += async delegate {
                try { await Idle(form); await body(form); } catch (Exception e) { error = e; }
                if (!form.IsDisposed) { typeof(BurnerLauncher).GetField("busy", Any).SetValue(form, false); form.Close(); }
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(2))) throw new TimeoutException("The window did not close.");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    internal static async Task Idle(BurnerLauncher form) {
        for (int i = 0; (bool)Get(form, "busy"); i++) {
            if (i > 600) throw new TimeoutException("The launcher stayed busy.");
            await Task.Delay(50);
        }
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

    /// <summary>Answers the next message box with the button that gives answer.</summary>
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
