using System.Text.Json;
using MeadHall.PlayerInstaller;

namespace MeadHall.Tests;

public class PlanTests
{
    const string Bep = "{\"url\":\"https://thunderstore.io/package/download/denikson/BepInExPack_Valheim/5.4.2202/\",\"version\":\"5.4.2202\"}";

    static Task<PlayerInstall.Plan> Fetch(string json) =>
        PlayerInstall.FetchPlanAsync(Fake.Serving(_ => System.Text.Encoding.UTF8.GetBytes(json)),
                                     new PlayerInstall.Target("https://play.example", "abcdefghijkl"), CancellationToken.None);

    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Untrusted_downloads_and_bad_folder_names_are_dropped_and_a_plan_needs_a_trusted_BepInEx()
    {
        var plan = await Fetch("{\"serverName\":\"Hall\",\"bepinex\":" + Bep + ",\"mods\":[" +
            "{\"fullName\":\"A-Good\",\"version\":\"1.0.0\",\"url\":\"https://thunderstore.io/package/download/A/Good/1.0.0/\",\"size\":5}," +
            "{\"fullName\":\"A-Plain\",\"version\":\"1.0.0\",\"url\":\"http://thunderstore.io/x.zip\"}," +
            "{\"fullName\":\"A-Elsewhere\",\"version\":\"1.0.0\",\"url\":\"https://thunderstore.io.evil.example/x.zip\"}," +
            "{\"fullName\":\"../Up\",\"version\":\"1.0.0\",\"url\":\"https://gcdn.thunderstore.io/x.zip\"}," +
            "{\"fullName\":\"..\",\"version\":\"1.0.0\",\"url\":\"https://gcdn.thunderstore.io/x.zip\"}]}");
        Assert.Equal(new[] { new PlayerInstall.Mod("A-Good", "1.0.0", "https://thunderstore.io/package/download/A/Good/1.0.0/", 5) }, plan.Mods);
        Assert.Equal("Hall", plan.ServerName);
        Assert.Equal("5.4.2202", plan.BepInExVersion);

        foreach (var bep in new[] { "", ",\"bepinex\":{\"url\":\"https://github.com/BepInEx.zip\"}" })
            Assert.Equal("The server did not provide a valid BepInEx download.",
                         (await Assert.ThrowsAsync<InvalidOperationException>(() => Fetch("{\"mods\":[]" + bep + "}"))).Message);
    }

    [Fact]
    public void Unsafe_config_files_and_keys_are_dropped()
    {
        var configs = PlayerInstall.ParseConfigs(Json("{\"configs\":[" +
            "{\"file\":\"../evil.cfg\",\"values\":[{\"s\":\"A\",\"k\":\"K\",\"v\":\"1\"}]}," +
            "{\"file\":\"notes.txt\",\"values\":[{\"s\":\"A\",\"k\":\"K\",\"v\":\"1\"}]}," +
            "{\"file\":\"only.bad.cfg\",\"values\":[{\"s\":\"A\",\"k\":\"a=b\",\"v\":\"1\"}]}," +
            "{\"file\":\"mod.cfg\",\"values\":[{\"s\":\"A\",\"k\":\"Good\",\"v\":\"two\\nlines\"},{\"s\":\"A\",\"k\":\" \",\"v\":\"1\"},{\"s\":\"A\",\"k\":\"[x\",\"v\":\"1\"}]}]}"));
        var only = Assert.Single(configs);
        Assert.Equal("mod.cfg", only.File);
        Assert.Equal(new[] { new ValheimManager.Shared.BepInExConfig.Change("A", "Good", "two lines") }, only.Values);
        Assert.Empty(PlayerInstall.ParseConfigs(Json("{}")));
    }

    [Fact]
    public void Extras_connect_and_pending_are_read_validated()
    {
        Assert.Equal(new[] { "TrollMakeover", "TrollFriends" },
                     PlayerInstall.ParseExtras(Json("{\"extras\":[\"TrollFriends\",\"Unknown\",3,\"TrollMakeover\"]}")));
        Assert.Empty(PlayerInstall.ParseExtras(Json("{\"extras\":\"TrollFriends\"}")));

        Assert.Equal(new PlayerInstall.Connect("123456", "play.example:2456", true, true, false),
                     PlayerInstall.ParseConnect(Json("{\"connect\":{\"joinCode\":\"123456\",\"address\":\"play.example:2456\"}}")));
        Assert.Equal(new PlayerInstall.Connect(null, null, false, false, true),
                     PlayerInstall.ParseConnect(Json("{\"connect\":{\"joinCode\":\"12ab\",\"address\":\"play.example\",\"crossplay\":false,\"passwordProtected\":false,\"online\":true}}")));
        Assert.Null(PlayerInstall.ParseConnect(Json("{}")));
    }

    [Fact]
    public async Task Pending_changes_keep_only_adds_and_removes()
    {
        var plan = await Fetch("{\"bepinex\":" + Bep + ",\"pending\":[{\"op\":\"add\",\"fullName\":\"A-New\"},{\"op\":\"update\",\"fullName\":\"A-Other\"},{\"op\":\"remove\",\"fullName\":\"\"},{\"op\":\"remove\",\"fullName\":\"A-Old\"}]}");
        Assert.Equal(new[] { new PlayerInstall.PendingChange("add", "A-New"), new PlayerInstall.PendingChange("remove", "A-Old") }, plan.Pending);
        Assert.Equal("the server", plan.ServerName);
    }
}
