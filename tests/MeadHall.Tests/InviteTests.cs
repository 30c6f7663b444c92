using MeadHall.PlayerInstaller;
using Target = MeadHall.PlayerInstaller.PlayerInstall.Target;

namespace MeadHall.Tests;

public class InviteTests
{
    const string Code = "state-cloth-sword";

    [Fact]
    public void Every_form_of_invite_names_its_server_and_code()
    {
        Assert.Equal(new Target(PlayerInstall.DefaultBase, Code), PlayerInstall.ParseInvite("  " + Code + " "));
        Assert.Equal(new Target(PlayerInstall.DefaultBase, Code), PlayerInstall.ParseInvite("meadhall://join/" + Code));
        Assert.Equal(new Target("https://play.example:2457", Code), PlayerInstall.ParseInvite("meadhall://play/" + Code + "?host=play.example%3A2457"));
        Assert.Equal(new Target("https://play.example", Code), PlayerInstall.ParseInvite("https://play.example/join#" + Code));
        Assert.Equal(new Target("https://play.example", Code), PlayerInstall.ParseInvite("https://play.example/invite/" + Code + "/"));

        var link = PlayerInstall.ParseLink("meadhall://PLAY/" + Code + "?host=play.example")!;
        Assert.Equal("play", link.Action);
        Assert.Null(PlayerInstall.ParseLink("meadhall://open/" + Code));
    }

    [Fact]
    public void A_bad_host_token_or_empty_field_is_refused_with_a_message_a_player_reads()
    {
        Assert.Null(PlayerInstall.ParseLink("meadhall://join/" + Code + "?host=evil.example%2Fpath"));
        Assert.Null(PlayerInstall.ParseLink("meadhall://join/short"));
        Assert.Equal("Paste the invite link or code your server host gave you.",
                     Assert.Throws<InvalidOperationException>(() => PlayerInstall.ParseInvite(" ")).Message);
        foreach (var bad in new[] { "meadhall://join/" + Code + "?host=a b", "http://play.example/join#" + Code, "abc", "https://play.example/join" })
            Assert.StartsWith("That doesn't look like a Mead Hall invite link or code.",
                              Assert.Throws<InvalidOperationException>(() => PlayerInstall.ParseInvite(bad)).Message);
    }

    [Fact]
    public void LinkFor_and_ParseLink_round_trip_and_leave_out_the_default_host()
    {
        Assert.Equal("meadhall://join/" + Code, PlayerInstall.LinkFor("join", new Target(PlayerInstall.DefaultBase, Code)));
        foreach (var t in new[] { new Target(PlayerInstall.DefaultBase, Code), new Target("https://my.example:2457", Code) })
            foreach (var action in new[] { "join", "play" })
                Assert.Equal(new PlayerInstall.Link(action, t), PlayerInstall.ParseLink(PlayerInstall.LinkFor(action, t)));
    }
}
