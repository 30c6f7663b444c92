using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.Json;

namespace MeadHall.PlayerInstaller;

/// <summary>
/// Keeps the companion itself current: asks the server for the newest player
/// app, downloads it, accepts it only with a valid signature, puts it in place
/// of the installed copy and starts it again into the same action.
/// </summary>
static class PlayerUpdate
{
    /// <summary>
    /// Restart appends this flag and SplitArgs strips it, so both must use the same string.
    /// </summary>
    const string UpdatedToArg = "--updated-to";
    const string BadSignature = "the download's signature is not valid";

    /// <summary>A player app the server offers.</summary>
    public sealed record Release(string Version, string Url, string Signature);

    /// <summary>Where a downloaded update waits until it is installed.</summary>
    public static string StagedExe => Path.Combine(Path.GetTempPath(), "MeadHall-update.exe");

    /// <summary>
    /// Takes the <c>--updated-to &lt;version&gt;</c> pair that <see cref="Restart"/>
    /// adds out of the arguments. updatedTo is "" when it is absent.
    /// </summary>
    public static (string[] args, string updatedTo) SplitArgs(string[] raw)
    {
        var args = new List<string>();
        var updatedTo = "";
        for (var i = 0; i < raw.Length; i++)
        {
            // A trailing --updated-to with no value is kept as an ordinary argument. If the pair
            // appears twice, the last value wins.
            if (raw[i] == UpdatedToArg && i + 1 < raw.Length) updatedTo = raw[++i];
            else args.Add(raw[i]);
        }
        return (args.ToArray(), updatedTo);
    }

    /// <summary>Starts the updated exe with the same arguments, marked as just updated.</summary>
    public static void Restart(string exe, string[] args, string version)
    {
        // A trailing backslash is doubled, so it can't escape the closing quote.
        var line = string.Join(" ", args.Concat(new[] { UpdatedToArg, version }).Select(a =>
            "\"" + System.Text.RegularExpressions.Regex.Replace(a.Replace("\"", ""), @"\\+$", "$0$0") + "\""));
        // Each argument is quoted with its double quotes removed. For example, C:\Mods\ is passed
        // as "C:\Mods\\" and read back by the child as C:\Mods\.
        Process.Start(new ProcessStartInfo(exe, line) { UseShellExecute = false });
    }

    /// <summary>The newest player app this server offers; null when it has none or the answer can't be read.</summary>
    public static async Task<Release?> LatestAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        // A non-success status gives null. Network errors and cancellation propagate to the
        // caller.
        using var res = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/v1/player/latest", ct);
        if (!res.IsSuccessStatusCode) return null;
        try
        {
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // Missing or non-string fields read as "", so a release without a version or url is
            // rejected below.
            string S(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var release = new Release(S("version"), S("url"), S("signature"));
            return release.Version.Length == 0 || release.Url.Length == 0 ? null : release;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Downloads the release to <see cref="StagedExe"/> and keeps it only when its
    /// signature (base64, RSA PKCS#1 v1.5 over SHA-256 of the file) verifies against
    /// the key. Otherwise the file is deleted and the reason is returned.
    /// </summary>
    public static async Task<(string? staged, string reason)> DownloadAsync(HttpClient http, Release release,
        string publicKeyPem, CancellationToken ct)
    {
        var staged = StagedExe;
        string reason;
        try
        {
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // exe. The block closes the file before it is read back.
            using (var res = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                using var src = await res.Content.ReadAsStreamAsync(ct);
                using var dst = File.Create(staged);
                await src.CopyToAsync(dst, 81920, ct);
            }
            using var rsa = RSA.Create();
            rsa.ImportParameters(ReadPublicKey(publicKeyPem));
            // Verification runs over the bytes as written to disk, so the staged file is exactly
            // what was checked.
            if (rsa.VerifyData(File.ReadAllBytes(staged), Convert.FromBase64String(release.Signature),
                               HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return (staged, "");
            reason = BadSignature;
        }
        catch (HttpRequestException ex) { reason = "couldn't download it: " + ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { reason = "couldn't save it: " + ex.Message; }
        catch (Exception ex) when (ex is FormatException or CryptographicException or AsnContentException)
        { reason = BadSignature; }
        // Every handled failure, including a bad signature, removes the staged file.
        try { File.Delete(staged); } catch { }
        return (null, reason);
    }

    /// <summary>The RSA key of a PEM SubjectPublicKeyInfo.</summary>
    static RSAParameters ReadPublicKey(string pem)
    {
        // Drops the BEGIN/END lines and joins the base64 body. Trim strips the \r of CRLF line
        // endings.
        var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim())));
        var spki = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        // The AlgorithmIdentifier is skipped without checking it.
        spki.ReadSequence();   // the algorithm: rsaEncryption
        // The bit string wraps RSAPublicKey ::= SEQUENCE { modulus, publicExponent }.
        var key = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        // DER adds a leading 0x00 when the top bit is set, to keep the integer positive.
        // RSAParameters wants the bare magnitude, so 00 C3 … becomes C3 ….
        static byte[] Unsigned(ReadOnlyMemory<byte> x) => x.Span.Length > 1 && x.Span[0] == 0 ? x.Span[1..].ToArray() : x.ToArray();
        return new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) };
    }

    /// <summary>
    /// Stops the running watcher and puts newExe in installedExe's place. The old
    /// file is moved aside first, because Windows lets a running exe be renamed but
    /// not overwritten; if the copy fails it is put back. True when installed.
    /// </summary>
    public static bool Install(string newExe, string installedExe, Func<bool> stopRunning, Action<string> started)
    {
        var old = installedExe + ".old";
        var was = false;
        try
        {
            was = stopRunning();
            Directory.CreateDirectory(Path.GetDirectoryName(installedExe)!);
            // A leftover .old from an earlier update is removed so the move below cannot hit an
            // existing target.
            if (File.Exists(old)) File.Delete(old);
            if (File.Exists(installedExe)) File.Move(installedExe, old);
            File.Copy(newExe, installedExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the move succeeded but the copy failed, the previous exe is put back.
            try { if (File.Exists(old)) File.Move(old, installedExe, overwrite: true); } catch { }
            if (was) started(installedExe);   // the watcher that was stopped runs again
            return false;
        }
        // The callback decides whether to actually start it. InstallUpdate's callback checks
        // Enabled.
        started(installedExe);
        return true;
    }

    /// <summary>Removes what an earlier update left behind. Never throws.</summary>
    public static void CleanUp(string installedExe)
    {
        // Either file may still be locked. Failures are ignored and the delete is tried again on a
        // later call.
        foreach (var f in new[] { installedExe + ".old", StagedExe })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
    }
}
