using System.Diagnostics;
using System.Net.Http.Headers;
using Microsoft.Win32;

namespace MeadHall.PlayerInstaller;

/// <summary>
/// The tray companion: quietly checks in while Valheim isn't running, and says so when the
/// server's mods have moved on. This is what makes the install feel like a launcher
/// instead of a one-time tool.
/// </summary>
internal sealed class PlayerWatch : ApplicationContext
{
    public const string Arg = "--watch";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "MeadHallModCheck";
    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeadHall", "player-settings.json");

    private readonly NotifyIcon _icon = new();
    /// <summary>
    /// Automatic checks run every 30 minutes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 * 60 * 1000 };
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private string _clickLink = "";
    private bool _busy;
    /// <summary>
    /// MinValue lets the first automatic check also look for a newer app.
    /// </summary>
    private DateTime _nextAppCheck = DateTime.MinValue;

    // Only one watcher runs at a time; another copy signals the event to ask it to close.
    const string QuitEvent = @"Local\MeadHall.PlayerModCheck.Quit";
    /// <summary>
    /// The Local\ prefix scopes both names to the current session, so each signed-in user gets one
    /// watcher.
    /// </summary>
    const string MutexName = @"Local\MeadHall.PlayerModCheck";

    /// <summary>
    /// Read from disk on each use, so changes made by another process are seen.
    /// </summary>
    public static bool Enabled => PlayerInstall.LoadWatch(SettingsFile).Watch;

    public static void Enable(string exe, string valheimDir)
    {
        var s = PlayerInstall.LoadWatch(SettingsFile);
        s.Watch = true;
        // A blank folder keeps the one already saved.
        if (!string.IsNullOrWhiteSpace(valheimDir)) s.ValheimDir = valheimDir;
        PlayerInstall.SaveWatch(SettingsFile, s);
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The Run value starts the watcher at each sign-in.
            run.SetValue(RunName, "\"" + exe + "\" " + Arg);
        }
        catch { }
        // A watcher is also started now. If one is already running, the new copy exits because Run
        // cannot take the mutex.
        try { Process.Start(new ProcessStartInfo(exe, Arg) { UseShellExecute = false }); }
        catch { }
    }

    /// <summary>
    /// Stop the copy that is using the install directory so a new one can be written
    /// over it: asks it to quit and waits a few seconds for it to go. True if one was running.
    /// </summary>
    public static bool StopRunning()
    {
        try
        {
            // The mutex existing is how a running watcher is detected. The handle is released at
            // once so it doesn't keep the name alive.
            if (!System.Threading.Mutex.TryOpenExisting(MutexName, out var existing)) return false;
            existing.Dispose();
            if (System.Threading.EventWaitHandle.TryOpenExisting(QuitEvent, out var quit))
                using (quit) quit.Set();
            // The wait is 40 × 100 ms. It returns true even if the watcher is still there
            // afterwards.
            for (int i = 0; i < 40; i++)   // up to ~4 s
            {
                System.Threading.Thread.Sleep(100);
                if (!System.Threading.Mutex.TryOpenExisting(MutexName, out var m)) return true;
                // Each probe's handle must be closed, or our own handle would keep the mutex alive
                // and the loop would never see it go.
                m.Dispose();
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replace the installed companion with a newer build, restarting the watcher
    /// afterwards when it is enabled.
    /// </summary>
    public static bool InstallUpdate(string newExe, string installedExe) =>
        PlayerUpdate.Install(newExe, installedExe, StopRunning, exe => { if (Enabled) StartFrom(exe); });

    public static void StartFrom(string exe)
    {
        try { Process.Start(new ProcessStartInfo(exe, Arg) { UseShellExecute = false }); }
        catch { }
    }

    public static void Disable()
    {
        var s = PlayerInstall.LoadWatch(SettingsFile);
        s.Watch = false;
        PlayerInstall.SaveWatch(SettingsFile, s);
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            run?.DeleteValue(RunName, throwOnMissingValue: false);
        }
        catch { }
    }

    // Remember the server behind this install the first time either half of
    // Mead Hall touches the folder. The normal paths already record it, so this
    // only changes anything for older setups that predate the record.
    public static void RememberFolder(string valheimDir, PlayerInstall.Target target)
    {
        var s = PlayerInstall.LoadWatch(SettingsFile);
        // Nothing to save when the folder and token match and no notice is pending. Otherwise
        // LastNotified is cleared, so the current state is reported again.
        if (s.ValheimDir == valheimDir && s.Token == target.Token && s.LastNotified.Length == 0) return;
        s.ValheimDir = valheimDir;
        s.Token = target.Token;
        s.BaseUrl = target.BaseUrl;
        s.LastNotified = "";
        PlayerInstall.SaveWatch(SettingsFile, s);
    }
    public static void Run()
    {
        // Taken with initial ownership. owner is false when another watcher holds it. The mutex
        // stays held for the whole message loop and is released when Run returns.
        using var single = new System.Threading.Mutex(true, MutexName, out var owner);
        if (!owner || !Enabled) return;   // already running, or nothing to watch for
        Application.Run(new PlayerWatch(single));
    }

    private readonly System.Threading.Mutex _single;

    private PlayerWatch(System.Threading.Mutex single)
    {
        _single = single;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MeadHall-PlayerCompanion/" + InstallerForm.ToolVersion);
        try { _icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application; }
        catch { _icon.Icon = System.Drawing.SystemIcons.Application; }
        _icon.Text = "Mead Hall — checking your server's mods";

        var menu = new ContextMenuStrip();
        menu.Items.Add("Check now", null, async (_, _) => await CheckAsync(manual: true));
        menu.Items.Add("Open Mead Hall", null, (_, _) => Open(""));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Stop checking for mod changes", null, (_, _) => { Disable(); Quit(); });
        _icon.ContextMenuStrip = menu;
        _icon.BalloonTipClicked += (_, _) => Open(_clickLink);
        _icon.DoubleClick += (_, _) => Open(_clickLink);
        _icon.Visible = true;

        _timer.Tick += async (_, _) => await CheckAsync(manual: false);
        _timer.Start();

        // Shut down when another copy asks us to, so reinstalling doesn't mean
        // force-closing a companion stuck in the tray first.
        var ui = System.Threading.SynchronizationContext.Current;
        // StopRunning sets this event by name. AutoReset means one Set wakes the single waiting
        // thread.
        var quit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, QuitEvent);
        new System.Threading.Thread(() =>
        {
            // The wait blocks a background thread. Quit touches the NotifyIcon, so it is posted
            // back to the UI context.
            try { quit.WaitOne(); ui?.Post(_ => Quit(), null); } catch { }
        }) { IsBackground = true, Name = "MeadHall quit signal" }.Start();

        // A first check a couple of minutes in, so a player who just completed an
        // update hears from us without waiting half an hour.
        var first = new System.Windows.Forms.Timer { Interval = 2 * 60 * 1000 };
        // This timer fires once: it stops and disposes itself on its first tick.
        first.Tick += async (_, _) => { first.Stop(); first.Dispose(); await CheckAsync(false); };
        first.Start();
    }

    async Task CheckAsync(bool manual)
    {
        // Timer ticks and menu clicks can overlap while an await is pending, and the flag drops
        // the later one. Everything runs on the UI thread.
        if (_busy) return;
        var s = PlayerInstall.LoadWatch(SettingsFile);
        // If watching was turned off from elsewhere, this watcher closes on its next check.
        if (!s.Watch) { Quit(); return; }
        // Don't check while the game is running unless the player asked for it.
        var running = Process.GetProcessesByName("valheim");
        // Only the count is needed, so the process handles are released right away.
        foreach (var p in running) p.Dispose();
        if (running.Length > 0 && !manual) return;

        if (!PlayerInstall.IsValheimFolder(s.ValheimDir))
        {
            if (manual) Balloon("Mead Hall", "Open Mead Hall once and pick your Valheim folder.", ToolTipIcon.Info);
            return;
        }
        // A saved token takes precedence over the manifest in the Valheim folder.
        var manifest = string.IsNullOrWhiteSpace(s.Token)
            ? PlayerInstall.ReadManifest(s.ValheimDir)
            : new PlayerInstall.PlayerManifest { Token = s.Token, BaseUrl = s.BaseUrl };
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Token))
        {
            if (manual) Balloon("Mead Hall", "Update your mods from a server once, then Mead Hall can keep an eye on it.", ToolTipIcon.Info);
            return;
        }
        _busy = true;
        try
        {
            var target = new PlayerInstall.Target(
                string.IsNullOrWhiteSpace(manifest.BaseUrl) ? "https://pelnoria.dev" : manifest.BaseUrl, manifest.Token);

            // Only automatic checks try an app update. If one was started, this check stops and
            // leaves the work to the new copy.
            if (!manual && await TryUpdateAppAsync(target.BaseUrl)) return;

            var plan = await PlayerInstall.FetchPlanAsync(_http, target, CancellationToken.None);

            _clickLink = PlayerInstall.LinkFor("join", target);

            var check = PlayerInstall.Check(s.ValheimDir, target, plan);
            var signature = PlayerInstall.WatchSignature(check);

            // An empty signature means the folder already matches the server's plan.
            if (signature.Length == 0)
            {
                // Clearing the record means the same mismatch will be reported again if it comes
                // back.
                if (s.LastNotified.Length > 0) { s.LastNotified = ""; PlayerInstall.SaveWatch(SettingsFile, s); }
                if (manual) Balloon("Your mods match " + plan.ServerName, "Nothing to update. You're good to play.", ToolTipIcon.Info);
                return;
            }
            if (signature == s.LastNotified && !manual) return;   // already told them about this one

            var (title, text) = PlayerInstall.WatchMessage(plan.ServerName, check, PlayerInstall.DownloadBytes(check, plan));
            Balloon(title, text, ToolTipIcon.Warning);
            s.LastNotified = signature;
            PlayerInstall.SaveWatch(SettingsFile, s);
        }
        catch
        {
            if (manual) Balloon("Mead Hall", "Couldn't reach the server's mod list right now. Mead Hall tries again later.", ToolTipIcon.Info);
        }
        finally { _busy = false; }
    }

    /// <summary>At most every six hours, quietly fetch a newer companion and start it
    /// to apply itself. True when that update was started.</summary>
    async Task<bool> TryUpdateAppAsync(string baseUrl)
    {
        if (DateTime.UtcNow < _nextAppCheck) return false;
        // The next check time is set before trying, so a failing server is not asked again for six
        // hours.
        _nextAppCheck = DateTime.UtcNow.AddHours(6);
        try
        {
            var latest = await PlayerUpdate.LatestAsync(_http, baseUrl, CancellationToken.None);
            if (latest is null || !PlayerInstall.AppOutdated(latest.Version, InstallerForm.ToolVersion)) return false;
            var path = (await PlayerUpdate.DownloadAsync(_http, latest, AppPubkeyPem, CancellationToken.None)).staged;
            if (path is null) return false;
            // The staged exe applies itself. Returning true ends the current check.
            Process.Start(new ProcessStartInfo(path, "--apply-update") { UseShellExecute = false });
            return true;
        }
        catch { return false; }
    }

    // The key a downloaded update's signature must verify against.
    private const string AppPubkeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA3XjrAnGBsGsNsXpXuXih\nK+3Y90rMLZfkejJzGAb3qugIchoXdA4t7LR6Wu3Rr42GcQo2PvD/T5FNTqHatZGn\nIJ05ty9+cC/TTXvjJTQCFfJoO3VTiXumOEiQNdep9jo5tUcm+cxaAK0BqgGdrD7u\ngm4faZdlxDjX4nMTt0Vf5gVJlMZ/Q8GVeSCLvQtmjeom7n4F5cFPck9P4bApeFxM\n4No0WXwUBgPOrsq8Pg96c2A138W+g0pNsQiprxLX3yB9siCa5UClNbW7CIl+PRhO\nl9ZxFOXhkNyVgh6/AEs0WEIYaWTaTVdLAeRwfhRhDobxbUG/QuOJbM8LJyFJPnp3\np0TxnfUQAMmPU7t3npOq+j0J+ii72yMCIv8WtXUubHf+AHHf3HubySGG5QaWCTwR\ntLdeE0y8J0D8r8qm/oqzjxeitGS2AqVHU4q/qgQ710CWIOP7GNlzTjKkEFcOxtmT\nGE105jNOA8k9ugGTP806EPrNTrcDUmv/ddcGz30YkR0JAgMBAAE=\n-----END PUBLIC KEY-----\n";

    private void Balloon(string title, string text, ToolTipIcon icon)
    {
        _icon.BalloonTipTitle = title.Length > 63 ? title[..63] : title;   // Windows truncates silently; be deliberate
        // A 300-character text becomes its first 252 characters plus "…", which stays within 255.
        _icon.BalloonTipText = text.Length > 255 ? text[..252] + "…" : text;
        _icon.BalloonTipIcon = icon;
        _icon.ShowBalloonTip(15_000);
    }

    static void Open(string link)
    {
        try
        {
            var exe = File.Exists(PlayerSystem.InstalledExe) ? PlayerSystem.InstalledExe : Environment.ProcessPath!;
            // The link is passed as one quoted argument, or no argument at all while no link has
            // been set yet.
            Process.Start(new ProcessStartInfo(exe, link.Length > 0 ? "\"" + link + "\"" : "") { UseShellExecute = false });
        }
        catch { }
    }

    void Quit()
    {
        _timer.Stop();
        // The icon is hidden before being disposed so it leaves the tray immediately.
        _icon.Visible = false;
        _icon.Dispose();
        // ExitThread ends Application.Run, which lets Run release the mutex.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timer.Dispose(); _icon.Dispose(); _http.Dispose(); }
        base.Dispose(disposing);
    }
}
