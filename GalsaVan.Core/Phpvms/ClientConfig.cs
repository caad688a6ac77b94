namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Server-published constants from /api/galsavan/config.
/// </summary>
public sealed record ClientConfig(string? SiteUrl, string? SourceName, int HeartbeatSeconds, int PositionBatchSeconds, string? MinClientVersion);
