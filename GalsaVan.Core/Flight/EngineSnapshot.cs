namespace GalsaVan.Core.Flight;

/// <summary>
/// Snapshot of the flight engine's state: the current status, whether the
/// taxi-in was reached, whether the aircraft has been airborne, and the
/// accumulated flight record.
/// </summary>
public sealed record EngineSnapshot(string Status, bool TaxiIn, bool AirborneSeen, FlightRecord Record);
