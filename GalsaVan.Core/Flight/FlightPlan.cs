namespace GalsaVan.Core.Flight;

/// <summary>
/// Flight plan description: the OFP route parsed into waypoints, plus the
/// filed schedule, levels and fuel.
/// </summary>
public sealed record FlightPlan
{
    /// <summary>
    /// The required members must all be set in every object initializer, or the code does not
    /// compile. The optional ones default to null.
    /// </summary>
    public required string FlightNumber { get; init; }
    public required string Departure { get; init; }
    public required string Arrival { get; init; }
    public string? Alternate { get; init; }
    /// <summary>
    /// Record equality compares these members by value. The Fixes list is compared by reference, so
    /// two plans with equal fixes in separate lists are unequal.
    /// </summary>
    public string? AircraftIcao { get; init; }
    public string? Registration { get; init; }

    /// <summary>Filed cruise level, feet (null when absent).</summary>
    public double? PlannedLevelFt { get; init; }

    /// <summary>Filed route distance in nautical miles (null when absent or unusable).</summary>
    public double? PlannedDistanceNm { get; init; }

    /// <summary>Scheduled block time, whole minutes (IVAO est-flight-time, SimBrief times.est_time_enroute).</summary>
    public int? PlannedBlockMin { get; init; }

    /// <summary>Planned ramp fuel, lbs (IVAO plan-ramp-fuel, SimBrief fuel.plan_ramp).</summary>
    public double? PlannedRampFuelLbs { get; init; }

    /// <summary>Scheduled off-block time (SimBrief times.sched_out).</summary>
    public DateTime? SchedOut { get; init; }

    /// <summary>Scheduled on-block time (SimBrief times.sched_in).</summary>
    public DateTime? SchedIn { get; init; }

    /// <summary>Planned departure runway (IVAO plan-dep-rwy).</summary>
    public string? DepartureRunway { get; init; }

    /// <summary>Planned arrival runway (IVAO plan-arr-rwy).</summary>
    public string? ArrivalRunway { get; init; }

    /// <summary>Waypoints along the planned route, ordered; empty when no fixes were parsed.</summary>
    public IReadOnlyList<OfpFix> Fixes { get; init; } =
        Array.Empty<OfpFix>();
}
