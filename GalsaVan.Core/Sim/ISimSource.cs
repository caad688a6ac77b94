namespace GalsaVan.Core.Sim;

/// <summary>
/// Telemetry source. FSUIPC today, MSFS SimConnect later: both expose the same values, just named
/// differently (FSUIPC offsets vs SimVar names) and with FSUIPC-only extras the MSFS source leaves
/// at defaults. Keep this contract source-agnostic.
/// </summary>
public interface ISimSource : IDisposable
{
    /// <summary>Source name for logs and the UI: "FSUIPC7", later "SimConnect".</summary>
    string Name { get; }

    /// <summary>
    /// Current value. Changes are reported through StateChanged.
    /// </summary>
    SimConnectionState State { get; }

    /// <summary>State transitions (Disconnected/Connecting/Connected) with a human-readable detail.</summary>
    event Action<SimConnectionState, string> StateChanged;

    /// <summary>One snapshot per polling tick while connected.</summary>
    event Action<Telemetry> TelemetryReceived;

    /// <summary>Diagnostic messages for the log.</summary>
    event Action<string> Diagnostic;

    /// <summary>
    /// Begins connecting and polling. TelemetryReceived fires only while Connected.
    /// </summary>
    void Start();
    /// <summary>
    /// Stops polling. Dispose remains the caller's job.
    /// </summary>
    void Stop();
}

/// <summary>
/// Order follows the connection lifecycle.
/// </summary>
public enum SimConnectionState
{
    /// <summary>
    /// Initial state and the state after Stop.
    /// </summary>
    Disconnected,
    Connecting,
    Connected
}
