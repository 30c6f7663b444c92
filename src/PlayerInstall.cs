using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ValheimManager.Shared;

namespace MeadHall.PlayerInstaller;

/// <summary>
/// The Valheim-player installer. An invite code or a <c>meadhall://join/&lt;token&gt;</c>
/// link fetches the server's client mod plan and syncs a <b>self-contained BepInEx
/// profile</b> outside the Valheim folder; only the loader files are placed in the
/// game folder.
/// </summary>
public static class PlayerInstall
{
    /// <summary>
    /// Used for a bare code or a link without ?host. LinkFor leaves out ?host only when BaseUrl
    /// equals this string exactly.
    /// </summary>
    public const string DefaultBase = "https://invite-server.example";
    /// <summary>
    /// 400 MiB, which is 419,430,400 bytes per downloaded zip. It is counted while streaming, so an
    /// endless response is cut off early.
    /// </summary>
    private const long MaxBytes = 400L * 1024 * 1024;
    public const string Scheme = "meadhall";
    public const string ManifestName = "meadhall-player.json";

    // A token is opaque (url-safe base64 characters and dashes).
    private static readonly Regex Token = new(@"^[A-Za-z0-9_-]{10,80}$", RegexOptions.Compiled);
    private static readonly Regex HostName = new(@"^[A-Za-z0-9.-]{1,253}(:[0-9]{1,5})?$", RegexOptions.Compiled);

    // Where the per-server profiles live, outside the Valheim folder.
    // Settable so tests can point it at their own folder.
    public static string ProfilesBase { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MeadHall", "profiles");

    // Bundled extra mods; settable so a test can stub the source.
    public static Func<string, byte[]?> ExtraProvider { get; set; } = BundledExtra;

    /// <summary>One invited player: a Mead Hall server and their personal token.</summary>
    public sealed record Target(string BaseUrl, string Token);

    /// <summary>A meadhall:// link: its action and the server it points at.</summary>
    public sealed record Link(string Action, Target Target);

    /// <summary>One mod of the server's plan.</summary>
    public sealed record Mod(string FullName, string Version, string Url, long Size = 0);

    /// <summary>A mod change waiting on the server's next restart.</summary>
    public sealed record PendingChange(string Op, string FullName);

    /// <summary>How to reach the server in game.</summary>
    public sealed record Connect(string? JoinCode, string? Address, bool Crossplay, bool PasswordProtected, bool Online);

    /// <summary>The server's settings for one config file.</summary>
    public sealed record ConfigSync(string File, List<BepInExConfig.Change> Values);

    /// <summary>What the server wants the player's install to contain.</summary>
    public sealed record Plan(
        string ServerName,
        string BepInExUrl,
        string BepInExVersion,
        List<Mod> Mods,
        Connect? Connect = null,
        string LatestAppVersion = "",
        List<PendingChange>? Pending = null,
        long BepInExSize = 0,
        List<ConfigSync>? Configs = null,
        List<string>? Extras = null);

    /// <summary>What the installer wrote into a profile.</summary>
    public sealed class PlayerManifest
    {
        public int Version { get; set; } = 1;
        public string BepInExVersion { get; set; } = "";
        public List<Mod> Mods { get; set; } = new();
        public string ServerName { get; set; } = "";
        public string Token { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTimeOffset SyncedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    /// <summary>The work a sync has to do.</summary>
    public sealed record SyncPlan(bool BackupForeign, bool InstallBepInEx, List<Mod> Install, List<string> Remove)
    {
        /// <summary>
        /// Only the four kinds of planned work count. Lines SyncAsync appends to Changes later
        /// (Experience, extras, settings) don't affect it.
        /// </summary>
        public bool NothingToDo => !BackupForeign && !InstallBepInEx && Install.Count == 0 && Remove.Count == 0;
        /// <summary>
        /// Filled by Describe through a with-expression; ComputeSync's result holds an empty list
        /// until then.
        /// </summary>
        public List<string> Changes { get; init; } = new();
    }

    /// <summary>The saved Watch preferences.</summary>
    public sealed class WatchSettings
    {
        public bool Watch { get; set; }
        public string ValheimDir { get; set; } = "";
        public string LastNotified { get; set; } = "";
        public string Token { get; set; } = "";
        public string BaseUrl { get; set; } = "";
    }

    /// <summary>A server the player has synced with.</summary>
    public sealed class KnownServer
    {
        public DateTimeOffset LastSyncedUtc { get; set; }
        public string Token { get; set; } = "";
        /// <summary>
        /// A saved entry with no BaseUrl loads as the default server.
        /// </summary>
        public string BaseUrl { get; set; } = DefaultBase;
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Accepts the forms a player is likely to try: the bare code
    /// ("state-cloth-sword-skirt"), a meadhall:// link, or an https invite
    /// link. Throws a message a player can act on.
    /// </summary>
    public static Target ParseInvite(string input)
    {
        // A null input is treated as empty.
        var s = (input ?? "").Trim();
        if (s.Length == 0)
            throw new InvalidOperationException("Paste the invite link or code your server host gave you.");

        // The code your server host reads aloud is the common case.
        if (Token.IsMatch(s))
            return new Target(DefaultBase, s);

        var link = ParseLink(s);
        if (link is not null) return link.Target;

        // Plain https links to a Mead Hall server.
        if (Uri.TryCreate(s, UriKind.Absolute, out var web) && web.Scheme == Uri.UriSchemeHttps)
        {
            // The code is either the fragment (#<code>) or the last path segment.
            var fragment = web.Fragment.TrimStart('#');
            var code = Token.IsMatch(fragment)
                ? fragment
                : web.Segments.Select(x => x.Trim('/')).LastOrDefault(Token.IsMatch);
            if (!string.IsNullOrEmpty(code) && Token.IsMatch(code))
                return new Target(web.Scheme + "://" + web.Authority, code!);
        }

        throw new InvalidOperationException(
            "That doesn't look like a Mead Hall invite link or code. " +
            "Copy the link your host sent you.");
    }

    /// <summary>
    /// Parses a <c>meadhall://</c> deep link. A bare token means the default
    /// server. For self-hosted servers the link may carry <c>?host=</c>.
    /// <code>
    ///   meadhall://join/abc…                     default server
    ///   meadhall://play/abc…                     default server
    ///   meadhall://join/abc…?host=play.example   self-hosted server
    /// </code>
    /// </summary>
    public static Link? ParseLink(string input)
    {
        // Null is treated as empty and fails TryCreate.
        if (!Uri.TryCreate((input ?? "").Trim(), UriKind.Absolute, out var u)) return null;
        if (!u.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;

        var action = u.Host.ToLowerInvariant();
        if (action is not ("join" or "play")) return null;

        var token = u.AbsolutePath.Trim('/');
        if (!Token.IsMatch(token)) return null;

        // An absent host means the default server; an invalid one rejects the link.
        var host = "";
        // If host= appears more than once, the last one wins; other parameters are ignored.
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals("host", StringComparison.OrdinalIgnoreCase))
                host = Uri.UnescapeDataString(kv[1]);
        }
        // A host that is present but invalid returns null rather than falling back to the default
        // server. The token is therefore never sent to a server the link didn't name.
        var baseUrl = host.Length == 0
            ? DefaultBase
            : HostName.IsMatch(host) ? "https://" + host : null;
        if (baseUrl is null) return null;
        return new Link(action, new Target(baseUrl, token));
    }

    /// <summary>
    /// The meadhall:// link for a player. Omits ?host for the default server,
    /// so the link stays short.
    /// </summary>
    public static string LinkFor(string action, Target t)
    {
        var host = Uri.TryCreate(t.BaseUrl, UriKind.Absolute, out var u) ? u.Authority : "";
        var query = host.Length == 0 || t.BaseUrl == DefaultBase
            ? ""
            : "?host=" + Uri.EscapeDataString(host);
        return $"{Scheme}://{action}/{t.Token}{query}";
    }

    /// <summary>Thunderstore downloads only.</summary>
    public static bool TrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        (u.Host.Equals("thunderstore.io", StringComparison.OrdinalIgnoreCase) ||
         u.Host.EndsWith(".thunderstore.io", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps one entry of a BepInEx-style mod package into the profile's
    /// BepInEx folder:
    ///   patchers/*  → BepInEx/patchers/&lt;fullName&gt;/…
    ///   plugins/*   → BepInEx/plugins/&lt;fullName&gt;/…
    ///   config/*    → BepInEx/config/…
    ///   core/*      → skipped (BepInEx comes from its own pack)
    /// </summary>
    public static string? MapModEntry(string path, string fullName)
    {
        // Normalise first: a backslash path (core\X.dll) must not slip past.
        var p = path.Replace('\\', '/').TrimStart('/');
        // Parent-directory steps are rejected after normalising; DownloadAndExtractAsync still
        // checks the final path.
        if (p.Contains("../") || p.StartsWith("..")) return null;
        // Packages that nest everything under BepInEx/ lose that prefix, so both layouts map
        // alike.
        if (p.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase))
            p = p["BepInEx/".Length..];

        // Example: "plugins/sub/Foo.dll" splits into head "plugins" and tail "sub/Foo.dll". A
        // top-level "icon.png" has no slash and takes the flat branch at the end.
        var slash = p.IndexOf('/');
        var head = slash < 0 ? p : p[..slash];
        var tail = slash < 0 ? "" : p[(slash + 1)..];

        // Core files come only from the BepInEx pack; a mod's copy must not replace them.
        if (head.Equals("core", StringComparison.OrdinalIgnoreCase)) return null;

        // Folder entries (empty tail) map to null. Example: "plugins/Foo.dll" for "Owner-Mod" maps
        // to "BepInEx/plugins/Owner-Mod/Foo.dll".
        if (head.Equals("plugins", StringComparison.OrdinalIgnoreCase))
            return tail.Length == 0 ? null : $"BepInEx/plugins/{fullName}/{tail}";
        if (head.Equals("patchers", StringComparison.OrdinalIgnoreCase))
            return tail.Length == 0 ? null : $"BepInEx/patchers/{fullName}/{tail}";
        // Config files go into the shared config folder, not a per-mod one.
        // DownloadAndExtractAsync never overwrites one that already exists.
        if (head.Equals("config", StringComparison.OrdinalIgnoreCase))
            return tail.Length == 0 ? null : $"BepInEx/config/{tail}";

        // A flat package: park it under its own name in plugins.
        return $"BepInEx/plugins/{fullName}/{p}";
    }

    /// <summary>Library paths out of a Steam libraryfolders.vdf.</summary>
    public static List<string> ParseLibraryFolders(string vdf)
    {
        // vdf strings double their backslashes, so the stored "D:\\Games\\Steam" becomes
        // "D:\Games\Steam".
        var list = new List<string>();
        foreach (Match m in Regex.Matches(vdf, "\"path\"\\s*\"([^\"]+)\""))
            list.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        return list;
    }

    /// <summary>The Valheim install folder among the given Steam library roots, if any.</summary>
    public static string? FindValheim(IEnumerable<string> libraryRoots)
    {
        // The first root containing valheim.exe wins, so the caller's order sets the priority.
        foreach (var lib in libraryRoots)
        {
            var dir = Path.Combine(lib, "steamapps", "common", "Valheim");
            if (File.Exists(Path.Combine(dir, "valheim.exe"))) return dir;
        }
        return null;
    }

    /// <summary>True when the folder really is a Valheim install the installer may write into.</summary>
    public static bool IsValheimFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "valheim.exe"));

    /// <summary>Fetches the server's mod plan for this token.</summary>
    public static async Task<Plan> FetchPlanAsync(HttpClient http, Target t, CancellationToken ct)
    {
        // The token is escaped into the path. A 404 means the server no longer knows this token,
        // and it gets its own message.
        using var res = await http.GetAsync($"{t.BaseUrl}/api/v1/join/{Uri.EscapeDataString(t.Token)}/clientmods", ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                "This invite is no longer valid. Ask your host for a new link.");
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // Mods whose URL fails TrustedUrl, or whose name isn't a single folder name, are dropped
        // without notice. A negative size becomes 0, meaning unknown.
        var mods = new List<Mod>();
        if (root.TryGetProperty("mods", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (var m in ms.EnumerateArray())
            {
                var url = m.GetProperty("url").GetString() ?? "";
                var size = m.TryGetProperty("size", out var z) && z.ValueKind == JsonValueKind.Number &&
                           z.TryGetInt64(out var zb) ? Math.Max(0, zb) : 0L;
                var fullName = m.GetProperty("fullName").GetString() ?? "";
                if (TrustedUrl(url) && IsFolderName(fullName))
                    mods.Add(new Mod(fullName,
                                     m.GetProperty("version").GetString() ?? "", url, size));
            }

        // A missing or non-object bepinex entry yields an empty URL, which TrustedUrl rejects.
        // Every returned plan therefore has a BepInEx URL that passed the check.
        var bep = root.TryGetProperty("bepinex", out var b) ? b : default;
        var bepUrl = bep.ValueKind == JsonValueKind.Object ? bep.GetProperty("url").GetString() ?? "" : "";
        if (!TrustedUrl(bepUrl))
            throw new InvalidOperationException(
                "The server did not provide a valid BepInEx download.");

        // A missing server name shows as "the server" in every message.
        var serverName = root.TryGetProperty("serverName", out var sn) ? sn.GetString() ?? "the server" : "the server";
        return new Plan(
            serverName,
            bepUrl,
            bep.ValueKind == JsonValueKind.Object && bep.TryGetProperty("version", out var bv) ? bv.GetString() ?? "" : "",
            mods,
            ParseConnect(root),
            root.TryGetProperty("playerApp", out var pa) && pa.ValueKind == JsonValueKind.Object &&
            pa.TryGetProperty("version", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString() ?? "" : "",
            ParsePending(root),
            bep.ValueKind == JsonValueKind.Object && bep.TryGetProperty("size", out var sz) &&
                sz.ValueKind == JsonValueKind.Number && sz.TryGetInt64(out var szv) ? Math.Max(0, szv) : 0,
            ParseConfigs(root),
            ParseExtras(root));
    }

    /// <summary>
    /// The extra-mods list from a plan (older plans omit it). Validated and
    /// bounded; an unknown name is ignored rather than trusted.
    /// </summary>
    public static List<string> ParseExtras(JsonElement root)
    {
        // At most 50 entries are read before filtering; entries that aren't strings reach
        // ExtraMods.Filter as null.
        if (!root.TryGetProperty("extras", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return ExtraMods.Filter(arr.EnumerateArray().Take(50)
            .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null));
    }

    /// <summary>
    /// Reads the server's config settings out of a plan, re-validating file
    /// names and keys because the values are written into BepInEx configs.
    /// </summary>
    public static List<ConfigSync> ParseConfigs(JsonElement root)
    {
        var list = new List<ConfigSync>();
        if (!root.TryGetProperty("configs", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        // Bounded to 200 files and 2000 values per file. A file whose name fails SafeFileName, or
        // that ends up with no valid value, is skipped whole.
        foreach (var c in arr.EnumerateArray().Take(200))
        {
            if (c.ValueKind != JsonValueKind.Object) continue;
            if (!c.TryGetProperty("file", out var fv) || fv.ValueKind != JsonValueKind.String) continue;
            var file = fv.GetString() ?? "";
            if (!BepInExConfig.SafeFileName(file)) continue;
            if (!c.TryGetProperty("values", out var vs) || vs.ValueKind != JsonValueKind.Array) continue;
            var values = new List<BepInExConfig.Change>();
            foreach (var v in vs.EnumerateArray().Take(2000))
            {
                string S(string n) => v.ValueKind == JsonValueKind.Object &&
                    v.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.String
                        ? x.GetString() ?? "" : "";
                var key = S("k");
                // In a BepInEx cfg line, '=' would split the key from its value and '[' would
                // start a section header. Such keys are dropped, as are blank keys and keys over
                // 160 characters.
                if (key.Trim().Length == 0 || key.Contains('=') || key.Contains('[') || key.Length > 160)
                    continue;
                // Missing fields read as empty strings, and the value passes through
                // BepInExConfig.Clean first.
                values.Add(new BepInExConfig.Change(S("s"), key, BepInExConfig.Clean(S("v"))));
            }
            if (values.Count > 0) list.Add(new ConfigSync(file, values));
        }
        return list;
    }

    /// <summary>
    /// Writes the server's settings into the profile's own configs, keeping
    /// comments, order and untouched lines. Entries marked personal or secret
    /// in the current file belong to the player and are left alone.
    /// Returns the file names changed; when a file can't be written, the rest
    /// are still tried and then that error is thrown.
    /// </summary>
    public static List<string> ApplyConfigs(string root, IReadOnlyList<ConfigSync>? configs)
    {
        var changed = new List<string>();
        Exception? failed = null;
        // Null or empty configs return before the config folder is created.
        if (configs is null || configs.Count == 0) return changed;
        var dir = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(dir);
        foreach (var fc in configs)
        {
            if (!BepInExConfig.SafeFileName(fc.File)) continue;
            var path = Path.Combine(dir, fc.File);
            // The file must resolve to a direct child of the config folder. Anything that would
            // land elsewhere is skipped, even if SafeFileName accepted it.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
                               Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                               StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var current = File.Exists(path) ? File.ReadAllText(path) : "";
                // Entries the current file marks Personal or Secret are collected by section and
                // key. Server values matching them (after trimming) are dropped.
                var mine = BepInExConfig.Parse(current).Entries
                    .Where(e => e.Personal || e.Secret)
                    .Select(e => (e.Section, e.Key)).ToHashSet();
                var applicable = fc.Values
                    .Where(v => !mine.Contains((v.Section.Trim(), v.Key.Trim()))).ToList();
                var next = BepInExConfig.Apply(current, applicable, out _);
                // An unchanged result is not written, so the returned list holds only files that
                // really changed.
                if (next == current) continue;
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, next, new System.Text.UTF8Encoding(false));
                changed.Add(fc.File);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed = ex; }
        }
        // Only the last failure is thrown, after every other file was attempted.
        if (failed is not null) throw failed;   // the others were still written; the caller warns
        return changed;
    }

    private static List<PendingChange> ParsePending(JsonElement root)
    {
        var list = new List<PendingChange>();
        if (root.TryGetProperty("pending", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray().Take(50))
            {
                // At most 50 entries are read; only "add" and "remove" with a non-empty name are
                // kept.
                var op = p.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
                var full = p.TryGetProperty("fullName", out var f) ? f.GetString() ?? "" : "";
                if ((op == "add" || op == "remove") && full.Length > 0)
                    list.Add(new PendingChange(op, full));
            }
        return list;
    }

    /// <summary>Bytes that would be downloaded for this sync.</summary>
    public static long DownloadBytes(SyncPlan sync, Plan plan) =>
        sync.Install.Sum(m => m.Size) + (sync.InstallBepInEx ? plan.BepInExSize : 0);

    /// <summary>Formats a byte count for a friendly size label: "" when unknown, "842 KB", "120 MB", "2.4 GB".</summary>
    public static string Size(long bytes)
    {
        // Zero or negative means unknown and formats as "", which callers leave out. Examples: 500
        // bytes gives "1 KB" (never "0 KB"), 125,829,120 gives "120 MB", and 2,684,354,560 gives
        // "2.5 GB".
        if (bytes <= 0) return "";
        if (bytes < 1L << 30) return bytes < 1L << 20 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / (double)(1L << 20):0} MB";
        return $"{bytes / (double)(1L << 30):0.0} GB";
    }

    /// <summary>
    /// A line telling the player which mod changes wait on the server's next
    /// restart; empty when none do.
    /// </summary>
    public static string PendingNote(Plan plan)
    {
        var pending = plan.Pending ?? new List<PendingChange>();
        if (pending.Count == 0) return "";
        var adds = pending.Where(x => x.Op == "add").Select(x => Pretty(x.FullName)).ToList();
        var removes = pending.Where(x => x.Op == "remove").Select(x => Pretty(x.FullName)).ToList();
        var parts = new List<string>();
        if (adds.Count > 0) parts.Add("add " + string.Join(", ", adds));
        if (removes.Count > 0) parts.Add("remove " + string.Join(", ", removes));
        // Example: one pending add of "Owner-Cool_Mod" reads "it will add Cool Mod at its next
        // restart".
        return $"Waiting on the server: it will {string.Join(" and ", parts)} at its next restart. Click Update mods again after that.";
    }

    /// <summary>
    /// True when the server's current installer version is newer than this
    /// one. Equal, server-older and unreadable versions count as not outdated.
    /// </summary>
    public static bool AppOutdated(string? latest, string mine = InstallerForm.ToolVersion)
    {
        // Anything other than exactly three integer parts counts as unreadable.
        int[]? P(string? v)
        {
            var parts = (v ?? "").Split('.');
            return parts.Length == 3 && parts.All(p => int.TryParse(p, out _)) ? parts.Select(int.Parse).ToArray() : null;
        }
        var a = P(mine); var b = P(latest);
        if (a is null || b is null) return false;
        // Compared numerically part by part. Mine "0.9.14" against "0.10.0" is outdated because 9
        // < 10, which a string comparison would get wrong. "1.0" is unreadable, so the result is
        // false.
        for (var i = 0; i < 3; i++)
            if (a[i] != b[i]) return a[i] < b[i];
        return false;
    }

    /// <summary>The server's connect details, validated before anyone builds a launch from them.</summary>
    public static Connect? ParseConnect(JsonElement root)
    {
        // A missing or non-object connect means no join hint and a plain launch.
        if (!root.TryGetProperty("connect", out var c) || c.ValueKind != JsonValueKind.Object) return null;
        string? S(string n) => c.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // When absent or not a boolean, crossplay and passwordProtected default to true and online
        // defaults to false.
        bool B(string n, bool d) => c.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : d;
        var code = S("joinCode");
        var address = S("address");
        // Join codes must be 4–10 digits and addresses must end in ":port". Anything else becomes
        // null, as if it had not been sent.
        return new Connect(
            code is not null && Regex.IsMatch(code, "^[0-9]{4,10}$") ? code : null,
            address is not null && Regex.IsMatch(address, "^[0-9A-Za-z.:\\[\\]-]{3,80}:[0-9]{1,5}$") ? address : null,
            B("crossplay", true),
            B("passwordProtected", true),
            B("online", false));
    }

    /// <summary>
    /// Builds the player-facing change lines, matching mods by full name ignoring case. CheckAsync
    /// counts updates by the "Updated &lt;name&gt; &lt;old&gt; → &lt;new&gt;" text, and SyncAsync
    /// finds failed removals by RemovedLine's text. Their wording must stay in step.
    /// </summary>
    public static List<string> Describe(PlayerManifest? before, SyncPlan sync, string bepinexVersion)
    {
        var lines = new List<string>();
        // A manifest listing the same full name twice, in any case, makes ToDictionary throw.
        var had = (before?.Mods ?? new List<Mod>()).ToDictionary(m => m.FullName, m => m.Version, StringComparer.OrdinalIgnoreCase);
        if (sync.BackupForeign) lines.Add("Backed up the mods you already had (BepInEx.backup-… in your Valheim folder)");
        if (sync.InstallBepInEx) lines.Add(string.IsNullOrEmpty(before?.BepInExVersion)
            ? $"Installed BepInEx {bepinexVersion}"
            : $"Updated BepInEx {before!.BepInExVersion} → {bepinexVersion}");
        // Sorted by display name so the list reads alphabetically.
        foreach (var m in sync.Install.OrderBy(m => Pretty(m.FullName), StringComparer.OrdinalIgnoreCase))
            lines.Add(had.TryGetValue(m.FullName, out var old) ? $"Updated {Pretty(m.FullName)} {old} → {m.Version}"
                                                               : $"Added {Pretty(m.FullName)} {m.Version}");
        foreach (var n in sync.Remove.OrderBy(Pretty, StringComparer.OrdinalIgnoreCase))
            lines.Add(RemovedLine(n));
        return lines;
    }

    /// <summary>Describe's line for a mod the server dropped.</summary>
    static string RemovedLine(string fullName) => $"Removed {Pretty(fullName)} (the server no longer uses it)";

    /// <summary>
    /// The manifest lives inside the BepInEx folder, so moving that folder moves the manifest too;
    /// MigrateLegacy relies on this.
    /// </summary>
    public static string ManifestPath(string valheimDir) =>
        Path.Combine(valheimDir, "BepInEx", ManifestName);

    /// <summary>The installer's manifest in that folder, or null when missing or unreadable.</summary>
    public static PlayerManifest? ReadManifest(string valheimDir)
    {
        // A corrupt or unreadable manifest is treated as none, and ComputeSync answers that with a
        // full install.
        try
        {
            var path = ManifestPath(valheimDir);
            return File.Exists(path) ? JsonSerializer.Deserialize<PlayerManifest>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>What has to change to bring an install from its manifest to the plan.</summary>
    public static SyncPlan ComputeSync(PlayerManifest? m, Plan plan, bool bepinexFolderExists, bool loaderPresent)
    {
        // With no manifest, BepInEx and every mod are installed and nothing is removed. A backup
        // is planned only when told a BepInEx folder exists, and the callers here pass false.
        if (m is null)
            return new SyncPlan(bepinexFolderExists, true, plan.Mods.ToList(), new List<string>());

        var have = m.Mods.ToDictionary(x => x.FullName, x => x.Version, StringComparer.OrdinalIgnoreCase);
        var want = new HashSet<string>(plan.Mods.Select(x => x.FullName), StringComparer.OrdinalIgnoreCase);
        // A mod is reinstalled on any version difference, compared exactly including case. BepInEx
        // versions are compared ignoring case.
        var install = plan.Mods.Where(x => !have.TryGetValue(x.FullName, out var v) || v != x.Version).ToList();
        var remove = m.Mods.Where(x => !want.Contains(x.FullName)).Select(x => x.FullName).ToList();
        // A missing loader forces BepInEx to be reinstalled even at the same version.
        var bepinex = !loaderPresent || !string.Equals(m.BepInExVersion, plan.BepInExVersion, StringComparison.OrdinalIgnoreCase);
        return new SyncPlan(false, bepinex, install, remove);
    }

    /// <summary>The manifest narrowed to the mods whose folders are actually on disk.</summary>
    public static PlayerManifest? OnDisk(string valheimDir, PlayerManifest? m)
    {
        // Keeps only mods whose plugins or patchers folder exists. A folder deleted by hand is
        // therefore reinstalled on the next sync instead of being taken from the manifest.
        if (m is null) return null;
        var bep = Path.Combine(valheimDir, "BepInEx");
        return new PlayerManifest
        {
            Version = m.Version,
            BepInExVersion = m.BepInExVersion,
            Mods = m.Mods.Where(x => IsFolderName(x.FullName) &&
                                     (Directory.Exists(Path.Combine(bep, "plugins", x.FullName)) ||
                                      Directory.Exists(Path.Combine(bep, "patchers", x.FullName)))).ToList(),
            ServerName = m.ServerName,
            Token = m.Token,
            BaseUrl = m.BaseUrl,
            SyncedUtc = m.SyncedUtc,
        };
    }

    /// <summary>What a sync would change, without changing anything.</summary>
    public static SyncPlan Check(string valheimDir, string root, Plan plan)
    {
        // The profile's manifest comes first. The legacy one in the Valheim folder stands in only
        // until migration has run.
        var legacy = ReadManifest(valheimDir);
        var current = OnDisk(root, ReadManifest(root));
        if (current is null && legacy is not null)
            current = OnDisk(valheimDir, legacy);
        // For a not-yet-migrated install, the loader counts as present when winhttp.dll is in the
        // Valheim folder.
        var loader = LoaderPresent(valheimDir, root) ||
                     legacy is not null && File.Exists(Path.Combine(valheimDir, "winhttp.dll"));
        var sync = ComputeSync(current, plan, false, loader);
        return sync with { Changes = Describe(current, sync, plan.BepInExVersion) };
    }

    public static SyncPlan Check(string valheimDir, Target target, Plan plan) =>
        Check(valheimDir, ProfileRoot(target), plan);

    /// <summary>Prepends the changes to the history file, keeping the newest 1000 lines.</summary>
    public static void AppendHistory(string file, string serverName, IEnumerable<string> changes, DateTimeOffset when)
    {
        // Each line is the local time as yyyy-MM-dd HH:mm, the server name and the change,
        // separated by "  ·  ".
        var lines = changes.Select(c => $"{when.LocalDateTime:yyyy-MM-dd HH:mm}  ·  {serverName}  ·  {c}").ToList();
        // No changes means nothing is written, not even the folder.
        if (lines.Count == 0) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var old = File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
        // New lines go first and the file is cut to 1000 lines, so the oldest drop off.
        File.WriteAllLines(file, lines.Concat(old).Take(1000));
    }

    /// <summary>
    /// Brings the server's profile in line with its plan: removes mods it no
    /// longer uses, installs BepInEx and changed mods, places the loader in the
    /// Valheim folder, writes the bundled plugins and the server's settings,
    /// and records the result in the profile's manifest.
    /// </summary>
    public static async Task<SyncPlan> SyncAsync(HttpClient http, string valheimDir, Plan plan, Target target,
        IProgress<string> progress, CancellationToken ct)
    {
        if (!IsValheimFolder(valheimDir))
            throw new InvalidOperationException("That folder is not a Valheim install (valheim.exe was not found).");

        // Migration runs before the profile manifest is read, so a freshly moved install is found
        // there and not reinstalled.
        var moved = MigrateLegacy(valheimDir);
        if (moved is not null) progress.Report(moved);

        var root = ProfileRoot(target);
        Directory.CreateDirectory(root);
        var bepinex = Path.Combine(root, "BepInEx");
        var before = OnDisk(root, ReadManifest(root));
        var loader = LoaderPresent(valheimDir, root);
        var sync = ComputeSync(before, plan, false, loader);
        sync = sync with { Changes = Describe(before, sync, plan.BepInExVersion) };
        // Inserted first so the change list and history open with the move.
        if (moved is not null)
            sync.Changes.Insert(0, "Moved your Mead Hall mods out of the Valheim folder: Steam's Play button now starts plain Valheim");

        // Holds names whose folders couldn't be deleted. They stay in the manifest so the next
        // sync tries again. Their "Removed" line, found by its exact RemovedLine text, is
        // rewritten once.
        var notRemoved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in sync.Remove)
        {
            if (!IsFolderName(name)) continue;
            progress.Report($"Removing {Pretty(name)} (the server no longer uses it)…");
            foreach (var sub in new[] { "plugins", "patchers" })
            {
                var dir = Path.Combine(bepinex, sub, name);
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch
                {
                    // Still on disk: the manifest keeps it, so the next sync removes it.
                    if (notRemoved.Add(name))
                        sync.Changes[sync.Changes.IndexOf(RemovedLine(name))] =
                            $"Couldn't remove {Pretty(name)} (in use or read-only) — close Valheim and run this again";
                }
            }
        }

        if (sync.InstallBepInEx)
        {
            progress.Report($"Installing BepInEx {plan.BepInExVersion}…");
            await DownloadAndExtractAsync(http, plan.BepInExUrl, root, MapBepInExEntry, ct);
        }
        // Runs after BepInEx is extracted, so the profile's winhttp.dll and doorstop config exist
        // to copy. It runs on every sync, which also restores a loader missing from the game
        // folder.
        PlaceLoader(valheimDir, root);

        var i = 0;
        foreach (var mod in sync.Install)
        {
            // Counted before the name check, so the numbers match the total shown.
            i++;
            progress.Report($"Installing mod {i} of {sync.Install.Count}: {Pretty(mod.FullName)} {mod.Version}…");
            if (!IsFolderName(mod.FullName)) continue;
            var dir = Path.Combine(bepinex, "plugins", mod.FullName);
            var patchers = Path.Combine(bepinex, "patchers", mod.FullName);
            // Old folders are cleared first so files dropped in the new version don't linger. A
            // failed delete is ignored, and the extract overwrites what it can.
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                if (Directory.Exists(patchers)) Directory.Delete(patchers, true);
            }
            catch { }
            await DownloadAndExtractAsync(http, mod.Url, root, p => MapModEntry(p, mod.FullName), ct);
        }

        // Makes sure BepInEx exists even when nothing was extracted, before the Experience and
        // extras are written under it.
        Directory.CreateDirectory(bepinex);
        var experience = BundledExperience();
        if (experience is not null)
        {
            try
            {
                // Failures writing the Experience, extras or settings are reported but don't fail
                // the sync.
                if (InstallExperience(root, experience))
                {
                    progress.Report("Installed Mead Hall Experience…");
                    sync.Changes.Add("Installed or updated Mead Hall Experience");
                }
            }
            catch (IOException)
            {
                progress.Report("Mead Hall Experience is in use — close Valheim and run this again to update it.");
            }
            catch (UnauthorizedAccessException)
            {
                progress.Report("Couldn't write Mead Hall Experience (no permission).");
            }
        }

        try
        {
            foreach (var line in SyncExtras(root, plan.Extras))
            {
                progress.Report(line + "…");
                sync.Changes.Add(line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            progress.Report("A bundled extra mod is in use — close Valheim and run this again to update it.");
        }

        try
        {
            // Runs after extraction, so a cfg a package just added still receives the server's
            // values.
            var changed = ApplyConfigs(root, plan.Configs);
            if (changed.Count > 0)
            {
                progress.Report("Updated mod settings to match the server…");
                // At most six names are listed; nine changed files show six and "and 3 more".
                sync.Changes.Add("Updated mod settings to match the server: " +
                    string.Join(", ", changed.Select(f => Path.GetFileNameWithoutExtension(f)).Take(6)) +
                    (changed.Count > 6 ? $" and {changed.Count - 6} more" : ""));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            progress.Report("Some mod settings couldn't be updated (in use or read-only); your mods are fine.");
        }

        // Written last: a download or extract that throws earlier leaves the old manifest, so the
        // next sync plans the unfinished work again. The manifest lists the plan's mods plus any
        // whose removal failed.
        var manifest = new PlayerManifest
        {
            BepInExVersion = plan.BepInExVersion,
            Mods = plan.Mods.Concat(before?.Mods.Where(m => notRemoved.Contains(m.FullName)) ?? Enumerable.Empty<Mod>()).ToList(),
            ServerName = plan.ServerName,
            Token = target.Token,
            BaseUrl = target.BaseUrl,
            SyncedUtc = DateTimeOffset.UtcNow,
        };
        File.WriteAllText(ManifestPath(root),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        progress.Report(sync.NothingToDo
            ? $"Already up to date for {plan.ServerName}."
            : $"Done. Your mods now match {plan.ServerName}.");
        return sync;
    }

    /// <summary>A short, stable folder name for a token's profile.</summary>
    public static string ProfileId(string token) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token ?? "")))[..12].ToLowerInvariant();

    /// <summary>
    /// The folder is the first 12 hex characters (48 bits) of the SHA-256 of the token's UTF-8
    /// bytes, lowercased. The token never appears in the path, and the same token always finds the
    /// same profile. The base URL plays no part.
    /// </summary>
    public static string ProfileRoot(Target t) =>
        Path.Combine(ProfilesBase, ProfileId(t.Token));

    /// <summary>True when a mod name is a single folder name inside plugins or patchers.</summary>
    private static bool IsFolderName(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Trim('.', ' ').Length > 0 &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        name.IndexOf('/') < 0 && name.IndexOf('\\') < 0;

    /// <summary>
    /// Drops everything up to and including the first '-' and turns '_' into spaces.
    /// "Owner-Cool_Mod" shows as "Cool Mod"; a name without '-' keeps all of it.
    /// </summary>
    public static string Pretty(string fullName) =>
        fullName.IndexOf('-') is var i && i >= 0 ? fullName[(i + 1)..].Replace('_', ' ') : fullName.Replace('_', ' ');

    /// <summary>
    /// Maps a path inside the BepInEx pack. Release zips ship the files under
    /// <c>BepInExPack_Valheim/</c>; everything up to and including the first
    /// such segment is dropped.
    /// </summary>
    public static string? MapBepInExEntry(string path)
    {
        var p = path.Replace('\\', '/').TrimStart('/');
        if (p.Contains("../")) return null;          // nothing escapes the destination
        const string pack = "BepInExPack_Valheim/";
        // Example: "BepInExPack_Valheim/BepInEx/core/BepInEx.dll" maps to
        // "BepInEx/core/BepInEx.dll". Files outside the pack folder keep their path, and the bare
        // "BepInExPack_Valheim/" entry maps to null.
        var i = p.IndexOf(pack, StringComparison.OrdinalIgnoreCase);
        if (i >= 0) p = p[(i + pack.Length)..];
        return p.Length == 0 ? null : p;
    }

    /// <summary>
    /// The URL first, then Thunderstore's CDN copies of the same package when
    /// the URL is a <c>https://thunderstore.io/package/download/{owner}/{name}/{version}/</c>
    /// download. Any other URL is returned alone.
    /// </summary>
    public static IReadOnlyList<string> MirrorUrls(string? url)
    {
        var urls = new List<string> { url! };
        var m = DownloadPath.Match(url ?? "");
        if (m.Success)
            foreach (var host in new[] { "gcdn.thunderstore.io", "ccdn.thunderstore.io" })
                urls.Add($"https://{host}/live/repository/packages/{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}.zip");
        return urls;
    }

    /// <summary>
    /// Owner and name allow only letters, digits and '_', so the dashes in the zip name separate
    /// the three parts unambiguously.
    /// </summary>
    static readonly Regex DownloadPath = new(
        @"^https://thunderstore\.io/package/download/([A-Za-z0-9_]+)/([A-Za-z0-9_]+)/([0-9]+\.[0-9]+\.[0-9]+)/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Downloads a package zip, trying each mirror in turn within a size cap,
    /// accepts it only when it opens as a non-empty zip, and extracts the
    /// mapped entries into <paramref name="destRoot"/>.
    /// </summary>
    internal static async Task DownloadAndExtractAsync(HttpClient http, string url, string destRoot, Func<string, string?> map, CancellationToken ct)
    {
        // Checked before anything is fetched; every mirror MirrorUrls adds is a thunderstore.io
        // host.
        if (!TrustedUrl(url)) throw new InvalidOperationException("Refused a download that was not from thunderstore.io.");

        // One temp file per call. Each mirror attempt reuses it (File.Create truncates), and the
        // finally deletes it.
        var tmp = Path.Combine(Path.GetTempPath(), "meadhall-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            Exception? last = null;
            var ok = false;
            foreach (var candidate in MirrorUrls(url))
            {
                // Only cancellation of ct is rethrown. A timeout, HTTP error or IO error moves on
                // to the next mirror and keeps the error for the final message.
                try
                {
                    // Only headers are awaited, so the body streams through the size cap instead
                    // of being buffered whole.
                    using var res = await http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead, ct);
                    // The URL the request ended on after redirects must still pass TrustedUrl.
                    // This check and the size cap throw InvalidOperationException, which the
                    // catches below don't take, so either ends the whole download instead of
                    // trying the next mirror.
                    if (!TrustedUrl(res.RequestMessage?.RequestUri?.ToString() ?? candidate))
                        throw new InvalidOperationException("A download was redirected off thunderstore.io and was refused.");
                    res.EnsureSuccessStatusCode();
                    using (var src = await res.Content.ReadAsStreamAsync(ct))
                    using (var dst = File.Create(tmp))
                    {
                        var buf = new byte[81920];
                        long total = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            total += n;
                            if (total > MaxBytes)
                                throw new InvalidOperationException("A download was unexpectedly large and was stopped.");
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        }
                    }
                    try
                    {
                        // A response that doesn't open as a zip with at least one entry counts as
                        // a failed mirror, and the next one is tried.
                        using var probe = ZipFile.OpenRead(tmp);
                        ok = probe.Entries.Count > 0;
                    }
                    catch (InvalidDataException ex) { last = ex; ok = false; }
                    if (ok) break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { last = ex; }
            }
            if (!ok)
                throw new InvalidOperationException("Couldn't download from Thunderstore (" + (last?.Message ?? "no response") + "). A VPN or ad-blocking DNS may be blocking Thunderstore's download servers — turn it off for a moment and try again.");

            // The trailing separator matters: for a root ending in "abc", a path inside a sibling
            // "abcd" would otherwise pass the prefix check.
            var dest = Path.GetFullPath(destRoot) + Path.DirectorySeparatorChar;
            using var zip = ZipFile.OpenRead(tmp);
            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped; folders are created from
                // file paths.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var rel = map(entry.FullName);
                if (rel is null) continue;
                var target = Path.GetFullPath(Path.Combine(destRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(dest, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                // Settings the player already has are theirs and are not
                // overwritten by a package's defaults.
                if (rel.Replace('\\', '/').StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Everything except existing configs is overwritten, so an updated mod or BepInEx
                // replaces its files in place.
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Bundled extras live inside the installer as resources.</summary>
    public static byte[]? BundledExtra(string name)
    {
        // Only names ExtraMods allows are looked up, as the resource "MeadHall.Extra.<name>.dll".
        if (!ExtraMods.IsAllowed(name)) return null;
        using var stream = typeof(PlayerInstall).Assembly
            .GetManifestResourceStream("MeadHall.Extra." + name + ".dll");
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public static string ExtraPath(string root, string name) =>
        Path.Combine(root, "BepInEx", "plugins", name, name + ".dll");

    /// <summary>
    /// Installs exactly the extras the server requested and removes the ones
    /// it no longer does. An unchanged file is not rewritten. Returns one line
    /// per change.
    /// </summary>
    public static List<string> SyncExtras(string root, IEnumerable<string>? requested,
        Func<string, byte[]?>? provider = null)
    {
        provider ??= ExtraProvider;
        var wanted = ExtraMods.Filter(requested);
        var changes = new List<string>();
        // Walks every known extra, not just the requested ones, so extras the server dropped are
        // removed. An extra whose bytes can't be provided is left as it is.
        foreach (var name in ExtraMods.All)
        {
            var target = ExtraPath(root, name);
            if (wanted.Contains(name))
            {
                var bytes = provider(name);
                if (bytes is null) continue;
                var existed = File.Exists(target);
                if (WriteIfDifferent(target, bytes))
                    changes.Add((existed ? "Updated " : "Installed ") + name);
            }
            else
            {
                var folder = Path.GetDirectoryName(target)!;
                if (Directory.Exists(folder))
                {
                    // The whole folder is deleted, including anything placed beside the dll.
                    Directory.Delete(folder, true);
                    changes.Add("Removed " + name + " (the server no longer uses it)");
                }
            }
        }
        return changes;
    }

    static bool WriteIfDifferent(string target, byte[] bytes)
    {
        // Compared by SHA-256 of the contents, so an identical file is not rewritten.
        if (File.Exists(target) && SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(bytes)))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Written beside the target and then moved over it, so the target is never left
        // half-written.
        var tmp = target + ".new";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, target, overwrite: true);
        return true;
    }

    /// <summary>Syncs against the default server with an empty token.</summary>
    public static Task InstallAsync(HttpClient http, string valheimDir, Plan plan,
        IProgress<string> progress, CancellationToken ct)
        => SyncAsync(http, valheimDir, plan, new Target(DefaultBase, ""), progress, ct);

    /// <summary>
    /// The doorstop arguments for this profile, plus <c>+connect</c> when the
    /// server advertised an address of the plain host:port shape.
    /// </summary>
    public static string LaunchArgs(Plan plan, string root)
    {
        // Without a doorstop config, the default preloader target is used.
        var ini = Path.Combine(root, "doorstop_config.ini");
        var args = DoorstopArgs(File.Exists(ini) ? File.ReadAllText(ini) : "", root);
        var addr = plan.Connect?.Address;
        // Only letters, digits, '.' and '-' may come before the port. A bracketed address that
        // ParseConnect accepted launches without +connect.
        if (addr is not null && Regex.IsMatch(addr, @"^[A-Za-z0-9.\-]+:\d{1,5}$"))
            args += " +connect " + addr;
        return args;
    }

    /// <summary>
    /// The Steam URI that starts Valheim, joining the server's address when
    /// one was advertised.
    /// </summary>
    public static string LaunchUri(Plan plan)
    {
        var addr = plan.Connect?.Address;
        // The space before the address is "%20" and the address itself is escaped, so the URI
        // stays a single token.
        return addr is null
            ? "steam://run/892970"
            : "steam://run/892970//+connect%20" + Uri.EscapeDataString(addr) + "/";
    }

    public static WatchSettings LoadWatch(string file)
    {
        try
        {
            // A missing, unreadable or null file yields default settings.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<WatchSettings>(File.ReadAllText(file)) ?? new WatchSettings()
                : new WatchSettings();
        }
        catch { return new WatchSettings(); }
    }

    public static void SaveWatch(string file, WatchSettings s)
    {
        try
        {
            // Save failures are swallowed; the settings simply don't persist.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Identifies a pending sync, so Watch does not notify twice for the same changes.</summary>
    public static string WatchSignature(SyncPlan s) =>
        s.NothingToDo ? "" : string.Join("|", s.Changes);

    /// <summary>The title and body of the notification that a server's mods changed.</summary>
    public static (string, string) WatchMessage(string serverName, SyncPlan s, long downloadBytes = 0)
    {
        var name = string.IsNullOrWhiteSpace(serverName) ? "your server" : serverName;
        // Example: five changes show the first three and "…and 2 more". Trim drops the leading
        // newline when there are no changes.
        var shown = s.Changes.Take(3).ToList();
        var more = s.Changes.Count - shown.Count;
        var body = string.Join("\n", shown) +
                   (more > 0 ? $"\n…and {more} more" : "") +
                   (downloadBytes > 0 ? "\n" + Size(downloadBytes) + " to download." : "") +
                   "\nClick to update your mods.";
        return ($"The mods on {name} changed", body.Trim());
    }

    public static List<KnownServer> LoadKnown(string file)
    {
        try
        {
            // A missing or corrupt file yields an empty list.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<KnownServer>>(File.ReadAllText(file)) ?? new List<KnownServer>()
                : new List<KnownServer>();
        }
        catch { return new List<KnownServer>(); }
    }

    /// <summary>Puts the server first in the known list, keeping at most 20.</summary>
    public static void Remember(string file, Target t, string name)
    {
        var list = LoadKnown(file);
        // One entry per token: re-syncing moves it to the front, and the list is capped at 20.
        list.RemoveAll(x => x.Token == t.Token);
        list.Insert(0, new KnownServer { Token = t.Token, BaseUrl = t.BaseUrl, Name = name, LastSyncedUtc = DateTimeOffset.UtcNow });
        if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A file-name-safe shortcut name for the server.</summary>
    public static string ShortcutName(string serverName)
    {
        // Removes control characters, <>:"/\|?* and '.', then collapses whitespace. Example:
        // "Odin's  Hall: PvE" becomes "Play Odin's Hall PvE". An empty result falls back to
        // "Valheim server", and anything over 40 characters is cut.
        var name = Regex.Replace(
            new string((serverName ?? "").Where(c => !char.IsControl(c) && "<>:\"/\\|?*.".IndexOf(c) < 0).ToArray()),
            "\\s+", " ").Trim();
        if (name.Length == 0) name = "Valheim server";
        if (name.Length > 40) name = name[..40].Trim();
        return "Play " + name;
    }

    /// <summary>
    /// Turns <c>enabled=true</c> lines of a doorstop config into
    /// <c>enabled=false</c>, so the copy in the Valheim folder stays inactive.
    /// </summary>
    public static string DisabledIni(string ini) =>
        Regex.Replace(ini ?? "", @"(?im)^(\s*enabled\s*=\s*)true\s*$", "${1}false");

    /// <summary>
    /// Older installs kept their BepInEx inside the Valheim folder. Moves what
    /// the installer owns into the server's profile once, copies the loader
    /// files along and disables the game folder's doorstop config.
    /// </summary>
    public static string? MigrateLegacy(string valheimDir)
    {
        var legacy = ReadManifest(valheimDir);
        // No manifest: either not ours, or already migrated (then nothing to do).
        if (legacy is null || string.IsNullOrWhiteSpace(legacy.Token))
            return null;

        var bep = Path.Combine(valheimDir, "BepInEx");
        // The profile comes from the legacy manifest's own token and base URL, so the mods land in
        // that server's profile.
        var root = ProfileRoot(new Target(
            string.IsNullOrWhiteSpace(legacy.BaseUrl) ? DefaultBase : legacy.BaseUrl, legacy.Token));
        var profileBep = Path.Combine(root, "BepInEx");
        Directory.CreateDirectory(root);
        // Keep an existing profile BepInEx aside rather than overwriting it.
        if (Directory.Exists(profileBep))
            Directory.Move(profileBep, profileBep + ".replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // Moving BepInEx takes the manifest with it. A second call finds no manifest and returns
        // null, so migration runs once.
        MoveDirectory(bep, profileBep);
        // Loader files are copied, not moved: the Valheim folder keeps them, while its doorstop
        // config is switched off below.
        foreach (var f in new[] { "doorstop_config.ini", "winhttp.dll", ".doorstop_version" })
        {
            var src = Path.Combine(valheimDir, f);
            if (File.Exists(src)) File.Copy(src, Path.Combine(root, f), overwrite: true);
        }
        // Carry an existing unstripped corlib cache along.
        foreach (var f in new[] { "unstripped_corlib" })
        {
            var src = Path.Combine(valheimDir, f);
            if (!Directory.Exists(src)) continue;
            var dst = Path.Combine(root, f);
            if (!Directory.Exists(dst)) CopyDirectory(src, dst);
        }
        // Disabled so Steam's Play button starts plain Valheim; the profile keeps the enabled
        // copy.
        var oldIni = Path.Combine(valheimDir, "doorstop_config.ini");
        if (File.Exists(oldIni))
            File.WriteAllText(oldIni, DisabledIni(File.ReadAllText(oldIni)));
        return "Moved your Mead Hall mods out of the Valheim folder (Steam now starts plain Valheim)…";
    }

    static void MoveDirectory(string src, string dst)
    {
        // Directory.Move throws IOException across volumes. In that case, and on any other
        // IOException, the folder is copied and the original deleted.
        try { Directory.Move(src, dst); return; } catch (IOException) { }
        CopyDirectory(src, dst); // cross-volume: copy, then clear the original
        Directory.Delete(src, true);
    }

    static void CopyDirectory(string src, string dst)
    {
        // Copies recursively and overwrites existing files; empty subfolders are recreated too.
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src)) CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>The Mead Hall Experience plugin ships inside the installer as a
    /// resource and is written into every profile on sync.</summary>
    public const string ExperienceResource = "MeadHall.Experience.dll";
    public static string ExperiencePath(string root)
        => Path.Combine(root, "BepInEx", "plugins", "MeadHall-Experience", ExperienceResource);

    public static byte[]? BundledExperience()
    {
        // Null when the resource isn't embedded; SyncAsync then skips the Experience.
        using var stream = typeof(PlayerInstall).Assembly.GetManifestResourceStream(ExperienceResource);
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Installs or updates the Experience; skips the write when byte-identical.
    /// Returns true when the file changed.</summary>
    public static bool InstallExperience(string root, byte[] dll)
    {
        var target = ExperiencePath(root);
        // Compared by SHA-256, then written to a .new file and moved over the target, as
        // WriteIfDifferent does.
        if (File.Exists(target) && SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(dll)))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var tmp = target + ".new";
        File.WriteAllBytes(tmp, dll);
        File.Move(tmp, target, overwrite: true);
        return true;
    }

    /// <summary>True when the loader sits in the Valheim folder and the profile
    /// has BepInEx core and its doorstop config.</summary>
    public static bool LoaderPresent(string valheimDir, string root) =>
        File.Exists(Path.Combine(valheimDir, "winhttp.dll")) &&
        Directory.Exists(Path.Combine(root, "BepInEx", "core")) &&
        File.Exists(Path.Combine(root, "doorstop_config.ini"));

    /// <summary>A BepInEx inside the Valheim folder that this installer does not own.</summary>
    public static bool ForeignBepInEx(string valheimDir) =>
        Directory.Exists(Path.Combine(valheimDir, "BepInEx")) && !File.Exists(ManifestPath(valheimDir));

    /// <summary>
    /// Copies winhttp.dll and .doorstop_version from the profile into the
    /// Valheim folder when they differ, and writes a disabled copy of the
    /// profile's doorstop_config.ini there. A foreign BepInEx is never touched.
    /// </summary>
    public static void PlaceLoader(string valheimDir, string root)
    {
        if (ForeignBepInEx(valheimDir)) return; // never trample another install's loader
        foreach (var f in new[] { "winhttp.dll", ".doorstop_version" })
        {
            var src = Path.Combine(root, f);
            var dst = Path.Combine(valheimDir, f);
            if (!File.Exists(src)) continue;
            // Copied only when the destination is missing or differs byte for byte.
            if (!File.Exists(dst) || !File.ReadAllBytes(src).AsSpan().SequenceEqual(File.ReadAllBytes(dst)))
                File.Copy(src, dst, overwrite: true);
        }
        var srcIni = Path.Combine(root, "doorstop_config.ini");
        // The game folder gets the config with enabled=false; the loader is switched on by the
        // doorstop arguments at launch.
        if (File.Exists(srcIni))
            File.WriteAllText(Path.Combine(valheimDir, "doorstop_config.ini"), DisabledIni(File.ReadAllText(srcIni)));
    }

    /// <summary>
    /// Composes the doorstop command-line arguments from the profile's
    /// doorstop config: loader enabled, the preloader as target and, when the
    /// config names one, the Mono DLL search path override. Relative paths are
    /// resolved against the profile folder.
    /// </summary>
    public static string DoorstopArgs(string ini, string root)
    {
        // Quotes are removed, not escaped, so a value can't break out of its quoted argument.
        static string Q(string v) => "\"" + v.Replace("\"", "") + "\"";
        string? Val(string[] keys)
        {
            // Splitting on '\n' and trimming also handles CRLF files. Lines starting with '#' or
            // ';' are comments, the first matching key wins, and quotes around the value are
            // dropped.
            foreach (var line in (ini ?? "").Split('\n'))
            {
                var l = line.Trim();
                var eq = l.IndexOf('=');
                if (eq <= 0 || l.StartsWith("#") || l.StartsWith(";")) continue;
                var k = l[..eq].Trim();
                if (keys.Any(name => name.Equals(k, StringComparison.OrdinalIgnoreCase)))
                    return l[(eq + 1)..].Trim().Trim('"');
            }
            return null;
        }

        string Resolve(string rel)
        {
            // Relative paths resolve against the profile, not the game folder.
            // "BepInEx\core\BepInEx.Preloader.dll" becomes
            // "<profile>\BepInEx\core\BepInEx.Preloader.dll".
            if (!Path.IsPathRooted(rel))
                return Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));
            return rel;
        }
        var target = Resolve(Val(new[] { "target_assembly", "targetAssembly" })
                             ?? Path.Combine("BepInEx", "core", "BepInEx.Preloader.dll"));
        // Older and newer doorstop flag names alike.
        var args = new List<string>
        {
            "--doorstop-enabled true",
            "--doorstop-target-assembly " + Q(target),
            "--doorstop-enable true",
            "--doorstop-target " + Q(target),
        };
        // The search-path override is added only when the config names a non-blank path.
        var dll = Val(new[] { "dll_search_path_override", "dllSearchPathOverride" });
        if (!string.IsNullOrWhiteSpace(dll))
        {
            var full = Resolve(dll);
            args.Add("--doorstop-mono-dll-search-path-override " + Q(full));
            args.Add("--mono-dll-search-path-override " + Q(full));
        }
        return string.Join(" ", args);
    }
}
