using MeadHall.PlayerInstaller;

namespace MeadHall.Tests;

public class PackageTests
{
    const string Url = "https://thunderstore.io/package/download/Odin/Stacks/1.0.0/";

    [Fact]
    public void Mod_entries_map_into_the_profile_and_never_escape_it()
    {
        string? Map(string p) => PlayerInstall.MapModEntry(p, "Odin-Stacks");
        Assert.Equal("BepInEx/plugins/Odin-Stacks/sub/S.dll", Map("plugins/sub/S.dll"));
        Assert.Equal("BepInEx/plugins/Odin-Stacks/S.dll", Map("BepInEx/plugins/S.dll"));
        Assert.Equal("BepInEx/patchers/Odin-Stacks/P.dll", Map("Patchers\\P.dll"));
        Assert.Equal("BepInEx/config/odin.cfg", Map("config/odin.cfg"));
        Assert.Equal("BepInEx/plugins/Odin-Stacks/S.dll", Map("S.dll"));   // a flat package
        foreach (var never in new[] { "core/BepInEx.dll", "core\\BepInEx.dll", "BepInEx/core/X.dll", "plugins/", "../S.dll", "plugins/../../S.dll", "..\\S.dll" })
            Assert.Null(Map(never));
    }

    [Fact]
    public void BepInEx_pack_entries_lose_the_pack_folder_and_never_escape()
    {
        Assert.Equal("BepInEx/core/BepInEx.Preloader.dll", PlayerInstall.MapBepInExEntry("BepInExPack_Valheim/BepInEx/core/BepInEx.Preloader.dll"));
        Assert.Equal("winhttp.dll", PlayerInstall.MapBepInExEntry("BepInExPack_Valheim\\winhttp.dll"));
        Assert.Equal("manifest.json", PlayerInstall.MapBepInExEntry("manifest.json"));
        Assert.Null(PlayerInstall.MapBepInExEntry("BepInExPack_Valheim/"));
        Assert.Null(PlayerInstall.MapBepInExEntry("BepInExPack_Valheim/../../winhttp.dll"));
    }

    [Fact]
    public async Task A_download_falls_back_to_the_CDN_and_keeps_the_players_config_and_the_profile_closed()
    {
        var root = Fake.Temp();
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "odin.cfg"), "mine");
        var asked = new List<string>();
        var http = Fake.Serving(u => { asked.Add(u); return u.Contains("ccdn") ? Fake.Zip("plugins/S.dll", "config/odin.cfg", "config/new.cfg", "escape.txt") : null; });

        await PlayerInstall.DownloadAndExtractAsync(http, Url, root,
            p => p == "escape.txt" ? "../escape.txt" : PlayerInstall.MapModEntry(p, "Odin-Stacks"), CancellationToken.None);

        Assert.Equal(new[] { Url, "https://gcdn.thunderstore.io/live/repository/packages/Odin-Stacks-1.0.0.zip",
                             "https://ccdn.thunderstore.io/live/repository/packages/Odin-Stacks-1.0.0.zip" }, asked);
        Assert.Equal("from plugins/S.dll", File.ReadAllText(Path.Combine(root, "BepInEx", "plugins", "Odin-Stacks", "S.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "BepInEx", "config", "odin.cfg")));
        Assert.Equal("from config/new.cfg", File.ReadAllText(Path.Combine(root, "BepInEx", "config", "new.cfg")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "escape.txt")));
    }

    [Fact]
    public async Task Downloads_off_Thunderstore_redirects_off_it_and_non_zips_are_refused()
    {
        var root = Fake.Temp();
        async Task<string> Refused(HttpClient http, string url) => (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PlayerInstall.DownloadAndExtractAsync(http, url, root, p => p, CancellationToken.None))).Message;

        Assert.Equal("Refused a download that was not from thunderstore.io.", await Refused(Fake.Serving(_ => Fake.Zip("a")), "https://example.com/x.zip"));
        var redirected = new HttpClient(new Fake(_ => new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            { Content = new ByteArrayContent(Fake.Zip("a")), RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://evil.example/x.zip") }));
        Assert.Equal("A download was redirected off thunderstore.io and was refused.", await Refused(redirected, Url));
        Assert.StartsWith("Couldn't download from Thunderstore", await Refused(Fake.Serving(_ => new byte[] { 1, 2, 3 }), Url));
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }
}
