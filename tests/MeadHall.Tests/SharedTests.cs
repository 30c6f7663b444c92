/*
 * Tests for the shared BepInEx config helpers and the extra-mods list. They cover four things:
 * parsing config text into typed entries with ownership flags, rewriting values in place with
 * Apply, reading plugin GUIDs out of an assembly, and reducing extra-mod names to their fixed set.
 * The BepInPlugin attribute and SamplePlugin class give PluginGuids a real assembly to read, the
 * test assembly itself, which carries exactly one plugin GUID.
 */
using ValheimManager.Shared;

namespace MeadHall.Tests;

/// <summary>Stands for a plugin's attribute, so PluginGuids has a real assembly to read.</summary>
[AttributeUsage(AttributeTargets.Class)]
sealed class BepInPlugin(string guid, string name, string version) : Attribute;

/// <summary>
/// This GUID is the one the PluginGuids test expects, and the same one Cfg names in its header.
/// </summary>
[BepInPlugin("odin.stacks", "Stacks", "1.0.0")]
sealed class SamplePlugin;

public class SharedTests
{
    /// <summary>
    /// The sample holds one case for each thing the parser reads: a header with name, version and
    /// GUID, an Int32 range with a fractional upper bound, an options list ending in " ," with a
    /// multi-value note, a String setting with an empty value, a KeyboardShortcut, and a
    /// [ServerSync] section.
    /// </summary>
    const string Cfg = """
        ## Settings file was created by plugin Better Stacks v1.2.3
        ## Plugin GUID: odin.stacks

        [General]

        ## How many fit in one stack.
        # Setting type: Int32
        # Default value: 100
        # Acceptable value range: From 1 to 999.5
        Stack Size = 100

        # Setting type: Mode
        # Default value: Fast
        # Acceptable values: Fast, Slow ,
        # Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)
        Mode = Fast, Slow

        # Setting type: String
        # Default value: https://discord.com/api/webhooks/1
        Notify =

        [Keys]

        # Setting type: KeyboardShortcut
        Open = F5

        [ServerSync]
        Lock Configuration=true
        """;

    [Fact]
    public void Parse_reads_entries_with_their_types_options_ranges_and_who_owns_them()
    {
        var file = BepInExConfig.Parse(Cfg);
        // Cfg has [ServerSync] with Lock Configuration=true and gives SelfSyncs true. The
        // one-section text checked at the end has no such section and gives false.
        Assert.Equal(("Better Stacks", "1.2.3", "odin.stacks", true), (file.PluginName, file.PluginVersion, file.Guid, file.SelfSyncs));
        var e = file.Entries.ToDictionary(x => x.Key);
        // Min and Max come from the "Acceptable value range" line as doubles, so 999.5 is kept
        // even though the setting type is Int32.
        Assert.Equal(("General", "100", "How many fit in one stack.", "Int32", "100", 1.0, 999.5),
                     (e["Stack Size"].Section, e["Stack Size"].Value, e["Stack Size"].Description, e["Stack Size"].Type, e["Stack Size"].Default, e["Stack Size"].Min, e["Stack Size"].Max));
        Assert.False(e["Stack Size"].Personal || e["Stack Size"].Secret || e["Stack Size"].Flags);
        // The list "Fast, Slow ," gives exactly [Fast, Slow]: spaces are trimmed and the trailing
        // comma adds no empty option.
        Assert.Equal(new[] { "Fast", "Slow" }, e["Mode"].Options);
        // Flags comes from the "Multiple values can be set" note. An options entry has no range,
        // so Min stays null.
        Assert.True(e["Mode"].Flags);
        Assert.Null(e["Mode"].Min);
        Assert.True(e["Notify"].Secret);
        Assert.Equal("", e["Notify"].Value);
        // A KeyboardShortcut entry comes out as Personal.
        Assert.True(e["Open"].Personal);
        Assert.False(BepInExConfig.Parse("[A]\nLimit = 1\n").SelfSyncs);
        // Null text parses to a file with no entries instead of throwing.
        Assert.Empty(BepInExConfig.Parse(null).Entries);
    }

    [Fact]
    public void Apply_replaces_values_in_their_layout_and_adds_what_is_missing()
    {
        // The input uses CRLF endings and both "key = value" and "key=value" spacing. The expected
        // output keeps both styles, so Apply edits only the value part of each line.
        var text = "[General]\r\nStack Size = 100\r\nMode=Fast\r\n\r\n[UI]\r\nScale = 1\r\n";
        // Seven changes: two replace values, one adds a key to an existing section, one creates a
        // section, and three are refused because the key holds "=", the section holds "]", or the
        // key starts with "#".
        var next = BepInExConfig.Apply(text, new BepInExConfig.Change[]
        {
            new("General", "Stack Size", "500"), new("General", "Mode", "Slow"), new("General", "Added", "yes\nno"),
            new("New", "Key", "v"), new("General", "Bad=Key", "x"), new("Bad]", "Key", "x"), new("UI", "# note", "x"),
        }, out var applied);
        // "Added" lands right after Mode, the last key of [General] and before its blank line, and
        // its "\n" becomes a space. [New] is appended at the end with a blank line before and
        // after its header.
        Assert.Equal("[General]\r\nStack Size = 500\r\nMode=Slow\r\nAdded = yes no\r\n\r\n[UI]\r\nScale = 1\r\n\r\n[New]\r\n\r\nKey = v\r\n", next);
        // Only written changes count: 2 replacements + 2 additions = 4. The three refused changes
        // are not counted.
        Assert.Equal(4, applied);
    }

    [Fact]
    public void PluginGuids_reads_the_BepInPlugin_guid_out_of_an_assembly()
    {
        // Only the test assembly has a BepInPlugin class. The library's own assembly and a path to
        // a file that does not exist both give an empty list, not an exception.
        Assert.Equal(new[] { "odin.stacks" }, BepInExConfig.PluginGuids(typeof(SamplePlugin).Assembly.Location));
        Assert.Empty(BepInExConfig.PluginGuids(typeof(BepInExConfig).Assembly.Location));
        Assert.Empty(BepInExConfig.PluginGuids(Path.Combine(Fake.Temp(), "missing.dll")));
    }

    [Fact]
    public void Extra_mods_come_in_their_canonical_order_and_only_by_exact_name()
    {
        // The output order is fixed, TrollMakeover before TrollFriends, whatever the JSON key
        // order. Unknown features such as "other" are dropped.
        Assert.Equal(new[] { "TrollMakeover", "TrollFriends" }, ExtraMods.EnabledIn("{\"features\":{\"trollFriends\":true,\"trollMakeover\":true,\"other\":true}}"));
        Assert.Equal(new[] { "TrollFriends" }, ExtraMods.EnabledIn("{\"features\":{\"trollFriends\":true,\"trollMakeover\":false}}"));
        // Each of these gives nothing: null, empty text, a top-level array, features as an array,
        // a key in the wrong case, and broken JSON.
        foreach (var none in new[] { null, "", "[]", "{\"features\":[]}", "{\"features\":{\"TrollFriends\":true}}", "{not json" })
            Assert.Empty(ExtraMods.EnabledIn(none));
        // Of the two extras, ServerSide keeps only TrollFriends.
        Assert.Equal(new[] { "TrollFriends" }, ExtraMods.ServerSide(new[] { "TrollMakeover", "TrollFriends" }));
        Assert.Empty(ExtraMods.ServerSide(new[] { "TrollMakeover" }));
        // Filter drops duplicates and wrongly cased names, then puts the rest in the fixed order.
        Assert.Equal(new[] { "TrollMakeover", "TrollFriends" }, ExtraMods.Filter(new[] { "TrollFriends", "trollmakeover", "TrollMakeover", "TrollFriends" }));
        Assert.False(ExtraMods.IsAllowed("trollfriends"));
        Assert.Empty(ExtraMods.Filter(null));
    }
}
