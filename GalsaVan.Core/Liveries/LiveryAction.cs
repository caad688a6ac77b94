using System.IO;

namespace GalsaVan.Core.Liveries;

/// <summary>
/// One thing to do under one bound folder: put a package there, replace what's there, or take our copy away.
/// </summary>
public sealed record LiveryAction(
    LiveryActionKind Kind,
    SimLocation Location,
    string Package,              // the folder inside the pack zip
    LiveryItem Item,
    InstalledPackage? Record)    // what the tool installed before this, or null
{
    /// <summary>
    /// The package folder sits directly under the community folder, and its name comes from the
    /// pack zip.
    /// </summary>
    public string Target => Path.Combine(Location.Community, Package);
}
