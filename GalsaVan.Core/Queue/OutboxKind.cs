using System.Text.Json;
using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Queue;

/// <summary>
/// Each kind maps to its own endpoint, so payloads must not be mixed across kinds.
/// </summary>
public enum OutboxKind
{
    /// <summary>Telemetry batch, POST /pireps/{id}/acars/position.</summary>
    Position,
    /// <summary>ACARS log entries, POST /pireps/{id}/acars/logs.</summary>
    Log,
    /// <summary>PIREP fields update, PATCH /pireps/{id}.</summary>
    Fields,
    /// <summary>Route snapshot.</summary>
    Route
}
