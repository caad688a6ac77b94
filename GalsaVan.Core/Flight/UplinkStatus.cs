using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Flight;

/// <summary>Timing and batch limits for sending queued data to the server.</summary>
public sealed class UplinkOptions
{
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan PositionFlushInterval { get; init; } = TimeSpan.FromSeconds(45);
    public TimeSpan LogFlushInterval { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper limit on the number of items in one batch.
    /// </summary>
    public int MaxBatch { get; init; } = 100;
    /// <summary>
    /// Upper limit on the number of batches sent in one step, which bounds the work a single step
    /// can do.
    /// </summary>
    public int MaxBatchesPerStep { get; init; } = 5;
    /// <summary>
    /// Upper limit on the wait between retries.
    /// </summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(60);
}

/// <summary>Snapshot of the uplink's health and backlog.</summary>
public sealed record UplinkStatus(
    DateTimeOffset? LastSuccess,
    int ConsecutiveFailures,
    string? LastError,
    PhpvmsApiException? StoppedBy,
    int PendingPositions,
    int PendingLogs,
    int DeadLetters);
