/*
 * Turns an XML flight plan into an immutable record of airports, route, times, fuel, weights,
 * aircraft and navlog fixes, read from fixed element paths below the root. Parse is the entry
 * point, and the private helpers build on one another: Get walks a slash-separated path and trims
 * the text, Num parses that text, and Pos, Epoch and Weight turn Num results into positions, UTC
 * times and pound figures. A missing or unparsable value becomes null rather than an error, except
 * for origin and destination.
 */
using System.Globalization;
using System.Xml.Linq;

namespace GalsaVan.Core.Flight;

/// <summary>
/// Operational flight plan read from its XML form.
/// </summary>
public sealed record Ofp
{
    public required string Origin { get; init; }
    public required string Destination { get; init; }
    public string? OriginName { get; init; }
    public string? DestinationName { get; init; }
    /// <summary>
    /// Holds two elements, latitude then longitude, or is null when either coordinate is missing.
    /// </summary>
    public double[]? OriginPos { get; init; }
    public double[]? DestinationPos { get; init; }

    public string? OriginRunway { get; init; }
    public string? DestinationRunway { get; init; }
    public string? Alternate { get; init; }
    public double[]? AlternatePos { get; init; }
    /// <summary>
    /// The cast truncates any fraction of initial_altitude.
    /// </summary>
    public int? CruiseFt { get; init; }
    public string? Route { get; init; }
    public double? AirDistanceNm { get; init; }
    public double? RouteDistanceNm { get; init; }
    public DateTime? SchedOut { get; init; }
    public DateTime? SchedIn { get; init; }
    /// <summary>
    /// est_block is read as seconds and rounded to whole minutes with midpoints going to even, so
    /// 7230 s (120.5) gives 120.
    /// </summary>
    public int? BlockMin { get; init; }

    /// <summary>
    /// Every fuel and weight value is a whole number of pounds; 1000 in a kgs plan becomes 2204.62,
    /// rounded to 2205.
    /// </summary>
    public double? RampFuelLbs { get; init; }
    public double? TakeoffFuelLbs { get; init; }
    public double? LandingFuelLbs { get; init; }
    public double? ZfwLbs { get; init; }
    public double? TowLbs { get; init; }
    public double? LdwLbs { get; init; }

    public string? AircraftIcao { get; init; }
    public string? Registration { get; init; }

    /// <summary>Navlog fixes that carry a position.</summary>
    public IReadOnlyList<OfpFix> Fixes { get; init; } = Array.Empty<OfpFix>();

    /// <summary>
    /// Throws FormatException when origin or destination icao_code is absent or blank.
    /// </summary>
    public static Ofp Parse(string xml)
    {
        var root = XDocument.Parse(xml).Root
            ?? throw new FormatException("Empty OFP");

        // Weights given in kgs are converted so every weight is reported in pounds.
        var kg = string.Equals(Get(root, "params/units"), "kgs", StringComparison.OrdinalIgnoreCase);

        // A fix with an unparsable latitude or longitude is dropped, a bad altitude becomes 0 and
        // a missing ident becomes an empty string; with no navlog element the list is empty.
        var fixes = root.Element("navlog")?.Elements("fix")
            .Select(f => new OfpFix(
                f.Element("ident")?.Value ?? "",
                Dbl(f, "pos_lat"), Dbl(f, "pos_long"), (int)(double.IsNaN(Dbl(f, "altitude_feet")) ? 0 : Dbl(f, "altitude_feet")),
                f.Element("type")?.Value))
            .Where(f => !double.IsNaN(f.Lat) && !double.IsNaN(f.Lon))
            .ToList() ?? [];

        // Origin/destination are the only hard requirements: without them there is no flight.
        return new Ofp
        {
            Origin = Get(root, "origin/icao_code") ?? throw new FormatException("OFP has no origin"),
            Destination = Get(root, "destination/icao_code") ?? throw new FormatException("OFP has no destination"),
            OriginName = Get(root, "origin/name"),
            DestinationName = Get(root, "destination/name"),
            OriginPos = Pos(root, "origin"),
            DestinationPos = Pos(root, "destination"),
            OriginRunway = Get(root, "origin/plan_rwy"),
            DestinationRunway = Get(root, "destination/plan_rwy"),
            Alternate = Get(root, "alternate/icao_code"),
            AlternatePos = Pos(root, "alternate"),
            CruiseFt = (int?)Num(root, "general/initial_altitude"),
            Route = Get(root, "general/route"),
            AirDistanceNm = Num(root, "general/air_distance"),
            RouteDistanceNm = Num(root, "general/route_distance"),
            SchedOut = Epoch(root, "times/sched_out"),
            SchedIn = Epoch(root, "times/sched_in"),
            BlockMin = Num(root, "times/est_block") is { } block ? (int)Math.Round(block / 60) : null,
            RampFuelLbs = Weight(root, "fuel/plan_ramp", kg),
            TakeoffFuelLbs = Weight(root, "fuel/plan_takeoff", kg),
            LandingFuelLbs = Weight(root, "fuel/plan_landing", kg),
            ZfwLbs = Weight(root, "weights/est_zfw", kg),
            TowLbs = Weight(root, "weights/est_tow", kg),
            LdwLbs = Weight(root, "weights/est_ldw", kg),
            AircraftIcao = Get(root, "aircraft/icaocode"),
            Registration = Get(root, "aircraft/reg"),
            Fixes = fixes,
        };
    }

    /// <summary>
    /// Each segment steps to the first child of that name, and once a step is missing e stays null.
    /// Whitespace-only text counts as absent.
    /// </summary>
    static string? Get(XElement root, string path)
    {
        XElement? e = root;
        foreach (var segment in path.Split('/'))
        {
            e = e?.Element(segment);
        }
        var v = e?.Value.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse on any machine, while NumberStyles.Float rejects group
    /// separators such as "1,000", which then yields null.
    /// </summary>
    static double? Num(XElement root, string path) =>
        double.TryParse(Get(root, path), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Both coordinates must parse, or the whole position is null.
    /// </summary>
    static double[]? Pos(XElement root, string prefix) =>
        Num(root, prefix + "/pos_lat") is { } lat && Num(root, prefix + "/pos_long") is { } lon ? [lat, lon] : null;

    /// <summary>
    /// Zero or negative values count as unset; 86400 gives one day after the Unix epoch, in UTC.
    /// </summary>
    static DateTime? Epoch(XElement root, string path) =>
        Num(root, path) is { } n and > 0 ? DateTime.UnixEpoch.AddSeconds(n) : null;

    static double? Weight(XElement root, string path, bool kg) =>
        Num(root, path) is { } w ? Math.Round(kg ? w * 2.20462 : w) : null;

    /// <summary>
    /// Reads only a direct child and returns NaN rather than null, so fixes hold plain doubles that
    /// the filter in Parse can test.
    /// </summary>
    static double Dbl(XElement e, string name) =>
        double.TryParse(e.Element(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
}
