using System.Globalization;

namespace GalsaVan.Core.Flight;

/// <summary>
/// One end of a runway.
/// <para>
/// <see cref="Lat"/> and <see cref="Lon"/> are the runway end; <see cref="DisplacedFt"/> is the
/// distance from there to the displaced threshold. <see cref="FarLat"/> and
/// <see cref="FarLon"/> are the opposite end.
/// </para></summary>
public sealed record RunwayEnd(
    string Airport,
    string Ident,
    double Lat,
    double Lon,
    double DisplacedFt,
    double FarLat,
    double FarLon,
    double LengthFt,
    double WidthFt);

/// <summary>
/// Where a landing crossed the runway.
/// </summary>
/// <param name="DistanceFt">Along the centreline, from the displaced threshold.
/// Negative = touched down before the displaced threshold.</param>
/// <param name="CenterlineFt">Right positive. Anything past <c>WidthFt/2</c> is off the
/// runway surface.</param>
/// <param name="CrossingHeightFt">Height the approach path was at when it crossed the displaced
/// threshold (interpolated between samples); <c>null</c> if no approach data was
/// supplied.</param>
public sealed record TouchdownAnalysis(
    string Airport,
    string Runway,
    double DistanceFt,
    double CenterlineFt,
    double? CrossingHeightFt,
    RunwayEnd End);

/// <summary>
/// On-device runway reference, scanned linearly (a 5 nm radius holds few ends).
///
/// Touchdown distance and crossing height are measured from the *displaced* threshold.
/// </summary>
public sealed class RunwayDatabase
{
    /// <summary>
    /// Approximate feet per degree of latitude. Longitude degrees are scaled by the cosine of
    /// latitude before this constant is applied.
    /// </summary>
    private const double FtPerDegLat = 364000;

    private readonly Dictionary<string, List<RunwayEnd>> _byAirport =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RunwayEnd> _all = [];

    public int Count => _all.Count;

    /// <summary>Comma-separated lines: airport, ident A, lat A, lon A, displaced ft A, ident B,
    /// lat B, lon B, displaced ft B, length ft, width ft. Each line yields both ends; lines that
    /// don't parse are skipped.</summary>
    public static RunwayDatabase Load(string path) => FromLines(File.ReadLines(path));

    public static RunwayDatabase FromLines(IEnumerable<string> lines)
    {
        var db = new RunwayDatabase();
        foreach (var line in lines)
        {
            var f = line.Split(',');
            double R(int i) => double.Parse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture);

            // A line needs at least 11 fields and every numeric field must parse; any other line
            // is skipped, so R never meets a field it cannot read.
            if (f.Length < 11 || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || !new[] { 3, 4, 6, 7, 8, 9, 10 }.All(i => double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                continue;

            var len = R(9);
            var width = R(10);
            db.Add(new RunwayEnd(f[0], f[1], lat, R(3), R(4), R(6), R(7), len, width));
            // The reverse end uses B's ident, position and displaced distance, and its far end is
            // A. Length and width are shared.
            db.Add(new RunwayEnd(f[0], f[5], R(6), R(7), R(8), lat, R(3), len, width));
        }
        return db;
    }

    private void Add(RunwayEnd e)
    {
        _all.Add(e);
        // Ends are grouped case-insensitively by airport, in file order.
        if (!_byAirport.TryGetValue(e.Airport, out var list)) _byAirport[e.Airport] = list = [];
        list.Add(e);
    }

    /// <summary>
    /// All runway ends within <paramref name="radiusNm"/> of the given point, measuring the
    /// distance to the runway end; the radius is extended by the runway length so a touchdown
    /// halfway down the runway still finds its end.
    /// </summary>
    public IEnumerable<RunwayEnd> Near(double lat, double lon, double radiusNm = 5)
    {
        // Cheap prefilter in degrees before the great-circle distance.
        return _all.Where(e =>
            Math.Abs(e.Lat - lat) < 0.2 &&
            Math.Abs(e.Lon - lon) < 0.3 &&
            GalsaVan.Core.Sim.Geo.DistanceNm(lat, lon, e.Lat, e.Lon) <= radiusNm + e.LengthFt / 6076);
    }

    /// <summary>
    /// Touchdown point relative to an end. Flat-earth rotation into the runway frame: x along
    /// (+ down the runway away from the threshold), y across (+ right).
    /// </summary>
    public static (double Along, double Across) Relative(RunwayEnd e, double lat, double lon)
    {
        // Flat-earth approximation around the runway end. East–west feet shrink by cos(lat); at
        // 60° latitude one degree of longitude is about 182000 ft.
        var k = Math.Cos(e.Lat * Math.PI / 180);
        double X(double lo) => (lo - e.Lon) * FtPerDegLat * k;
        double Y(double la) => (la - e.Lat) * FtPerDegLat;

        var dx = X(e.FarLon); var dy = Y(e.FarLat);
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Ends less than 1 ft apart have no direction, so the point is reported at the threshold.
        if (len < 1) return (0, 0);

        var ux = dx / len; var uy = dy / len;   // along-runway unit vector, end → far end
        var px = X(lon); var py = Y(lat);
        var along = px * ux + py * uy;
        // Example: a runway heading due north (ux 0, uy 1) with a point 100 ft east gives across =
        // 100, i.e. 100 ft right.
        var across = px * uy - py * ux;         // rotate 90°, positive = right of travel
        return (along, across);
    }

    public static double Bearing(RunwayEnd e)
    {
        var k = Math.Cos(e.Lat * Math.PI / 180);
        // Atan2(east, north) gives a true bearing. Adding 360 and taking the modulo keeps it in
        // 0–360; a far end due east gives 90.
        return (Math.Atan2((e.FarLon - e.Lon) * k, e.FarLat - e.Lat) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>
    /// Where did the touchdown actually happen? Only ends whose heading matches the supplied
    /// one within 30° are considered, so a crossing or opposite-direction runway can't steal
    /// the fix. Of the matches the one with the smallest centreline offset wins.
    /// </summary>
    /// <param name="approach">Samples before touchdown, as (lat, lon, altFt). If present,
    /// <see cref="TouchdownAnalysis.CrossingHeightFt"/> is the height at which the path
    /// crossed the displaced threshold.</param>
    public TouchdownAnalysis? Analyze(double lat, double lon, double headingTrue,
                                      IReadOnlyList<(double Lat, double Lon, double AltFt)>? approach = null)
    {
        TouchdownAnalysis? best = null;
        foreach (var e in Near(lat, lon))
        {
            // The heading difference is folded into −180..180 before comparing. Heading 350
            // against bearing 10 gives −20, which passes.
            if (Math.Abs(((headingTrue - Bearing(e) + 540) % 360) - 180) > 30) continue;

            var (along, across) = Relative(e, lat, lon);
            // Up to 3000 ft short of the runway end, up to 1000 ft past the far end.
            if (along < -3000 || along > e.LengthFt + 1000) continue;

            // Too far to either side of the runway.
            var sideline = Math.Max(e.WidthFt, 100) * 2 + 200;
            if (Math.Abs(across) > sideline) continue;

            // A strictly smaller offset is needed to replace the current best, so on a tie the
            // first end found is kept.
            if (best is null || Math.Abs(across) < Math.Abs(best.CenterlineFt))
                best = new TouchdownAnalysis(e.Airport, e.Ident,
                    Math.Round(along - e.DisplacedFt),
                    Math.Round(across),
                    CrossingHeight(e, approach),
                    e);
        }
        return best;
    }

    /// <summary>Is this position on a runway surface? Heading window as <see cref="Analyze"/>;
    /// only ends within 1 nm are considered.</summary>
    public bool OnRunway(double lat, double lon, double headingTrue)
    {
        foreach (var e in Near(lat, lon, 1))
        {
            if (Math.Abs(((headingTrue - Bearing(e) + 540) % 360) - 180) > 30) continue;
            var (along, across) = Relative(e, lat, lon);
            // Allows 100 ft beyond either end and 50 ft beyond each runway edge.
            if (along >= -100 && along <= e.LengthFt + 100 && Math.Abs(across) <= e.WidthFt / 2 + 50)
                return true;
        }
        return false;
    }

    /// <summary>Height at which the approach path crossed the *displaced* threshold,
    /// interpolated between the two samples either side of it.</summary>
    private static double? CrossingHeight(RunwayEnd e, IReadOnlyList<(double Lat, double Lon, double AltFt)>? approach)
    {
        // Without approach samples there is no crossing height.
        if (approach is null) return null;
        for (var i = 1; i < approach.Count; i++)
        {
            var prev = Relative(e, approach[i - 1].Lat, approach[i - 1].Lon).Along - e.DisplacedFt;
            var curr = Relative(e, approach[i].Lat,     approach[i].Lon).Along     - e.DisplacedFt;
            // Only a pair with the earlier sample before the displaced threshold and the later one
            // at or past it counts. The first such pair in list order is used.
            if (prev >= 0 || curr < 0) continue;
            // Fraction of the way from prev to curr. Example: prev −200, curr 100 gives f = 2/3;
            // altitudes 90 and 60 give 70 ft.
            var f = -prev / (curr - prev);
            return Math.Round(approach[i - 1].AltFt + (approach[i].AltFt - approach[i - 1].AltFt) * f);
        }
        // The samples never crossed the displaced threshold.
        return null;
    }
}
