/*
 * Tests the player self-update path. Restart relaunches with the original arguments plus the new
 * version, and DownloadAsync keeps a download only if its SHA-256 RSA signature checks against the
 * given public key. Install swaps in the new exe and keeps the old one when the copy fails, and
 * running a built exe with --apply-update replaces the installed copy.
 */
using MeadHall.PlayerInstaller;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeadHall.Tests;

public class UpdateTests
{
    [Fact]
    public void Restart_passes_the_same_arguments_and_the_version_that_SplitArgs_takes_back_out()
    {
        var dir = Fake.Temp();
        var script = Path.Combine(dir, "record");
        // The script writes each argument it receives on its own line into "args" next to itself,
        // so the test sees exactly what Restart passed.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args\"\n");
        Fake.Run("chmod", "+x " + script);

        PlayerUpdate.Restart(script, new[] { "meadhall://play/abcdefghijkl?host=my.example", "two words" }, "1.2.3");
        var recorded = Path.Combine(dir, "args");
        // Restart starts a separate process, so the test waits for the file before reading it.
        Fake.WaitFor(recorded);

        // SplitArgs takes the version back out and returns the other arguments in order, with the
        // space inside "two words" intact.
        var (args, updatedTo) = PlayerUpdate.SplitArgs(File.ReadAllLines(recorded));
        Assert.Equal(new[] { "meadhall://play/abcdefghijkl?host=my.example", "two words" }, args);
        Assert.Equal("1.2.3", updatedTo);
        // Without the version, updatedTo is an empty string, not null.
        Assert.Equal("", PlayerUpdate.SplitArgs(new[] { "--watch" }).updatedTo);
    }

    [Fact]
    public async Task DownloadAsync_keeps_a_correctly_signed_exe_and_refuses_a_tampered_one()
    {
        var dir = Fake.Temp();
        var exe = Path.Combine(dir, "new.exe");
        File.WriteAllText(exe, "the new Mead Hall");
        // openssl makes a 2048-bit key pair and signs new.exe with SHA-256. The base64 signature
        // goes into the release, and the PEM public key goes to DownloadAsync.
        Fake.Run("openssl", "genrsa -out key.pem 2048", dir);
        Fake.Run("openssl", "rsa -in key.pem -pubout -out pub.pem", dir);
        Fake.Run("openssl", "dgst -sha256 -sign key.pem -out sig new.exe", dir);
        var pem = File.ReadAllText(Path.Combine(dir, "pub.pem"));
        var release = new PlayerUpdate.Release("9.9.9", "https://pelnoria.example/meadhall.exe",
                                               Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "sig"))));

        // The first client serves the signed bytes and the second serves altered bytes, so only
        // the first download should pass the signature check.
        using (var http = Fake.Serving(_ => File.ReadAllBytes(exe)))
        {
            var (staged, reason) = await PlayerUpdate.DownloadAsync(http, release, pem, CancellationToken.None);
            Assert.Equal("", reason);
            Assert.Equal("the new Mead Hall", File.ReadAllText(staged!));
        }
        using (var http = Fake.Serving(_ => System.Text.Encoding.UTF8.GetBytes("the new Mead Hall, tampered")))
        {
            var (staged, reason) = await PlayerUpdate.DownloadAsync(http, release, pem, CancellationToken.None);
            Assert.Null(staged);
            Assert.Contains("signature", reason);
            // A refused download leaves no staged exe behind.
            Assert.False(File.Exists(PlayerUpdate.StagedExe));
        }
    }

    [Fact]
    public void Install_replaces_the_installed_exe_and_restores_it_when_the_copy_fails()
    {
        var dir = Fake.Temp();
        var installed = Path.Combine(dir, "MeadHall.exe");
        var fresh = Path.Combine(dir, "staged.exe");
        File.WriteAllText(installed, "old");
        File.WriteAllText(fresh, "new");
        var stopped = 0;
        var started = new List<string>();

        // On success, the stop callback runs once and the start callback gets the installed path.
        Assert.True(PlayerUpdate.Install(fresh, installed, () => { stopped++; return true; }, started.Add));
        Assert.Equal("new", File.ReadAllText(installed));
        Assert.Equal(new[] { installed }, started);
        Assert.Equal(1, stopped);

        // With a missing staged file, Install returns false, the installed copy still reads "new",
        // and nothing more is started.
        Assert.False(PlayerUpdate.Install(Path.Combine(dir, "missing.exe"), installed, () => false, started.Add));
        Assert.Equal("new", File.ReadAllText(installed));
        Assert.Single(started);

        // CleanUp leaves MeadHall.exe as the only file in the folder whose name starts that way.
        PlayerUpdate.CleanUp(installed);
        Assert.Equal(new[] { installed }, Directory.GetFiles(dir, "MeadHall.exe*"));
    }

    [Fact]
    public void Apply_update_run_from_a_staged_copy_replaces_the_installed_copy()
    {
        var built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeadHall.exe");
        var staged = Path.Combine(Fake.Temp(), "MeadHall.exe");
        File.Copy(built, staged);
        Directory.CreateDirectory(PlayerSystem.InstallDir);
        File.WriteAllText(PlayerSystem.InstalledExe, "an older Mead Hall");

        // The built exe, run under mono from a temp copy with --apply-update, must leave the
        // installed copy byte-for-byte equal to the build.
        Fake.Run("mono", "\"" + staged + "\" --apply-update");

        Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(PlayerSystem.InstalledExe));
    }
}
