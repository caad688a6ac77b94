namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Who the signed-in pilot is, from GET /api/user.
/// </summary>
public sealed record SignedInPilot(int Id, string? Ident, string? Name, int? AirlineId, int? RankId, string? HomeAirportId, string? CurrAirportId);
