/*
 * Tests that drive the real BurnerLauncher, one per job, against the shared Root that the
 * constructor resets. Most tests open the window through Harness.Run on the one window thread.
 * They act through Operation, Click or reflection, then check the heading, description and status
 * labels or files under Root/GameData. Some first set up state with worker actions (Ready, Work),
 * so the window opens already set up. Two start the built launcher as its own process with
 * StartDirectly. All tests share Root, so they depend on the assembly-wide switch in Harness that
 * turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Harness;

/// <summary>One test for each job of the launcher, in the order of the jobs' list.</summary>
public class LauncherTests {
    /// <summary>
    /// xUnit makes a new instance for every test, so Reset runs before each one. It deletes
    /// GameData, assets, update and settings.json, rewrites tools/version.txt as 0.18 and empties
    /// Scratch.
    /// </summary>
    public LauncherTests() { Reset(); }

    /// <summary>
    /// The heading, description and language controls are private fields of the form, read by
    /// reflection through Harness.Get.
    /// </summary>
    static string Heading(BurnerLauncher form) { return ((Label)Get(form, "heading")).Text; }
    static string Description(BurnerLauncher form) { return ((Label)Get(form, "description")).Text; }
    static ComboBox Language(BurnerLauncher form) { return (ComboBox)Get(form, "language"); }

    [Fact]
    public void QuoteFollowsTheWindowsRules() {
        Assert.Equal("\"plain\"", BurnerLauncher.Quote("plain"));
        Assert.Equal("\"C:\\a b\\c\"", BurnerLauncher.Quote("C:\\a b\\c"));
        // A backslash right before a quote is doubled and the quote is escaped, so a\"b becomes
        // a\\\"b inside the outer quotes.
        Assert.Equal("\"a\\\\\\\"b\"", BurnerLauncher.Quote("a\\\"b"));
        // A trailing backslash is doubled so it does not escape the closing quote: C:\a b\ becomes
        // "C:\a b\\".
        Assert.Equal("\"C:\\a b\\\\\"", BurnerLauncher.Quote("C:\\a b\\"));
    }

    [Fact]
    public void SecondLauncherSaysSoAndExits() {
        int code = 0;
        OnWindowThread(async () => {
            // The mutex is held by the window thread while Main runs, and Answer closes the
            // message box with OK so Main can return; the test expects exit code 1.
            using (new Mutex(true, @"Local\UrbanChaosBurnerEdition")) {
                Answer(DialogResult.OK);
                // The string[] is wrapped in an object[] so Invoke passes it as Main's one
                // argument instead of spreading it as the argument list.
                code = (int)Call(null, "Main", new object[] { new string[0] });
            }
            // This only gives the lambda an await, as OnWindowThread takes a Func<Task>.
            await Task.CompletedTask;
        });
        Assert.Equal(1, code);
    }

    [Fact]
    public void StagedUpdateLeftAtStartIsAppliedAndTheLauncherComesBack() {
        Ready();
        string copy = Path.Combine(Scratch, "launcher");
        // Copies tools, the exe and settings.json into Scratch/launcher, keeping each path
        // relative to Root, so the restart and the applied update happen in the copy and Root
        // stays as it was.
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "tools"), "*", SearchOption.AllDirectories)
                .Concat(new[] { Path.Combine(Root, "BurnerLauncher.exe"), Path.Combine(Root, "settings.json") })) {
            string target = Path.Combine(copy, file.Substring(Root.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // The copied python.exe is marked executable so the copied launcher can run it.
        Process.Start("chmod", "+x " + Path.Combine(copy, "tools", "python", "python.exe")).WaitForExit();
        // A staged update folder in the copy is what SetupProcess.TryRecover looks for at start.
        // Its version 0.19 differs from the 0.18 that Reset wrote, so the test can tell the update
        // was applied.
        Directory.CreateDirectory(Path.Combine(copy, "update", "tools"));
        File.WriteAllText(Path.Combine(copy, "update", "tools", "version.txt"), "0.19\n");

        // The first process exits with 0 after handing off. WaitUntil then polls every 50 ms until
        // config.json appears in Root's GameData and no process command line still names the copy.
        Assert.Equal(0, StartDirectly(copy));
        WaitUntil(() => File.Exists(Path.Combine(Root, "GameData", "xbe-runtime", "config.json")) &&
            Processes(copy).Count == 0);
        Assert.False(Directory.Exists(Path.Combine(copy, "update")));
        Assert.Equal("0.19", File.ReadAllText(Path.Combine(copy, "tools", "version.txt")).Trim());
    }

    [Fact]
    public void ReadySetupStartsTheGameWithoutAWindow() {
        Ready();
        // With LAUNCH_DIRECTLY=1 and a ready setup, the launcher writes the game config with
        // language 0 when none was chosen.
        Assert.Equal(0, StartDirectly(Root));
        Assert.Contains("\"language\": 0", Config());
    }

    [Fact]
    public void WindowSetsUpTheImageInTheAssetsFolder() {
        Directory.CreateDirectory(Path.Combine(Root, "assets"));
        // The name is a rooted path, so Path.Combine inside Image ignores Scratch and writes the
        // image into Root/assets.
        Image(Path.Combine(Root, "assets", "game.xiso"));
        Run(async form => {
            Assert.Equal("READY TO PLAY", Heading(form));
            Assert.True(((Button)Get(form, "play")).Visible);
            Assert.Equal("Your Xbox ISO is connected. Keep it in place for play and updates.", Description(form));
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void UseIsoDirectlyTakesOnlyAnXboxImage() {
        Run(async form => {
            // The marker NOT A DISC stands at the usual offset in place of the Xbox marker, so the
            // image is refused and the heading stays on setup.
            await Operation(form, "use-iso", " --iso " + BurnerLauncher.Quote(Image("other.iso", "NOT A DISC")));
            Assert.Equal("other.iso is not an Xbox disc image. Choose your Xbox ISO or XISO.", Status(form));
            Assert.Equal("PREPARE YOUR GAME", Heading(form));
            // A name with a space checks that Quote keeps the path as one argument.
            await Operation(form, "use-iso", " --iso " + BurnerLauncher.Quote(Image("my game.iso")));
            Assert.Equal("READY TO PLAY", Heading(form));
            Assert.True(((Control)Get(form, "home")).Visible);
        });
    }

    [Fact]
    public void ImportOnceCopiesTheImageWithProgress() {
        // 3 << 20 is 3 MiB, far more than the default 0x12000 bytes, so the copy runs long enough
        // to report progress up to 100.
        string iso = Image("game.iso", size: 3 << 20);
        Run(async form => {
            await Operation(form, "import", " --iso " + BurnerLauncher.Quote(iso));
            Assert.Equal(100, ((ProgressBar)Get(form, "progress")).Value);
            // Deleting the source ISO and then rereading the ready state shows that play no longer
            // needs it.
            File.Delete(iso);
            await (Task)Call(form, "RefreshReady", true);
            Assert.Equal("Your installed game is ready. No ISO is needed to play.", Description(form));
        });
    }

    [Fact]
    public void UseExistingInstallTakesAFolderHoldingGameData() {
        Ready();
        string previous = Path.Combine(Scratch, "previous");
        Directory.CreateDirectory(previous);
        // Moving GameData out and deleting settings.json makes the window start unset.
        // use-installation is then given the parent folder, and data must point at
        // previous/GameData.
        Directory.Move(Path.Combine(Root, "GameData"), Path.Combine(previous, "GameData"));
        File.Delete(Path.Combine(Root, "settings.json"));
        Run(async form => {
            Assert.Equal("PREPARE YOUR GAME", Heading(form));
            await Operation(form, "use-installation", " --installation " + BurnerLauncher.Quote(previous));
            Assert.Equal("READY TO PLAY", Heading(form));
            Assert.Equal(Path.Combine(previous, "GameData"), Get(form, "data"));
        });
    }

    [Fact]
    public void PlaySavesTheLanguageAndRereadsTheStatus() {
        Ready();
        Run(async form => {
            // The language choice is only pending until PLAY. The toggle and the verify between
            // the two must not reset it.
            Language(form).SelectedIndex = 1;
            // A toggle or a verify before Play keeps the pending choice.
            await Click(form, "MANAGE", "SUPPORT", "DIAGNOSTIC LOGGING: OFF", "GAME FILES", "VERIFY FILES");
            await Click(form, "manageBack", "PLAY");
            Assert.Equal("Ready to play.", Status(form));
            Assert.Equal(1, Language(form).SelectedIndex);
        });
        // Config is read after Run has closed the window, so PLAY's write has finished.
        Assert.Contains("\"language\": 1", Config());
    }

    [Fact]
    public void LanguageListShowsTheSavedLanguage() {
        // Language 2 is saved by a launch before the window opens. The list must then show it as
        // Italiano.
        Ready(); Work("launch --language 2");
        Run(async form => { Assert.Equal("Italiano", Language(form).Text); await Task.CompletedTask; });
    }

    [Fact]
    public void SpanishIsRefusedWhileNotAvailable() {
        Run(async form => {
            Language(form).SelectedIndex = 4;
            // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
            // protected handler is invoked by reflection as a user choice would. Without a ready
            // setup, index 4 is refused and the list goes back to 0.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Language(form), new object[] { EventArgs.Empty });
            Assert.Equal(0, Language(form).SelectedIndex);
            Assert.StartsWith("Set up your Xbox game first.", Status(form));
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void SkipStartupToggleReachesTheNextSession() {
        Ready();
        Run(async form => {
            // Buttons are found by their current text, so each toggle is clicked under the label
            // it shows at that moment.
            await Click(form, "MANAGE", "SKIP STARTUP: OFF");
            Assert.Equal("Skip startup is now ON.", Status(form));
            await Click(form, "manageBack", "PLAY");
            Assert.Contains("\"skip_startup\": true", Config());
            await Click(form, "MANAGE", "SKIP STARTUP: ON");
            // Find uses Single, so this also checks that exactly one button carries the OFF label
            // after toggling back.
            Assert.Equal("SKIP STARTUP: OFF", Find(form, "SKIP STARTUP: OFF").Text);
        });
    }

    [Fact]
    public void VerifyFilesFindsAChangedImage() {
        // Import copies the image to GameData/game.iso. Appending bytes to it later must make
        // VERIFY FILES report a change.
        Assert.Equal(0, Work("import --iso " + BurnerLauncher.Quote(Image("game.iso"))).Item1);
        Run(async form => {
            await Click(form, "MANAGE", "GAME FILES", "VERIFY FILES");
            Assert.Equal("File verification completed successfully.", Status(form));
            string image = Path.Combine(Root, "GameData", "game.iso");
            File.AppendAllText(image, "changed");
            await Click(form, "VERIFY FILES");
            Assert.Equal(image + " has changed since setup. Use Select Game / Repair.", Status(form));
            await Click(form, "SELECT GAME / REPAIR");
            Assert.True(((Control)Get(form, "source")).Visible);
        });
    }

    [Fact]
    public void FolderButtonsOpenExplorer() {
        string bin = Path.Combine(Scratch, "bin"), opened = Path.Combine(Scratch, "opened");
        Directory.CreateDirectory(bin);
        // A shell script named explorer.exe, put first on PATH, appends each folder it is given to
        // the file opened, so the test can read what would have been shown.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try {
            // With the logs folder deleted, OPEN LOGS only reports the missing folder, so exactly
            // two lines are expected: GAME FOLDER and SAVES.
            Ready(); Directory.Delete(Path.Combine(Root, "GameData", "logs"));
            Run(async form => {
                await Click(form, "MANAGE", "SUPPORT", "OPEN LOGS");
                Assert.Equal("This folder has not been created yet.", Status(form));
                await Click(form, "GAME FILES", "GAME FOLDER", "SAVES");
            });
            WaitUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            string data = Path.Combine(Root, "GameData");
            // The two Explorer processes run at once, so their lines may come in either order.
            Assert.Equal(new[] { data, Path.Combine(data, "xbe-runtime", "hdd") },
                File.ReadAllLines(opened).OrderBy(line => line));
        } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void TexturePackMustBeAZip() {
        Ready();
        string pack = Path.Combine(Scratch, "textures.zip");
        // A real ZIP with one entry, hd/wall.dds. The earlier fake.zip is a disc image and must be
        // refused by name.
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("hd/wall.dds").Open())) writer.Write("texture");
        Run(async form => {
            await Operation(form, "textures", " --pack " + BurnerLauncher.Quote(Image("fake.zip")));
            Assert.Equal("fake.zip is not an HD texture pack. Choose the texture ZIP.", Status(form));
            await Operation(form, "textures", " --pack " + BurnerLauncher.Quote(pack));
        });
        Assert.Equal("texture", File.ReadAllText(Path.Combine(Root, "GameData", "textures", "hd", "wall.dds")));
    }

    [Fact]
    public void SpanishVoicesNeedTheEuropeanDiscAndSelectSpanish() {
        Ready();
        Run(async form => {
            await Operation(form, "voices", " --iso " + BurnerLauncher.Quote(Image("ps2.iso", "SLUS_210.93")));
            Assert.Equal("ps2.iso is not the European PS2 disc (SLES-53991). Choose that ISO.", Status(form));
            // The accepted disc has the marker SLES_539.91 at 0x8000 instead of the Image default
            // 0x10000. Adding the voices selects Spanish at index 4.
            await Operation(form, "voices", " --iso " + BurnerLauncher.Quote(Image("ps2.iso", "SLES_539.91", 0x8000)));
            Assert.Equal(4, Language(form).SelectedIndex);
        });
    }

    [Fact]
    public void UpdateIsDownloadedCheckedAndStagedBeforeTheLauncherCloses() {
        string releases = Path.Combine(Scratch, "releases"), pack = Path.Combine(releases, "release.zip");
        Directory.CreateDirectory(releases);
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("tools/version.txt").Open())) writer.Write("0.19\n");
        string sha;
        // The SHA-256 of the release ZIP is written as uppercase hex without dashes. publish
        // writes latest.json with whatever digest it is given.
        using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(pack))).Replace("-", "");
        Action<string> publish = digest => File.WriteAllText(Path.Combine(releases, "latest.json"),
            "{\"version\": \"0.19\", \"file\": \"release.zip\", \"sha256\": \"" + digest + "\"}");
        Environment.SetEnvironmentVariable("LAUNCHER_RELEASES", releases);
        BurnerLauncher launcher = null;
        try {
            Run(async form => {
                launcher = form;
                // Sixty-four zeros cannot match the ZIP's digest, so the first update must fail
                // its checksum and leave no update folder. Answer confirms the update prompt each
                // time.
                publish(new string('0', 64)); Answer(DialogResult.Yes);
                await (Task)Call(form, "UpdateRelease");
                Assert.Equal("The download of version 0.19 failed its checksum. Nothing was changed.", Status(form));
                Assert.False(Directory.Exists(Path.Combine(Root, "update")));
                publish(sha); Answer(DialogResult.Yes);
                // With the right digest, the release is staged in Root/update and the form closes
                // itself, which is why launcher is kept and checked after Run.
                await (Task)Call(form, "UpdateRelease");
            });
        } finally {
            Environment.SetEnvironmentVariable("LAUNCHER_RELEASES", null);
            // Any apply-update started for this test process is killed so it does not outlive the
            // test.
            foreach (int id in Processes("apply-update", "--launcher-pid " + Process.GetCurrentProcess().Id))
                Process.GetProcessById(id).Kill();
        }
        Assert.True(launcher.IsDisposed);
        Assert.Equal("0.19\n", File.ReadAllText(Path.Combine(Root, "update", "tools", "version.txt")));
    }

    [Fact]
    public void DiagnosticLoggingToggleWritesTheSessionLog() {
        Ready();
        Run(async form => {
            await Click(form, "MANAGE", "SUPPORT", "DIAGNOSTIC LOGGING: OFF");
            Assert.Equal("Diagnostic logging is now ON.", Status(form));
            await Click(form, "manageBack", "PLAY");
        });
        // After one session with logging on, session.log must hold exactly one line.
        Assert.Single(File.ReadAllLines(Path.Combine(Root, "GameData", "logs", "session.log")));
    }

    [Fact]
    public void CancelStopsAnImportThatClosingCouldNot() {
        Run(async form => {
            // The import is not awaited, so Close is attempted while it still runs. The close is
            // refused with a status that points to Cancel.
            Task import = Operation(form, "import", " --iso " + BurnerLauncher.Quote(Image("game.iso")));
            form.Close();
            Assert.Equal("Use Cancel to stop setup safely.", Status(form));
            Find(form, "CANCEL").PerformClick();
            await import;
            Assert.Equal("Cancelled. Nothing was changed.", Status(form));
            Assert.False(Directory.Exists(Path.Combine(Root, "GameData")));
            await Click(form, "SELECT GAME");
            // Escape on the source page returns home, and QUIT must then dispose the form.
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.True(((Control)Get(form, "home")).Visible);
            Find(form, "QUIT").PerformClick();
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void NavigationReachesEveryPageAndSection() {
        Run(async form => {
            Assert.Equal("PREPARE YOUR GAME", Heading(form));
            Assert.Equal("Select Game to get started.", Status(form));
            await Click(form, "MANAGE");
            // Each section's AccessibleName is the text or name of the button that shows it, so
            // clicking it must make that section visible.
            foreach (var section in (TableLayoutPanel[])Get(form, "manageSections")) {
                await Click(form, section.AccessibleName);
                Assert.True(section.Visible);
            }
            await Click(form, "manageBack", "SELECT GAME");
            Assert.True(((Control)Get(form, "source")).Visible);
            await Click(form, "sourceBack");
            Assert.True(((Control)Get(form, "home")).Visible);
        });
    }
}
