using System;
using System.Text.Json.Serialization;

namespace GalsaVan.Core.Phpvms
{
    /// <summary>
    /// liveACARS JSON position item for the POST /acars/position endpoint.
    ///
    /// Field names are serialized with the SnakeCaseLower naming policy ("gs", "vs", "sim_time").
    /// </summary>
    public sealed record PositionDto
    {
        // Client-generated id — enables idempotent retry (server updates instead of creating a duplicate).
        public string Id { get; init; } = Ulid.NewUlid().ToString();

        /// <summary>
        /// Null is left out of the JSON because of the WhenWritingNull setting.
        /// </summary>
        public string? Status { get; init; }                 // phpVMS PirepState, e.g. "BST" boarding, "PSD" pushback, "IC" inflight, "ARR" arrived

        public required double Lat { get; init; }
        public required double Lon { get; init; }

        /// <summary>
        /// All nullable readings are dropped from the payload when null, so the server receives
        /// only the fields that are set.
        /// </summary>
        public double? AltitudeAgl { get; init; }            // feet (AGL from simulator variable)
        public double? AltitudeMsl { get; init; }            // feet (MSL)
        /// <summary>
        /// Whole degrees, expected in 0 to 359.
        /// </summary>
        public int? Heading { get; init; }                   // 0-359
        public double? Vs { get; init; }                     // fpm (negative = descending)
        public double? Gs { get; init; }                     // knots, ground speed
        public double? Ias { get; init; }                    // knots, indicated airspeed
        public int? Transponder { get; init; }               // decimal (squawk code)
        public string? Autopilot { get; init; }              // optional
        public double? Fuel { get; init; }                   // kg, total
        public double? FuelFlow { get; init; }               // kg/h, total
        public double? Distance { get; init; }               // nm, remaining to destination

        /// <summary>
        /// Goes through the UTC converter like every DateTime, so an Unspecified value is sent
        /// unchanged with a Z suffix.
        /// </summary>
        public DateTime? SimTime { get; init; }              // UTC

        /// <summary>
        /// Required so every report carries a capture time.
        /// </summary>
        public required DateTime CreatedAt { get; init; }

        // updated_at is always sent equal to created_at.
        public DateTime? UpdatedAt => CreatedAt;
    }
}
