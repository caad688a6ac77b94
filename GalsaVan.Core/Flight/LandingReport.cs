namespace GalsaVan.Core.Flight;

/// <summary>Touchdown details captured at the landing event.</summary>
public sealed record LandingReport(
    DateTime At,
    double RateFpm,
    double GForce,
    double SpeedKt,
    double PitchDeg,
    string Flaps,
    double Lat,
    double Lon,
    int Bounces,
    string? Runway = null,
    double? TouchdownFt = null,
    double? CenterlineFt = null,
    double? CrossingHeightFt = null);
