using MeadHall.PlayerInstaller;

namespace MeadHall.Tests;

public class LaunchTests
{
    [Fact]
    public void Doorstop_arguments_read_both_key_spellings_and_resolve_paths_against_the_profile()
    {
        var root = Path.Combine(Path.GetTempPath(), "profile");
        string Q(string rel) => "\"" + Path.Combine(root, rel) + "\"";
        var preloader = Q(Path.Combine("BepInEx", "core", "BepInEx.Preloader.dll"));
        Assert.Equal($"--doorstop-enabled true --doorstop-target-assembly {preloader} --doorstop-enable true --doorstop-target {preloader}",
                     PlayerInstall.DoorstopArgs("# target_assembly=ignored.dll\n[General]\nenabled=true", root));
        Assert.Equal($"--doorstop-enabled true --doorstop-target-assembly {Q("x.dll")} --doorstop-enable true --doorstop-target {Q("x.dll")}" +
                     $" --doorstop-mono-dll-search-path-override {Q("corlib")} --mono-dll-search-path-override {Q("corlib")}",
                     PlayerInstall.DoorstopArgs("targetAssembly = \"x.dll\"\r\ndllSearchPathOverride = corlib\r\n", root));
        Assert.Contains("--doorstop-target \"/opt/pre.dll\"", PlayerInstall.DoorstopArgs("target_assembly=/opt/pre.dll", root));
    }

    [Fact]
    public void Connect_is_added_only_for_a_plain_host_and_port()
    {
        var root = Fake.Temp();
        PlayerInstall.Plan Plan(string? address) =>
            new("Hall", "b", "1", new(), address is null ? null : new PlayerInstall.Connect(null, address, true, false, true));
        Assert.EndsWith("BepInEx.Preloader.dll\" +connect play.example:2456", PlayerInstall.LaunchArgs(Plan("play.example:2456"), root));
        Assert.DoesNotContain("+connect", PlayerInstall.LaunchArgs(Plan("[::1]:2456"), root));
        Assert.DoesNotContain("+connect", PlayerInstall.LaunchArgs(Plan(null), root));
        Assert.Equal("steam://run/892970//+connect%20play.example%3A2456/", PlayerInstall.LaunchUri(Plan("play.example:2456")));
        Assert.Equal("steam://run/892970", PlayerInstall.LaunchUri(Plan(null)));
    }

    [Fact]
    public void Valheim_is_found_in_Steams_libraries_and_only_a_folder_with_valheim_exe_counts()
    {
        var lib = Fake.Temp();
        var vdf = "\"libraryfolders\"\n{\n\t\"0\"\t{ \"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\" }\n\t\"1\"\t{ \"path\" \"" + lib + "\" }\n}";
        var libraries = PlayerInstall.ParseLibraryFolders(vdf);
        Assert.Equal(new[] { @"C:\Program Files (x86)\Steam", lib }, libraries);
        var valheim = Directory.CreateDirectory(Path.Combine(lib, "steamapps", "common", "Valheim")).FullName;
        Assert.Null(PlayerInstall.FindValheim(libraries));
        Assert.False(PlayerInstall.IsValheimFolder(valheim));
        File.WriteAllText(Path.Combine(valheim, "valheim.exe"), "");
        Assert.Equal(valheim, PlayerInstall.FindValheim(libraries));
        Assert.True(PlayerInstall.IsValheimFolder(valheim));
    }
}
