/*
 * Tests FlightEngine phases, landing reports and scoring, along with RuleEngine timing and
 * RunwayDatabase loading, using synthetic frames at fixed offsets from T0. At builds a frame where
 * any nonzero height above ground means airborne. FeedAll keeps only the frames that change
 * status, so each test compares the exact phase sequence.
 */
using GalsaVan.Core.Flight;
using GalsaVan.Core.Sim;

namespace GalsaVan.Tests;

/// <summary>The engine's phases, landing report and scoring, fed time-stamped telemetry (no wall clock).</summary>
public class FlightRulesTests
{
    static readonly DateTime T0 = new(2025, 5, 1, 10, 0, 0, DateTimeKind.Utc);
    static readonly FlightPlan Plan = new() { FlightNumber = "GVN101", Departure = "EHAM", Arrival = "EHRD", PlannedLevelFt = 6000 };

    // Scoring rules as api/galsavan/rules gives them (the stand-in's seed values).
    static readonly RuleConfig[] Rules =
    [
        new("HARD_LANDING", "Hard landing", 600, false, 0, 0, 10, true),
        new("STABILIZED_APPROACH", "Unstable at the approach gate", 1000, false, 0, 0, 10, true),
        new("SPEED_UNDER_10K", "Over 250 kt below 10,000 ft", null, true, 10, 120, 5, true),
    ];

    /// <summary>
    /// OnGround is derived from agl == 0, and MSL altitude equals AGL unless a test overrides it.
    /// </summary>
    static Telemetry At(double s, double agl = 0, double vs = 0, double gs = 0, bool engines = true,
        bool brake = false, double gear = 1, double? touchdownVs = null) => new()
    {
        CapturedAt = T0.AddSeconds(s), Lat = 52.3, Lon = 4.76, OnGround = agl == 0,
        AltitudeAglFt = agl, AltitudeMslFt = agl, VsFpm = vs, GroundSpeedKt = gs, IasKt = gs,
        EnginesRunning = [engines, engines], ParkingBrake = brake, GearExtended = gear, FlapsIndex = 2,
        FuelLbs = 10000, GForce = 1.1, TouchdownVsFpm = touchdownVs,
    };

    /// <summary>
    /// Frames that cause no status change add nothing to the list.
    /// </summary>
    static List<string> FeedAll(FlightEngine e, params Telemetry[] ts) =>
        ts.Select(t => e.Feed(t).NewStatus).Where(s => s != null).Select(s => s!).ToList();

    [Fact]
    public void Whole_flight_walks_the_phases_with_a_go_around_a_bounce_and_a_hard_landing()
    {
        var e = new FlightEngine(Plan, Rules);
        var seen = FeedAll(e,
            At(0, engines: false, brake: true), At(31, engines: false),   // brake off after settling: blocks off
            At(40, gs: 10), At(60, gs: 100),                               // taxi, takeoff roll
            At(65, agl: 200, vs: 2000, gs: 150), At(80, agl: 1500, vs: 2000, gs: 200),
            At(200, agl: 6000, gs: 250),                                   // at the planned level
            At(300, agl: 6000, vs: -1000, gs: 250), At(339, agl: 4500, vs: -1000, gs: 250), // 39 s: not yet
            At(340, agl: 4000, vs: -1000, gs: 250),                        // 40 s held: descending
            At(400, agl: 900, vs: -800, gs: 150), At(410, agl: 600, vs: 1500, gs: 150), // final, go-around
            At(420, agl: 3500, vs: 1500, gs: 180), At(430, agl: 3600, vs: -1000, gs: 180),
            At(470, agl: 3100, vs: -1000, gs: 180), At(480, agl: 900, vs: -700, gs: 140),
            At(490, agl: 20, vs: -700, gs: 135), At(491, gs: 130, touchdownVs: -620),
            At(493, agl: 5, vs: 200, gs: 125), At(494, gs: 120, touchdownVs: -620), // bounce
            At(520, gs: 20), At(600, engines: false, brake: true));

        // ICL, APR and FIN appear twice because the climb at 410 s from 600 ft counts as a
        // go-around.
        Assert.Equal(["BST", "PBT", "TXI", "TOF", "ICL", "ENR", "APR", "FIN", "ICL", "APR", "FIN", "LAN", "TXI", "ARR"], seen);
        Assert.Equal(1, e.Record.GoArounds);
        var lr = e.Record.LandingReport!;
        // The report keeps the first touchdown's rate and time, and the touch at 494 s after
        // lifting to 5 ft counts as one bounce.
        Assert.Equal(-620, lr.RateFpm);
        Assert.Equal(T0.AddSeconds(491), lr.At);
        Assert.Equal(1, lr.Bounces);
        // The hard landing is the only hit, leaving a score of 90.
        Assert.Equal(["HARD_LANDING"], e.Record.Hits.Select(h => h.Id));
        Assert.Equal(90, e.Record.Score);
        Assert.Equal(-620, e.Summary(T0.AddSeconds(600), 9000).LandingRate);
    }

    [Fact]
    public void Gear_up_through_the_gate_scores_an_unstable_approach_and_a_soft_touchdown_uses_the_last_vs()
    {
        var e = new FlightEngine(Plan, Rules);
        // Restoring to APR starts the engine mid-approach without flying the earlier phases.
        e.Restore(new EngineSnapshot("APR", false, true, new FlightRecord()));
        // The aircraft passes the gate between 1200 ft and 950 ft with gear 0, so the hit is
        // stamped at the 5 s frame.
        var seen = FeedAll(e, At(0, agl: 1200, vs: -700, gear: 0), At(5, agl: 950, vs: -700, gear: 0),
            At(10, agl: 800, vs: -700, gear: 0), At(20, agl: 10, vs: -480), At(21, gs: 120));

        Assert.Equal(["FIN", "LAN"], seen);
        Assert.Equal(-480, e.Record.LandingReport!.RateFpm);   // no sim touchdown rate: the last VS
        Assert.Equal(0, e.Record.LandingReport.Bounces);
        var hit = Assert.Single(e.Record.Hits);                // one gate check, and -480 is not hard
        Assert.Equal(("STABILIZED_APPROACH", T0.AddSeconds(5)), (hit.Id, hit.At));
        Assert.Equal(90, e.Record.Score);
    }

    [Fact]
    public void Runway_lines_with_an_unreadable_number_are_skipped_and_the_rest_still_load()
    {
        // Of three data rows, the EHRD row has a blank length and the EHAM row has "n/a" in a
        // number field.
        var db = RunwayDatabase.FromLines([
            "airport,identA,latA,lonA,dispA,identB,latB,lonB,dispB,lengthFt,widthFt",
            "EHRD,06,51.95140,4.42970,0,24,51.96220,4.45660,0,,148",
            "EHAM,06,52.28790,4.73735,0,24,52.30417,4.77774,n/a,11483,148",
            "EHEH,03,51.43890,5.36240,0,21,51.46130,5.38660,0,9843,148"]);
        // One of the two odd rows is dropped and the other two load.
        Assert.Equal(2, db.Count);
        // A position near EHEH on a heading of 213 matches that airport's runway 21 end.
        Assert.Equal("21", db.Analyze(51.455, 5.380, 213)?.Runway);
    }

    [Fact]
    public void Continuous_rule_waits_its_delay_restarts_after_a_clean_sample_and_keeps_its_cooldown()
    {
        var r = new RuleEngine(Rules);
        var ctx = new RuleContext("ENR", false, true);
        // MSL is set to 8000 ft while AGL stays at 5000 ft, so the aircraft is below 10,000 ft.
        Telemetry Fast(double s, double ias) => At(s, agl: 5000, gs: ias) with { AltitudeMslFt = 8000 };
        // Hits counts the hits raised by that single sample, at 280 kt unless given.
        int Hits(double s, double ias = 280) => r.Evaluate(Fast(s, ias), ctx).Count;

        Assert.Equal(0, Hits(0) + Hits(9) + Hits(9.5, 250) + Hits(12) + Hits(21.9)); // clean at 9.5: the 10 s restart at 12
        // The restart was at 12 s, so the 10 s delay completes at 22 s and not at 21.9 s.
        Assert.Equal(1, Hits(22));
        Assert.Equal(0, Hits(141));                                     // cooldown 120 s
        Assert.Equal(1, Hits(142));
        // Two speed hits bring the score to 90.
        Assert.Equal(90, r.Score);
    }
}
