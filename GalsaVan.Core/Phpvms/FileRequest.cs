namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Payload posted when filing a PIREP.
/// </summary>
public sealed record FileRequest {
    /// <summary>
    /// Distance and FlightTime are required, so an initializer that leaves either out fails to
    /// compile. Every other field may stay null.
    /// </summary>
    public required double Distance { get; init; }
    public required int FlightTime { get; init; }
    public double? FuelUsed { get; init; }
    public double? LandingRate { get; init; }
    public int? Score { get; init; }
    public double? Level { get; init; }
    public DateTime? BlockOffTime { get; init; }
    public DateTime? BlockOnTime { get; init; }
    public string? Route { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Defaults to "GALSAVAN" when the initializer omits it. A caller may still set it to null
    /// explicitly, since the type is nullable.
    /// </summary>
    public string? SourceName { get; init; } = "GALSAVAN";
}
