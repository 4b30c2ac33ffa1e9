/*
 * Shows the launcher window: a list of mod builds found as folders under engine/UserData/sd, a
 * Play button that starts the engine with the chosen build folder as its argument, disc extraction
 * through WiiDisc, and mod installs by drag and drop through ModInstall. The chosen build and the
 * remember flag persist in launcher.txt, which the constructor reads and Play rewrites. OnShown
 * either runs a self test or a screenshot and then closes, or checks for an update through
 * Updater. Long work runs on Task.Run, and its progress reaches the status label through Show.
 */
using System.Diagnostics;

namespace BrawlRecompiled;

// The launcher window; all it keeps lies under engine/UserData, which releases never overwrite.
internal sealed class MainForm : Form
{
    /// <summary>
    /// Unix platforms get the engine file name without the .exe extension.
    /// </summary>
    private static readonly bool Linux = Environment.OSVersion.Platform == PlatformID.Unix;
    private static readonly string EngineExe = Linux ? "BrawlRecompiled" : "BrawlRecompiled.exe";
    private static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "engine");
    private static readonly string UserData = Path.Combine(Engine, "UserData"), SdDir = Path.Combine(UserData, "sd");
    /// <summary>
    /// launcher.txt holds two lines: the chosen build folder name, empty for the unmodded game, and
    /// the remember flag as True or False.
    /// </summary>
    private static readonly string GameDir = Path.Combine(UserData, "game"), SettingsFile = Path.Combine(UserData, "launcher.txt");

    private readonly Label status = new() { Dock = DockStyle.Top, Height = 48 };
    private readonly ListBox builds = new() { Dock = DockStyle.Fill };
    private readonly CheckBox remember = new() { Dock = DockStyle.Bottom, Text = "Start the game directly next time" };
    /// <summary>
    /// Hidden until OnShown finds a newer release.
    /// </summary>
    private readonly Button update = new() { Dock = DockStyle.Bottom, Visible = false };
    private readonly bool selftest, updateNow;
    private readonly string? screenshot;

    public MainForm(bool selftest, string? screenshot, bool updateNow)
    {
        (this.selftest, this.screenshot, this.updateNow) = (selftest, screenshot, updateNow);
        Text = "Brawl Recompiled";
        AllowDrop = true;
        var play = new Button { Dock = DockStyle.Bottom, Text = "Play" };
        var disc = new Button { Dock = DockStyle.Bottom, Text = "Choose disc image..." };
        // The window closes only when the engine was actually started; on failure, Play leaves the
        // reason in the status label.
        play.Click += (_, _) => { if (Play(true)) Close(); };
        disc.Click += (_, _) => ChooseDisc();
        Controls.AddRange([builds, remember, play, disc, update, status]);
        DragEnter += (_, e) => e.Effect = DragDropEffects.Copy;
        // Drops that carry no file list give an empty array, so nothing is installed.
        DragDrop += (_, e) => InstallMods(e.Data!.GetData(DataFormats.FileDrop) as string[] ?? []);

        var settings = File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile) : [];
        // A missing file or a missing second line leaves the box unchecked; only the exact text
        // True checks it.
        remember.Checked = settings.ElementAtOrDefault(1) == bool.TrueString;
        FillBuilds(settings.ElementAtOrDefault(0) ?? "");
    }

    /// <summary>
    /// False when remembering is off or when Play failed; in the second case the reason is in the
    /// status label.
    /// </summary>
    public bool TryStartGame() => remember.Checked && Play(true);

    private bool Play(bool start)
    {
        // Index 0 is the unmodded entry, which maps to an empty build and so to no engine
        // argument.
        string build = builds.SelectedIndex > 0 ? (string)builds.SelectedItem! : "";
        if (start)
        {
            // Settings are saved before the checks below, so the choice is kept even when the
            // engine cannot start.
            Directory.CreateDirectory(UserData);
            File.WriteAllLines(SettingsFile, [build, remember.Checked.ToString()]);
        }
        string exe = Path.Combine(Engine, EngineExe);
        // A missing engine is reported ahead of a missing game folder; an empty status means
        // ready.
        status.Text = !File.Exists(exe) ? $"The engine is missing: reinstall the launcher ({exe})."
            : Directory.Exists(GameDir) ? "" : "The game is not extracted yet: choose your disc image first.";
        if (status.Text.Length > 0) return false;
        // The build path is quoted so that a folder name with spaces stays one argument; with
        // start false nothing runs, and only the readiness result is returned, which the self test
        // prints.
        if (start) Process.Start(new ProcessStartInfo(exe, build.Length > 0 ? $"\"{Path.Combine(SdDir, build)}\"" : "")
            { WorkingDirectory = Engine, UseShellExecute = false });
        return true;
    }

    private void FillBuilds(string chosen)
    {
        builds.Items.Clear();
        builds.Items.Add("The game without mods");
        if (Directory.Exists(SdDir)) builds.Items.AddRange(Directory.GetDirectories(SdDir).Select(Path.GetFileName).ToArray());
        // IndexOf gives -1 for an empty name or a build that no longer exists, and Math.Max turns
        // that into the unmodded entry.
        builds.SelectedIndex = Math.Max(0, builds.Items.IndexOf(chosen));
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (selftest) Console.WriteLine(Play(false) ? "Ready to play." : status.Text);
        else if (screenshot != null)
        {
            await Task.Delay(500); // let X paint the window before it is copied
            using var shot = new Bitmap(Width, Height);
            using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(Location, Point.Empty, Size);
            shot.Save(screenshot, System.Drawing.Imaging.ImageFormat.Png);
        }
        if (selftest || screenshot != null)
        {
            Close();
            return;
        }

        Updater.CleanUp();
        // Without an install root, the update check is skipped entirely.
        if (Updater.InstallRoot(EngineExe) is not { } root) return;
        if (await Updater.CheckAsync(GetType().Assembly.GetName().Version!.ToString(3), Linux) is not { } release) return;
        update.Text = $"Update to {release.Version}";
        update.Visible = true;
        update.Click += (_, _) => Install();
        // updateNow starts the install without waiting for a click.
        if (updateNow) Install();

        async void Install()
        {
            // Disabled so that a second click cannot start a parallel install.
            update.Enabled = false;
            try
            {
                await Updater.InstallAsync(release, root, percent => status.Text = $"Updating: {percent}%");
                status.Text = $"Updated to {release.Version}: start the launcher again.";
            }
            catch (Exception ex) { status.Text = "The update failed: " + ex.Message; }
        }
    }

    // From worker threads.
    private void Show(string text) => BeginInvoke((Action)(() => status.Text = text));

    private async void ChooseDisc()
    {
        using var dialog = new OpenFileDialog { Filter = "Wii disc image|*.iso" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var disc = WiiDisc.Open(dialog.FileName);
            // Problem returns an empty string for a usable disc; the assignment both shows the
            // reason and tests it.
            if ((status.Text = disc.Problem()).Length > 0) return;
            // Extraction runs off the UI thread, so its progress goes through Show.
            int n = await Task.Run(() => disc.Extract(GameDir, (done, total, name) => Show($"Extracting {done}/{total}: {name}")));
            // Holes counts chunks read from trimmed or scrubbed clusters, which were written out
            // as zeros.
            status.Text = $"Extracted {n} files" + (disc.Holes == 0 ? "." : $", {disc.Holes} parts missing: see the manual fix in the README.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private async void InstallMods(string[] paths)
    {
        foreach (string path in paths)
        {
            try
            {
                // Paths are installed one after another. Install returns the new build's folder
                // name, which FillBuilds then selects, so the status names that build. A failing
                // path only sets the message and the loop goes on, so a later success overwrites
                // it.
                FillBuilds(await Task.Run(() => ModInstall.Install(path, SdDir, copied => Show($"Installing: {copied} files copied"))));
                status.Text = $"Installed {builds.SelectedItem}.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }
}
