namespace GalsaVan.Core.Liveries;

/// <summary>
/// One package this tool put into a community folder: which livery it came from, at which version, and its hash.
/// </summary>
public sealed record InstalledPackage(
    string Community,
    string Package,
    int LiveryId,
    int Version,
    string Sha256);
