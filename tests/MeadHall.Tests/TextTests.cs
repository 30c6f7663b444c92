/*
 * Tests the player installer's text helpers: the version check behind update prompts, size
 * formatting, the note about changes the server makes at its next restart, and the name given to a
 * shortcut.
 */
using MeadHall.PlayerInstaller;

namespace MeadHall.Tests;

public class TextTests
{
    [Fact]
    public void Only_a_newer_readable_version_counts_as_an_update()
    {
        // The one-argument form checks against a built-in current version, which 0.9.15 exceeds.
        // Versions are compared part by part as numbers, so 0.10.0 is newer than 0.9.14.
        Assert.True(PlayerInstall.AppOutdated("0.9.15"));
        Assert.True(PlayerInstall.AppOutdated("0.10.0", "0.9.14"));
        Assert.True(PlayerInstall.AppOutdated("1.0.0", "0.9.14"));
        // Only three-part numeric versions count. Two or four parts, a "v" prefix, empty text and
        // null all give false.
        foreach (var not in new[] { "0.9.14", "0.9.13", "0.8.99", "1.0", "1.0.0.0", "v1.0.0", "", null })
            Assert.False(PlayerInstall.AppOutdated(not, "0.9.14"));
        // An unreadable current version such as "dev" never reports an update.
        Assert.False(PlayerInstall.AppOutdated("1.0.0", "dev"));
    }

    [Fact]
    public void Sizes_pending_notes_and_shortcut_names_read_well()
    {
        // Zero gives an empty string, 500 bytes shows as 1 KB, and 2.4 GB keeps its one decimal.
        Assert.Equal(new[] { "", "1 KB", "842 KB", "120 MB", "2.4 GB" },
                     new[] { 0L, 500, 842 * 1024, 120L << 20, (long)(2.4 * (1L << 30)) }.Select(PlayerInstall.Size));

        PlayerInstall.Plan Pending(params PlayerInstall.PendingChange[] p) => new("Hall", "b", "1", new(), Pending: p.ToList());
        Assert.Equal("", PlayerInstall.PendingNote(Pending()));
        // Additions come before removals and are sorted by display name (Big Map, then Stacks),
        // even though the input lists them in a different order.
        Assert.Equal("Waiting on the server: it will add Big Map, Stacks and remove Trick at its next restart. Click Update mods again after that.",
                     PlayerInstall.PendingNote(Pending(new("add", "Odin-Big_Map"), new("remove", "Loki-Trick"), new("add", "Odin-Stacks"))));

        // Angle brackets, the trailing period and runs of whitespace are cleaned out. A name with
        // nothing readable left falls back to "Valheim server", and long names are cut to 40
        // characters.
        Assert.Equal("Play My Server v2", PlayerInstall.ShortcutName(" My  <Server> \tv2.\r\n"));
        Assert.Equal("Play Valheim server", PlayerInstall.ShortcutName("..?"));
        Assert.Equal("Play " + new string('a', 40), PlayerInstall.ShortcutName(new string('a', 50)));
    }
}
