using System;

namespace GalsaVan.Core.Sim
{
    /// <summary>Filters corrupt frames (e.g. SimConnect reconnect garbage).</summary>
    public sealed class TelemetryFilter
    {
        private Telemetry? _prev;

        public (bool ok, string reason) Check(Telemetry t)
        {
            // A frame at a real position (paused, frozen or accepted) becomes the baseline for the
            // next speed check; one rejected as out of range or a placeholder does not, so it
            // can't make a frozen frame after it look like movement.
            var prev = _prev;

            if (t.Paused) { _prev = t; return (false, "paused"); }
            if (t.AltitudeMslFt < -2000 || t.AltitudeMslFt > 65000 || double.IsNaN(t.AltitudeMslFt))
                return (false, "altitude out of range");
            if (Math.Abs(t.Lat) > 90 || Math.Abs(t.Lon) > 180 ||
                double.IsNaN(t.Lat) || double.IsNaN(t.Lon))
                return (false, "position out of range");
            // Garbage marker: "Lat~0 & Lon~0" (or Lon~±90)
            if (Math.Abs(t.Lat) < 0.01 && (Math.Abs(t.Lon) < 0.01 || Math.Abs(Math.Abs(t.Lon) - 90) < 0.01))
                return (false, "placeholder position");
            _prev = t;
            // Speed without movement = connection drop artifact
            if (prev != null && t.GroundSpeedKt > 30 && !t.Slew)
            {
                double dt = (t.CapturedAt - prev.CapturedAt).TotalSeconds;
                // Gaps of 0.2 s or less, or 10 s or more, skip the movement check because the
                // expected distance is not comparable.
                if (dt > 0.2 && dt < 10)
                {
                    // Expected distance scales with sim rate: 300 kt over 2 s at 4x rate is 300 *
                    // 8 / 3600, about 0.67 nm.
                    double movedNm = t.GroundSpeedKt * (dt * t.SimRate) / 3600.0;
                    double actual = Geo.DistanceNm(prev.Lat, prev.Lon, t.Lat, t.Lon);
                    // Rejects when the measured distance is under a fifth of the expected one, so
                    // 0.67 nm expected needs at least about 0.13 nm moved.
                    if (actual < movedNm * 0.2) return (false, "speed without movement");
                }
            }
            return (true, null);
        }

        /// <summary>
        /// Clears the baseline so the first frame afterwards skips the movement check.
        /// </summary>
        public void Reset() => _prev = null;
    }

    public static class Geo
    {
        public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Min(1, ...) keeps rounding from pushing the Asin argument above 1, which would yield
            // NaN.
            return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }
    }
}
