namespace GalsaVan.Core.Cabin;

using Aircraft;

/// <summary>Whether announcements start on for an aircraft the pilot has not chosen for.</summary>
public static class CabinPolicy
{
    /// <summary>
    /// On for a known airliner type (<see cref="AircraftMatch.Knows"/>) flown in an aircraft without
    /// its own profile. The add-ons with a profile (Fenix, FSS E-Jet, iFly) run their own cabin, so
    /// ours starts off there rather than talking over theirs. No title yet counts as no profile.
    /// </summary>
    public static bool EnabledByDefault(string icao, string? simTitle) =>
        AircraftMatch.Knows(icao) && AircraftProfiles.For(simTitle ?? "") == AircraftProfiles.Standard;
}
