using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Just the fields we actually use.
/// </summary>
public sealed record UserInfo(
    int Id,
    string Ident,
    string Name,
    string CurrAirport,
    int? AirlineId);
