/*
 * Turns a livery feed into a list of planned actions for each Community folder and its sibling
 * folders. For each location it first maps every folder to the packages that enabled feed items
 * want there. It then compares each wanted package with the installed record and the kind of entry
 * found at its path. Records for packages the feed no longer wants become Remove or Forget
 * actions. FolderFor and SamePath resolve and compare the folder paths throughout.
 */
namespace GalsaVan.Core.Liveries;

/// <summary>
/// A Community folder and the sims that use it.
/// </summary>
public sealed record SimLocation(
    string Community,                 // "…\<sim>\Community"
    IReadOnlyList<string> Sims,
    bool Custom = false);             // set from an override, not read from the sim's config

public static class LiveryPlanner
{
    public static IReadOnlyList<LiveryAction> Plan(
        IReadOnlyList<LiveryItem> feed, ISet<string> enabledFleets,
        IReadOnlyList<SimLocation> locations, IReadOnlyList<InstalledPackage> installed,
        Func<string, FolderKind> kindAt)
    {
        var actions = new List<LiveryAction>();

        foreach (var loc in locations)
        {
            // Folder -> (package name -> the item that wants it).
            var want = new Dictionary<string, Dictionary<string, LiveryItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var sim in loc.Sims)
            {
                // The order decides ownership of a package name, because TryAdd keeps the first
                // item: "both" items claim names before "2020" items, which claim names before any
                // other item, and a lower Id wins a tie. Across the sims of one location, the
                // earlier sim in Sims also wins.
                foreach (var item in feed
                    .Where(i => enabledFleets.Contains(i.Fleet) && i.For(sim))
                    .OrderBy(i => i.Sim is "both" ? 0 : i.Sim is "2020" ? 1 : 2)
                    .ThenBy(i => i.Id))
                {
                    var folder = FolderFor(loc, item, sim);
                    if (!want.TryGetValue(folder, out var pkgs)) want[folder] = pkgs = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in item.Packages) pkgs.TryAdd(p.Name, item);   // TryAdd: first wins
                }
            }

            // Installable folders referenced at this location: where the feed wants something,
            // or where any feed item could go.
            var folders = new List<string> { loc.Community };
            // Every folder that any feed item could resolve to is included, even for disabled
            // fleets. This is so stale records in folders that now want nothing still get planned
            // for removal.
            foreach (var d in want.Keys.Concat(feed.SelectMany(i => loc.Sims.Select(s => FolderFor(loc, i, s)))))
                if (!folders.Any(x => SamePath(x, d))) folders.Add(d);

            foreach (var dir in folders)
            {
                var floc = loc with { Community = dir };                     // the installs, in this folder
                // Without a wanted entry, the default KeyValuePair has a null Value, so the folder
                // gets an empty package map and only removals follow.
                var pkgs = want.FirstOrDefault(w => SamePath(w.Key, dir)).Value ?? new();
                // If several records name the same package in this folder, the last one is kept.
                var mine = installed.Where(r => SamePath(r.Community, dir))
                    .GroupBy(r => r.Package, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

                foreach (var ((name, item), kind) in pkgs.Select(kv => (kv, kindAt(Path.Combine(dir, kv.Key)))))
                {
                    mine.TryGetValue(name, out var rec);

                    // A link at the package path blocks any install, and any record for it is
                    // dropped first.
                    if (kind == FolderKind.Link)
                    {
                        if (rec is not null) actions.Add(new(LiveryActionKind.Forget, floc, name, item, rec));
                        actions.Add(new(LiveryActionKind.BlockedByLink, floc, name, item, null));
                        continue;
                    }

                    // UpToDate needs a real folder plus the same Id, Version and case-insensitive
                    // Sha256.
                    if (rec is not null
                        && kind == FolderKind.Folder
                        && rec.LiveryId == item.Id && rec.Version == item.Version
                        && string.Equals(rec.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase))
                    { actions.Add(new(LiveryActionKind.UpToDate, floc, name, item, rec)); continue; }

                    // A folder with no record belongs to something else, so it is replaced.
                    // Otherwise an Install carries the old record, for example when the version
                    // differs or the folder is missing.
                    actions.Add(rec is null && kind == FolderKind.Folder
                        ? new(LiveryActionKind.InstallReplacingForeign, floc, name, item, null)
                        : new(LiveryActionKind.Install, floc, name, item, rec));
                }

                // Records of this folder's packages that the feed no longer asks for.
                foreach (var (name, rec) in mine)
                    if (!pkgs.ContainsKey(name))
                        actions.Add(new(kindAt(Path.Combine(dir, name)) == FolderKind.Folder
                            ? LiveryActionKind.Remove : LiveryActionKind.Forget, floc, name, null, rec));
            }
        }
        return actions;
    }

    public static string FolderFor(SimLocation loc, LiveryItem item, string sim)
    {
        var rel = item.FolderFor(sim);
        // With Community "D:\Sim\Community" and rel "Liveries", the result is the sibling
        // "D:\Sim\Liveries".
        return string.Equals(rel, "Community", StringComparison.OrdinalIgnoreCase)
            ? loc.Community
            : Path.Combine(Parent(loc.Community), rel);
    }

    /// <summary>
    /// Trimming first makes "D:\Sim\Community\" yield "D:\Sim". For a root with no parent, dir
    /// itself is returned.
    /// </summary>
    private static string Parent(string dir) => Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? dir;

    public static bool SamePath(string a, string b)
        => string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
