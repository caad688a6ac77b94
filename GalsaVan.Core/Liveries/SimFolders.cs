using System.Text.RegularExpressions;

namespace GalsaVan.Core.Liveries;

/// <summary>
/// Locates where MSFS keeps user content, and points a <see cref="SimLocation"/> at each
/// install root (the Community folder). Locations are discovered from the sim's own
/// UserCfg.opt: it records where the sim's install-root lives on disk.
/// </summary>
public static class SimFolders
{
    public static readonly IReadOnlyDictionary<string, string> ProcessNames =
        new Dictionary<string, string> { ["2020"] = "FlightSimulator", ["2024"] = "FlightSimulator2024" };

    /// <summary>
    /// Multiline makes ^ and $ match per line, so the setting is found anywhere in the file; the
    /// path must be quoted and contain no quotes.
    /// </summary>
    private static readonly Regex Line = new(
        "^\\s*InstalledPackagesPath\\s+\"([^\"]+)\"\\s*$", RegexOptions.Multiline);

    /// <summary>The value of the config line, or null without one (not a config, or none in it).</summary>
    public static string? ParseInstalledPackagesPath(string userCfg)
        => Line.Match(userCfg) is { Success: true } m ? m.Groups[1].Value.Trim() : null;

    /// <summary>All UserCfg.opt candidates: per-sim package folder first, roaming root behind it.</summary>
    public static IReadOnlyList<(string Sim, string File)> Candidates(string localAppData, string appData) => new[]
    {
        ("2020", Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
        ("2020", Path.Combine(appData, "Microsoft Flight Simulator", "UserCfg.opt")),
        ("2024", Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
        ("2024", Path.Combine(appData, "Microsoft Flight Simulator 2024", "UserCfg.opt")),
    };

    /// <summary>Where the fleet belongs, in order: an explicit override, then the sim's config.
    /// Candidates that read back the same root collapse to one location, carrying every sim on
    /// it. Files that would not read are skipped, and another candidate for the sim tried.</summary>
    public static IReadOnlyList<SimLocation> Locate(
        string localAppData, string appData,
        IReadOnlyDictionary<string, string>? overrides,
        Func<string, bool> dirExists, Func<string, string?> readFile)
    {
        var found = new List<(string Sim, string Community, bool Custom)>();

        // The order here fixes the order of found entries, and so which spelling of a shared root
        // is kept.
        foreach (var sim in new[] { "2020", "2024" })
        {
            if (overrides is not null && overrides.TryGetValue(sim, out var o) && !string.IsNullOrWhiteSpace(o))
            {
                // An override that names a missing folder yields no location and does not fall
                // back to the config files.
                if (dirExists(o)) found.Add((sim, Normalize(o), true)); // the human has decided
                continue;
            }
            // Every readable candidate adds an entry; duplicate roots collapse in the grouping
            // below.
            foreach (var (s, file) in Candidates(localAppData, appData).Where(c => c.Sim == sim))
            {
                string? text;
                try { text = readFile(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                if (text is null) continue;                                       // try the next candidate
                if (ParseInstalledPackagesPath(text) is { } root && dirExists(root))
                    found.Add((s, Normalize(Path.Combine(root, "Community")), false));
            }
        }

        // Grouping is case-insensitive; the first spelling wins, and the location counts as custom
        // if any entry came from an override.
        return found
            .GroupBy(f => f.Community, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SimLocation(
                g.First().Community, g.Select(x => x.Sim).Distinct().OrderBy(x => x).ToList(),
                g.Any(x => x.Custom)))
            .ToList();
    }

    private static string Normalize(string path) => path.Trim().TrimEnd('\\', '/');
}
