/*
 * Turns one JSON flight object into a FlightOption that the app can offer for selection. Parse
 * reads the flight's fields, collects the usable aircraft from each subfleet, and accepts the
 * distance in either of two shapes. Every field read goes through Str and Num, so a missing field
 * or one of an unexpected JSON kind becomes null, and Parse then supplies a default where it needs
 * one. Types is computed from the aircraft list each time it is read.
 */
using System.Text.Json;

namespace GalsaVan.App;

/// <summary>
/// AirportId is null when the aircraft's airport_id is absent or is neither a string nor a number.
/// </summary>
public sealed record AircraftOption(int Id, string Registration, string Icao, string? AirportId);

public sealed record FlightOption
{
    public required string FlightId { get; init; }
    /// <summary>
    /// Parse never fills this from the JSON; it is only the bidId passed in by the caller.
    /// </summary>
    public int? BidId { get; init; }
    public required string Ident { get; init; }
    public required string FlightNumber { get; init; }
    /// <summary>
    /// Parse falls back to 1 when airline_id is missing or not a number.
    /// </summary>
    public required int AirlineId { get; init; }
    public required string Dep { get; init; }
    public required string Arr { get; init; }
    public string? Alt { get; init; }
    public string? DepTime { get; init; }
    public int? BlockMin { get; init; }
    public double? DistanceNm { get; init; }
    public int? Level { get; init; }
    public string? Route { get; init; }
    public bool HasBid { get; init; }
    public string? SimbriefId { get; init; }
    public int? SimbriefAircraftId { get; init; }
    public List<AircraftOption> Aircraft { get; init; } = new();
    /// <summary>
    /// Distinct ICAO types in the order their first aircraft appears.
    /// </summary>
    public List<string> Types => Aircraft.Select(a => a.Icao).Distinct().ToList();

    /// <summary>
    /// Only FlightId keeps a null for a missing id. Ident, FlightNumber, Dep and Arr become an
    /// empty string instead.
    /// </summary>
    public static FlightOption Parse(JsonElement f, int? bidId = null)
    {
        double? distance = null;
        if (f.TryGetProperty("distance", out var dist))
        {
            // Distance may arrive as an object with an "nmi" field or as a bare number; anything
            // else leaves it null.
            distance = dist.ValueKind == JsonValueKind.Object && dist.TryGetProperty("nmi", out var n)
                ? n.GetDouble() : dist.ValueKind == JsonValueKind.Number ? dist.GetDouble() : null;
        }

        var aircraft = new List<AircraftOption>();
        // When subfleets is missing or not an array, the flight is still returned, just with no
        // aircraft.
        if (f.TryGetProperty("subfleets", out var subs) && subs.ValueKind == JsonValueKind.Array)
            foreach (var sub in subs.EnumerateArray())
            {
                if (!sub.TryGetProperty("aircraft", out var acs) || acs.ValueKind != JsonValueKind.Array) continue;
                foreach (var a in acs.EnumerateArray())
                {
                    // Only aircraft with a numeric id and a state of exactly 0 are offered; a
                    // missing state is skipped.
                    if (Num(a, "id") is { } aid && Num(a, "state") == 0)
                        aircraft.Add(new AircraftOption(
                            aid, Str(a, "registration") ?? "?",
                            Str(a, "icao") ?? Str(sub, "type") ?? "?",
                            Str(a, "airport_id")));
                }
            }

        return new FlightOption
        {
            FlightId = Str(f, "id")!,
            BidId = bidId,
            Ident = Str(f, "ident") ?? "",
            FlightNumber = Str(f, "flight_number") ?? "",
            AirlineId = Num(f, "airline_id") ?? 1,
            Dep = Str(f, "dpt_airport_id") ?? "",
            Arr = Str(f, "arr_airport_id") ?? "",
            Alt = Str(f, "alt_airport_id"),
            DepTime = Str(f, "dpt_time"),
            BlockMin = Num(f, "flight_time"),
            DistanceNm = distance,
            Level = Num(f, "level"),
            Route = Str(f, "route"),
            HasBid = f.TryGetProperty("has_bid", out var hb) && hb.ValueKind == JsonValueKind.True,
            Aircraft = aircraft,
            SimbriefId = f.TryGetProperty("simbrief", out var sb) && sb.ValueKind == JsonValueKind.Object
                ? Str(sb, "id") : null,
            SimbriefAircraftId = f.TryGetProperty("simbrief", out var sba) && sba.ValueKind == JsonValueKind.Object
                ? Num(sba, "aircraft_id") : null
        };
    }

    /// <summary>
    /// A number is returned as its raw text, so an id of 42 reads as "42" and numeric ids still
    /// work as strings.
    /// </summary>
    internal static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()
        : e.TryGetProperty(n, out v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
    /// <summary>
    /// GetInt32 throws for a number that isn't a whole Int32, such as 1.5.
    /// </summary>
    internal static int? Num(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
}
