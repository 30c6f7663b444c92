/*
 * Sets up a local test server for the tests: it copies the sample data into a fresh temp folder,
 * starts the Python server on it, adds the server's CA to the user's certificate store, and sets
 * https_proxy to the port the server picked. Tests then write packages and plan files into that
 * copied data folder. Dispose stops the server process.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace MeadHall.Tests;

/// <summary>
/// Starts stubs/meadhall_server.py on a copy of stubs/sample, trusts its certificate and points
/// https_proxy at it, the way the README's "Try it here" does for a run.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Resolved once by walking up from the test output folder to the first directory that has a
    /// "stubs" subfolder.
    /// </summary>
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Each instance gets its own data folder, so packages and plans written by one test never show
    /// up in another.
    /// </summary>
    public readonly string Data = Path.Combine(Path.GetTempPath(), "meadhall-tests", "data-" + Guid.NewGuid().ToString("N"));
    readonly Process _server;

    static string FindRepo(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    public StandIn()
    {
        Copy(Path.Combine(Repo, "stubs", "sample"), Data);
        var ca = Path.Combine(Data, "ca.pem");
        _server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(Repo, "stubs", "meadhall_server.py")}\" \"{Data}\" --port 0 --ca \"{ca}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The server is started with port 0, and its first output line is read to learn the chosen
        // port, taken as the digits between ":" and ",". This read blocks until that line is
        // printed.
        var port = System.Text.RegularExpressions.Regex.Match(_server.StandardOutput.ReadLine() ?? "", @":(\d+),").Groups[1].Value;
        // The CA file is added to the user's certificate store before https_proxy is set.
        Fake.Run("cert-sync", $"--quiet --user \"{ca}\"");
        // This sets the variable for the whole test process, not just this instance.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
    }

    /// <summary>
    /// Copies files first, then each subfolder recursively. File.Copy throws if a target file
    /// already exists, so the target folder is expected to be new.
    /// </summary>
    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>A package the stand-in serves: one plugin file.</summary>
    public void Package(string fullName, string version) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, "packages", fullName + "-" + version, "plugins")).FullName,
                                       fullName + ".dll"), fullName + " " + version);

    /// <summary>A new server: the sample plan under a new token, with these mods ("Owner-Name@1.0.0") when given.</summary>
    public string Plan(string? token = null, params string[] mods)
    {
        // When no token is given, a unique one is made so each plan gets its own file.
        token ??= "t-" + Guid.NewGuid().ToString("N");
        var plan = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "plans", "sample-mead-hall-invite.json")))!;
        if (mods.Length > 0)
            plan["mods"] = new JsonArray(mods.Select(m => m.Split('@')).Select(m => (JsonNode)new JsonObject
            {
                ["fullName"] = m[0], ["version"] = m[1], ["size"] = 1000,
                ["url"] = $"https://thunderstore.io/package/download/{m[0].Replace('-', '/')}/{m[1]}/",
            }).ToArray());
        // The plan is saved as "<token>.json" next to the sample plan it was copied from.
        File.WriteAllText(Path.Combine(Data, "plans", token + ".json"), plan.ToJsonString());
        return token;
    }

    public void Dispose()
    {
        // Errors from Kill, such as when the process has already exited, are swallowed so Dispose
        // never throws.
        try { _server.Kill(); } catch { }
    }
}
