using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Flight;

/// <summary>
/// Accumulated outputs of one tracked flight leg. Event fields are null until
/// their event is reached; <see cref="Hits"/> carries only the penalties
/// earned so far.
/// </summary>
public sealed class FlightRecord
{
    /// <summary>Event times.</summary>
    public DateTime? BlockOff { get; set; }
    /// <summary>
    /// Each event time stays null until that event has been reached.
    /// </summary>
    public DateTime? Takeoff { get; set; }
    public DateTime? Landing { get; set; }
    public DateTime? BlockOn { get; set; }

    /// <summary>Fuel at each event.</summary>
    public double? BlockFuel { get; set; }
    /// <summary>
    /// These readings pair with the event times above. A null here means that event has not been
    /// reached.
    /// </summary>
    public double? TakeoffFuel { get; set; }
    public double? LandingFuel { get; set; }
    public double? BlockOnFuel { get; set; }

    /// <summary>
    /// This has no null state and starts at 0, so 0 cannot tell "not moved yet" apart from "not
    /// measured".
    /// </summary>
    public double DistanceNm { get; set; }
    public double MaxAltFt { get; set; }
    /// <summary>
    /// This stays null until touchdown is captured.
    /// </summary>
    public LandingReport? LandingReport { get; set; }

    /// <summary>Go-around count.</summary>
    public int GoArounds { get; set; }

    /// <summary>Diversion airport, when the leg diverted.</summary>
    public string? DivertedTo { get; set; }

    /// <summary>
    /// Score reads this list on every access. Every entry counts, duplicates included. An empty
    /// list scores 100, and hits totalling 35 points score 65. Totals over 100, such as 120, floor
    /// at 0 rather than going negative.
    /// </summary>
    public List<RuleHit> Hits { get; set; } = new();

    /// <summary>
    /// Flight score, 0–100, higher is better: 100 minus the sum of penalty
    /// <see cref="RuleHit.Points"/>, floored at 0.
    /// </summary>
    public int Score => Math.Max(0, 100 - Hits.Sum(h => h.Points));
}

/// <summary>Thresholds that drive the live phase detection.</summary>
public sealed class FlightEngineSettings
{
    /// <summary>Ground speed at or above which the leg counts as rolling (taxi-out start).</summary>
    public double TaxiGsKt { get; init; } = 5;

    /// <summary>Ground speed at or above which the takeoff roll detects.</summary>
    public double TakeoffRollGsKt { get; init; } = 40;

    /// <summary>Height above ground below which the climb counts as initial climb.</summary>
    public double InitialClimbAglFt { get; init; } = 500;

    /// <summary>Ground speed at or below which the leg counts as stopped.</summary>
    public double PushbackGsKt { get; init; } = 1;

    /// <summary>Ground speed below which the taxi-in detects.</summary>
    public double TaxiInGsKt { get; init; } = 30;

    /// <summary>Distance from the planned level within which the aircraft counts as at cruise.</summary>
    public double CruiseNearPlannedFt { get; init; } = 1000;

    /// <summary>Vertical speed magnitude below which flight counts as level.</summary>
    public double LevelVsFpm { get; init; } = 300;

    /// <summary>Seconds level flight must hold.</summary>
    public double LevelHoldS { get; init; } = 60;

    /// <summary>Vertical speed at or below which the aircraft counts as descending.</summary>
    public double DescentVsFpm { get; init; } = -500;

    /// <summary>Seconds the descent must hold.</summary>
    public double DescentHoldS { get; init; } = 40;

    /// <summary>Height above ground below which the approach counts as final.</summary>
    public double FinalAglFt { get; init; } = 2500;

    /// <summary>Settle time, seconds.</summary>
    public double SettleS { get; init; } = 30;
}

/// <summary>A batch of logs, positions and fields passed to the phpVMS feed.</summary>
public sealed class FeedResult
{
    /// <summary>
    /// Only this member can be reassigned. The readonly collections below keep their instances, so
    /// callers fill them in place.
    /// </summary>
    public string? NewStatus;
    public readonly List<LogDto> Logs = new();
    /// <summary>
    /// Positions and logs stay in the order they were added.
    /// </summary>
    public readonly List<PositionDto> Positions = new();

    /// <summary>Field values to publish with the flight.</summary>
    public readonly Dictionary<string, string> Fields = new();
}
