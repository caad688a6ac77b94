namespace GalsaVan.Core.Flight;

/// <summary>
/// One fix from a SimBrief OFP: an airport, a waypoint along the route or a
/// coordinate-only fix.
/// </summary>
/// <param name="Ident">The fix's ident, "" when it has none.</param>
/// <param name="Lat">Latitude, degrees north.</param>
/// <param name="Lon">Longitude, degrees east.</param>
/// <param name="AltitudeFt">The planned altitude, feet.</param>
/// <param name="Type">
/// "apt" and "ltlg" mark airports and coordinate-only fixes; every other
/// fix is a waypoint.
/// </param>
public sealed record OfpFix(string Ident, double Lat, double Lon, int AltitudeFt, string? Type = null)
{
    /// <summary>An airport, or a coordinate-only fix: a position, not a waypoint.</summary>
    public bool IsWaypoint => Type is not ("ltlg" or "apt");
}
