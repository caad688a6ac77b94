namespace GalsaVan.Core.Liveries;

/// <summary>A complete livery package: one per inner top-level livery folder.</summary>
public sealed record LiveryPackage(string Name, string Path);
