/*
 * Runs FlightSession through whole flights against a local PhpvmsStub server, joined up the way
 * the app does it. StartAsync signs in, takes the first bid and its SimBrief plan, builds the
 * FlightPlan and prefiles. Fly then makes a frame every 5 s by interpolating a fixed keyframe
 * table. The tests check prefiling and route posting, filed figures, diversion, cancellation, and
 * resuming from the Outbox database both in code and through the running app. Each test instance
 * gets its own temporary Outbox file, which Dispose removes.
 */
using System.Text.Json.Nodes;
using GalsaVan.App;
using GalsaVan.Core.Flight;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Queue;
using GalsaVan.Core.Sim;
using GalsaVan.Stubs.Phpvms;

namespace GalsaVan.Tests;

/// <summary>Issue 7's jobs through FlightSession as AppController joins it, fed time-stamped telemetry.</summary>
[Collection("App")]
public class FlightJobTests : IDisposable
{
    /// <summary>
    /// A fixed base time makes every CapturedAt deterministic and independent of the wall clock.
    /// </summary>
    static readonly DateTime T0 = new(2025, 5, 1, 9, 0, 0, DateTimeKind.Utc);

    // GVN101 keyframes: seconds, lat, lon, ft above the field, on ground, engines running, parking brake.
    static readonly (double S, double Lat, double Lon, double Ft, bool Gnd, bool Eng, bool Brk)[] Keys =
    [
        (0, 52.3093, 4.7633, 0, true, false, true), (40, 52.3093, 4.7633, 0, true, true, true),    // gate, engines start
        (45, 52.3093, 4.7633, 0, true, true, false), (345, 52.30417, 4.77774, 0, true, true, false), // brake off, taxi to 24
        (380, 52.2952, 4.7555, 0, true, true, false), (385, 52.2935, 4.7513, 60, false, true, false),  // roll, lift-off
        (520, 52.20, 4.66, 4000, false, true, false), (590, 52.14, 4.61, 6000, false, true, false),   // GVN01, TOC
        (650, 52.08, 4.56, 6000, false, true, false), (720, 52.0529, 4.6826, 4000, false, true, false), // GVN02, descent to a 10 nm final
        (945, 51.9622, 4.4566, 50, false, true, false), (950, 51.9604, 4.4521, 0, true, true, false), // EHRD 24 threshold, touchdown
        (975, 51.9557, 4.4405, 0, true, true, false), (1100, 51.9575, 4.4370, 0, true, true, false),  // rollout, taxi in
        (1120, 51.9575, 4.4370, 0, true, true, true), (1130, 51.9575, 4.4370, 0, true, false, true),  // parked, engines off
    ];

    static (double Lat, double Lon, double Ft) Pos(double s)
    {
        // Finds the last keyframe at or before s and interpolates linearly towards the next one.
        // For example, s=365 lies 20/35 of the way from 345 to 380. At or past the last key the
        // next index clamps to the same key, so f is 0 and the final position holds.
        int i = Array.FindLastIndex(Keys, k => k.S <= s);
        var (a, b) = (Keys[i], Keys[Math.Min(i + 1, Keys.Length - 1)]);
        double f = b.S > a.S ? (s - a.S) / (b.S - a.S) : 0;
        return (a.Lat + (b.Lat - a.Lat) * f, a.Lon + (b.Lon - a.Lon) * f, a.Ft + (b.Ft - a.Ft) * f);
    }

    /// <summary>A frame every 5 s from <paramref name="from"/> to <paramref name="to"/>; speeds, headings and rates follow from the positions.</summary>
    static IEnumerable<Telemetry> Fly(double from = 0, double to = 1130)
    {
        // Frames run inclusively every 5 s, so the default range gives 227 frames from 0 to 1130.
        for (var s = from; s <= to; s += 5)
        {
            // The flags come from the keyframe at or before s and are never interpolated, so the
            // aircraft is on the ground at 380 and airborne from 385.
            var k = Keys[Array.FindLastIndex(Keys, x => x.S <= s)];
            // The previous frame is 5 s earlier, clamped at 0, so the first frame shows no
            // movement.
            var ((la, lo, ft), (pla, plo, pft)) = (Pos(s), Pos(Math.Max(0, s - 5)));
            // There are 720 five-second steps in an hour, so 0.1 nm covered in 5 s gives 72 kt.
            var gs = Geo.DistanceNm(pla, plo, la, lo) * 720;
            // Vertical speed scales the 5 s change by 12 to get per minute. Heading is atan2 of
            // east offset, scaled by cos(lat), over north offset, normalised to 0–360, or a fixed
            // 270 when nearly still. Fuel falls 1 lb per second. Gear is down below 2000 ft and
            // flaps are set below 2500 ft. A touchdown rate is given only on the ground after 900
            // s.
            yield return new Telemetry
            {
                CapturedAt = T0.AddSeconds(s), Lat = la, Lon = lo, AltitudeMslFt = ft, AltitudeAglFt = ft, OnGround = k.Gnd,
                GroundSpeedKt = gs, IasKt = gs, VsFpm = (ft - pft) * 12, GForce = 1, FuelLbs = 9260 - s,
                HeadingTrue = gs < 1 ? 270 : (Math.Atan2((lo - plo) * Math.Cos(la * Math.PI / 180), la - pla) * 180 / Math.PI + 360) % 360,
                EnginesRunning = [k.Eng, k.Eng], ParkingBrake = k.Brk, GearExtended = ft < 2000 ? 1 : 0, FlapsIndex = ft < 2500 ? 2 : 0,
                TouchdownVsFpm = k.Gnd && s > 900 ? -180 : null, AircraftTitle = "Airbus A320 Neo GalsaVan", AtcModel = "A320",
            };
        }
    }

    /// <summary>
    /// xUnit creates a new instance per test, so every test gets its own database file.
    /// </summary>
    readonly string _db = Path.Combine(Path.GetTempPath(), "gv-flight-" + Guid.NewGuid().ToString("N") + ".db");
    public FlightJobTests() => AppSite.Init();
    /// <summary>
    /// Deleting every file that starts with the database name also removes any companion files
    /// created beside it.
    /// </summary>
    public void Dispose() { foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_db) + "*")) File.Delete(f); }

    /// <summary>Sign in, take the first bid and its SimBrief plan, and start it as AppController.StartFlightAsync does.</summary>
    static async Task<FlightSession> StartAsync(string site, Outbox box)
    {
        // The longer timeout covers the server doing the sign-in and the flight calls.
        var http = new HttpClient { BaseAddress = new Uri(site), Timeout = TimeSpan.FromSeconds(20) };
        var api = new PhpvmsClient(http, (await SignIn.SignInAsync(http, "anna@airline.example", "galsavan1", "GALSAVAN/test")).ApiKey);
        var bid = (await api.GetBidsAsync())[0];
        var flight = FlightOption.Parse(bid.GetProperty("flight"), bid.GetProperty("id").GetInt32());
        // The bid is assumed to carry a SimBrief id with a plan on the server.
        var ofp = (await api.GetOfpAsync(flight.SimbriefId!))!;
        // The aircraft is the one the SimBrief plan names, and First throws if the flight does not
        // list it.
        var aircraft = flight.Aircraft.First(a => a.Id == flight.SimbriefAircraftId);
        // Planned distance prefers the route distance and falls back to the air distance.
        var plan = new FlightPlan
        {
            FlightNumber = flight.Ident, Departure = ofp.Origin, Arrival = ofp.Destination, Alternate = ofp.Alternate,
            AircraftIcao = aircraft.Icao, Registration = aircraft.Registration,
            PlannedLevelFt = ofp.CruiseFt, PlannedDistanceNm = ofp.RouteDistanceNm ?? ofp.AirDistanceNm,
            PlannedBlockMin = ofp.BlockMin, PlannedRampFuelLbs = ofp.RampFuelLbs, SchedOut = ofp.SchedOut, SchedIn = ofp.SchedIn,
            DepartureRunway = ofp.OriginRunway, ArrivalRunway = ofp.DestinationRunway, Fixes = ofp.Fixes,
        };
        // Scoring rules come from the server and runways from the app's data file, so runway names
        // in reports depend on that file.
        var session = new FlightSession(api, box, plan, await api.GetRulesAsync(),
            RunwayDatabase.Load(Path.Combine(AppPaths.App, "data", "runways.csv")));
        await session.StartAsync(new PrefileRequest
        {
            SimbriefId = flight.SimbriefId, AirlineId = flight.AirlineId, AircraftId = aircraft.Id, FlightNumber = flight.FlightNumber,
            DptAirportId = ofp.Origin, ArrAirportId = ofp.Destination, FlightId = flight.FlightId, AltAirportId = ofp.Alternate,
            Level = ofp.CruiseFt, PlannedDistance = plan.PlannedDistanceNm, PlannedFlightTime = ofp.BlockMin,
            BlockFuel = ofp.RampFuelLbs, Zfw = ofp.ZfwLbs, Route = ofp.Route,
        });
        return session;
    }

    /// <summary>
    /// Single throws if the server holds none or several PIREPs with this id.
    /// </summary>
    static JsonObject Pirep(PhpvmsStub site, string id) => site.Pireps.Single(p => (string)p["id"]! == id);

    [Fact]
    public async Task Start_to_file_prefiles_posts_the_route_and_reports_and_files_the_engines_figures()
    {
        using var site = new PhpvmsStub().Start(0);
        using var box = new Outbox(_db);
        var s = await StartAsync(site.BaseUrl, box);
        var id = s.PirepId!;
        // After prefiling, the server's PIREP has state 0, the bid's lowercase flight id and
        // aircraft 1.
        Assert.Equal((0, "gvn101", 1), ((int)Pirep(site, id)["state"]!, (string?)Pirep(site, id)["flight_id"], (int)Pirep(site, id)["aircraft_id"]!));
        // The route points are the plan's fixes, posted in order.
        Assert.Equal(["GVN01", "GVN02"], Pirep(site, id)["route_points"]!.AsArray().Select(p => (string?)p!["name"]));

        // Frames are fed synchronously, since OnTelemetry is not awaited.
        foreach (var t in Fly()) s.OnTelemetry(t);
        Assert.Equal("ARR", s.Engine.Status);
        Assert.Equal("24", s.Engine.Record.LandingReport!.Runway);
        // The notes are sent padded with spaces, and the server copy is compared trimmed.
        var filed = await s.FileAsync(" Smooth one ");

        var p = Pirep(site, id);
        // BuildFile with the same notes gives the figures the session should have filed, and they
        // are compared field by field.
        var want = s.Engine.BuildFile(" Smooth one ");
        Assert.Equal((2, "Smooth one", filed.Id), ((int)p["state"]!, (string?)p["notes"], id));
        Assert.Equal((want.Distance, want.FlightTime, want.FuelUsed, want.LandingRate, want.Score),
            ((double)p["distance"]!, (int)p["flight_time"]!, (double?)p["fuel_used"], (double?)p["landing_rate"], (int?)p["score"]));
        Assert.Equal(("24", "24", "A320"), ((string?)p["fields"]!["Takeoff Runway"], (string?)p["fields"]!["Landing Runway"], (string?)p["fields"]!["Aircraft ICAO"]));
        // 227 frames fed but far fewer positions stored show that positions are thinned before
        // posting.
        Assert.InRange(site.PositionCount(id), 20, 200);
        // Filing leaves nothing queued: every log has reached the server and the outbox holds no
        // active flight.
        Assert.Equal(s.Logs.Count, site.LogCount(id));
        Assert.Equal(0, box.Count(id));
        Assert.Null(box.ActiveFlight());
        await s.DisposeAsync();
    }

    [Fact]
    public async Task Divert_in_cruise_reaches_the_server_as_DV_with_the_diversion_airport()
    {
        using var site = new PhpvmsStub().Start(0);
        using var box = new Outbox(_db);
        var s = await StartAsync(site.BaseUrl, box);
        foreach (var t in Fly(0, 650)) s.OnTelemetry(t);
        s.Divert("EHEH");
        // FlushAsync pushes out what is still queued so the server state can be checked. It
        // returns true here.
        Assert.True(await s.Uplink!.FlushAsync(default));

        var p = Pirep(site, s.PirepId!);
        Assert.Equal(("DV", "EHEH", "EHEH"), ((string?)p["status"], (string?)p["fields"]!["Diversion Airport"], s.Engine.Record.DivertedTo));
        Assert.Contains(s.Logs, l => l.Log == "Diverting to EHEH");
        await s.DisposeAsync();
    }

    [Fact]
    public async Task Cancel_mid_flight_cancels_the_servers_pirep_and_purges_the_outbox()
    {
        using var site = new PhpvmsStub().Start(0);
        using var box = new Outbox(_db);
        var s = await StartAsync(site.BaseUrl, box);
        // Feeding stops at 400 s, just after lift-off.
        foreach (var t in Fly(0, 400)) s.OnTelemetry(t);
        var id = s.PirepId!;
        Assert.NotEqual(0, box.Count(id, OutboxKind.Log));   // logs go out every 30 s: some are still queued

        // Cancelling then disposing must set the server PIREP to state 3 and leave nothing in the
        // outbox.
        await s.CancelAsync();
        await s.DisposeAsync();
        Assert.Equal(3, (int)Pirep(site, id)["state"]!);
        Assert.Equal(0, box.Count(id));
        Assert.Null(box.ActiveFlight());
    }

    [Fact]
    public async Task Resume_after_quitting_mid_flight_attaches_to_the_same_pirep_and_carries_on_to_file()
    {
        using var site = new PhpvmsStub().Start(0);
        string id;
        // The first Outbox is closed before the same file is reopened, just as quitting the app
        // would close it.
        using (var box = new Outbox(_db))
        {
            var s = await StartAsync(site.BaseUrl, box);
            foreach (var t in Fly(0, 650)) s.OnTelemetry(t);
            id = s.PirepId!;
            await s.DisposeAsync();   // quit mid-flight
        }

        using var again = new Outbox(_db);
        // ActiveFlight returns the PIREP id and the saved session JSON that LoadSaved rebuilds.
        var (savedId, json) = again.ActiveFlight()!.Value;
        var saved = FlightSession.LoadSaved(json)!;
        Assert.Equal((id, "GVN101", "ENR"), (savedId, saved.Plan.FlightNumber, saved.Engine.Status));
        var http = new HttpClient { BaseAddress = new Uri(site.BaseUrl) };
        // No rules are passed on resume. The client uses a fixed key that the server accepts
        // without signing in again.
        var r = new FlightSession(new PhpvmsClient(http, "gvn-anna-7f3c2a91d4"), again, saved.Plan, null,
            RunwayDatabase.Load(Path.Combine(AppPaths.App, "data", "runways.csv")));
        // Resuming attaches to the existing PIREP instead of prefiling again.
        await r.ResumeAsync(id, saved.Engine, logs: saved.Logs);
        Assert.Equal(saved.Logs!.Count, r.Logs.Count);

        // Frames resume at 655, the first one after the 650 s where the first session stopped.
        foreach (var t in Fly(655)) r.OnTelemetry(t);
        Assert.Equal(("ARR", "24"), (r.Engine.Status, r.Engine.Record.LandingReport?.Runway));
        await r.FileAsync(null);
        // Single proves the resume made no second PIREP.
        Assert.Equal(2, (int)Assert.Single(site.Pireps)["state"]!);
        Assert.Equal(r.Logs.Count, site.LogCount(id));
        await r.DisposeAsync();
    }

    [Fact]
    public async Task In_the_app_a_quit_flight_is_offered_resumed_refuses_an_unknown_divert_and_discard_ends_it()
    {
        string id;
        // This test uses the app's real data paths, so the app started below finds the quit flight
        // in its own outbox.
        Directory.CreateDirectory(AppPaths.Data);
        using (var box = new Outbox(AppPaths.Outbox))
        {
            var s = await StartAsync(AppController.SiteUrl, box);
            foreach (var t in Fly(0, 650)) s.OnTelemetry(t);
            id = s.PirepId!;
            await s.DisposeAsync();
        }
        // Each block starts the app, reads its state through dotted paths and sends commands with
        // Do, and is disposed at the end of the block.
        await using (var p = await Pilot.Start())
        {
            // The resume offer shows the flight, its arrival and the saved status.
            Assert.Equal(("GVN101", "EHRD", "ENR"), (p.State().Str("dispatch.resume.ident"), p.State().Str("dispatch.resume.arr"), p.State().Str("dispatch.resume.status")));
            await p.Do(new { cmd = "resume" });
            // After resuming, the screen is the flying view and flight.filed holds the same PIREP
            // id.
            Assert.Equal(("flying", id, null), (p.State().Str("screen"), p.State().Str("flight.filed"), p.State().Str("error")));
            Assert.Null(p.State().Str("flight.flight.flightMinutes"));   // airborne time, takeoff to landing: not landed yet
            // An unknown lowercase code is refused with the code uppercased in the error, and no
            // diversion is recorded.
            await p.Do(new { cmd = "divert", icao = "zzzz" });
            Assert.StartsWith("ZZZZ isn't an airport", p.State().Str("error"));
            Assert.Null(p.State().Str("flight.diverted"));
        }
        await using (var p = await Pilot.Start())   // quit again, start again: still offered
        {
            Assert.Equal("GVN101", p.State().Str("dispatch.resume.ident"));
            await p.Do(new { cmd = "discardResume" });
            Assert.Null(p.State().Str("dispatch.resume"));
        }
        // After discarding, a new start offers nothing, so the discard was persisted.
        await using (var p = await Pilot.Start())
            Assert.Null(p.State().Str("dispatch.resume"));
        var api = new PhpvmsClient(new HttpClient { BaseAddress = new Uri(AppController.SiteUrl) }, "gvn-anna-7f3c2a91d4");
        // Discarding also ended the flight on the server, so fetching the PIREP fails with
        // FlightGone.
        Assert.Equal(ApiErrorKind.FlightGone, (await Assert.ThrowsAsync<PhpvmsApiException>(() => api.GetPirepAsync(id))).Kind);
    }
}
