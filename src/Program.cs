/*
 * Dispatches on the first argument to apply an update, run an uninstall with prompts, start the
 * hidden monitor, or open the installer window. Update arguments are split off first and kept in
 * shared static fields; leftover update files are cleaned before any window setup.
 */
namespace MeadHall.PlayerInstaller;

static class Program
{
    public static string[] Args = [];
    public static string UpdatedTo = "";

    [STAThread]
    static void Main(string[] rawArgs)
    {
        (var args, string updatedTo) = PlayerUpdate.SplitArgs(rawArgs);
        Args = args;
        UpdatedTo = updatedTo;

        // Must be checked before anything heavy, because the caller is waiting on it.
        if (args.Length >= 1 && args[0] == "--apply-update")
        {
            // Passes this process's own path and the installed path, and returns before cleanup
            // and UI setup.
            PlayerWatch.InstallUpdate(Environment.ProcessPath!, PlayerSystem.InstalledExe);
            return;
        }

        // Clean up whatever an earlier update left behind.
        PlayerUpdate.CleanUp(PlayerSystem.InstalledExe);

        ApplicationConfiguration.Initialize();

        if (args.Length >= 1 && args[0] == "--uninstall")
        {
            if (MessageBox.Show("Remove Mead Hall - Player Launcher from this PC?", "Mead Hall - Player Launcher", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Answering Yes to the second prompt also deletes the downloaded mods.
            PlayerSystem.Uninstall(MessageBox.Show("Also delete the mods Mead Hall downloaded for your servers?\n\n(Your Valheim characters and worlds are not touched either way.)", "Mead Hall - Player Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            MessageBox.Show("Mead Hall - Player Launcher has been removed.", "Mead Hall - Player Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The game runs the hidden monitor. It never shows a window.
        if (args.Length >= 1 && args[0] == "--watch") { PlayerWatch.Run(); return; }

        var link = args.Length >= 1 ? PlayerInstall.ParseLink(args[0]) : null;
        // With a parsed link, the form gets a "join" link for its target, and the flag is true
        // only for "play"; otherwise null and false.
        Application.Run(link is null ? new InstallerForm(null, false) : new InstallerForm(PlayerInstall.LinkFor("join", link.Target), link.Action == "play"));
    }
}
