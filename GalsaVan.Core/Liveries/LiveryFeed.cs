using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Liveries;

/// <summary>One installable livery as the feed describes it. It is made of packages, each a
/// directory inside the download ZIP. `both` marks it for MSFS 2020 and 2024 at once.</summary>
public sealed record LiveryItem(
    int Id,
    string Title,
    string Fleet,
    string FleetName,
    string Sim,           // a sim id, or both
    int Version,
    long Size,            // download bytes
    long UnpackedSize,
    string Sha256,
    string Url,
    IReadOnlyList<LiveryPackage> Packages,
    IReadOnlyDictionary<string, string>? Folders = null, // per-sim install dir, from the feed; defaults on read
    string? Image = null)
{
    /// <summary>True when this package runs on `sim` — it carries that id, or both together.</summary>
    public bool For(string sim) => Sim == "both" || Sim == sim;

    /// <summary>The MSFS Packages subfolder this package installs into for `sim` — the feed's
    /// value for that sim, or `Community` when it has none.</summary>
    public string FolderFor(string sim)
        => Folders is not null && Folders.TryGetValue(sim, out var f) ? f : "Community";
}

/// <summary>A fleet in the feed — the lookup the UI labels packages with.</summary>
public sealed record LiveryFleet(string Key, string Name);

/// <summary>The parsed feed: its liveries and the fleets they belong to.</summary>
public sealed record LiveryFeed(
    IReadOnlyList<LiveryItem> Items,
    IReadOnlyList<LiveryFleet> Fleets)
{
    /// <summary>Reads GET /api/galsavan/liveries: `data` holds the liveries in LiveryItem's fields, snake_case
    /// (packages as name/path pairs, folders as sim -> folder name), `fleets` the key/name lookup. An item with
    /// an unsafe package name, zip path or folder name is dropped whole; a missing fleet_name comes from
    /// the lookup.</summary>
    public static LiveryFeed Parse(JsonElement root)
    {
        var fleets = root.TryGetProperty("fleets", out var f) && f.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<LiveryFleet>>(f, PhpvmsJson.Options) ?? [] : [];
        var items = JsonSerializer.Deserialize<List<LiveryItem>>(root.GetProperty("data"), PhpvmsJson.Options) ?? [];
        return new(items
            // Extract matches entries under the path with its trailing slash trimmed, so that is what is checked.
            .Where(i => i.Packages is { } ps
                && ps.All(p => p.Name is not null && IsSafePackageName(p.Name) && p.Path is not null && IsSafeZipPath(p.Path.TrimEnd('/')))
                && (i.Folders?.Values.All(d => d is not null && IsSafePackageName(d)) ?? true))
            .Select(i => i.FleetName is null ? i with { FleetName = fleets.FirstOrDefault(x => x.Key == i.Fleet)?.Name ?? i.Fleet } : i)
            .ToList(), fleets);
    }

    /// <summary>A package name is a directory name — one segment, no separators, no navigation.</summary>
    public static bool IsSafePackageName(string name) =>
        SafeName.IsMatch(name) && !name.EndsWith('.') && !name.EndsWith(' ');

    /// <summary>
    /// Starting with a letter or digit rules out leading dots, spaces and dashes, so "." and ".."
    /// can never match. The 120-character cap keeps a name to one short path segment.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[A-Za-z0-9][A-Za-z0-9 ._()+-]{0,120}$");

    /// <summary>A package zip path: relative, forward-slash, with no empty, `.` or `..` segments
    /// and no drive designators.</summary>
    private static bool IsSafeZipPath(string path) =>
        path.Length > 0
        && !path.StartsWith('/')
        && !path.Contains('\\')
        && !path.Contains(':')
        && path.Split('/').All(p => p.Length > 0 && p is not "." and not "..");
}
