using System.Collections.Generic;
using System.Linq;

namespace GalsaVan.Core.Aircraft;

/// <summary>
/// Resolves the running aircraft's profile from the FSUIPC Title string (e.g.
/// "Airbus A320neo - Cockpit Setup"). Anything unrecognised falls back to Standard.
/// </summary>
public static class AircraftProfiles
{
    /// <summary>
    /// Order matters: For returns the first match, so a title matching two profiles resolves to the
    /// earlier one.
    /// </summary>
    private static readonly IAircraftProfile[] Known =
    {
        new FenixA32xProfile(),
        new FssEJetProfile(),
        new IflyMax8Profile()
    };

    /// <summary>
    /// Fallback for titles that no profile in Known matches.
    /// </summary>
    public static readonly IAircraftProfile Standard = new StandardProfile();

    /// <summary>First profile that matches the sim title, else Standard.</summary>
    public static IAircraftProfile For(string simTitle) =>
        Known.FirstOrDefault(p => p.Matches(simTitle)) ?? Standard;

    /// <summary>Every profile-specific lvar name to poll (deduplicated).</summary>
    public static IReadOnlyList<string> AllLVars =>
        Known.SelectMany(p => p.LVars).Distinct().ToList();
}
