using MeadHall.PlayerInstaller;
using Microsoft.Win32;

namespace MeadHall.Tests;

/// <summary>The watch settings, known servers, history, shortcuts and registrations, in the tests' temp HOME.</summary>
public class RecordTests
{
    /// <summary>
    /// Its token and host show up in the watch settings and the play shortcut URL below.
    /// </summary>
    static readonly PlayerInstall.Target Hall = new("https://play.example", "hall-token-123");

    [Fact]
    public void The_watch_is_turned_on_and_off_and_remembers_the_folder_and_server()
    {
        // Enable writes a Run value that quotes the exe path and adds --watch, which Windows
        // starts at each logon.
        PlayerWatch.Enable("/bin/true", "/games/Valheim");
        Assert.True(PlayerWatch.Enabled);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Equal("\"/bin/true\" --watch", run.GetValue("MeadHallModCheck"));

        // LastNotified is set first to show that RememberFolder resets it to empty while storing
        // the folder, token and base URL.
        var s = PlayerInstall.LoadWatch(PlayerWatch.SettingsFile);
        s.LastNotified = "Added X";
        PlayerInstall.SaveWatch(PlayerWatch.SettingsFile, s);
        PlayerWatch.RememberFolder("/games/Valheim", Hall);
        s = PlayerInstall.LoadWatch(PlayerWatch.SettingsFile);
        Assert.Equal(("/games/Valheim", "hall-token-123", "https://play.example", ""), (s.ValheimDir, s.Token, s.BaseUrl, s.LastNotified));

        // Disable removes only the Run value; the settings file and its folder stay for a later
        // Enable.
        PlayerWatch.Disable();
        Assert.False(PlayerWatch.Enabled);
        Assert.Equal("/games/Valheim", PlayerInstall.LoadWatch(PlayerWatch.SettingsFile).ValheimDir);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Null(run.GetValue("MeadHallModCheck"));
    }

    [Fact]
    public void Known_servers_and_history_are_kept_newest_first()
    {
        var dir = Fake.Temp();
        var known = Path.Combine(dir, "servers.json");
        // 22 entries against a cap of 20: tokens 0 and 1, the oldest, fall off.
        for (var i = 0; i < 22; i++) PlayerInstall.Remember(known, new("https://play.example", "server-token-" + i), "Server " + i);
        // Remembering a known token again moves it to the front under the new name instead of
        // adding a second entry.
        PlayerInstall.Remember(known, new("https://play.example", "server-token-5"), "Renamed");
        var list = PlayerInstall.LoadKnown(known);
        Assert.Equal(20, list.Count);
        Assert.Equal(new[] { "Renamed", "Server 21", "Server 20" }, list.Take(3).Select(k => k.Name));
        Assert.Single(list, k => k.Token == "server-token-5");
        // A missing file reads as an empty list.
        Assert.Empty(PlayerInstall.LoadKnown(Path.Combine(dir, "none.json")));

        var history = Path.Combine(dir, "history.txt");
        var when = new DateTimeOffset(2026, 1, 2, 3, 4, 0, TimeSpan.Zero);
        PlayerInstall.AppendHistory(history, "Hall", new[] { "Added A 1.0.0" }, when);
        // An empty batch must write no line; the three-line assertion below would fail otherwise.
        PlayerInstall.AppendHistory(history, "Hall", Array.Empty<string>(), when);
        // A newer batch goes above older ones, and lines within a batch keep their order.
        PlayerInstall.AppendHistory(history, "Hall", new[] { "Added B 1.0.0", "Removed A" }, when.AddDays(1));
        Assert.Equal(new[] { "Added B 1.0.0", "Removed A", "Added A 1.0.0" }, File.ReadAllLines(history).Select(l => l.Split('·').Last().Trim()));
        // Each line starts with local time to the minute, then "  ·  ", the server name and "  ·
        // ".
        Assert.StartsWith(when.AddDays(1).LocalDateTime.ToString("yyyy-MM-dd HH:mm") + "  ·  Hall  ·  ", File.ReadLines(history).First());
    }

    [Fact]
    public void Uninstall_removes_the_registrations_and_shortcuts_and_the_mods_only_when_asked()
    {
        var exe = PlayerSystem.InstalledExe;
        // The temp HOME has no desktop folder until this creates one for the shortcut.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        PlayerSystem.RegisterProtocol(exe);
        PlayerSystem.RegisterApp(exe);
        Assert.True(PlayerSystem.ProtocolRegistered());
        var shortcut = PlayerSystem.CreatePlayShortcut(Hall, "Hall", exe)!;
        Assert.Equal("Play Hall.url", Path.GetFileName(shortcut));
        // Only the host of the base URL is kept, without its scheme, and the line ends in CRLF.
        Assert.Contains("URL=meadhall://play/hall-token-123?host=play.example\r\n", File.ReadAllText(shortcut));
        // A .url file the app did not make must survive Uninstall.
        var other = Path.Combine(Path.GetDirectoryName(shortcut)!, "Other.url");
        File.WriteAllText(other, "[InternetShortcut]\r\nURL=https://example.com\r\n");
        var mods = Path.Combine(PlayerInstall.ProfilesBase, "kept");
        Directory.CreateDirectory(mods);

        // removeMods: false keeps the profile folders under ProfilesBase.
        PlayerSystem.Uninstall(removeMods: false);
        Assert.False(PlayerSystem.ProtocolRegistered());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\meadhall"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeadHallPlayerLauncher"));
        Assert.False(File.Exists(shortcut));
        Assert.True(File.Exists(other));
        Assert.True(Directory.Exists(mods));

        // With removeMods: true, the folder that holds the history file goes too.
        PlayerSystem.Uninstall(removeMods: true);
        Assert.False(Directory.Exists(Path.GetDirectoryName(PlayerSystem.HistoryFile)));
    }
}
