using Microsoft.Win32;
using System.Diagnostics;

namespace MeadHall.PlayerInstaller;

/// <summary>
/// Where the mod companion lives on the player's machine — its install
/// location, the meadhall:// link it answers to, the shortcuts that start it,
/// and the app entry in Windows' installed programs list.
/// None of it touches Valheim or the player's saves.
/// </summary>
static class PlayerSystem
{
    public const string AppName = "Mead Hall - Player Launcher";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeadHallPlayerLauncher";

    /// <summary>Where the companion lives once it's been installed — per user, no admin rights.</summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MeadHall");
    public static string InstalledExe => Path.Combine(InstallDir, "MeadHall.exe");

    /// <summary>Mod ids this install has actually applied. One per line, order doesn't matter.</summary>
    public static string HistoryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeadHall", "mod-history.txt");
    /// <summary>The servers this player has used.</summary>
    public static string KnownServersFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeadHall", "servers.json");

    /// <summary>
    /// Make sure the copy a player actually runs is the installed one. Launching
    /// from Downloads copies this build into the install folder, so the
    /// shortcuts never point at files that are about to disappear.
    /// Returns the path that should be used from now on.
    /// </summary>
    public static string EnsureInstalled()
    {
        // ProcessPath can be null. In that case "" is returned as is and nothing is copied.
        var current = Environment.ProcessPath ?? "";
        try
        {
            if (string.IsNullOrEmpty(current)) return current;
            // Full paths are compared without regard to case, so relative forms and casing
            // differences of the installed path still count as already running from it.
            if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
                return current;
            Directory.CreateDirectory(InstallDir);
            // Copy when there is no installed file, when the sizes differ, or when the running
            // file was written later. A same-size installed file that is as new or newer is left
            // alone.
            var needCopy = !File.Exists(InstalledExe)
                           || new FileInfo(InstalledExe).Length != new FileInfo(current).Length
                           || File.GetLastWriteTimeUtc(current) > File.GetLastWriteTimeUtc(InstalledExe);
            // Never downgrade: an older copy must not overwrite a newer installed build.
            if (needCopy && File.Exists(InstalledExe) && FileVersion(InstalledExe) > FileVersion(current)) needCopy = false;
            if (needCopy)
            {
                // The watcher runs from the install folder, so it is stopped before the overwrite.
                // The finally restarts it even when the copy throws, but only if it was running
                // and watching is still enabled.
                var was = PlayerWatch.StopRunning();
                try { File.Copy(current, InstalledExe, overwrite: true); }
                finally { if (was && PlayerWatch.Enabled) PlayerWatch.StartFrom(InstalledExe); }
            }
            return InstalledExe;
        }
        catch
        {
            // On any failure, prefer an existing installed copy over the running one so shortcuts
            // get the stable path.
            return File.Exists(InstalledExe) ? InstalledExe : current;
        }
    }

    private static Version FileVersion(string exe)
    {
        // A missing or unparsable FileVersion counts as 0.0. That never makes the installed copy
        // look newer, but it does let any readable installed version win over an unreadable
        // running one.
        try { return Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var v) ? v : new Version(0, 0); }
        catch { return new Version(0, 0); }
    }

    public static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mead Hall - Player Launcher.lnk");

    /// <summary>
    /// Register the launcher so it appears in the Start menu and in
    /// Apps & features with its name, icon, install folder, and uninstaller.
    /// </summary>
    public static void RegisterApp(string exe)
    {
        try
        {
            // WScript.Shell is used late-bound through COM. If the ProgID is not registered, the
            // shortcut is skipped and the registry entry below is still written.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is not null)
            {
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic shortcut = shell.CreateShortcut(StartMenuShortcut);
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                // ",0" selects the first icon resource in the exe.
                shortcut.IconLocation = exe + ",0";
                shortcut.Description = "Join Mead Hall Valheim servers with exactly the right mods";
                shortcut.Save();
            }
        }
        catch { }

        try
        {
            // Writing under HKCU needs no admin rights and lists the app only for this user.
            using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            uninstall.SetValue("DisplayName", AppName);
            uninstall.SetValue("DisplayVersion", InstallerForm.ToolVersion);
            uninstall.SetValue("Publisher", "PelnoRia");
            uninstall.SetValue("DisplayIcon", exe + ",0");
            uninstall.SetValue("InstallLocation", InstallDir);
            // The exe path is quoted so that a path with spaces stays one argument. Windows runs
            // this string when the user chooses Uninstall.
            uninstall.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            // Setting both values to 1 hides Modify and Repair, which leaves only Uninstall.
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            uninstall.SetValue("URLInfoAbout", "https://pelnoria.dev/meadhall/");
        }
        catch { }
    }

    /// <summary>
    /// Remove the player companion, and optionally the data it keeps for the player.
    /// </summary>
    public static void Uninstall(bool removeMods)
    {
        // Each step has its own try, so one failure does not stop the rest. The watcher is stopped
        // so it lets go of the install folder, and disabled so it is not started again at sign-in.
        try { PlayerWatch.StopRunning(); PlayerWatch.Disable(); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\meadhall", throwOnMissingSubKey: false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        try { if (File.Exists(StartMenuShortcut)) File.Delete(StartMenuShortcut); } catch { }
        try
        {
            foreach (var file in Directory.EnumerateFiles(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "*.url"))
            {
                try { if (File.ReadAllText(file).Contains("meadhall://", StringComparison.OrdinalIgnoreCase)) File.Delete(file); }
                catch { }
            }
        }
        catch { }
        if (removeMods)
        {
            try
            {
                // This is the folder that holds the history, known-servers and watcher settings
                // files.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeadHall");
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            catch { }
        }
        // We're running from that folder, so remove it a few seconds after we've exited.
        try
        {
            // cmd waits 3 seconds so this process has exited and the exe is no longer locked, then
            // removes the folder. It runs hidden and outlives this process.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch { }
    }

    /// <summary>
    /// Uninstall deletes this same key by a literal path, so keep the two in step.
    /// </summary>
    const string ProtocolKey = @"Software\Classes\meadhall";

    /// <summary>
    /// Point meadhall:// at this copy of the companion, per user so it needs no admin
    /// rights.
    /// </summary>
    public static void RegisterProtocol(string exe)
    {
        try
        {
            using var proto = Registry.CurrentUser.CreateSubKey(ProtocolKey)!;
            proto.SetValue("", "URL:Mead Hall");
            // The empty "URL Protocol" value is what makes Windows treat the key as a URL scheme
            // handler.
            proto.SetValue("URL Protocol", "");
            using (var icon = proto.CreateSubKey(@"DefaultIcon")!)
                icon.SetValue("", "\"" + exe + "\",0");
            using var command = proto.CreateSubKey(@"shell\open\command")!;
            command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch { }
    }

    /// <summary>True when meadhall:// currently points at this installed copy.</summary>
    public static bool ProtocolRegistered()
    {
        try
        {
            using var command = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command");
            var value = command?.GetValue("") as string;
            // This is a substring match on the installed path, so a registration that points at a
            // copy elsewhere counts as not registered.
            return value is not null && value.Contains(InstalledExe, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// A one-click shortcut on the desktop for one server. Returns its path, or null if it
    /// could not be written.
    /// </summary>
    public static string? CreatePlayShortcut(PlayerInstall.Target t, string serverName, string exe)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                    PlayerInstall.ShortcutName(serverName) + ".url");
            // IconFile is optional but nicer than Windows' generic URL icon.
            File.WriteAllText(path,
                "[InternetShortcut]\r\n" +
                "URL=" + PlayerInstall.LinkFor("play", t) + "\r\n" +
                "IconFile=" + exe + "\r\n" +
                "IconIndex=0\r\n");
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Hand the launch arguments for the plan to Steam and let it start Valheim.
    /// Returns false when Steam can't be found or started.
    /// </summary>
    public static bool LaunchModded(PlayerInstall.Plan plan, string root)
    {
        try
        {
            // Prefer the Steam install this user actually uses, then the usual locations.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // The path Steam recorded for this user takes precedence. A stale path that no longer
            // exists falls through to the fixed guesses.
            var steam = k?.GetValue("SteamExe") as string;
            if (string.IsNullOrWhiteSpace(steam) || !File.Exists(steam))
            {
                foreach (var guess in new[] {
                         @"C:\Program Files (x86)\Steam\steam.exe",
                         @"C:\Program Files\Steam\steam.exe" })
                {
                    if (File.Exists(guess)) { steam = guess; break; }
                }
            }
            if (string.IsNullOrWhiteSpace(steam) || !File.Exists(steam)) return false;

            // -applaunch takes an app id, and the rest of the line is passed on as the game's
            // launch arguments.
            Process.Start(new ProcessStartInfo(steam, "-applaunch 892970 " + PlayerInstall.LaunchArgs(plan, root))
            { UseShellExecute = false });
            return true;
        }
        catch { return false; }
    }

    public static void Launch(string uri)
    {
        // UseShellExecute hands the uri to the shell, so a link opens in whatever handler is
        // registered for it. Failures are ignored.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { }
    }
}
