using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace BountyTrainer.Client;

/// <summary>What the server says is the latest installer — read from its
/// <c>/downloads/latest.json</c>.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    /// <summary>Optional release notes; may be empty.</summary>
    public string? Notes { get; init; }

    /// <summary>SHA-256 of the installer's bytes, hex-encoded lowercase (64 chars). Optional in
    /// the manifest; an update without it can still be announced but never auto-installed.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Installer size in bytes, for download progress. 0 when unknown.</summary>
    public long Size { get; init; }

    /// <summary>True only when the manifest carries a well-formed SHA-256.</summary>
    public bool CanAutoInstall => !string.IsNullOrEmpty(Sha256);
}

/// <summary>Checks the server for a newer installer, compared on version numbers.</summary>
public static class Updater
{
    /// <summary>The version this build is running, with undefined components clamped to 0.</summary>
    public static Version CurrentVersion
    {
        get
        {
            // This is the assembly version, not the file or product version.
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? new Version(0, 0, 0, 0) : Normalize(v);
        }
    }

    /// <summary><see cref="CurrentVersion"/> rendered for display as major.minor.build.</summary>
    public static string CurrentVersionDisplay
    {
        get
        {
            var v = CurrentVersion;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>The latest published build if it is newer than this one, otherwise null.
    /// A network failure or a malformed manifest also returns null — this is an offered
    /// update, never a gate, so it must never surface an error.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string baseUrl, System.Threading.CancellationToken ct = default)
    {
        try
        {
            if (!Uri.TryCreate(baseUrl.TrimEnd('/'), UriKind.Absolute, out var server))
                return null;
            if (!IsTransportTrusted(server))
                return null; // plain HTTP to a non-loopback host could be spoofed to downgrade

            // A fresh client per check with a 15-second cap keeps a hung server from stalling the
            // caller.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BountyTrainerDesktop/1.0");

            using var res = await http.GetAsync(new Uri(server, "/downloads/latest.json"), ct);
            if (!res.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object) return null;

            // A missing or unparseable version is treated as "no update".
            var version = Str(o, "version");
            if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version, out var parsed))
                return null;
            if (Normalize(parsed) <= CurrentVersion) return null;

            var raw = Str(o, "url");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // An absolute URL is tried first. Only if that fails is the value resolved relative to
            // the server, so "/files/setup.exe" lands on the manifest's host.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var installer) &&
                !Uri.TryCreate(server, raw, out installer))
                return null; // relative resolved against the update SERVER, never a hardcoded host

            // The installer must travel the same channel as the manifest: same host AND a
            // trusted transport.
            if (!IsTransportTrusted(installer) ||
                !string.Equals(installer.Host, server.Host, StringComparison.OrdinalIgnoreCase))
                return null;

            // Only a well-formed value is accepted.
            var sha = Str(o, "sha256");
            // Surrounding whitespace is dropped before the length check, so a padded digest is
            // still accepted. A malformed digest only disables auto-install and does not reject
            // the update.
            sha = sha?.Trim();
            if (sha is not null && !IsHex64(sha)) sha = null;

            // A missing, non-numeric or out-of-range size becomes 0, meaning unknown.
            var size = o.TryGetProperty("size", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number
                       && sizeEl.TryGetInt64(out var s) ? s : 0L;

            return new UpdateInfo
            {
                Version = version,
                DownloadUrl = installer.ToString(),
                Notes = Str(o, "notes"),
                Sha256 = sha?.ToLowerInvariant(),
                Size = size
            };
        }
        catch
        {
            // Every failure, including a timeout, cancellation or bad JSON, ends as "no update"
            // here.
            return null;
        }
    }

    /// <summary>An update may only be offered over TLS; plain http is acceptable only to a
    /// loopback host.</summary>
    public static bool IsTransportTrusted(Uri u) =>
        u.Scheme == Uri.UriSchemeHttps || u.IsLoopback;

    /// <summary>Undefined (negative) components clamp to 0 so versions compare consistently.</summary>
    public static Version Normalize(Version v) => new(
        Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string, so a numeric "version"
    /// counts as missing.
    /// </summary>
    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Both letter cases are accepted here; the caller lowercases the value afterwards.
    /// </summary>
    private static bool IsHex64(string s)
    {
        if (s.Length != 64) return false;
        foreach (var c in s)
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))
                return false;
        return true;
    }
}
