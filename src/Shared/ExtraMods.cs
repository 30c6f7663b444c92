namespace ValheimManager.Shared;

/// <summary>
/// Mods that are not dependencies of Mead Hall - ServerCore, but are shipped in
/// the modpack zip because Mead Hall turns them on for a specific game mode.
///
/// They are downloaded like any other dependency. They are not MeadHall.*, so
/// sync only installs or overwrites them. It never deletes them, or their
/// configuration, when the server stops shipping them.
/// </summary>
public static class ExtraMods
{
    /// <summary>Both ship. Listing them here does not force either on.</summary>
    public static readonly IReadOnlyList<string> All = [TrollMakeover, TrollFriends];

    /// <summary>
    /// Names are matched ordinally and also form the Experience.json key, so renaming one changes
    /// both.
    /// </summary>
    public const string TrollMakeover = "TrollMakeover";

    public const string TrollFriends = "TrollFriends";

    /// <summary>
    /// Only these names are ever installed, kept, or removed. Anything else a
    /// server put in its modpack zip is ignored, so Mead Hall cannot be made to
    /// write or delete an arbitrary plugin.
    /// </summary>
    public static bool IsAllowed(string name) => name is not null && All.Contains(name, StringComparer.Ordinal);

    public static List<string> Filter(IEnumerable<string>? names)
    {
        // Null input gives an empty list. Unknown names and duplicates are dropped.
        HashSet<string> set = new(names?.Where(IsAllowed) ?? [], StringComparer.Ordinal);
        // The result follows the order of All, not the input: ["TrollFriends", "x",
        // "TrollMakeover"] gives ["TrollMakeover", "TrollFriends"].
        return [.. All.Where(set.Contains)];
    }

    /// <summary>
    /// Whether a host should install this mod on a dedicated server.
    ///
    /// TrollFriends is normally thought of as a client mod. It also opens `:tf`
    /// commands and sends animation packets, and Valheim command validation runs
    /// on the server for network commands. So a host has to install it on the
    /// server too. A client on its own does nothing from it.
    /// </summary>
    public static bool RunsOnServer(string name) => string.Equals(name, TrollFriends, StringComparison.Ordinal);

    /// <summary>
    /// The key a game mode uses in Experience.json for this mod: the name with
    /// its first letter in lower case.
    /// </summary>
    public static string FeatureKey(string name)
    {
        // "TrollFriends" becomes "trollFriends". An empty name throws.
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>Returns the allowed extra mods a game mode turns on, in their canonical order.</summary>
    public static List<string> EnabledIn(string? experienceJson)
    {
        // Only malformed JSON is caught. Every other bad shape returns an empty list explicitly.
        try
        {
            if (string.IsNullOrWhiteSpace(experienceJson)) return [];
            using var doc = System.Text.Json.JsonDocument.Parse(experienceJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return [];
            if (!doc.RootElement.TryGetProperty("features", out var features) || features.ValueKind != System.Text.Json.JsonValueKind.Object) return [];
            // Only a JSON true turns a mod on. The string "true", 1 or a missing key leave it off.
            return All.Where(n => features.TryGetProperty(FeatureKey(n), out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True).ToList();
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>The subset of the enabled extra mods the host installs on its server.</summary>
    public static List<string> ServerSide(IEnumerable<string> enabled) => Filter(enabled).Where(RunsOnServer).ToList();
}
