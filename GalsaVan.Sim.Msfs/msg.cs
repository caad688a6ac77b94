namespace GalsaVan.Sim.Msfs;

/// <summary>
/// Messages raised to whoever consumes the sim connection.
/// </summary>
public abstract record SimMessage;

/// <summary>The sim came up and reported what it is.</summary>
public sealed record SimOpen(string AppName, string AppVersion, string SimConnectVersion) : SimMessage;

/// <summary>The sim connection went away.</summary>
public sealed record SimQuit : SimMessage;
