/*
 * Tests for the player installer's sync rules. They check how ComputeSync compares the player's
 * manifest with a server plan and how Describe words the result, how OnDisk trims a manifest to
 * the mods present on disk, and how a legacy game-folder install moves into its profile. They also
 * cover how PlaceLoader and ForeignBepInEx treat a folder with its own BepInEx, how server config
 * changes are applied, and how extra mods are added, updated and removed.
 */
using System.Text.Json;
using MeadHall.PlayerInstaller;
using Mod = MeadHall.PlayerInstaller.PlayerInstall.Mod;

namespace MeadHall.Tests;

public class SyncRuleTests
{
    /// <summary>
    /// A1 and A2 are two versions of one package, so swapping them shows up as an update. Describe
    /// prints the part after the hyphen with underscores turned into spaces, so "Huginn-Raven_Map"
    /// reads "Raven Map".
    /// </summary>
    static readonly Mod A1 = new("Odin-Stacks", "1.0.0", "u"), A2 = new("Odin-Stacks", "2.0.0", "u"),
                        B = new("Huginn-Raven_Map", "1.0.0", "u"), C = new("Loki-Trick", "1.0.0", "u");

    /// <summary>
    /// Every plan built here asks for BepInEx 5.4.2202, the version recorded in the manifest below.
    /// </summary>
    static PlayerInstall.Plan Plan(params Mod[] mods) => new("Hall", "https://thunderstore.io/b", "5.4.2202", mods.ToList());

    [Fact]
    public void ComputeSync_and_Describe_turn_a_manifest_and_a_plan_into_changes()
    {
        // With no manifest and an existing BepInEx folder, the old folder is backed up, BepInEx is
        // installed and each plan mod is added.
        var fresh = PlayerInstall.ComputeSync(null, Plan(A1), bepinexFolderExists: true, loaderPresent: false);
        Assert.Equal(new[] { "Backed up the mods you already had (BepInEx.backup-… in your Valheim folder)", "Installed BepInEx 5.4.2202", "Added Stacks 1.0.0" },
                     PlayerInstall.Describe(null, fresh, "5.4.2202"));

        var had = new PlayerInstall.PlayerManifest { BepInExVersion = "5.4.2202", Mods = { A1, C } };
        // Trace: the manifest has A1 and C, the plan has A2 and B. Stacks goes from 1.0.0 to
        // 2.0.0, Raven Map is new and Trick is dropped. The loader is present and the versions
        // match, so BepInEx is not reinstalled. Describe lists additions, then updates, then
        // removals.
        var next = PlayerInstall.ComputeSync(had, Plan(A2, B), false, loaderPresent: true);
        Assert.False(next.InstallBepInEx);
        Assert.Equal(new[] { "Added Raven Map 1.0.0", "Updated Stacks 1.0.0 → 2.0.0", "Removed Trick (the server no longer uses it)" },
                     PlayerInstall.Describe(had, next, "5.4.2202"));

        // A missing loader forces a BepInEx install even when the mods already match.
        Assert.True(PlayerInstall.ComputeSync(had, Plan(A1, C), false, loaderPresent: false).InstallBepInEx);
        // Same mods, same BepInEx version and the loader present means nothing to do. Raising only
        // the BepInEx version gives a single update line.
        var same = PlayerInstall.ComputeSync(had, Plan(A1, C) with { BepInExVersion = "5.4.2202" }, false, true);
        Assert.True(same.NothingToDo);
        Assert.Equal(new[] { "Updated BepInEx 5.4.2202 → 5.4.2300" },
                     PlayerInstall.Describe(had, PlayerInstall.ComputeSync(had, Plan(A1, C) with { BepInExVersion = "5.4.2300" }, false, true), "5.4.2300"));
    }

    [Fact]
    public void OnDisk_keeps_only_the_mods_whose_folders_are_there()
    {
        var root = Fake.Temp();
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins", "Odin-Stacks"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "patchers", "Loki-Trick"));
        // Stacks has a folder under plugins and Trick one under patchers, so both are kept. Raven
        // Map has no folder. The ".." name is dropped even though plugins/.. is the existing
        // BepInEx folder.
        var m = PlayerInstall.OnDisk(root, new PlayerInstall.PlayerManifest { Mods = { A1, B, C, new Mod("..", "1", "u") } })!;
        Assert.Equal(new[] { A1, C }, m.Mods);
        // A null manifest gives null.
        Assert.Null(PlayerInstall.OnDisk(root, null));
    }

    [Fact]
    public void A_legacy_install_moves_into_its_profile_and_the_game_folders_loader_is_disabled()
    {
        // ProfilesBase is static, so it is pointed at a new folder for this test; parallel runs
        // are turned off by the assembly attribute in UpdateTests.cs.
        PlayerInstall.ProfilesBase = Fake.Temp();
        var valheim = Fake.Temp();
        // A game folder with no BepInEx has nothing to move, so the result is null.
        Assert.Null(PlayerInstall.MigrateLegacy(valheim));
        Directory.CreateDirectory(Path.Combine(valheim, "BepInEx", "plugins", "Odin-Stacks"));
        File.WriteAllText(PlayerInstall.ManifestPath(valheim), JsonSerializer.Serialize(new PlayerInstall.PlayerManifest { Token = "legacy-token-1", Mods = { A1 } }));
        File.WriteAllText(Path.Combine(valheim, "winhttp.dll"), "loader");
        // The loader files are copied into the profile unchanged. The game folder's doorstop
        // config is rewritten in place with enabled = false, and its other lines are kept.
        File.WriteAllText(Path.Combine(valheim, "doorstop_config.ini"), "[General]\nenabled = true\ntarget_assembly=x.dll\n");

        Assert.NotNull(PlayerInstall.MigrateLegacy(valheim));

        // The profile is located from the manifest's token under DefaultBase.
        var root = PlayerInstall.ProfileRoot(new PlayerInstall.Target(PlayerInstall.DefaultBase, "legacy-token-1"));
        Assert.False(Directory.Exists(Path.Combine(valheim, "BepInEx")));
        Assert.True(Directory.Exists(Path.Combine(root, "BepInEx", "plugins", "Odin-Stacks")));
        Assert.Equal("legacy-token-1", PlayerInstall.ReadManifest(root)!.Token);
        Assert.Equal("loader", File.ReadAllText(Path.Combine(root, "winhttp.dll")));
        Assert.Equal("[General]\nenabled = true\ntarget_assembly=x.dll\n", File.ReadAllText(Path.Combine(root, "doorstop_config.ini")));
        Assert.Equal("[General]\nenabled = false\ntarget_assembly=x.dll\n", File.ReadAllText(Path.Combine(valheim, "doorstop_config.ini")));
        // After the move the game folder has no BepInEx left, so a second call finds nothing.
        Assert.Null(PlayerInstall.MigrateLegacy(valheim));   // once only
    }

    [Fact]
    public void PlaceLoader_copies_the_loader_but_never_touches_a_foreign_BepInEx()
    {
        var root = Fake.Temp();
        File.WriteAllText(Path.Combine(root, "winhttp.dll"), "new loader");
        File.WriteAllText(Path.Combine(root, "doorstop_config.ini"), "enabled=true");
        var ours = Fake.Temp();
        // In a folder without BepInEx, PlaceLoader copies winhttp.dll as is but writes the
        // doorstop config with enabled=false.
        PlayerInstall.PlaceLoader(ours, root);
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(ours, "winhttp.dll")));
        Assert.Equal("enabled=false", File.ReadAllText(Path.Combine(ours, "doorstop_config.ini")));

        var foreign = Fake.Temp();
        Directory.CreateDirectory(Path.Combine(foreign, "BepInEx"));
        File.WriteAllText(Path.Combine(foreign, "winhttp.dll"), "their loader");
        // A folder with its own BepInEx directory counts as foreign. PlaceLoader then leaves that
        // folder's loader alone and adds no config.
        Assert.True(PlayerInstall.ForeignBepInEx(foreign));
        PlayerInstall.PlaceLoader(foreign, root);
        Assert.Equal("their loader", File.ReadAllText(Path.Combine(foreign, "winhttp.dll")));
        Assert.False(File.Exists(Path.Combine(foreign, "doorstop_config.ini")));
        // Having the loader files but no BepInEx folder does not make a folder foreign.
        Assert.False(PlayerInstall.ForeignBepInEx(ours));
    }

    [Fact]
    public void The_servers_settings_are_applied_but_personal_and_secret_entries_stay_the_players()
    {
        var root = Fake.Temp();
        var cfg = Path.Combine(root, "BepInEx", "config", "odin.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllText(cfg, "[General]\nStack Size = 100\nWebhook = mine\n\n[UI]\nScale = 1\n");
        var change = new List<ValheimManager.Shared.BepInExConfig.Change>
            { new("General", "Stack Size", "500"), new("General", "Webhook", "theirs"), new("UI", "Scale", "2") };

        // The result lists the files written: odin.cfg and the newly created fresh.cfg.
        // "../up.cfg" is skipped, and no file appears one level up.
        Assert.Equal(new[] { "odin.cfg", "fresh.cfg" }, PlayerInstall.ApplyConfigs(root,
            new[] { new PlayerInstall.ConfigSync("odin.cfg", change), new PlayerInstall.ConfigSync("../up.cfg", change),
                    new PlayerInstall.ConfigSync("fresh.cfg", change.Take(1).ToList()) }));
        // Stack Size becomes 500, Webhook keeps "mine", and UI Scale stays 1 even though 2 was
        // sent.
        Assert.Equal("[General]\nStack Size = 500\nWebhook = mine\n\n[UI]\nScale = 1\n", File.ReadAllText(cfg));
        // A config that did not exist is created by appending the section to empty text, so it
        // starts with a blank line and uses LF endings.
        Assert.Equal("\n[General]\n\nStack Size = 500\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(cfg)!, "fresh.cfg")));
        Assert.False(File.Exists(Path.Combine(root, "BepInEx", "up.cfg")));
        // Sending the same changes again writes nothing, so no names come back.
        Assert.Empty(PlayerInstall.ApplyConfigs(root, new[] { new PlayerInstall.ConfigSync("odin.cfg", change) }));
    }

    [Fact]
    public void Extras_are_installed_as_requested_and_removed_when_the_server_drops_them()
    {
        var root = Fake.Temp();
        byte[] Provide(string name) => System.Text.Encoding.UTF8.GetBytes(name);
        // Only the two known extras are installed, in the fixed order; "Other" is ignored.
        Assert.Equal(new[] { "Installed TrollMakeover", "Installed TrollFriends" },
                     PlayerInstall.SyncExtras(root, new[] { "TrollFriends", "TrollMakeover", "Other" }, Provide));
        // The same list with the same bytes reports nothing.
        Assert.Empty(PlayerInstall.SyncExtras(root, new[] { "TrollFriends", "TrollMakeover" }, Provide));
        // Dropping TrollMakeover deletes its plugins folder, and new bytes for TrollFriends count
        // as an update. Removals are listed before updates.
        Assert.Equal(new[] { "Removed TrollMakeover (the server no longer uses it)", "Updated TrollFriends" },
                     PlayerInstall.SyncExtras(root, new[] { "TrollFriends" }, _ => new byte[] { 1 }));
        Assert.False(Directory.Exists(Path.Combine(root, "BepInEx", "plugins", "TrollMakeover")));
        // When the provider returns null, nothing changes and no message is given.
        Assert.Empty(PlayerInstall.SyncExtras(root, new[] { "TrollFriends" }, _ => null));
    }
}
