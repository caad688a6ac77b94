using System;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// A single ACARS log entry. <c>Id</c> defaults to a fresh client-side ULID.
/// </summary>
public sealed record LogDto
{
    /// <summary>
    /// The default runs per instance, so each entry built without an explicit Id gets its own
    /// value; setting Id on a retried entry keeps it identical across attempts.
    /// </summary>
    public string Id { get; init; } = Ulid.NewUlid().ToString();
    public required string Log { get; init; }
    /// <summary>
    /// Lat and Lon are independent nullables, so an entry may carry one without the other; nothing
    /// here enforces that both are set together.
    /// </summary>
    public double? Lat { get; init; }
    public double? Lon { get; init; }

    /// <summary>
    /// Lets events queued during a flight (offline buffer, transient failure)
    /// carry their real timestamp instead of being stamped at flush time.
    /// </summary>
    public required DateTime CreatedAt { get; init; }
}

/// <summary>
/// Bid route point with its name, order, optional navaid type and position.
/// </summary>
public sealed record RoutePointDto
{
    public required string Name { get; init; }
    /// <summary>
    /// Order is supplied by the caller, not derived from list position, so points can be sent in
    /// any sequence and duplicates are not rejected here.
    /// </summary>
    public required int Order { get; init; }

    /// <summary>
    /// Navaid type number. Optional.
    /// </summary>
    public int? NavType { get; init; }
    public required double Lat { get; init; }
    public required double Lon { get; init; }
}

/// <summary>
/// Body for prefiling a PIREP. The returned <c>id</c> is what every
/// subsequent ACARS operation keys against.
/// </summary>
public sealed record PrefileRequest
{
    /// <summary>
    /// SimBrief OFP id from a bid or a bare flight-number prefile.
    /// <c>null</c> is accepted.
    /// </summary>
    public string? SimbriefId { get; init; }
    public required int AirlineId { get; init; }
    public required int AircraftId { get; init; }
    public required string FlightNumber { get; init; }
    public required string DptAirportId { get; init; }
    public required string ArrAirportId { get; init; }
    /// <summary>
    /// Applied only when the initializer omits SourceName; an explicit null still overrides it.
    /// </summary>
    public string SourceName { get; init; } = "GALSAVAN";
    public string? FlightId { get; init; }
    public string? AltAirportId { get; init; }
    public string? RouteCode { get; init; }
    public string? RouteLeg { get; init; }
    public string? FlightType { get; init; }
    /// <summary>
    /// Level and BlockFuel also appear on PirepUpdate, so values planned at prefile can be revised
    /// later.
    /// </summary>
    public double? Level { get; init; }
    public double? PlannedDistance { get; init; }
    public int? PlannedFlightTime { get; init; }
    public double? BlockFuel { get; init; }
    public double? Zfw { get; init; }
    public string? Route { get; init; }

    /// <summary>
    /// Backdates the PIREP's <c>created_at</c>. Optional.
    /// </summary>
    public DateTime? CreatedAt { get; init; }
}

/// <summary>
/// Partial PIREP update. Every field is optional; only the fields that are
/// set are meant to be written.
/// </summary>
public sealed record PirepUpdate
{
    /// <summary>
    /// Flight phase / PIREP status string (e.g. <c>"INI"</c>, <c>"BST"</c>,
    /// <c>"TAX"</c>, <c>"TOF"</c>, <c>"TEN"</c>, <c>"APP"</c>, <c>"FIN"</c>).
    /// </summary>
    public string? Status { get; init; }
    public int? FlightTime { get; set; }
    public double? Distance { get; set; }
    public double? FuelUsed { get; set; }
    public double? BlockFuel { get; set; }
    public double? Level { get; init; }
    /// <summary>
    /// Null means "leave unchanged", so zero is a real value here, not an absent one.
    /// </summary>
    public double? LandingRate { get; set; }
    public int? Score { get; set; }
    public DateTime? BlockOffTime { get; set; }
    public DateTime? BlockOnTime { get; init; }
    /// <summary>
    /// Unlike LogDto.CreatedAt, no timestamp is required; callers must set this explicitly to
    /// record one.
    /// </summary>
    public DateTime? UpdatedAt { get; init; }
}
