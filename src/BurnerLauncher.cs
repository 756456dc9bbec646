/*
 * A Windows Forms launcher that prepares and starts the game by running a bundled Python script as
 * a child process and reading JSON lines from its output. Main allows only one instance through a
 * named mutex, asks the script for status, and launches the game straight away when that check
 * exits with 0; otherwise it shows the form. The form has three pages: home, game source, and
 * manage with six sections. The setup, add-on, toggle, play and update buttons go through
 * Operation, Play or UpdateRelease, which set the shared busy and running flags, run the script
 * through RunWorker, then call RefreshReady so ApplyStatus and SetEnabled refresh the labels and
 * button states. Cancellation works by creating a file whose path was passed to the script with
 * --cancel.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class BurnerLauncher : Form {
    /// <summary>
    /// Folder of the running executable. The Python runtime, the script, cover.png, the cancel
    /// files and the default GameData folder are all found relative to it.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    readonly Label status = new Label(), heading = new Label(), description = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Panel pages = new Panel();
    /// <summary>
    /// The three top-level pages share the pages panel, and ShowPage makes exactly one of them
    /// visible.
    /// </summary>
    readonly TableLayoutPanel home = Page(), source = Page(), manage = Page();
    readonly TableLayoutPanel manageSettings = Page(), manageFiles = Page(), manageAddons = Page(),
        managePrototypes = Page(), manageUpdates = Page(), manageSupport = Page();
    /// <summary>
    /// Parallel arrays filled in the constructor: section index i is shown by navigation button i,
    /// and ShowManageSection depends on that pairing.
    /// </summary>
    readonly TableLayoutPanel[] manageSections;
    readonly Button[] manageNavigation;
    readonly ComboBox language = new ComboBox();
    readonly Button play, select, textures, voices, verify, folder, saves, cancel, diagnostics,
        updates, skipStartup;
    /// <summary>
    /// data starts as Root\GameData and is replaced by the "data" field of each status report.
    /// cancelPath is non-null only while an Operation or update run can be cancelled.
    /// </summary>
    string data = Path.Combine(Root, "GameData"), cancelPath;
    /// <summary>
    /// busy is true while any worker or game session is in progress. running marks the game session
    /// started by Play, where cancelling is not offered and closing is refused. ready mirrors the
    /// status report's "ready" field.
    /// </summary>
    bool busy, running, ready, spanishAvailable, diagnosticLogging, updatePrepared,
        skipStartupEnabled;
    Image cover;

    /// <summary>
    /// Wraps a value in double quotes so a Windows command line parses it back unchanged.
    /// Backslashes are counted and only doubled when they precede a quote or the closing quote. For
    /// example, C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    internal static string Quote(string value) {
        var quoted = new StringBuilder("\""); int backslashes = 0;
        foreach (char c in value) {
            // Backslashes are held back until the next character shows whether they must be
            // doubled.
            if (c == '\\') { backslashes++; continue; }
            // Before a quote, n backslashes become 2n+1 so the quote itself is escaped. Before any
            // other character they stay as n.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes); quoted.Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the final backslash cannot escape the closing quote.
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Builds the command for one script action. extra must begin with a space because it is
    /// appended directly after the action name. -B keeps Python from writing bytecode files, and
    /// both output streams are redirected so callers can read the JSON replies.
    /// </summary>
    internal static ProcessStartInfo Worker(string action, string extra = "") {
        return new ProcessStartInfo(Path.Combine(Root, "tools", "python", "python.exe"),
            "-B " + Quote(Path.Combine(Root, "tools", "import_game.py")) + " " + action + extra) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Root
        };
    }

    /// <summary>
    /// Parses the script's output as JSON, one object per line, and returns the last line that
    /// parsed. Lines that throw are skipped and null results keep the previous row, so empty or
    /// non-JSON output yields an empty dictionary.
    /// </summary>
    static Dictionary<string, object> Row(string text) {
        var row = new Dictionary<string, object>();
        foreach (string line in text.Split('\n')) try {
            row = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line) ?? row;
        } catch { }
        return row;
    }

    /// <summary>
    /// Values are converted with Convert.ToString, so a JSON true arrives as "True". That is why
    /// callers compare flags against "True". A missing key returns fallback.
    /// </summary>
    static string Field(Dictionary<string, object> row, string key, string fallback = "") {
        object v; return row.TryGetValue(key, out v) ? Convert.ToString(v) : fallback;
    }

    /// <summary>
    /// Runs an action to completion and returns its exit code, full stdout and full stderr. Both
    /// streams are read before waiting, so the child cannot stall on a full pipe, and the wait runs
    /// on the thread pool so the UI thread stays free.
    /// </summary>
    async static Task<Tuple<int, string, string>> ReadWorker(string action) {
        using (var p = Process.Start(Worker(action))) {
        var outputTask = p.StandardOutput.ReadToEndAsync();
        var errorTask = p.StandardError.ReadToEndAsync();
        await Task.Run(() => p.WaitForExit());
        return Tuple.Create(p.ExitCode, await outputTask, await errorTask);
        }
    }

    /// <summary>
    /// Creates a scrollable single-column page. Rows are appended later by Add, and the constructor
    /// finally adds a filler row.
    /// </summary>
    static TableLayoutPanel Page() {
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0,
            AutoScroll = true, Margin = Padding.Empty, Padding = new Padding(0, 4, 6, 4) };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        return page;
    }

    /// <summary>
    /// Appends a fixed-height row and places the control in it, so controls stack in call order
    /// from the top.
    /// </summary>
    static void Add(TableLayoutPanel page, Control control, int height) {
        page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        page.Controls.Add(control, 0, page.RowCount - 1);
    }

    static Label TextLabel(string text, int size = 10) {
        return new Label { Text = text, Dock = DockStyle.Fill, BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(187, 201, 193),
            Font = new Font("Segoe UI", size), Margin = Padding.Empty,
            Padding = new Padding(0, 4, 0, 0) };
    }

    /// <summary>
    /// Creates a styled button. primary selects the larger italic font and the olive border. Focus
    /// brightens the border and losing focus restores the colour matching primary, giving keyboard
    /// users a visible focus mark.
    /// </summary>
    Button MakeButton(string text, EventHandler handler, bool primary = false) {
        var b = new Button {
            Text = text, AccessibleName = text, Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(59, 76, 62) : Color.FromArgb(22, 39, 42),
            ForeColor = Color.FromArgb(237, 237, 222),
            Font = new Font("Segoe UI", primary ? 14 : 10,
                primary ? FontStyle.Bold | FontStyle.Italic : FontStyle.Bold),
            Margin = new Padding(0, 3, 0, 3), Padding = new Padding(12, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = primary ? Color.FromArgb(168, 164, 111)
            : Color.FromArgb(65, 91, 88);
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(49, 69, 64);
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(71, 86, 65);
        b.Enter += delegate { b.FlatAppearance.BorderColor = Color.FromArgb(223, 223, 193); };
        b.Leave += delegate {
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(168, 164, 111)
                : Color.FromArgb(65, 91, 88);
        };
        b.Click += handler;
        return b;
    }

    /// <summary>
    /// Builds a page title row with a BACK button that always returns to the home page. backName
    /// sets the button's Name so it can be found by name.
    /// </summary>
    TableLayoutPanel PageHeading(string title, string backName) {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        var label = TextLabel(title, 18); label.Font = new Font("Segoe UI", 18,
            FontStyle.Bold | FontStyle.Italic);
        label.ForeColor = Color.FromArgb(237, 237, 222);
        panel.Controls.Add(label, 0, 0);
        var back = MakeButton("BACK", delegate { ShowPage(home); });
        back.Name = backName;
        panel.Controls.Add(back, 1, 0);
        return panel;
    }

    /// <summary>
    /// Shows only the requested top-level page. BringToFront makes it the topmost of the three
    /// controls filling the pages panel.
    /// </summary>
    void ShowPage(TableLayoutPanel page) {
        home.Visible = (page == home); source.Visible = (page == source);
        manage.Visible = (page == manage); page.BringToFront();
    }

    /// <summary>
    /// Shows the chosen manage section, hides the others, and highlights the matching navigation
    /// button by its shared index.
    /// </summary>
    void ShowManageSection(TableLayoutPanel section) {
        for (int index = 0; index < manageSections.Length; index++) {
            bool selected = manageSections[index] == section;
            manageSections[index].Visible = selected;
            manageNavigation[index].BackColor = selected
                ? Color.FromArgb(55, 76, 65) : Color.FromArgb(17, 31, 34);
            manageNavigation[index].ForeColor = selected
                ? Color.FromArgb(237, 237, 222) : Color.FromArgb(175, 194, 185);
        }
        section.BringToFront();
    }

    /// <summary>
    /// Builds the whole interface, then wires Shown, KeyDown and FormClosing. No worker runs until
    /// the form is shown.
    /// </summary>
    public BurnerLauncher() {
        Text = "Urban Chaos: Riot Response - Burner Edition"; ClientSize = new Size(1040, 740);
        MinimumSize = new Size(880, 680); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(8, 16, 18); ForeColor = Color.FromArgb(237, 237, 222);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
        // KeyPreview lets the form see Escape before the focused control, for the KeyDown handler
        // at the end of the constructor.
        KeyPreview = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Four rows from top to bottom: a 96-pixel banner, the stretching main area, a 76-pixel
        // status footer and a 48-pixel version and quit bar.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
            Padding = new Padding(24), Margin = Padding.Empty };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(root);
        var banner = new LauncherBanner { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(16, 6, 0, 4) };
        var title = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            BackColor = Color.Transparent, Margin = Padding.Empty };
        title.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        title.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Label gameTitle = TextLabel("URBAN CHAOS", 30); gameTitle.Font = new Font("Arial", 30,
            FontStyle.Bold | FontStyle.Italic);
        gameTitle.ForeColor = Color.FromArgb(237, 237, 222); title.Controls.Add(gameTitle, 0, 0);
        Label subtitle = TextLabel("RIOT RESPONSE  /  BURNER EDITION", 10);
        subtitle.ForeColor = Color.FromArgb(172, 183, 144);
        title.Controls.Add(subtitle, 0, 1); banner.Controls.Add(title); root.Controls.Add(banner, 0, 0);
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty };
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
        root.Controls.Add(main, 0, 1);
        string coverPath = Path.Combine(Root, "cover.png");
        // A missing cover.png simply leaves cover null, and the artwork panel then paints nothing.
        if (File.Exists(coverPath)) cover = Image.FromFile(coverPath);
        var artwork = new Panel { Dock = DockStyle.Fill, BackColor = BackColor,
            Margin = new Padding(0, 0, 22, 0) };
        // Resizing does not repaint a panel by default, so the cover is invalidated to be
        // rescaled.
        artwork.Resize += delegate { artwork.Invalidate(); };
        artwork.Paint += delegate(object s, PaintEventArgs e) {
            // Skips painting while the panel has collapsed to zero size.
            if (artwork.Width < 1 || artwork.Height < 1) return;
            if (cover != null) {
                // Scales the cover to fit while keeping its aspect ratio, anchored at the top
                // left. For example, a 300x600 panel and a 600x900 image give ratio min(0.5,
                // 0.667) = 0.5 and a 300x450 drawing.
                float ratio = Math.Min((float)artwork.Width / cover.Width,
                    (float)artwork.Height / cover.Height);
                // Math.Max keeps each side at least 1 pixel so a very small panel still gives a
                // valid rectangle.
                var rect = new Rectangle(0, 0, Math.Max(1, (int)(cover.Width * ratio)),
                    Math.Max(1, (int)(cover.Height * ratio)));
                e.Graphics.InterpolationMode =
                    System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(cover, rect);
                // The border is inset by one pixel so its right and bottom edges fall inside the
                // drawn image.
                using (var border = new Pen(Color.FromArgb(65, 91, 88)))
                    e.Graphics.DrawRectangle(border, 0, 0, rect.Width - 1, rect.Height - 1);
            }
        };
        main.Controls.Add(artwork, 0, 0);
        pages.Dock = DockStyle.Fill; pages.Margin = Padding.Empty;
        pages.BackColor = Color.FromArgb(12, 24, 27);
        pages.Padding = new Padding(16, 10, 10, 10);
        pages.Controls.AddRange(new Control[] {home, source, manage});
        main.Controls.Add(pages, 1, 0);

        heading.Text = "PREPARE YOUR GAME"; heading.Dock = DockStyle.Fill;
        heading.Font = new Font("Segoe UI", 20, FontStyle.Bold | FontStyle.Italic);
        heading.Margin = Padding.Empty; Add(home, heading, 48);
        description.Text = "Choose your Xbox ISO or reuse an existing installation. " +
            "You can also place one ISO/XISO in the assets folder for automatic setup.";
        description.Dock = DockStyle.Fill; description.Font = new Font("Segoe UI", 11);
        description.ForeColor = Color.FromArgb(187, 201, 193); description.Margin = Padding.Empty;
        Add(home, description, 92);
        // PLAY and SELECT GAME share one cell. ApplyStatus shows exactly one of them depending on
        // ready.
        play = MakeButton("PLAY", async delegate { await Play(); }, true);
        select = MakeButton("SELECT GAME", delegate { ShowPage(source); }, true);
        var primaryActions = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 8, 3) };
        primaryActions.Controls.AddRange(new Control[] {play, select});
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty };
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actions.Controls.Add(primaryActions, 0, 0);
        // The Name lets this button be found by name. Its font is copied from PLAY so both halves
        // of the row match.
        var manageButton = MakeButton("MANAGE", delegate { ShowPage(manage); }); manageButton.Name = "manageButton";
        manageButton.Font = play.Font;
        manageButton.Margin = new Padding(8, 3, 0, 3);
        actions.Controls.Add(manageButton, 1, 0);
        Add(home, actions, 60);
        Add(home, TextLabel("Single-player and co-op use the same game.\nSettings, add-ons and support are in Manage.", 10), 60);

        Add(source, PageHeading("SELECT GAME", "sourceBack"), 42);
        Add(source, MakeButton("USE ISO DIRECTLY", async delegate {
            await SelectIso(true); }, true), 46);
        Add(source, TextLabel("Play from your ISO. Keep it in place; only preparation files are copied.", 9), 42);
        Add(source, MakeButton("IMPORT ONCE", async delegate { await SelectIso(false); }), 46);
        Add(source, TextLabel("Copy all game files once. You can remove the ISO after setup.", 9), 42);
        Add(source, MakeButton("USE EXISTING INSTALL", async delegate { await Existing(); }), 46);
        Add(source, TextLabel("Reuse a previous launcher or GameData folder, including its saves and add-ons.", 9), 46);

        Add(manage, PageHeading("MANAGE", "manageBack"), 42);
        var manageLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        manageLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        manageLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
        manageLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var navigation = Page();
        navigation.Padding = new Padding(0, 6, 12, 0);
        manageLayout.Controls.Add(navigation, 0, 0);
        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty,
            Padding = new Padding(10, 0, 0, 0) };
        manageLayout.Controls.Add(content, 1, 0);
        // The order here must match sectionNames below, because the loop pairs them by index.
        manageSections = new TableLayoutPanel[] {
            manageSettings, manageFiles, manageAddons, managePrototypes,
            manageUpdates, manageSupport
        };
        manageNavigation = new Button[manageSections.Length];
        string[] sectionNames = { "SETTINGS", "GAME FILES", "ADD-ONS", "DLC / PROTOTYPES", "UPDATES", "SUPPORT" };
        // Each section is stacked in the content panel with a navigation button that shows it. The
        // loop variable section is declared inside the body, so every delegate captures its own
        // section.
        for (int index = 0; index < manageSections.Length; index++) {
            TableLayoutPanel section = manageSections[index];
            section.AccessibleName = sectionNames[index];
            content.Controls.Add(section);
            manageNavigation[index] = MakeButton(sectionNames[index],
                delegate { ShowManageSection(section); });
            manageNavigation[index].Font = new Font("Segoe UI", 9, FontStyle.Bold);
            Add(navigation, manageNavigation[index], 44);
        }
        // The manage page gets a percentage row rather than a fixed one, so the section layout
        // fills the rest of the page below the heading.
        manage.RowCount++;
        manage.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        manage.Controls.Add(manageLayout, 0, manage.RowCount - 1);

        Add(manageSettings, TextLabel("LANGUAGE", 10), 26);
        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.Dock = DockStyle.Fill;
        language.AccessibleName = "Game language";
        language.Font = new Font("Segoe UI", 11);
        language.BackColor = Color.FromArgb(24, 42, 43);
        language.ForeColor = ForeColor;
        language.FlatStyle = FlatStyle.Flat;
        // The position of each item is the language index sent to the launch action and read back
        // in RefreshReady. Spanish is index 4, which the checks below and in Operation use.
        language.Items.AddRange(new object[] { "English", "Français", "Italiano",
            "Deutsch", "Español (ZARF beta)" });
        language.SelectedIndex = 0;
        Add(manageSettings, language, 36);
        language.SelectionChangeCommitted += delegate {
            // Spanish can only be chosen once RefreshReady has reported it available. Otherwise
            // the choice is reverted to English with an explanation.
            if (language.SelectedIndex == 4 && !spanishAvailable) {
                status.Text = "Set up your Xbox game first. Spanish text is included; optional voices come from your European PS2 ISO.";
                language.SelectedIndex = 0;
            } else status.Text = "Language will be saved when you press PLAY.";
        };
        Add(manageSettings, TextLabel("Saved when you press Play. Spanish text is included; voices are an optional add-on.", 9), 56);
        // The click sends the opposite of the current state. The new state comes back through
        // RefreshReady and ApplyStatus, which also relabel the button.
        skipStartup = MakeButton("SKIP STARTUP: OFF",
            async delegate { await Operation("startup",
                " --skip-startup " + (skipStartupEnabled ? "off" : "on")); });
        Add(manageSettings, skipStartup, 48);
        Add(manageSettings, TextLabel("Skip intro videos and Press Start to profile selection. " +
            "Mission videos are unchanged. Applies next game session.", 9), 72);

        Add(manageFiles, TextLabel("GAME FILES", 12), 34);
        Add(manageFiles, TextLabel("Choose your game source, check its files, or open your game and save folders.", 9), 40);
        Add(manageFiles, MakeButton("SELECT GAME / REPAIR", delegate { ShowPage(source); }), 48);
        Add(manageFiles, verify = MakeButton("VERIFY FILES", async delegate {
            await Operation("verify", ""); }), 48);
        Add(manageFiles, folder = MakeButton("GAME FOLDER", delegate { OpenFolder(data); }), 48);
        // Saves are opened from the xbe-runtime\hdd folder inside the current data folder.
        Add(manageFiles, saves = MakeButton("SAVES", delegate { OpenFolder(Path.Combine(data, "xbe-runtime", "hdd")); }), 48);

        Add(manageAddons, TextLabel("OPTIONAL ADD-ONS", 12), 34);
        Add(manageAddons, textures = MakeButton("INSTALL HD TEXTURE PACK", async delegate {
            await SelectAddon(false); }), 48);
        Add(manageAddons, TextLabel("Select your downloaded HD texture ZIP.", 9), 38);
        Add(manageAddons, voices = MakeButton("IMPORT SPANISH VOICES", async delegate {
            await SelectAddon(true); }), 48);
        Add(manageAddons, TextLabel("Requires your European PS2 ISO (SLES-53991). Spanish text is already included.", 9), 62);

        Add(managePrototypes, TextLabel("ROLL CALL PROTOTYPES", 12), 34);
        Add(managePrototypes, TextLabel("Explore early versions of Urban Chaos. " +
            "Prototype game files are not included.", 10), 60);
        Add(managePrototypes, TextLabel("MAY 19, 2004  /  PLAYSTATION 2", 10), 34);
        Add(managePrototypes, TextLabel("Not yet playable in Burner Edition.", 9), 36);
        Add(managePrototypes, TextLabel("OCTOBER 14, 2004  /  PLAYSTATION 2", 10), 34);
        Add(managePrototypes, TextLabel("Not yet playable in Burner Edition.", 9), 36);
        Add(managePrototypes, TextLabel("Import will become available when prototype support is ready. " +
            "You will need your own matching prototype ISO. The main game and " +
            "its saves will stay separate.", 9), 98);

        Add(manageUpdates, TextLabel("LAUNCHER UPDATES", 12), 34);
        Add(manageUpdates, TextLabel("Check for a newer Burner Edition release. Saves, settings " +
            "and installed add-ons are preserved.", 9), 68);
        Add(manageUpdates, updates = MakeButton("CHECK FOR UPDATES",
            async delegate { await UpdateRelease(); }), 48);

        Add(manageSupport, TextLabel("SUPPORT", 12), 34);
        Add(manageSupport, TextLabel("Enable logging before reproducing a problem, then share the relevant logs manually.", 9), 58);
        // Toggles like skip startup: it sends the opposite of diagnosticLogging, and the label is
        // refreshed from the next status report.
        Add(manageSupport, diagnostics = MakeButton("DIAGNOSTIC LOGGING: OFF", async delegate {
            await Operation("diagnostics", " --logging " +
                (diagnosticLogging ? "off" : "on")); }), 48);
        Add(manageSupport, MakeButton("OPEN LOGS", delegate { OpenFolder(Path.Combine(Root, "GameData", "logs")); }), 48);
        Add(manageSupport, TextLabel("Off by default. Applies next game session. Logs stay on this computer.", 9), 58);
        // Must run after all rows are added. It adds the page padding to the fixed row heights to
        // get a minimum scroll height, so a page shorter than its content scrolls instead of
        // clipping. It then appends a 100% filler row so the fixed rows stay packed at the top.
        foreach (TableLayoutPanel page in new[] {home, source, navigation,
            manageSettings, manageFiles, manageAddons, managePrototypes,
            manageUpdates, manageSupport}) {
            int minimumHeight = page.Padding.Vertical;
            foreach (RowStyle row in page.RowStyles) minimumHeight += (int)row.Height;
            page.AutoScrollMinSize = new Size(0, minimumHeight);
            page.RowCount++;
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        }
        // Starts the manage page on SETTINGS so exactly one section is visible from the beginning.
        ShowManageSection(manageSettings);

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            Margin = new Padding(0, 10, 0, 4) };
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Label statusHeading = TextLabel("STATUS", 8); statusHeading.ForeColor = Color.FromArgb(172, 183, 144);
        footer.Controls.Add(statusHeading, 0, 0);
        status.Text = "Checking game data..."; status.Dock = DockStyle.Fill; status.Font = new Font("Segoe UI", 9);
        status.Margin = Padding.Empty; footer.Controls.Add(status, 0, 1);
        progress.Dock = DockStyle.Fill; progress.Visible = false; progress.Margin = Padding.Empty;
        footer.Controls.Add(progress, 0, 2); root.Controls.Add(footer, 0, 2);
        var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty };
        bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
        bottom.Controls.Add(TextLabel("v0.18  /  WINDOWS + PROTON\nOriginal disc files are not included.", 9), 0, 0);
        // While setup is running and cancellable, this button writes an empty file at cancelPath
        // as the signal for the script to stop. Otherwise it closes the form only when nothing is
        // busy. During a game session it does nothing.
        cancel = MakeButton("QUIT", delegate {
            if (busy && !running && cancelPath != null) {
                File.WriteAllText(cancelPath, ""); status.Text = "Cancelling safely..."; cancel.Enabled = false;
            } else if (!busy) Close();
        }); bottom.Controls.Add(cancel, 1, 0);
        root.Controls.Add(bottom, 0, 3);

        // Puts the form in the not-ready state until the real status arrives. It must follow the
        // creation of every button that ApplyStatus and SetEnabled touch.
        ApplyStatus(new Dictionary<string, object> { {"ready", false} }); ShowPage(home);
        Shown += async delegate {
            // The status check runs under busy so buttons stay disabled. busy is cleared before
            // auto-setup because Operation returns at once if busy is already set.
            busy = true; SetEnabled();
            try { await RefreshReady(); busy = false;
                if (!ready) await Operation("auto-setup", ""); } catch (Exception e) { status.Text = e.Message; }
            finally { busy = false; SetEnabled(); }
        }; KeyDown += delegate(object s, KeyEventArgs e) {
            // Escape returns to the home page, but not while a worker or the game is running.
            if (e.KeyCode == Keys.Escape && !busy) { ShowPage(home); e.Handled = true; }
        }; FormClosing += delegate(object s, FormClosingEventArgs e) {
            // Closing is refused while busy, and the message depends on whether a game session or
            // setup is in progress.
            if (busy) { e.Cancel = true; status.Text = running ? "Close the game before exiting the launcher." : "Use Cancel to stop setup safely."; }
        };
    }

    /// <summary>
    /// Applies one status report. Missing fields fall back to not ready, logging off, skip startup
    /// off and the current data path. It then sets the heading, the description chosen by
    /// source_mode, the status text and button states.
    /// </summary>
    void ApplyStatus(Dictionary<string, object> row) {
        ready = (Field(row, "ready", "") == "True");
        data = Field(row, "data", data);
        play.Visible = ready; select.Visible = !ready;
        diagnosticLogging = (Field(row, "diagnostic_logging", "") == "True");
        diagnostics.Text = diagnostics.AccessibleName = "DIAGNOSTIC LOGGING: " +
            (diagnosticLogging ? "ON" : "OFF");
        skipStartupEnabled = (Field(row, "skip_startup", "") == "True");
        skipStartup.Text = skipStartup.AccessibleName = "SKIP STARTUP: " +
            (skipStartupEnabled ? "ON" : "OFF");
        heading.Text = ready ? "READY TO PLAY" : "PREPARE YOUR GAME";
        description.Text = ready ? Field(row, "source_mode", "") == "iso"
            ? "Your Xbox ISO is connected. Keep it in place for play and updates."
            : "Your installed game is ready. No ISO is needed to play."
            : "Choose your Xbox ISO or reuse an existing installation. You can also place one ISO/XISO in the assets folder for automatic setup.";
        // A message from the script wins. Otherwise a default is chosen from ready.
        status.Text = Field(row, "message", ready ? "Ready to play." : "Select Game to get started.");
        SetEnabled();
    }

    /// <summary>
    /// Recomputes every enabled state from busy, running, ready, cancelPath and whether the data
    /// folder exists. It is called after each change to those values.
    /// </summary>
    void SetEnabled() {
        pages.Enabled = !busy;
        play.Enabled = !busy && ready; textures.Enabled = voices.Enabled = verify.Enabled =
            language.Enabled = (!busy && ready);
        folder.Enabled = saves.Enabled = (!busy && Directory.Exists(data));
        // The button reads CANCEL only during setup. During a game session it reads QUIT but stays
        // disabled, because cancelPath is null there.
        cancel.Text = (busy && !running) ? "CANCEL" : "QUIT";
        cancel.Enabled = !busy || (!running && cancelPath != null);
        progress.Visible = busy && !running;
    }

    /// <summary>
    /// Asks the script for status and applies it. Exit codes 0 and 2 both count as a usable report;
    /// any other code throws with the script's message or stderr. The language list and Spanish
    /// availability are read only when ready and refreshLanguage are both true.
    /// </summary>
    async Task RefreshReady(bool refreshLanguage = true) {
        var result = await ReadWorker("status");
        if (result.Item1 != 0 && result.Item1 != 2)
            throw new InvalidOperationException(Field(Row(result.Item2), "message",
                "Unable to check installation. " + result.Item3));
        ApplyStatus(Row(result.Item2));
        if (!ready || !refreshLanguage) return;
        var settings = await ReadWorker("language");
        if (settings.Item1 == 0) {
            // An index outside the combo box range is ignored, and the current selection stays.
            var row = Row(settings.Item2); int index;
            if (int.TryParse(Field(row, "language", ""), out index) && index >= 0 &&
                    index < language.Items.Count) language.SelectedIndex = index;
            spanishAvailable = (Field(row, "spanish_available", "") == "True");
        }
    }

    /// <summary>
    /// Runs an action while streaming its stdout one line at a time. Each line may update the
    /// status text, the progress percent, or, for update, the release_ready flag. The awaits resume
    /// on the UI thread, so controls can be changed directly. stderr is collected at the same time
    /// and shown only when the exit code is non-zero.
    /// </summary>
    async Task<int> RunWorker(string action, string extra) {
        using (var p = Process.Start(Worker(action, extra))) {
        var errorTask = p.StandardError.ReadToEndAsync();
        string line;
        while ((line = await p.StandardOutput.ReadLineAsync()) != null) { var row = Row(line);
            if (action == "update" && Field(row, "event", "") == "release_ready")
                updatePrepared = true;
            if (row.ContainsKey("message")) status.Text = Field(row, "message", "");
            int percent;
            // Percent values are clamped to 0-100 because ProgressBar.Value throws outside its
            // range. For example, 130 becomes 100 and -5 becomes 0.
            if (int.TryParse(Field(row, "percent", ""), out percent)) progress.Value = Math.Max(0, Math.Min(100, percent)); }
        await Task.Run(() => p.WaitForExit());
        string error = await errorTask;
        if (p.ExitCode != 0 && !string.IsNullOrWhiteSpace(error))
            status.Text = "Setup could not finish. " + error.Trim();
        return p.ExitCode;
        }
    }

    /// <summary>
    /// Checks for a newer release and, after the user confirms, runs the update action. The form is
    /// closed only when the script exits with 0 and has reported release_ready. Otherwise the
    /// status explains that nothing changed.
    /// </summary>
    async Task UpdateRelease() {
        if (busy) return;
        busy = true; running = false; updatePrepared = false; SetEnabled();
        status.Text = "Checking GitHub for a newer release...";
        try {
            var check = await ReadWorker("check-updates");
            var row = Row(check.Item2); status.Text = Field(row, "message",
                "Could not check for updates. You can keep playing.");
            // Stops unless the check succeeded and reported status "available". The status text
            // already holds the script's message or the fallback.
            if (check.Item1 != 0 || Field(row, "status", "") != "available") return;
            string version = Field(row, "latest_version", "");
            // Button2 (No) is the default, so pressing Enter does not start an update.
            if (MessageBox.Show(this, "Install Burner Edition " + version + "?\n\n" +
                    "The launcher will download and verify the official update, then restart. " +
                    "Saves, settings, your ISO and installed add-ons are kept.",
                    "Update Burner Edition", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // A cancel path is created only once the user has agreed, which is what makes the
            // CANCEL button active during the download.
            cancelPath = Path.Combine(Root, ".cancel-" + Guid.NewGuid().ToString("N"));
            progress.Value = 0; SetEnabled();
            // The launcher's process id is passed to the script together with the cancel path.
            int code = await RunWorker("update",
                " --launcher-pid " + Process.GetCurrentProcess().Id +
                " --cancel " + Quote(cancelPath));
            if (code == 0 && updatePrepared) {
                // busy is cleared first because FormClosing refuses to close while busy.
                busy = false; Close();
            } else if (code == 0) status.Text =
                "The update was not prepared. Your installed game was not changed.";
        } catch (Exception e) { status.Text = e.Message; }
        finally { busy = false; if (!IsDisposed) SetEnabled();
            if (cancelPath != null && File.Exists(cancelPath)) File.Delete(cancelPath);
            cancelPath = null; }
    }

    /// <summary>
    /// Runs one setup or settings action with cancellation, progress and a status refresh. After
    /// success it adjusts the page: Spanish is selected after voices, a fixed message is shown
    /// after verify, the worker's message is kept for toggles, and any other action returns to the
    /// home page.
    /// </summary>
    async Task Operation(string action, string extra) {
        if (busy) return;
        // A fresh file name each run means an old cancel file cannot stop a new action.
        cancelPath = Path.Combine(Root, ".cancel-" + Guid.NewGuid().ToString("N"));
        busy = true; running = false; progress.Value = 0; SetEnabled();
        status.Text = "Checking and preparing game files...";
        try {
            int code = await RunWorker(action, extra + " --cancel " + Quote(cancelPath));
            // RefreshReady overwrites the status text through ApplyStatus, so the worker's last
            // message is saved first and restored on failure or after a toggle.
            string message = status.Text;
            // After a toggle, a verify or a texture pack the language list is not reloaded, so a
            // pending selection is kept.
            await RefreshReady(action != "startup" && action != "diagnostics" &&
                action != "verify" && action != "textures");
            if (code != 0) status.Text = message;
            else { if (action == "voices") language.SelectedIndex = 4;
                   if (action == "verify") status.Text = "File verification completed successfully.";
                   else if (action == "diagnostics" || action == "startup") status.Text = message;
                   else ShowPage(home); }
        } catch (Exception e) { status.Text = e.Message; } finally { busy = false; running = false;
            // The cancel file is deleted if the user created it, so it cannot stay behind after
            // the run.
            SetEnabled(); if (File.Exists(cancelPath)) File.Delete(cancelPath); cancelPath = null; }
    }

    /// <summary>
    /// Direct use keeps playing from the chosen ISO (use-iso); import copies the game once
    /// (import). Cancelling the dialog does nothing.
    /// </summary>
    async Task SelectIso(bool direct) {
        using (var dialog = new OpenFileDialog { Title = "Select your Urban Chaos Xbox ISO / XISO",
                Filter = "Xbox disc images (*.iso;*.xiso)|*.iso;*.xiso", CheckFileExists = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) await Operation(direct ? "use-iso" : "import",
                " --iso " + Quote(dialog.FileName));
    }

    /// <summary>
    /// Points the launcher at an existing folder through use-installation. Cancelling the dialog
    /// does nothing.
    /// </summary>
    async Task Existing() {
        using (var dialog = new FolderBrowserDialog {
                Description = "Select the previous Burner Edition folder or its GameData folder. Files and saves will stay there.",
                ShowNewFolderButton = false })
            if (dialog.ShowDialog(this) == DialogResult.OK) await Operation("use-installation",
                " --installation " + Quote(dialog.SelectedPath));
    }

    /// <summary>
    /// voice selects a PS2 ISO for the voices action; otherwise a ZIP for the textures action,
    /// passed as --pack.
    /// </summary>
    async Task SelectAddon(bool voice) {
        using (var dialog = new OpenFileDialog { Title = voice
                ? "Select your European Urban Chaos PS2 ISO (SLES-53991)"
                : "Select the Burner Edition HD texture ZIP",
            Filter = voice ? "PS2 disc image (*.iso)|*.iso"
                : "HD texture pack (*.zip)|*.zip", CheckFileExists = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) await Operation(voice ? "voices" : "textures",
                (voice ? " --iso " : " --pack ") + Quote(dialog.FileName));
    }

    void OpenFolder(string path) {
        // Opens the folder in Explorer with a quoted path so spaces survive. A folder that does
        // not exist only produces a status message.
        if (Directory.Exists(path)) { Process.Start(new ProcessStartInfo("explorer.exe", Quote(path)) { UseShellExecute = true }); return; }
        status.Text = "This folder has not been created yet.";
    }

    /// <summary>
    /// Starts the game through the launch action with the chosen language index, which the script
    /// is expected to save. running stays true for the whole session, so closing and cancelling are
    /// blocked until the worker exits.
    /// </summary>
    async Task Play() {
        if (busy || !ready) return;
        busy = true; running = true; SetEnabled();
        status.Text = "Preparing game and bundled languages...";
        try {
            int code = await RunWorker("launch", " --language " + language.SelectedIndex);
            // The worker's last message is saved because RefreshReady replaces the status text,
            // and it is restored if the launch failed.
            string message = status.Text;
            await RefreshReady();
            if (code != 0) status.Text = message;
        } catch (Exception e) { status.Text = e.Message; }
        finally { busy = false; running = false; SetEnabled(); }
    }

    /// <summary>
    /// Frees the cover image loaded in the constructor.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && cover != null) cover.Dispose(); base.Dispose(disposing); }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The Local\ mutex allows one launcher per user session. A second start shows a notice and
        // returns 1.
        using (var mutex = new Mutex(true, @"Local\UrbanChaosBurnerEdition", out created)) {
            if (!created) { MessageBox.Show("Burner Edition is already open.", "Burner Edition"); return 1; }
            try {
                // When the setup process's TryRecover returns true, the launcher exits with 0
                // without checking status or showing the form.
                if (BurnerUpdates.SetupProcess.TryRecover(Root)) return 0;
                var status = ReadWorker("status").GetAwaiter().GetResult();
                // A status exit code of 0 launches the game at once without a language argument,
                // and the window is never shown. A failed launch shows the script's message and
                // stderr, and the process exits with the launch code.
                if (status.Item1 == 0) {
                    var start = ReadWorker("launch").GetAwaiter().GetResult();
                    if (start.Item1 != 0) MessageBox.Show(Field(Row(start.Item2), "message",
                        "The game could not start.") + "\n" + start.Item3, "Burner Edition",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return start.Item1;
                }
                // Any other status code opens the full launcher window.
                using (var launcher = new BurnerLauncher()) Application.Run(launcher);
                return 0;
            } catch (Exception e) {
                // Errors from starting the worker or building the form are shown, and the process
                // exits with 1.
                MessageBox.Show(e.Message, "Burner Edition", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
