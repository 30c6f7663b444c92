/*
 * Reads and edits plugin settings text in the BepInEx .cfg layout, and finds plugin GUIDs in
 * assemblies. Parse walks the lines once and gathers "##" description lines and "#" metadata
 * comments as pending state. That state attaches to the next key line and is then reset. Each
 * entry is also tagged as personal or secret by regex. Apply replaces values of existing keys in
 * place, appends unmatched keys after the last key of their section or in a new section, and keeps
 * the text's line-ending style. PluginGuids reads assembly metadata without loading the assembly.
 */
using System.Reflection.Metadata;

namespace ValheimManager.Shared;

public static class BepInExConfig
{
    /// <summary>
    /// One key line, carrying the metadata comments that preceded it; Parse fills Personal and
    /// Secret by regex.
    /// </summary>
    public sealed class Entry
    {
        public string Section { get; set; } = "";
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string Description { get; set; } = "";
        public string Type { get; set; } = "";
        public string Default { get; set; } = "";
        public List<string> Options { get; set; } = [];
        /// <summary>
        /// Set when a "Multiple values can be set" comment preceded the key.
        /// </summary>
        public bool Flags { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public bool Personal { get; set; }
        public bool Secret { get; set; }
    }
    public sealed class File
    {
        public string Guid { get; set; } = "";
        public string PluginName { get; set; } = "";
        public string PluginVersion { get; set; } = "";
        public List<Entry> Entries { get; set; } = [];
        /// <summary>
        /// True if any parsed key matched one of the sync heuristics in Parse.
        /// </summary>
        public bool SelfSyncs { get; set; }
    }

    /// <summary>
    /// The name is lazy so the last " v..." token becomes the version, e.g. "## Settings file was
    /// created by plugin Foo Bar v1.2.3" gives name "Foo Bar", ver "1.2.3".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Header = new(@"^##\s*Settings file was created by plugin\s+(?<name>.+?)\s+v(?<ver>\S+)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex GuidLine = new(@"^##\s*Plugin GUID:\s*(?<g>\S+)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex SectionLine = new(@"^\s*\[(?<s>[^\]]*)\]\s*$");
    /// <summary>
    /// A key cannot start with '=', '#', ';' or '['. The lazy key drops spaces before '=', and only
    /// one space after '=' is consumed, so "Speed = 5" gives k "Speed", v "5".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex KeyLine = new(@"^(?<k>[^=#;\[][^=]*?)\s*=\s?(?<v>.*)$");
    static readonly System.Text.RegularExpressions.Regex Range = new(@"^#\s*Acceptable value range:\s*From\s+(?<a>\S+)\s+to\s+(?<b>\S+)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static File Parse(string? text)
    {
        File file = new();
        string section = "";
        List<string> desc = [];
        string type = "", def = "";
        List<string> options = [];
        bool flags = false;
        double? min = null, max = null;

        // options gets a new list instead of being cleared, because the previous Entry still holds
        // a reference to the old one; desc can be cleared because Description was already joined
        // into a string.
        void Reset()
        {
            desc.Clear(); type = ""; def = ""; options = [];
            flags = false; min = max = null;
        }

        // Null text becomes one empty line and yields an empty File.
        foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.TrimEnd();
            // A blank line drops gathered description text unless a type line was seen, so a "##"
            // block separated from keys by a blank line does not attach to the next key.
            if (line.Length == 0) { if (desc.Count > 0 && type.Length == 0) desc.Clear(); continue; }

            System.Text.RegularExpressions.Match m;
            // Header and GUID lines are tested before the generic "##" branch so they are not
            // taken as description text.
            if ((m = Header.Match(line)).Success) { file.PluginName = m.Groups["name"].Value.Trim(); file.PluginVersion = m.Groups["ver"].Value; }
            else if ((m = GuidLine.Match(line)).Success) file.Guid = m.Groups["g"].Value;
            else if ((m = SectionLine.Match(line)).Success) { section = m.Groups["s"].Value.Trim(); Reset(); }
            else
            {
                string t = line.TrimStart();
                if (t.StartsWith("##", StringComparison.Ordinal)) { desc.Add(t.TrimStart('#').Trim()); continue; }
                if (t.StartsWith("#", StringComparison.Ordinal) || t.StartsWith(";", StringComparison.Ordinal))
                {
                    string body = t.TrimStart('#', ';').Trim();
                    // Each slice length equals its prefix length, e.g. "Setting type:" is 13
                    // characters.
                    if (body.StartsWith("Setting type:", StringComparison.OrdinalIgnoreCase)) type = body[13..].Trim();
                    else if (body.StartsWith("Default value:", StringComparison.OrdinalIgnoreCase)) def = body[14..].Trim();
                    else if (body.StartsWith("Acceptable values:", StringComparison.OrdinalIgnoreCase)) options = [.. body[18..].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)];
                    else if (body.StartsWith("Multiple values can be set", StringComparison.OrdinalIgnoreCase)) flags = true;
                    else if ((m = Range.Match(line)).Success)
                    {
                        // Invariant culture makes "0.5" parse the same in every locale; a bound
                        // that fails to parse stays null.
                        if (double.TryParse(m.Groups["a"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v1)) min = v1;
                        if (double.TryParse(m.Groups["b"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v2)) max = v2;
                    }
                    // Other comment lines are ignored and do not reset pending metadata.
                    continue;
                }
                if ((m = KeyLine.Match(line)).Success)
                {
                    string k = m.Groups["k"].Value.Trim();
                    Entry entry = new()
                    {
                        Section = section, Key = k, Value = m.Groups["v"].Value,
                        Description = string.Join("\n", desc).Trim(), Type = type, Default = def,
                        Options = options, Flags = flags, Min = min, Max = max,
                        Personal = PersonalType.IsMatch(type) || PersonalKey.IsMatch(k) || PersonalSection.IsMatch(section),
                        Secret = LooksSecret(section, k, m.Groups["v"].Value, def),
                    };
                    // One matching key is enough to mark the whole file as self-syncing.
                    if (k.Equals("Lock Configuration", StringComparison.OrdinalIgnoreCase) || section.Contains("ServerSync", StringComparison.OrdinalIgnoreCase)
                        || entry.Description.Contains("synced with the server", StringComparison.OrdinalIgnoreCase)
                        || entry.Description.Contains("server sync", StringComparison.OrdinalIgnoreCase))
                        file.SelfSyncs = true;
                    // Past 5000 entries, later keys are still parsed and can still set SelfSyncs,
                    // but they are not stored.
                    if (file.Entries.Count < 5000) file.Entries.Add(entry);
                    // Resetting after each key keeps one key's metadata from leaking into the
                    // next.
                    Reset();
                }
            }
        }
        return file;
    }

    static readonly System.Text.RegularExpressions.Regex PersonalKey = new(@"(hot\s*key|key\s*bind|keybind|shortcut|key\s*code|\bkey\b|button|position|\bpos\b|offset|anchor|ui\s*scale|font|volume|sound|audio|music|\bhud\b|tooltip|language|log\s*level|\bdebug\b|\blogging\b|camera|zoom|\bfov\b|field of view|mini\s*map|\bpins?\b|crosshair|opacity|transparen|brightness|notification|\bchat\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The optional numeric prefix lets numbered sections such as "1 - UI" match.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PersonalSection = new(@"^\s*(\d+\s*-\s*)?(ui|hud|display|graphics|visuals?|audio|sounds?|keys?|key\s*binds?|keybinds?|hot\s*keys?|controls|client|local|debug|camera)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex PersonalType = new(@"^(KeyboardShortcut|KeyCode|Vector2|Vector3|Color)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex SecretKey = new(@"(web\s*hook|pass(word|wd|phrase)?\b|token|secret|api\s*key|auth(key|token|code)?\b|admin|moderator|\bmods?\s*list|steam\s*id|\bids?\b|white\s*list|black\s*list|allow\s*list|deny\s*list|ban(s|list|ned)?\b|allowed\s*(players|users|ids)|discord|\burl\b|e-?mail|\bip\b|\bhost\b|rcon)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex SecretSection = new(@"(discord|web\s*hook|admin|auth|rcon|security|secret|moderation|permissions?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches URLs, a standalone run of exactly 17 digits, or any run of 32 or more base64-like
    /// characters.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SecretValue = new(@"(://|discord(app)?\.com/api|\b\d{17}\b|[A-Za-z0-9_\-+/=]{32,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Rejects names that would change line structure when written: line breaks or brackets, and
    /// for keys also '=' or a leading '#' or ';'.
    /// </summary>
    internal static bool IsSafeName(string x, bool isKey) => !x.Contains('\n') && !x.Contains('\r') && !x.Contains('[') && !x.Contains(']') && (!isKey || (!x.Contains('=') && !x.TrimStart().StartsWith("#") && !x.TrimStart().StartsWith(";")));
    /// <summary>
    /// Any one of the four checks is enough; a null value or default counts as empty.
    /// </summary>
    public static bool LooksSecret(string section, string key, string value, string def)
        => SecretKey.IsMatch(key) || SecretSection.IsMatch(section) || SecretValue.IsMatch(value ?? "") || SecretValue.IsMatch(def ?? "");

    /// <summary>
    /// Line breaks become spaces so the value stays on one line, and the result is capped at 4000
    /// characters.
    /// </summary>
    public static string Clean(string? v) { string t = (v ?? "").Replace("\r", " ").Replace("\n", " "); return t.Length > 4000 ? t[..4000] : t; }

    public sealed record Change(string Section, string Key, string Value);

    public static string Apply(string text, IEnumerable<Change> changes, out int applied)
    {
        // If any CRLF appears, the whole output uses CRLF.
        string nl = (text ?? "").Contains("\r\n") ? "\r\n" : "\n";
        List<string> lines = [.. (text ?? "").Replace("\r\n", "\n").Split('\n')];
        // Invalid changes are dropped silently. Duplicates are grouped on trimmed, case-sensitive
        // section and key, and the last value wins.
        Dictionary<(string S, string K), string> values = changes.Where(c => c.Key.Trim().Length > 0 && IsSafeName(c.Key, true) && IsSafeName(c.Section, false))
            .GroupBy(c => (c.Section.Trim(), c.Key.Trim())).ToDictionary(g => g.Key, g => Clean(g.Last().Value));

        applied = 0;
        string cur = "";
        HashSet<(string S, string K)> done = [];
        // Maps each section to the index of its last key line, or to its header line if it has
        // none; new keys go right after it. Keys before any header use "".
        Dictionary<string, int> sectionLine = new(StringComparer.Ordinal);
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            System.Text.RegularExpressions.Match m;
            if ((m = SectionLine.Match(line)).Success) { cur = m.Groups["s"].Value.Trim(); sectionLine[cur] = i; continue; }
            if (line.TrimStart().StartsWith("#", StringComparison.Ordinal) || line.Trim().Length == 0) continue;
            if ((m = KeyLine.Match(line)).Success)
            {
                sectionLine[cur] = i;
                string k = m.Groups["k"].Value.Trim();
                // If a key repeats within its section, each occurrence is replaced and counted.
                if (values.TryGetValue((cur, k), out string? nv))
                {
                    done.Add((cur, k));
                    // head keeps the key, spacing and '=' of the original line, so "Speed = 5"
                    // becomes "Speed = 7".
                    string head = line[..m.Groups["v"].Index];
                    // For "Speed =" with an empty value, head is "Speed =" with a space before
                    // '=', so one space is added, giving "Speed = 7".
                    if (head.EndsWith("=", StringComparison.Ordinal) && head.TrimEnd('=').EndsWith(" ", StringComparison.Ordinal)) head += " ";
                    lines[i] = head + nv;
                    applied++;
                }
            }
        }
        // What remains are keys not found in the text; they are appended below.
        foreach (var d in done) values.Remove(d);

        foreach (var bySection in values.GroupBy(p => p.Key.S).ToList())
        {
            List<string> newLines = [.. bySection.Select(p => $"{p.Key.K} = {p.Value}")];
            if (sectionLine.TryGetValue(bySection.Key, out int at))
            {
                lines.InsertRange(at + 1, newLines);
                // Later sections shift down by the inserted count, e.g. A at 3 and B at 10: adding
                // two lines after A moves B to 12.
                foreach (string k in sectionLine.Keys.ToList()) if (sectionLine[k] > at) sectionLine[k] += newLines.Count;
            }
            else
            {
                // A missing section goes at the end, set off by a blank line.
                if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
                lines.Add($"[{bySection.Key}]"); lines.Add(""); lines.AddRange(newLines); lines.Add("");
            }
            // applied counts both replaced and appended keys.
            applied += newLines.Count;
        }
        return string.Join(nl, lines);
    }

    /// <summary>
    /// Allows only letters, digits, '.', '_', space and '-', ending in ".cfg", so a name cannot
    /// carry a path separator.
    /// </summary>
    public static bool SafeFileName(string name) => !string.IsNullOrEmpty(name) && name.Length <= 160
        && System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9._ \-]+\.cfg$") && !name.Contains("..");

    public static List<string> PluginGuids(string dllPath)
    {
        List<string> guids = [];
        try
        {
            // The share flags let other processes keep the file open, or even delete it, while it
            // is read.
            using var stream = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
            if (!pe.HasMetadata) return guids;
            var md = pe.GetMetadataReader();
            foreach (var handle in md.CustomAttributes)
            {
                var attr = md.GetCustomAttribute(handle);
                // Finds the attribute's simple type name through its constructor: a member
                // reference on a type reference covers attributes from another assembly, and a
                // method definition covers ones in the same assembly. Namespaces are not compared.
                string? type = attr.Constructor.Kind switch
                {
                    System.Reflection.Metadata.HandleKind.MemberReference
                        => md.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)attr.Constructor) is { } r && r.Parent.Kind == System.Reflection.Metadata.HandleKind.TypeReference
                            ? md.GetString(md.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)r.Parent).Name) : null,
                    System.Reflection.Metadata.HandleKind.MethodDefinition
                        => md.GetString(md.GetTypeDefinition(md.GetMethodDefinition((System.Reflection.Metadata.MethodDefinitionHandle)attr.Constructor).GetDeclaringType()).Name),
                    _ => null
                };
                if (type != "BepInPlugin") continue;
                var blob = md.GetBlobReader(attr.Value);
                // A valid attribute blob starts with prolog value 1, and the first fixed argument
                // read is taken as the GUID string.
                if (blob.Length < 4 || blob.ReadUInt16() != 1) continue;
                string guid = blob.ReadSerializedString() ?? "";
                // Blank GUIDs are skipped and at most 20 are kept.
                if (!string.IsNullOrWhiteSpace(guid) && guids.Count < 20) guids.Add(guid);
            }
        }
        catch { }
        return guids;
    }
}
