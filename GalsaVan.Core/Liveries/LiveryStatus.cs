/*
 * Sealed records holding livery preferences, one status entry per livery item, and an overall
 * snapshot of phase, locations, fleets, items and last check time.
 */
namespace GalsaVan.Core.Liveries;

public sealed record LiveryPrefs(bool Auto, IReadOnlySet<string> DisabledFleets);

public sealed record LiveryStatusItem(
    int Id,
    string Title,
    string Fleet,
    string FleetName,
    string Sim,
    int Version,
    long Size,
    string State,
    string Text,
    string? Image = null);

public sealed record LiveryStatus(
    string Phase,
    string Message,
    IReadOnlyList<SimLocation> Locations,
    IReadOnlyList<LiveryFleet> Fleets,
    IReadOnlyList<LiveryStatusItem> Items,
    DateTime? LastCheck);
