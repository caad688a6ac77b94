namespace GalsaVan.Core.Cabin;

using System.Text.RegularExpressions;

/// <summary>
/// What the cabin should feel like right now. LongHaul marks a long-haul flight.
/// </summary>
public sealed record CabinContext(string Aircraft, string Phase, string TimeOfDay, bool LongHaul);

/// <summary>
/// A cabin-announcement library scanned from folders on disk. File name is the whole schema:
/// <c>Boarding.mp3</c> · <c>Boarding[LongHaul].mp3</c> · <c>Boarding[A320][Evening].mp3</c> ·
/// <c>Boarding~Name.mp3</c>. The first token is the announcement type; bracket tags are
/// conditions (flight phase, time of day, <c>LongHaul</c>, an ICAO code, or a show mode); <c>~name</c>
/// is a free-form credit. Show-mode tags are ignored when scoring.
/// <para/>
/// Resolution: among matching clips of the requested type, the highest score wins — one point per
/// phase/time tag, two per <c>LongHaul</c>, three per aircraft tag. Ties break at random.
/// </summary>
public sealed class ClipLibrary
{
    public static readonly IReadOnlySet<string> PhaseTags = new HashSet<string> { "PreFlight", "Takeoff", "Climb", "Cruise", "Descent", "Approach", "GA", "Done" };
    public static readonly IReadOnlySet<string> TimeTags = new HashSet<string> { "Morning", "Afternoon", "Evening", "Night" };
    public static readonly IReadOnlySet<string> ModeTags = new HashSet<string> { "Manual", "Prerecorded", "Interphone" };
    public static readonly IReadOnlySet<string> RouteTags = new HashSet<string> { "LongHaul" };

    private static readonly string[] AudioExt = { ".ogg", ".mp3", ".wav", ".flac" };
    /// <summary>
    /// The type token allows only letters and digits, so a name with spaces or dashes before the
    /// first bracket fails to parse and the file is skipped.
    /// </summary>
    private static readonly Regex NameRe = new(@"^(?<type>[A-Za-z0-9]+)(?<tags>(\[[^\]]+\])*)(~(?<custom>.+))?$", RegexOptions.Compiled);
    private static readonly Regex TagRe = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    private readonly Random _random;

    public IReadOnlyList<Clip> Clips { get; }

    public ClipLibrary(IEnumerable<string> paths, Random? random = null)
    {
        _random = random ?? Random.Shared;
        // Sorting by file name with ordinal comparison keeps clip order independent of folder
        // enumeration order, so a seeded Random gives repeatable picks.
        Clips = paths.OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
                     .Select(Parse).OfType<Clip>().ToList();
    }

    public static ClipLibrary FromFolders(IEnumerable<string> folders, Random? random = null) =>
        new(folders.Where(Directory.Exists).SelectMany(Directory.EnumerateFiles), random);

    public static Clip? Parse(string path)
    {
        if (!AudioExt.Contains(Path.GetExtension(path).ToLowerInvariant())) return null;
        var m = NameRe.Match(Path.GetFileNameWithoutExtension(path));
        if (!m.Success) return null;
        // Duplicate tags collapse in the set, so "[A320][A320]" scores three, not six.
        var tags = TagRe.Matches(m.Groups["tags"].Value).Cast<Match>().Select(t => t.Groups[1].Value).ToHashSet();
        return new Clip(path, m.Groups["type"].Value, tags, m.Groups["custom"].Success ? m.Groups["custom"].Value : "");
    }

    /// <summary>Distinct types in the library, sorted.</summary>
    public IReadOnlyList<string> Types() => Clips.Select(c => c.Type).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();

    /// <summary>Time-of-day bucket for an hour: morning 04–12, afternoon 12–17, evening 17–22, else night.</summary>
    public static string TimeOfDay(int hour) => hour is >= 4 and < 12 ? "Morning" : hour is >= 12 and < 17 ? "Afternoon" : hour is >= 17 and < 22 ? "Evening" : "Night";

    private static int? Score(Clip clip, CabinContext ctx)
    {
        var score = 0;
        foreach (var tag in clip.Tags)
        {
            if (ModeTags.Contains(tag)) continue;                       // selector, not a condition
            if (PhaseTags.Contains(tag))
            {
                // A phase tag passes when the context's phase is any of the clip's tags, so a clip
                // tagged with several phases plays in each of them and scores one point per phase
                // tag it carries.
                if (!clip.Tags.Contains(ctx.Phase)) return null;
                score++;
            }
            else if (TimeTags.Contains(tag))
            {
                if (tag != ctx.TimeOfDay) return null;
                score++;
            }
            else if (RouteTags.Contains(tag))
            {
                if (!ctx.LongHaul) return null;
                score += 2;
            }
            else
            {
                // Any tag outside the known sets is taken as an aircraft code and must equal the
                // context's code exactly (ordinal, case-sensitive), so a misspelt or unknown tag
                // makes the clip unplayable.
                if (tag != ctx.Aircraft) return null;                   // ICAO tag
                score += 3;
            }
        }
        return score;
    }

    /// <summary>Best clip of <paramref name="type"/> for the context; null if neither a variant nor a generic
    /// clip of that type exists. Ties at the top score pick at random — one of an equal-best set, deliberately.</summary>
    public Clip? Resolve(string type, CabinContext ctx)
    {
        var best = new List<Clip>();
        var bestScore = -1;
        foreach (var clip in Clips)
        {
            if (clip.Type != type) continue;
            var score = Score(clip, ctx);
            if (score is not { } s) continue;
            // Starting bestScore at -1 lets an untagged clip (score 0) win when nothing better
            // matches; a higher score replaces the whole tie list.
            if (s > bestScore) { best = new List<Clip> { clip }; bestScore = s; }
            else if (s == bestScore) best.Add(clip);
        }
        if (best.Count == 0)
        {
            // No scored match: fall back to any clip of the type that carries only phase, mode or time tags,
            // instead of dropping the announcement silently.
            var generic = Clips.Where(c => c.Type == type && c.Tags.All(t => PhaseTags.Contains(t) || ModeTags.Contains(t) || TimeTags.Contains(t))).ToList();
            // The fallback ignores time and phase agreement, so a generic clip tagged Night can
            // still play at noon when no clip scored.
            return generic.Count is 0 ? null : generic[_random.Next(generic.Count)];
        }
        return best[_random.Next(best.Count)];
    }
}
