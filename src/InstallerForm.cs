/*
 * A WinForms window that lets a player pick a server's mod set, sync those mods into their Valheim
 * folder and then start the game. The constructor registers the installed executable, lays out
 * every control at fixed coordinates, looks for Valheim, fills the invite from the argument or the
 * first known server, and wires Shown to one of three start paths. Each path first awaits
 * SelfUpdateAsync, and runs SyncAsync or the quiet CheckAsync only when that returns false.
 * SyncAsync leaves the fetched plan and profile root in _lastPlan and _lastRoot, which
 * LaunchAndMaybeClose reads to choose between a modded start and a plain launch. Every network
 * call shares one cancellation source, which is cancelled when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeadHall.PlayerInstaller;

public sealed class InstallerForm : Form
{
    /// <summary>
    /// Sent in the User-Agent header and compared with a release's version and with
    /// plan.LatestAppVersion to decide whether this copy is outdated.
    /// </summary>
    internal const string ToolVersion = "0.9.14";

    /// <summary>
    /// Passed unchanged to PlayerUpdate.DownloadAsync together with the release whenever an update
    /// is staged.
    /// </summary>
    private const string VerifierPem =
        "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA3XjrAnGBsGsNsXpXuXih\nK+3Y90rMLZfkejJzGAb3qugIchoXdA4t7LR6Wu3Rr42GcQo2PvD/T5FNTqHatZGn\nIJ05ty9+cC/TTXvjJTQCFfJoO3VTiXumOEiQNdep9jo5tUcm+cxaAK0BqgGdrD7u\ngm4faZdlxDjX4nMTt0Vf5gVJlMZ/Q8GVeSCLvQtmjeom7n4F5cFPck9P4bApeFxM\n4No0WXwUBgPOrsq8Pg96c2A138W+g0pNsQiprxLX3yB9siCa5UClNbW7CIl+PRhO\nl9ZxFOXhkNyVgh6/AEs0WEIYaWTaTVdLAeRwfhRhDobxbUG/QuOJbM8LJyFJPnp3\np0TxnfUQAMmPU7t3npOq+j0J+ii72yMCIv8WtXUubHf+AHHf3HubySGG5QaWCTwR\ntLdeE0y8J0D8r8qm/oqzjxeitGS2AqVHU4q/qgQ710CWIOP7GNlzTjKkEFcOxtmT\nGE105jNOA8k9ugGTP806EPrNTrcDUmv/ddcGz30YkR0JAgMBAAE=\n-----END PUBLIC KEY-----\n";

    /// <summary>
    /// Shared palette. Status text uses Gold for warnings and work in progress, Danger for errors,
    /// Accent for success and Muted for quiet notes.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(12, 18, 14);
    private static readonly Color Panel = Color.FromArgb(18, 27, 21);
    private static readonly Color Fg = Color.FromArgb(226, 236, 229);
    private static readonly Color Muted = Color.FromArgb(140, 160, 148);
    private static readonly Color Accent = Color.FromArgb(114, 181, 139);
    private static readonly Color Gold = Color.FromArgb(212, 173, 99);
    private static readonly Color Danger = Color.FromArgb(209, 110, 110);

    /// <summary>
    /// One client serves plan fetches, release checks and downloads. The ten-minute timeout
    /// replaces HttpClient's default of 100 seconds, so a large download is not cut off.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// In play mode the invite box and server list stay disabled, even after a sync finishes, so
    /// only the server given at start is synced.
    /// </summary>
    private readonly bool _playMode;
    private readonly string _exe;
    private readonly TextBox _invite = new();
    private readonly TextBox _folder = new();
    private readonly Label _status = new();
    private readonly Label _valheimState = new();
    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly TextBox _changes = new();
    private readonly Button _install = new();
    private readonly Button _browse = new();
    private readonly Button _launch = new();
    private readonly Button _history = new();
    private readonly CheckBox _shortcut = new();
    private readonly CheckBox _watch = new();
    private readonly ComboBox _recent = new();
    private readonly ProgressBar _progress = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays null until detection or the folder dialog finds a valid Valheim folder, and SyncAsync
    /// and CheckAsync stop early without it.
    /// </summary>
    private string? _valheimDir;
    /// <summary>
    /// Set right after a plan is fetched, while _lastRoot is set only after a sync completes. A
    /// null in either one sends LaunchAndMaybeClose to the plain launch.
    /// </summary>
    private PlayerInstall.Plan? _lastPlan;
    private string? _lastRoot;
    /// <summary>
    /// Set once SelfUpdateAsync has seen a newer release, so the offer made after a sync does not
    /// repeat within the same session.
    /// </summary>
    private bool _selfUpdateTried;

    public InstallerForm(string? initialInvite = null, bool playMode = false)
    {
        _playMode = playMode;
        // Registration runs before any UI is built, so the protocol handler and app entry both
        // point at the installed copy whose path is kept in _exe.
        _exe = PlayerSystem.EnsureInstalled();
        PlayerSystem.RegisterProtocol(_exe);
        PlayerSystem.RegisterApp(_exe);
        // Redirects are followed automatically, with a cap of five.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 })
        { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MeadHall-PlayerCompanion/" + ToolVersion);

        Text = "Mead Hall - Player Launcher";
        BackColor = Bg;
        ForeColor = Fg;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(620, 706);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        try
        {
            // Any failure to extract the icon just keeps the default form icon.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        }
        catch
        {
        }

        _title.Text = playMode ? "Getting your mods ready…" : "Join a Mead Hall server";
        _title.Font = new Font("Segoe UI Semibold", 16f);
        _title.AutoSize = true;
        _title.Location = new Point(24, 20);
        Add(_title);

        _subtitle.Text = playMode
            ? "Checking the server's mods. Only what changed is downloaded, then Valheim starts."
            : "Paste the invite link your host sent. Mead Hall installs exactly the mods the server uses — next time it only updates what changed.";
        _subtitle.ForeColor = Muted;
        _subtitle.AutoSize = false;
        _subtitle.Size = new Size(572, 40);
        _subtitle.Location = new Point(24, 52);
        Add(_subtitle);

        // Loaded once. Combo item 0 is the placeholder, so item i maps to known[i - 1].
        var known = PlayerInstall.LoadKnown(PlayerSystem.KnownServersFile);
        Add(Lbl("Your servers", 24, 96));
        StyleButton(_history, "Mod history", false);
        _history.SetBounds(476, 88, 120, 26);
        _history.Click += (_, _) => ShowHistory();
        Add(_history);
        _recent.SetBounds(24, 118, 572, 28);
        _recent.DropDownStyle = ComboBoxStyle.DropDownList;
        _recent.BackColor = Color.FromArgb(7, 17, 13);
        _recent.ForeColor = Fg;
        _recent.FlatStyle = FlatStyle.Flat;
        _recent.Items.Add("— New server (paste an invite below) —");
        // The date shows in local time as day and short month, for example "3 Mar".
        foreach (var k in known)
            _recent.Items.Add($"{k.Name}   ·   last synced {k.LastSyncedUtc.LocalDateTime:d MMM}");
        _recent.SelectedIndex = 0;
        // Picking a stored server rebuilds a join link from its base URL and token. Going back to
        // the placeholder leaves the current invite text untouched.
        _recent.SelectedIndexChanged += (_, _) =>
        {
            if (_recent.SelectedIndex > 0)
                _invite.Text = PlayerInstall.LinkFor("join", new PlayerInstall.Target(known[_recent.SelectedIndex - 1].BaseUrl, known[_recent.SelectedIndex - 1].Token));
        };
        Add(_recent);

        Add(Lbl("Invite link or code", 24, 158));
        _invite.SetBounds(24, 180, 572, 28);
        Style(_invite);
        // Editing the invite clears any earlier result, so a stale message is not shown for a new
        // link.
        _invite.TextChanged += (_, _) => _status.Text = "";
        Add(_invite);

        Add(Lbl("Your Valheim game folder", 24, 220));
        _folder.SetBounds(24, 242, 445, 28);
        Style(_folder);
        _folder.ReadOnly = true;
        Add(_folder);
        StyleButton(_browse, "Change…", false);
        _browse.SetBounds(479, 241, 117, 30);
        _browse.Click += (_, _) => BrowseValheim();
        Add(_browse);

        _valheimState.SetBounds(24, 274, 572, 20);
        _valheimState.ForeColor = Muted;
        _valheimState.AutoSize = false;
        Add(_valheimState);

        _shortcut.Text = "Put a \"Play\" shortcut for this server on my desktop (syncs mods, then launches)";
        _shortcut.Checked = true;
        _shortcut.ForeColor = Muted;
        _shortcut.AutoSize = true;
        _shortcut.Location = new Point(24, 300);
        Add(_shortcut);

        _watch.Text = "Tell me when the server's mods change (tray icon, checks every 30 min)";
        // The checkbox starts from the saved watch state. Turning it on passes the current folder,
        // or an empty string if Valheim has not been found yet.
        _watch.Checked = PlayerWatch.Enabled;
        _watch.ForeColor = Muted;
        _watch.AutoSize = true;
        _watch.Location = new Point(24, 324);
        _watch.CheckedChanged += (_, _) =>
        {
            if (_watch.Checked) PlayerWatch.Enable(_exe, _valheimDir ?? "");
            else PlayerWatch.Disable();
        };
        Add(_watch);

        StyleButton(_install, "Update mods", true);
        _install.SetBounds(24, 356, 572, 42);
        // Exceptions raised during the sync are caught inside SyncAsync, so this async handler
        // does not throw onto the UI loop.
        _install.Click += async (_, _) => await SyncAsync(false);
        Add(_install);

        _progress.SetBounds(24, 410, 572, 8);
        // A marquee bar shows no amount of progress, so only its visibility is toggled around long
        // work.
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.Visible = false;
        Add(_progress);

        _status.SetBounds(24, 426, 572, 80);
        _status.ForeColor = Fg;
        _status.AutoSize = false;
        Add(_status);

        StyleButton(_launch, "Launch Valheim", true);
        _launch.SetBounds(24, 510, 572, 40);
        _launch.Visible = false;
        _launch.Click += (_, _) => LaunchAndMaybeClose(false);
        Add(_launch);

        _changes.SetBounds(24, 562, 572, 126);
        _changes.Multiline = true;
        _changes.ReadOnly = true;
        _changes.ScrollBars = ScrollBars.Vertical;
        _changes.Visible = false;
        Style(_changes);
        Add(_changes);

        // Detection has to run before the start path is chosen, because the invite path below
        // depends on _valheimDir being set.
        DetectValheim();

        // An invite passed at start takes priority. Otherwise, selecting the first known server
        // fires SelectedIndexChanged, which fills the invite box.
        if (!string.IsNullOrWhiteSpace(initialInvite)) _invite.Text = initialInvite;
        else if (known.Count > 0) _recent.SelectedIndex = 1;

        // Every start runs the self-update check first; only when no update
        // takes over does the sync or mod check follow.
        if (playMode)
        {
            _recent.Enabled = _invite.Enabled = false;
            // The work waits for Shown so that status updates appear in a visible window.
            Shown += async (_, _) =>
            {
                if (!await SelfUpdateAsync()) await SyncAsync(true);
            };
            return;
        }

        // An invite auto-syncs only when Valheim was found. Otherwise control falls through to the
        // quiet check, which itself returns early without a folder.
        if (!string.IsNullOrWhiteSpace(initialInvite) && _valheimDir is not null)
        {
            Shown += async (_, _) =>
            {
                if (!await SelfUpdateAsync()) await SyncAsync(false);
            };
            return;
        }

        // No pending invite: start with a quiet update check (also checks our own version).
        Shown += async (_, _) =>
        {
            if (!await SelfUpdateAsync()) await CheckAsync();
        };
    }

    private void Add(Control c) => Controls.Add(c);

    /// <summary>
    /// Makes a caption label in a softer grey than the main foreground.
    /// </summary>
    private static Label Lbl(string t, int x, int y) => new()
    {
        Text = t,
        ForeColor = Color.FromArgb(169, 183, 176),
        AutoSize = true,
        Location = new Point(x, y)
    };

    private static void Style(TextBox t)
    {
        t.BackColor = Color.FromArgb(7, 17, 13);
        t.ForeColor = Fg;
        t.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// Primary buttons get a green fill, an accent border and a larger font. Secondary buttons use
    /// the panel colour.
    /// </summary>
    private static void StyleButton(Button b, string text, bool primary)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(44, 64, 53);
        b.FlatAppearance.BorderSize = 1;
        b.BackColor = primary ? Color.FromArgb(45, 101, 72) : Panel;
        b.ForeColor = Fg;
        b.Font = new Font("Segoe UI Semibold", primary ? 11f : 9.5f);
    }

    // ---- Valheim detection --------------------------------------------

    private void DetectValheim()
    {
        try
        {
            var found = PlayerInstall.FindValheim(SteamLibraries());
            if (found is not null)
            {
                SetFolder(found);
                return;
            }
        }
        catch
        {
        }

        _valheimState.ForeColor = Gold;
        _valheimState.Text = "Couldn't find Valheim automatically — click Change… and pick your Valheim folder.";
    }

    private void SetFolder(string dir)
    {
        _valheimDir = dir;
        _folder.Text = dir;
        _valheimState.ForeColor = Accent;
        _valheimState.Text = "✓ Valheim found here.";
    }

    /// <summary>
    /// Cancelling the dialog changes nothing. An invalid choice shows an error but keeps the
    /// previously detected folder in _valheimDir.
    /// </summary>
    private void BrowseValheim()
    {
        using var d = new FolderBrowserDialog
        {
            Description = "Select your Valheim folder (the one with valheim.exe)"
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        if (PlayerInstall.IsValheimFolder(d.SelectedPath)) SetFolder(d.SelectedPath);
        else
        {
            _valheimState.ForeColor = Danger;
            _valheimState.Text = "That folder doesn't contain valheim.exe. Pick the Valheim game folder.";
        }
    }

    /// <summary>
    /// Roots are gathered in this order: the Steam path from the registry, the libraries listed in
    /// its libraryfolders.vdf, then the two default install folders. Duplicates are removed
    /// case-insensitively, and the first occurrence wins.
    /// </summary>
    private static List<string> SteamLibraries()
    {
        var roots = new List<string>();
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (k?.GetValue("SteamPath") is string steam && !string.IsNullOrEmpty(steam))
            {
                roots.Add(steam);
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    roots.AddRange(PlayerInstall.ParseLibraryFolders(File.ReadAllText(vdf)));
            }
        }
        catch
        {
        }

        foreach (var d in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam" })
            if (Directory.Exists(d)) roots.Add(d);
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---- update --------------------------------------------------------

    /// <summary>
    /// Offer a newer Mead Hall before doing anything else: swap the exe and
    /// relaunch into the original action (join / play). Returns true when
    /// this instance should step aside for an update; never throws (a
    /// download failure just means carrying on).
    /// </summary>
    private async Task<bool> SelfUpdateAsync()
    {
        // A non-empty Program.UpdatedTo means this process was started by Restart after an update,
        // so the check is skipped and cannot loop.
        if (Program.UpdatedTo.Length > 0) return false; // just relaunched by an update
        try
        {
            // The release is looked up on the invite's server when the invite parses, otherwise on
            // a fixed fallback base address.
            var target = string.IsNullOrWhiteSpace(_invite.Text) ? null : TryTarget(_invite.Text);
            var release = await PlayerUpdate.LatestAsync(_http, target?.BaseUrl ?? "https://pelnoria.example", _cts.Token);
            if (release is null || !PlayerInstall.AppOutdated(release.Version, ToolVersion)) return false;

            _selfUpdateTried = true;
            _status.ForeColor = Gold;
            _status.Text = "Updating Mead Hall to " + release.Version + "…";
            // The install and browse buttons are disabled while the download runs. The finally
            // block turns them back on on every path.
            _install.Enabled = _browse.Enabled = false;
            _progress.Visible = true;
            var (staged, reason) = await PlayerUpdate.DownloadAsync(_http, release, VerifierPem, _cts.Token);
            // Either the download produced no staged file, or installing it over the executable
            // failed. In the second case reason may be empty, so a generic cause is shown instead.
            if (staged is null || !PlayerWatch.InstallUpdate(staged, PlayerSystem.InstalledExe))
            {
                // Tell the truth about why; the app carries on at this version.
                _status.ForeColor = Muted;
                _status.Text = "Couldn't update Mead Hall right now (" +
                    (reason.Length > 0 ? reason : "the app folder is in use") +
                    "). Carrying on with this version.";
                return false;
            }

            // Restart receives the original arguments and the new version, so the new instance
            // repeats the join or play action and skips its own update check. Returning true tells
            // the caller to do nothing more.
            PlayerUpdate.Restart(PlayerSystem.InstalledExe, Program.Args, release.Version);
            Application.Exit();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _progress.Visible = false;
            _install.Enabled = _browse.Enabled = true;
        }
    }

    /// <summary>
    /// Any parse failure becomes null, so an unreadable invite never blocks the update check.
    /// </summary>
    private static PlayerInstall.Target? TryTarget(string text)
    {
        try { return PlayerInstall.ParseInvite(text); }
        catch { return null; }
    }

    private async Task SyncAsync(bool thenLaunch)
    {
        // Both guards return before any control is disabled, so an early exit leaves the form
        // fully usable.
        if (string.IsNullOrWhiteSpace(_valheimDir) || !PlayerInstall.IsValheimFolder(_valheimDir))
        {
            _valheimState.ForeColor = Danger;
            _valheimState.Text = "Choose your Valheim folder first.";
            return;
        }

        // The check is by process name, so any running process called "valheim" blocks the sync.
        if (System.Diagnostics.Process.GetProcessesByName("valheim").Length > 0)
        {
            _status.ForeColor = Gold;
            _status.Text = "Valheim is running. Close it first so the mods can be updated, then try again.";
            return;
        }

        _install.Enabled = _invite.Enabled = _browse.Enabled = _recent.Enabled = false;
        _launch.Visible = false;
        _changes.Visible = false;
        _progress.Visible = true;
        _status.ForeColor = Fg;
        // Progress<string> is created on the UI thread, so reports from background work are posted
        // back to it before the label is updated.
        IProgress<string> progress = new Progress<string>(m => _status.Text = m);

        try
        {
            var target = PlayerInstall.ParseInvite(_invite.Text);
            progress.Report("Contacting the server…");
            var plan = await PlayerInstall.FetchPlanAsync(_http, target, _cts.Token);
            // The plan is kept before syncing, so a launch after a failed sync still knows the
            // connect details.
            _lastPlan = plan;

            var check = PlayerInstall.Check(_valheimDir, target, plan);
            // The count line is reported only when there are bytes to download. For example, two
            // installs and one removal read "3 changes", and a single change reads "1 change".
            var dl = PlayerInstall.DownloadBytes(check, plan);
            if (dl > 0)
                progress.Report($"Updating mods: {check.Install.Count + check.Remove.Count} change{(check.Install.Count + check.Remove.Count == 1 ? "" : "s")}, {PlayerInstall.Size(dl)} to download…");
            var sync = await PlayerInstall.SyncAsync(_http, _valheimDir, plan, target, progress, _cts.Token);
            await Task.Yield(); // the sync's last progress reports are queued; let them land before the result

            // A failure to write history is ignored, so it never turns a successful sync into an
            // error.
            try { PlayerInstall.AppendHistory(PlayerSystem.HistoryFile, plan.ServerName, sync.Changes, DateTimeOffset.Now); }
            catch { }
            PlayerInstall.Remember(PlayerSystem.KnownServersFile, target, plan.ServerName);
            PlayerWatch.RememberFolder(_valheimDir, target);
            _lastRoot = PlayerInstall.ProfileRoot(target);

            if (_shortcut.Checked)
                PlayerSystem.CreatePlayShortcut(target, plan.ServerName, _exe);

            _status.ForeColor = Accent;
            // The first line depends on the result. A sync with nothing to do gives "already
            // match", one mod gives "1 mod ready for", and an empty mod list gives "No mods needed
            // for", each followed by the server name.
            _status.Text = $"✓ {(sync.NothingToDo ? "Your mods already match" : plan.Mods.Count > 0 ? $"{plan.Mods.Count} mod{(plan.Mods.Count == 1 ? "" : "s")} ready for" : "No mods needed for")} {plan.ServerName}.\r\n"
                         + ConnectHint(plan)
                         + (_shortcut.Checked ? "\r\nNext time just double-click \"" + PlayerInstall.ShortcutName(plan.ServerName) + "\" on your desktop." : "")
                         + (PlayerInstall.ForeignBepInEx(_valheimDir)
                             ? "\r\nMods already in your Valheim folder (not Mead Hall's) were left alone; Steam's Play button still loads those."
                             : "\r\nSteam's own Play button starts plain Valheim; play this server from here or the shortcut.");

            // A mod sync is the moment things may have changed: offer our own update too.
            if (PlayerInstall.AppOutdated(plan.LatestAppVersion, ToolVersion) &&
                Program.UpdatedTo.Length == 0 && !_selfUpdateTried)
            {
                // SelfUpdateAsync overwrites the status label, so the sync result is saved here
                // and restored if no update takes over.
                var done = _status.Text;
                if (await SelfUpdateAsync()) return;
                _status.ForeColor = Accent;
                _status.Text = done;
            }

            var pending = PlayerInstall.PendingNote(plan);
            _changes.Text = "What changed:\r\n" + (sync.Changes.Count == 0 ? "• Nothing — your mods already matched." : string.Join("\r\n", sync.Changes.Select(c => "• " + c)))
                          + (pending.Length > 0 ? "\r\n\r\n" + pending : "");
            _changes.Visible = true;
            // A direct address means the game can join by itself, so the button label promises a
            // join.
            var hasConnect = plan.Connect?.Address is not null;
            _launch.Text = hasConnect ? "Launch Valheim and join" : "Launch Valheim";
            _launch.Visible = true;

            // Play mode launches straight away and schedules the window to close.
            if (thenLaunch) LaunchAndMaybeClose(true);
        }
        catch (Exception ex)
        {
            // The exception message is shown as it is, followed by the general advice.
            _status.ForeColor = Danger;
            _status.Text = "Couldn't finish: " + ex.Message + "\r\nCheck your internet connection and that the link is correct, then try again. Nothing you had was deleted.";
        }
        finally
        {
            _progress.Visible = false;
            _install.Enabled = _browse.Enabled = true;
            // In play mode the invite box and server list stay locked after the sync. Otherwise
            // they are enabled again.
            _recent.Enabled = _invite.Enabled = !_playMode;
        }
    }

    /// <summary>
    /// Quiet, automatic check that the already-installed mods match this exact
    /// single server, so players can't drift onto an out-of-date or different
    /// mod set. Only shows anything when there's a problem (or mods are pending
    /// a new save) — a correct install stays silent.
    /// </summary>
    private async Task CheckAsync()
    {
        // Returns silently when there is no invite or no valid folder, since this check runs on
        // its own at start.
        if (string.IsNullOrWhiteSpace(_invite.Text) || string.IsNullOrWhiteSpace(_valheimDir) ||
            !PlayerInstall.IsValheimFolder(_valheimDir)) return;

        try
        {
            var target = PlayerInstall.ParseInvite(_invite.Text);
            _status.ForeColor = Muted;
            _status.Text = "Checking your mods against the server…";
            var plan = await PlayerInstall.FetchPlanAsync(_http, target, _cts.Token);
            var check = PlayerInstall.Check(_valheimDir, target, plan);
            var pending = PlayerInstall.PendingNote(plan);
            if (check.NothingToDo)
            {
                _status.ForeColor = Accent;
                _status.Text = "✓ Your mods match " + plan.ServerName + ". You're good to play.";
                if (pending.Length > 0)
                {
                    _changes.Text = pending;
                    _changes.Visible = true;
                }
                return;
            }

            // An install counts as an update when some change line starts with "Updated " followed
            // by its pretty name and a space. For example, three installs with one such line give
            // 2 to add and 1 to update.
            var adds = check.Install.Count(m => !check.Changes.Any(c => c.StartsWith("Updated " + PlayerInstall.Pretty(m.FullName) + " ")));
            var updates = check.Install.Count - adds;
            var parts = new List<string>();
            if (adds > 0) parts.Add($"{adds} to add");
            if (updates > 0) parts.Add($"{updates} to update");
            if (check.Remove.Count > 0) parts.Add($"{check.Remove.Count} to remove");
            if (check.InstallBepInEx) parts.Add("BepInEx to update");

            _status.ForeColor = Gold;
            // The byte count appears only when it is above zero, as in "2 to add, 1 to remove
            // (size to download)".
            var dl = PlayerInstall.DownloadBytes(check, plan);
            _status.Text = $"⚠ Your mods don't match {plan.ServerName}: {string.Join(", ", parts)}{(dl > 0 ? " (" + PlayerInstall.Size(dl) + " to download)" : "")}.\r\n" +
                           "Click Update mods before you play, or you may not be able to join.";
            _changes.Text = "Update mods will:\r\n" + string.Join("\r\n", check.Changes.Select(c => "• " + c))
                          + (pending.Length > 0 ? "\r\n\r\n" + pending : "");
            _changes.Visible = true;
        }
        catch
        {
            // Any failure just clears the status, so being offline at start shows no warning.
            _status.Text = ""; // Offline or link issue: no alarm.
        }
    }

    /// <summary>
    /// Every sync/update Mead Hall has applied on this PC, so mods added over
    /// time can be reviewed.
    /// </summary>
    private void ShowHistory()
    {
        // The history file is shown as it is. When it does not exist yet, a placeholder sentence
        // is shown instead.
        var text = File.Exists(PlayerSystem.HistoryFile)
            ? File.ReadAllText(PlayerSystem.HistoryFile)
            : "Nothing yet. Every change Update mods makes is listed here, newest first.";
        using var f = new Form
        {
            Text = "Mead Hall — mod history",
            ClientSize = new Size(760, 460),
            BackColor = Bg,
            ForeColor = Fg,
            StartPosition = FormStartPosition.CenterParent,
            Font = Font
        };
        var body = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Text = text,
            Font = new Font("Consolas", 9.5f)
        };
        Style(body);
        f.Controls.Add(body);
        // Shown as a modal dialog, and disposed by the using declaration when it closes.
        f.ShowDialog(this);
    }

    /// <summary>
    /// Cases are checked in this order: no connect info, server offline, direct address, then join
    /// code, with a generic hint as the final fallback.
    /// </summary>
    private static string ConnectHint(PlayerInstall.Plan plan)
    {
        var c = plan.Connect;
        if (c is null) return "Launch Valheim, then join the server as usual.";
        if (!c.Online) return "The server is offline right now — ask your host to start it.";
        if (c.Address is not null)
            return "Valheim will connect to the server automatically." + (c.PasswordProtected ? " Have the password ready." : "");
        if (c.JoinCode is not null)
            return "In Valheim: Start Game → Join Game → Add server, and enter join code " + c.JoinCode + " (copied for you)." + (c.PasswordProtected ? " Have the password ready." : "");
        return "Launch Valheim, then join the server as usual.";
    }

    private void LaunchAndMaybeClose(bool close)
    {
        // Start the modded install from the last sync; fall back to Steam so a
        // failure never keeps the player out of the game.
        var code = _lastPlan?.Connect?.JoinCode;
        // The join code is copied only when there is no direct address, which matches the "copied
        // for you" wording in ConnectHint. Clipboard errors are ignored.
        if (code is not null && _lastPlan!.Connect!.Address is null)
        {
            try { Clipboard.SetText(code); }
            catch { }
        }

        // The modded start is tried only after a sync has produced both a plan and a profile root.
        // Otherwise, or if it fails, the game is started through PlayerSystem.Launch.
        if (_lastPlan is null || _lastRoot is null || !PlayerSystem.LaunchModded(_lastPlan, _lastRoot))
        {
            // Without a plan a fixed Steam run link is used. With one, the plan supplies its own
            // launch URI.
            PlayerSystem.Launch(_lastPlan is null ? "steam://run/892970" : PlayerInstall.LaunchUri(_lastPlan));
            if (_lastPlan is not null)
            {
                _status.ForeColor = Gold;
                // The note is added only when a plan existed, because it describes a failed modded
                // start.
                _status.Text += "\r\nCouldn't find Steam to start Valheim with mods; it was started without them.";
            }
        }

        if (close)
        {
            // Closing waits four seconds after the launch. The tick stops the timer first, so
            // Close runs only once.
            var t = new System.Windows.Forms.Timer { Interval = 4000 };
            t.Tick += (_, _) => { t.Stop(); Close(); };
            t.Start();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancels any in-flight plan fetch, download or release check, since they all share this
        // token.
        _cts.Cancel();
        base.OnFormClosed(e);
    }
}
