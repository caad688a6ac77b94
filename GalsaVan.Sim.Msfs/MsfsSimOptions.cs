/*
 * Holds init-only timing settings and a list of LVar names for the MSFS connection, each with a
 * default; nothing in this file reads these values.
 */
using System;
using System.Collections.Generic;

namespace GalsaVan.Sim.Msfs;

public sealed class MsfsSimOptions
{
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan HealthInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(20);

    public TimeSpan NoDataWarning { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> LVars { get; init; } = Array.Empty<string>();

    public TimeSpan PumpWait { get; init; } = TimeSpan.FromMilliseconds(250);
}
