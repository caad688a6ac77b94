namespace GalsaVan.Core.Cabin;

/// <summary>What is going on inside the cabin right now.</summary>
public static class CabinPhase
{
    /// <summary>The trip has not begun.</summary>
    public const string PreFlight = "PreFlight";
    /// <summary>
    /// Values are plain strings, so comparisons are case-sensitive and exact.
    /// </summary>
    public const string Takeoff = "Takeoff";
    public const string Climb = "Climb";
    public const string Cruise = "Cruise";
    public const string Descent = "Descent";
    public const string Approach = "Approach";

    /// <summary>The flight is over.</summary>
    public const string Done = "Done";
}
