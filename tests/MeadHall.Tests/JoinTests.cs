using MeadHall.PlayerInstaller;

namespace MeadHall.Tests;

/// <summary>Joining, re-syncing, the quiet check and playing, through the stand-in server.</summary>
public class JoinTests(StandIn standIn) : IClassFixture<StandIn>
{
    static readonly string Valheim = Path.Combine(Path.GetTempPath(), "meadhall-tests", "home", "Steam", "steamapps", "common", "Valheim");

    static JoinTests()
    {
        // Steam's stand-in for this HOME: the Valheim folder and the registry values.
        Fake.Run("sh", "\"" + Path.Combine(StandIn.Repo, "stubs", "steam", "setup.sh") + "\"");
    }

    static HttpClient Http() => new(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 });

    /// <summary>What InstallerForm.SyncAsync does with an invite.</summary>
    static async Task<(PlayerInstall.Plan plan, PlayerInstall.SyncPlan sync, string root)> Join(string invite)
    {
        using var http = Http();
        var target = PlayerInstall.ParseInvite(invite);
        var plan = await PlayerInstall.FetchPlanAsync(http, target, CancellationToken.None);
        PlayerInstall.Check(Valheim, target, plan);
        var sync = await PlayerInstall.SyncAsync(http, Valheim, plan, target, new Progress<string>(), CancellationToken.None);
        PlayerInstall.AppendHistory(PlayerSystem.HistoryFile, plan.ServerName, sync.Changes, DateTimeOffset.Now);
        PlayerInstall.Remember(PlayerSystem.KnownServersFile, target, plan.ServerName);
        PlayerWatch.RememberFolder(Valheim, target);
        return (plan, sync, PlayerInstall.ProfileRoot(target));
    }

    [Fact]
    public async Task Joining_fills_a_fresh_profile_and_says_what_changed()
    {
        var token = standIn.Plan();
        var (_, sync, root) = await Join(token);

        string Profile(string rel) => Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        Assert.True(File.Exists(Profile("BepInEx/core/BepInEx.Preloader.dll")));
        Assert.True(File.Exists(Profile("BepInEx/plugins/Odin-BetterStacks/BetterStacks.dll")));
        Assert.True(File.Exists(Profile("BepInEx/plugins/Huginn-RavenMap/RavenMap.dll")));
        Assert.True(File.Exists(Profile("BepInEx/plugins/MeadHall-Experience/MeadHall.Experience.dll")));
        Assert.True(File.Exists(Profile("BepInEx/plugins/TrollFriends/TrollFriends.dll")));
        Assert.False(Directory.Exists(Profile("BepInEx/plugins/TrollMakeover")));
        Assert.True(File.Exists(Path.Combine(Valheim, "winhttp.dll")));
        Assert.Contains("enabled=false", File.ReadAllText(Path.Combine(Valheim, "doorstop_config.ini")));
        Assert.Contains("enabled=true", File.ReadAllText(Profile("doorstop_config.ini")));
        var cfg = File.ReadAllText(Profile("BepInEx/config/odin.betterstacks.cfg"));
        Assert.Contains("Stack Size = 500", cfg);       // the server's value
        Assert.Contains("Show Tooltip = true", cfg);    // the player's own (personal) value
        var manifest = PlayerInstall.ReadManifest(root)!;
        Assert.Equal(new[] { "Odin-BetterStacks", "Huginn-RavenMap" }, manifest.Mods.Select(m => m.FullName));
        Assert.Equal(token, manifest.Token);
        Assert.Equal(new[] { "Installed BepInEx 5.4.2202", "Added BetterStacks 1.0.0", "Added RavenMap 2.1.0",
                             "Installed or updated Mead Hall Experience", "Installed TrollFriends",
                             "Updated mod settings to match the server: odin.betterstacks" }, sync.Changes);
        Assert.EndsWith("Updated mod settings to match the server: odin.betterstacks", File.ReadLines(PlayerSystem.HistoryFile).ElementAt(5));
        Assert.Equal(token, PlayerInstall.LoadKnown(PlayerSystem.KnownServersFile)[0].Token);
    }

    [Fact]
    public async Task A_later_sync_removes_updates_and_adds_and_leaves_unchanged_mods_alone()
    {
        standIn.Package("Huginn-RavenMap", "2.2.0");
        standIn.Package("Loki-Trickster", "1.0.0");
        standIn.Package("Freya-Blossom", "1.0.0");
        var token = standIn.Plan(null, "Odin-BetterStacks@1.0.0", "Huginn-RavenMap@2.1.0", "Loki-Trickster@1.0.0");
        var (_, _, root) = await Join(token);
        var kept = Path.Combine(root, "BepInEx", "plugins", "Odin-BetterStacks", "not-downloaded-again");
        File.WriteAllText(kept, "");

        standIn.Plan(token, "Odin-BetterStacks@1.0.0", "Huginn-RavenMap@2.2.0", "Freya-Blossom@1.0.0");
        var (_, sync, _) = await Join(token);

        Assert.Equal(new[] { "Added Blossom 1.0.0", "Updated RavenMap 2.1.0 → 2.2.0", "Removed Trickster (the server no longer uses it)" }, sync.Changes);
        Assert.True(File.Exists(kept));
        Assert.False(Directory.Exists(Path.Combine(root, "BepInEx", "plugins", "Loki-Trickster")));
        Assert.Equal("Huginn-RavenMap 2.2.0", File.ReadAllText(Path.Combine(root, "BepInEx", "plugins", "Huginn-RavenMap", "Huginn-RavenMap.dll")));
        Assert.True(File.Exists(Path.Combine(root, "BepInEx", "plugins", "Freya-Blossom", "Freya-Blossom.dll")));
    }

    [Fact]
    public async Task A_dropped_mod_that_cant_be_deleted_stays_in_the_manifest_until_a_later_sync_removes_it()
    {
        var token = standIn.Plan(null, "Odin-BetterStacks@1.0.0", "Huginn-RavenMap@2.1.0");
        var (_, _, root) = await Join(token);
        var raven = Path.Combine(root, "BepInEx", "plugins", "Huginn-RavenMap");
        standIn.Plan(token, "Odin-BetterStacks@1.0.0");
        Fake.Run("chattr", $"+i \"{raven}\"");   // read-only, even to root
        try
        {
            var (_, locked, _) = await Join(token);
            Assert.Equal(new[] { "Couldn't remove RavenMap (in use or read-only) — close Valheim and run this again" }, locked.Changes);
            Assert.Contains("Huginn-RavenMap", PlayerInstall.ReadManifest(root)!.Mods.Select(m => m.FullName));
        }
        finally { Fake.Run("chattr", $"-i \"{raven}\""); }

        var (_, sync, _) = await Join(token);
        Assert.Equal(new[] { "Removed RavenMap (the server no longer uses it)" }, sync.Changes);
        Assert.False(Directory.Exists(raven));
    }

    [Fact]
    public async Task The_quiet_check_reports_the_changes_before_a_sync_and_nothing_after()
    {
        var target = PlayerInstall.ParseInvite(standIn.Plan());
        using var http = Http();
        var plan = await PlayerInstall.FetchPlanAsync(http, target, CancellationToken.None);

        var before = PlayerInstall.Check(Valheim, target, plan);
        Assert.False(before.NothingToDo);
        Assert.Equal("Installed BepInEx 5.4.2202|Added BetterStacks 1.0.0|Added RavenMap 2.1.0", PlayerInstall.WatchSignature(before));
        var (title, text) = PlayerInstall.WatchMessage(plan.ServerName, before, PlayerInstall.DownloadBytes(before, plan));
        Assert.Equal("The mods on The Sample Mead Hall changed", title);
        Assert.Equal("Installed BepInEx 5.4.2202\nAdded BetterStacks 1.0.0\nAdded RavenMap 2.1.0\n678 KB to download.\nClick to update your mods.", text);

        await PlayerInstall.SyncAsync(http, Valheim, plan, target, new Progress<string>(), CancellationToken.None);
        var after = PlayerInstall.Check(Valheim, target, plan);
        Assert.True(after.NothingToDo);
        Assert.Equal("", PlayerInstall.WatchSignature(after));
    }

    [Fact]
    public async Task An_unknown_invite_is_no_longer_valid()
    {
        using var http = Http();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PlayerInstall.FetchPlanAsync(http, PlayerInstall.ParseInvite("no-such-invite-token"), CancellationToken.None));
        Assert.Equal("This invite is no longer valid. Ask your host for a new link.", ex.Message);
    }

    [Fact]
    public async Task Playing_starts_Steam_with_the_profile_and_the_server_address()
    {
        var (plan, _, root) = await Join(standIn.Plan());
        var log = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Valheim)!)!)!, "launches.log");
        File.Delete(log);

        Assert.True(PlayerSystem.LaunchModded(plan, root));
        Fake.WaitFor(log);

        var preloader = Path.Combine(root, "BepInEx", "core", "BepInEx.Preloader.dll");
        Assert.Equal(new[] { "-applaunch", "892970", "--doorstop-enabled", "true", "--doorstop-target-assembly", preloader,
                             "--doorstop-enable", "true", "--doorstop-target", preloader, "+connect", "localhost:2456" },
                     File.ReadAllLines(log).Skip(1));
    }
}
