/*
 * Turns a time-ordered stream of simulator telemetry samples into a flight record, one FeedResult
 * per call. Each Feed call passes the raw sample through the current aircraft profile, adds up
 * distance and maximum altitude, logs cockpit changes, advances the status state machine,
 * evaluates rules and decides whether to emit a position. The caller sends the logs, positions,
 * fields and status change in each FeedResult. Feed depends on state left by earlier calls (the
 * previous sample, the recent and approach buffers, the Held timers), so samples must arrive in
 * capture order. Summary and BuildFile derive reports from Record, and Snapshot/Restore carry part
 * of the state between sessions.
 */
using System.Globalization;
using GalsaVan.Core.Aircraft;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Sim;

namespace GalsaVan.Core.Flight;

/// <summary>
/// Sim-backed flight tracking. Feed telemetry at a steady rate; the engine
/// drives phase transitions, keeps the rule ledger and runway analysis, and
/// returns any PHPVMS calls that should be made.
/// </summary>
public sealed class FlightEngine
{
    public FlightRecord Record { get; private set; } = new();
    /// <summary>
    /// Starts as "INI"; the first unpaused Feed moves it to "BST" or "ENR" through Start.
    /// </summary>
    public string Status { get; private set; } = "INI";
    public bool TaxiIn { get; private set; }
    /// <summary>
    /// Filing becomes possible only after BlockOn has set "ARR".
    /// </summary>
    public bool ReadyToFile => Status == "ARR";
    public string ProfileName => _profile.Name;
    public FlightPlan Plan => _plan;
    public IReadOnlyList<string> UnsupportedRules => _rules.Unsupported;

    private readonly FlightPlan _plan;
    private readonly FlightEngineSettings _s;
    private readonly RuleEngine _rules;
    private readonly RunwayDatabase? _runways;
    private IAircraftProfile _profile = AircraftProfiles.Standard;
    /// <summary>
    /// Height above ground at which the autopilot was switched off in flight. It is cleared
    /// whenever the autopilot reads engaged, so it holds the last disengagement only.
    /// </summary>
    private double? _apOffAglFt;
    /// <summary>
    /// Latched to "APPR" or "LOC" during approach. Once it is "APPR", a later LOC-only reading
    /// cannot overwrite it.
    /// </summary>
    private string? _approachMode;
    /// <summary>
    /// Start times, in seconds since the Unix epoch, of conditions timed by Held, keyed by "push",
    /// "level" and "tod".
    /// </summary>
    private readonly Dictionary<string, double> _since = new();
    /// <summary>
    /// The last 8 profile-adjusted samples, oldest first, used for the takeoff configuration and
    /// the peak G at touchdown.
    /// </summary>
    private readonly List<Telemetry> _recent = new();
    /// <summary>
    /// The last 120 airborne points, handed to runway analysis at touchdown.
    /// </summary>
    private readonly List<(double Lat, double Lon, double Agl)> _approach = new();
    private Telemetry? _prev;
    private DateTime? _start;
    private string? _profileFor;
    /// <summary>
    /// _gateChecked makes the stabilized-approach gate fire once per approach; go-around, touch and
    /// go and AirborneAgain clear it.
    /// </summary>
    private bool _airborneSeen, _gateChecked;
    private DateTime? _lastPositionAt;
    private double? _lastPositionHeading;
    /// <summary>
    /// Set in Start from the first sample, so starting above 10,000 ft logs no crossing.
    /// </summary>
    private bool _above10K;
    /// <summary>
    /// Set by Divert and reported once by the next Summary, without changing Status.
    /// </summary>
    private string? _pendingStatus;
    /// <summary>
    /// Runway end of the last touchdown, used by CheckOverrun while in "LAN".
    /// </summary>
    private RunwayEnd? _landingRunway;

    public FlightEngine(FlightPlan plan, IEnumerable<RuleConfig>? rules = null,
        RunwayDatabase? runways = null, FlightEngineSettings? settings = null)
    {
        _plan = plan;
        _rules = new RuleEngine(rules ?? []);
        _runways = runways;
        _s = settings ?? new FlightEngineSettings();
    }

    /// <summary>
    /// Returns true once cond has been true on consecutive samples for at least secs, timed by
    /// sample capture times rather than the wall clock. For example, with secs 3, cond true at 100
    /// s stores 100 and returns false, and at 103 s returns true. Any false sample drops the key
    /// and restarts the wait.
    /// </summary>
    private bool Held(string key, bool cond, DateTime now, double secs)
    {
        var t = (now - DateTime.UnixEpoch).TotalSeconds;
        if (!cond) { _since.Remove(key); return false; }
        if (!_since.TryGetValue(key, out var since)) _since[key] = since = t;
        return t - since >= secs;
    }

    private static void Log(FeedResult r, Telemetry t, string text) =>
        r.Logs.Add(new LogDto { Log = text,
            Lat = Math.Round(t.Lat, 5), Lon = Math.Round(t.Lon, 5), CreatedAt = t.CapturedAt });

    private void SetStatus(FeedResult r, Telemetry t, string status, string? log = null)
    {
        // Repeating the current status is a no-op, so callers can call this on every sample
        // without duplicate logs. NewStatus is set only on a real change.
        if (Status == status) return;
        Status = status; r.NewStatus = status;
        if (log != null) Log(r, t, log);
        // Clearing the last position time makes SamplePosition report on this same sample.
        _lastPositionAt = null;   // so the new phase's first position goes out immediately
    }

    // ---------- formatting ----------
    private static string Z(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Adding 0 turns a rounded negative zero into positive zero, so -0.3 prints "0" rather than
    /// "-0". Th does the same and adds group separators, so 12345.6 gives "12,346".
    /// </summary>
    private static string N(double v, int dp = 0) => (Math.Round(v, dp) + 0).ToString(CultureInfo.InvariantCulture);
    private static string Th(double v) => (Math.Round(v) + 0).ToString("#,0", CultureInfo.InvariantCulture);

    private void Hit(FeedResult r, Telemetry t, RuleHit? hit)
    {
        // A null hit means the rule did not fire. A hit worth zero points is still kept in
        // Record.Hits but is not logged.
        if (hit == null) return;
        Record.Hits.Add(hit);
        if (hit.Points != 0) Log(r, t, $"{hit.Name} (-{hit.Points} pts)");
    }

    // ------------------------------------------------------------------
    public FeedResult Feed(Telemetry raw)
    {
        // A fresh result per call, holding only what this sample produced.
        var r = new FeedResult();
        // A paused sample changes no state, not even _prev, so the next sample is compared with
        // the last unpaused one.
        if (raw.Paused) return r;

        // The profile is looked up only when the aircraft title changes. A null title on the first
        // sample matches the initial null, so the Standard profile stays.
        if (_profileFor != raw.AircraftTitle)
        {
            _profile = AircraftProfiles.For(raw.AircraftTitle);
            _profileFor = raw.AircraftTitle;
        }
        var t = _profile.Apply(raw);
        var p = _prev;
        var now = t.CapturedAt;
        _recent.Add(t); if (_recent.Count > 8) _recent.RemoveAt(0);
        // Only airborne points are kept, so the buffer ends with the approach path when the wheels
        // touch.
        if (!t.OnGround) { _approach.Add((t.Lat, t.Lon, t.AltitudeAglFt)); if (_approach.Count > 120) _approach.RemoveAt(0); }

        // Start sets _start, which the settle check below dereferences.
        if (_start == null) Start(r, t);
        // Distance grows only while moving faster than 1 kt, so position jitter while parked adds
        // nothing.
        if (p != null && t.GroundSpeedKt > 1) Record.DistanceNm += Geo.DistanceNm(p.Lat, p.Lon, t.Lat, t.Lon);
        if (!t.OnGround && t.AltitudeAglFt > 50)
        {
            Record.MaxAltFt = Math.Max(Record.MaxAltFt, t.AltitudeMslFt);
            _airborneSeen = true;
        }
        // settled becomes true once SettleS seconds of sample time have passed since the first
        // sample.
        var settled = (now - _start!.Value).TotalSeconds >= _s.SettleS;

        // Cockpit-setting changes during flight — skipped for the first
        // SettleSeconds so the initial state load doesn't flood the log.
        if (p != null && settled) LogSystemChanges(r, p, t);

        // Phase needs a previous sample, so the first sample only runs Start.
        if (p != null) Phase(r, p, t, now);

        // ---------- rule events ----------
        if (settled && Status is not "BST" and not "ARR")
        {
            foreach (var h in _rules.Evaluate(t, new RuleContext(Status, TaxiIn, _airborneSeen,
                         t.OnGround && _runways?.OnRunway(t.Lat, t.Lon, t.HeadingTrue) == true)))
                Hit(r, t, h);
            // A refuel counts only after blocks off, and only when fuel rises by more than the
            // larger of 50 lbs and 1% of the previous amount. At 8,000 lbs that is 80 lbs; at
            // 3,000 lbs it is 50 lbs.
            if (p != null && Record.BlockOff != null &&
                t.FuelLbs - p.FuelLbs > Math.Max(50, p.FuelLbs * 0.01))
                Hit(r, t, _rules.Event("FUEL_REFILLED", now, _ => true));
        }

        // Sampling runs after Phase, so a position carries any status just entered.
        SamplePosition(r, t, now);
        _prev = t;
        return r;
    }

    private void Start(FeedResult r, Telemetry t)
    {
        // _start anchors the settle delay for the whole session.
        _start = t.CapturedAt;
        r.Fields["Aircraft"] = t.AircraftTitle ?? "";
        if (_plan.AircraftIcao != null) r.Fields["Aircraft ICAO"] = _plan.AircraftIcao;
        r.Fields["Unlimited Fuel"] = t.UnlimitedFuel == true ? "On" : "Off";
        _above10K = t.AltitudeMslFt > 10000;
        // If Status was already set, for example by Restore, only the fields above are sent.
        if (Status != "INI") return;
        // Counts as airborne when off the ground and either above 100 ft AGL or faster than 40 kt.
        bool airborne = !t.OnGround && (t.AltitudeAglFt > 100 || t.GroundSpeedKt > 40);
        if (!airborne) SetStatus(r, t, "BST", $"Boarding at {_plan.Departure}, {t.AircraftTitle}");
        else { _airborneSeen = true; SetStatus(r, t, "ENR", "Tracking started in flight"); }
    }

    private void LogSystemChanges(FeedResult r, Telemetry p, Telemetry t)
    {
        // Logs only when both samples report a value and the values differ. A null reading, on
        // either side, never produces a log.
        void Sw(string name, bool? a, bool? b)
        {
            if (a.HasValue && b.HasValue && a.Value != b.Value) Log(r, t, $"{name} {(b.Value ? "on" : "off")}");
        }
        void Str(string name, string? a, string? b)
        {
            if (a != null && b != null && a != b) Log(r, t, $"{name} {b}");
        }

        Sw("Beacon", p.LightBeacon, t.LightBeacon);
        Sw("Nav lights", p.LightNav, t.LightNav);
        Sw("Strobes", p.LightStrobe, t.LightStrobe);
        Sw("Landing lights", p.LightLanding, t.LightLanding);
        Sw("Taxi light", p.LightTaxi, t.LightTaxi);
        Sw("Wing lights", p.LightWing, t.LightWing);
        if (p.AutopilotMaster is { } aa1 && t.AutopilotMaster is { } aa2 && aa1 != aa2)
            Log(r, t, $"Autopilot {(aa2 ? "on" : "off")}" + (t.OnGround ? "" : $" at {Th(t.AltitudeAglFt)} ft AGL"));
        Sw("Seat belt sign", p.Seatbelt, t.Seatbelt);
        if (p.ParkingBrake is { } pp && t.ParkingBrake is { } pt && pp != pt)
            Log(r, t, pt ? "Parking brake set" : "Parking brake released");
        // Gear, APU and speedbrake are logged only when they cross a threshold (0.5, 0.9 and 5),
        // not on every small change.
        if (p.GearExtended is { } g1 && t.GearExtended is { } g2 && (g1 > 0.5) != (g2 > 0.5))
            Log(r, t, g2 > 0.5 ? "Gear down" : "Gear up");
        if (p.FlapsIndex is { } f1 && t.FlapsIndex is { } f2 && f1 != f2)
            Log(r, t, $"Flaps {_profile.FlapName(f2)}");
        if (p.ApuRpm is { } ap && t.ApuRpm is { } ap2 && (ap > 0.9) != (ap2 > 0.9))
            Log(r, t, ap2 > 0.9 ? "APU running" : "APU off");
        if (p.Transponder is { } x1 && t.Transponder is { } x2 && x1 != x2)
            Log(r, t, $"Squawk {x2:0000}");
        Sw("Autothrust", p.Autothrust, t.Autothrust);
        Sw("Flight directors", p.FlightDirector, t.FlightDirector);
        Sw("LOC", p.LocArmed, t.LocArmed);
        Sw("APPR", p.ApproachArmed, t.ApproachArmed);
        Sw("Expedite", p.Expedite, t.Expedite);
        Str("Autobrake", p.Autobrake, t.Autobrake);
        if (p.SpoilersArmed is { } sa && t.SpoilersArmed is { } sa2 && sa != sa2)
            Log(r, t, sa2 ? "Ground spoilers armed" : "Ground spoilers disarmed");
        if (p.SpeedbrakePct is { } sg1 && t.SpeedbrakePct is { } sg2 && (sg1 > 5) != (sg2 > 5))
            Log(r, t, sg2 > 5 ? "Speedbrake extended" : "Speedbrake retracted");
        Str("Transponder", p.TransponderMode, t.TransponderMode);
        Str("TCAS", p.TcasMode, t.TcasMode);
        Sw("Altitude reporting", p.AltitudeReporting, t.AltitudeReporting);
        if (p.BaroStd is { } bs1 && t.BaroStd is { } bs2 && bs1 != bs2)
            Log(r, t, $"Altimeter {(bs2 ? "STD" : "QNH")} at {Th(t.AltitudeMslFt)} ft");
        Sw("Engine 1 anti-ice", p.EngineAntiIce1, t.EngineAntiIce1);
        Sw("Engine 2 anti-ice", p.EngineAntiIce2, t.EngineAntiIce2);
        Sw("Wing anti-ice", p.WingAntiIce, t.WingAntiIce);
        Sw("Probe heat", p.ProbeHeat, t.ProbeHeat);
        Sw("Engine 1 master", p.EngineMaster1, t.EngineMaster1);
        Sw("Engine 2 master", p.EngineMaster2, t.EngineMaster2);
        Str("Engine mode", p.EngineModeSelector, t.EngineModeSelector);

        // What was armed when the autopilot came off, and at what height — so the
        // landing report can say whether the aircraft was landed or autolanded
        if (p.AutopilotMaster == true && t.AutopilotMaster == false && !t.OnGround)
            _apOffAglFt = t.AltitudeAglFt;
        // Engaging again discards the earlier disengagement height, so the landing field reflects
        // the last disconnect.
        if (t.AutopilotMaster == true) _apOffAglFt = null;   // engaged again
        // look for ILS capture below 3,000 ft AGL, or on approach where mode lights go out on capture
        bool capture = t.AltitudeAglFt < 3000 ||
            (_profile.ModeLightsOffOnCapture && Status is "APR" or "FIN");
        // APPR always wins. LOC is recorded only if nothing has been recorded yet, so LOC then
        // APPR ends as "APPR".
        if (!t.OnGround && capture && t.ApproachArmed == true) _approachMode = "APPR";
        else if (!t.OnGround && capture && t.LocArmed == true && _approachMode == null) _approachMode = "LOC";
        // Only indexes present in both samples are compared, so a change in engine count logs
        // nothing for the extra engines.
        for (int i = 0; i < Math.Min(p.EnginesRunning.Length, t.EnginesRunning.Length); i++)
            if (p.EnginesRunning[i] != t.EnginesRunning[i])
                Log(r, t, $"Engine {i + 1} {(t.EnginesRunning[i] ? "started" : "shut down")}");
    }

    private void Phase(FeedResult r, Telemetry p, Telemetry t, DateTime now)
    {
        // anyRunning is false for an empty engine array.
        bool anyRunning = t.EnginesRunning.Any(x => x);
        bool lifted = p.OnGround && !t.OnGround;
        // A ground contact counts as a touchdown only once the aircraft has been airborne above 50
        // ft, or tracking started in flight.
        bool touchdown = !p.OnGround && t.OnGround && _airborneSeen;

        // A reading of exactly 10,000 ft triggers neither log.
        if (!_above10K && t.AltitudeMslFt > 10000) { _above10K = true; Log(r, t, "Climbing through 10,000 ft"); }
        else if (_above10K && t.AltitudeMslFt < 10000) { _above10K = false; Log(r, t, "Descending through 10,000 ft"); }

        switch (Status)
        {
            case "BST":
                // Blocks off needs the settle period plus either a falling edge of the parking
                // brake or ground speed above PushbackGsKt held for 3 s.
                bool settled = (now - _start!.Value).TotalSeconds >= _s.SettleS;
                bool held = p.ParkingBrake == true && t.ParkingBrake == false;
                bool push = Held("push", t.GroundSpeedKt > _s.PushbackGsKt, now, 3);
                if (settled && (held || push))
                    BlockOff(r, t, held && !push ? "Parking brake released, blocks off" : "Pushback, blocks off");
                // BlockOff has just set "PBT", and the switch won't run again this sample, so the
                // taxi check is repeated here.
                if (Status == "PBT" && anyRunning && t.GroundSpeedKt > _s.TaxiGsKt)
                    SetStatus(r, t, "TXI", "Taxiing out");
                break;

            case "PBT":
                if (anyRunning && t.GroundSpeedKt > _s.TaxiGsKt) SetStatus(r, t, "TXI", "Taxiing out");
                break;

            case "TXI" when !TaxiIn:
                // Lift-off here, without the takeoff-roll status, still records the takeoff.
                if (t.OnGround && t.GroundSpeedKt > _s.TakeoffRollGsKt) SetStatus(r, t, "TOF", "Takeoff roll");
                if (lifted) Liftoff(r, t);
                break;

            case "TXI" when TaxiIn:
                if (!t.OnGround && t.AltitudeAglFt > 100) AirborneAgain(r, t);
                else if (t.GroundSpeedKt < 1 && t.ParkingBrake == true && !anyRunning) BlockOn(r, t);
                break;

            case "TOF":
                if (lifted) Liftoff(r, t);
                else if (t.OnGround && t.GroundSpeedKt < 30 && Record.Takeoff == null) { Log(r, t, "Rejected takeoff"); SetStatus(r, t, "TXI"); }
                // This runs after Liftoff on the same sample, so a fast climb can go straight from
                // "TOF" to "ICL".
                if (!t.OnGround && t.AltitudeAglFt > _s.InitialClimbAglFt) SetStatus(r, t, "ICL", "Climbing");
                break;

            case "ICL":
                {
                    // With a planned level of 35,000 ft, cruise starts at or above 35,000 minus
                    // CruiseNearPlannedFt with vertical speed under 500 fpm either way.
                    bool level = _plan.PlannedLevelFt is { } a && t.AltitudeMslFt >= a - _s.CruiseNearPlannedFt && Math.Abs(t.VsFpm) < 500;
                    // Without a planned level, cruise needs level flight above 5,000 ft AGL held
                    // for LevelHoldS.
                    bool level2 = _plan.PlannedLevelFt == null && Held("level", Math.Abs(t.VsFpm) < _s.LevelVsFpm && t.AltitudeAglFt > 5000, now, _s.LevelHoldS);
                    if (level || level2) SetStatus(r, t, "ENR", $"Cruise at {Th(Math.Round(t.AltitudeMslFt / 100) * 100)} ft");
                    else if (t.AltitudeAglFt > 3000 && Held("tod", t.VsFpm < _s.DescentVsFpm, now, _s.DescentHoldS))
                        SetStatus(r, t, "APR", "Descending");
                    break;
                }

            case "ENR":
                if (Held("tod", t.VsFpm < _s.DescentVsFpm, now, _s.DescentHoldS))
                    SetStatus(r, t, "APR", "Descending");
                break;

            case "APR":
                // Final is entered below 1,000 ft AGL, or below FinalAglFt with the gear down.
                if (!t.OnGround && (t.AltitudeAglFt < 1000 || (t.AltitudeAglFt < _s.FinalAglFt && t.GearExtended > 0.5)))
                    SetStatus(r, t, "FIN", "On final");
                break;

            case "FIN":
                // climbing away ⇒ go-around
                if (!t.OnGround && t.VsFpm > 1000 && t.AltitudeAglFt > 300)
                {
                    // The gate and the level timer are cleared so the next approach is scored and
                    // cruise detection starts fresh.
                    Record.GoArounds++; _gateChecked = false; _since.Remove("level");
                    SetStatus(r, t, "ICL", "Go-around");
                }
                break;

            case "LAN":
                // Overrun is checked on every "LAN" sample until taxi-in.
                CheckOverrun(r, t, now);
                // Lifting above 100 ft after a landing is taken as a touch and go. The landing
                // report stays, and Liftoff does not run again because Takeoff is already set; as
                // after a go-around, the next approach is scored and cruise detection starts fresh.
                if (!t.OnGround && t.AltitudeAglFt > 100) { Log(r, t, "Touch and go"); _gateChecked = false; _since.Remove("level"); SetStatus(r, t, "ICL"); }
                else if (t.OnGround && t.GroundSpeedKt < _s.TaxiInGsKt)
                { TaxiIn = true; SetStatus(r, t, "TXI", "Taxiing in"); }
                break;
        }

        // ---------- one-shot rule checks ----------
        if (!_gateChecked && Status is "APR" or "FIN"
                && !t.OnGround && t.VsFpm < 0)
        {
            // The gate height is the rule's parameter, or 1,000 ft when it has none. It fires on
            // the sample pair that crosses it downward.
            double gate = _rules.Parameter("STABILIZED_APPROACH") ?? 1000;
            if (p.AltitudeAglFt >= gate && t.AltitudeAglFt < gate)
            {
                _gateChecked = true;
                // The lambda is true unless the gear is down and flaps are above 0. A null flap
                // index compares false, so it counts as not configured.
                Hit(r, t, _rules.Event("STABILIZED_APPROACH", now,
                    _ => !(t.GearExtended > 0.5 && t.FlapsIndex > 0)));
            }
        }

        // The first contact from any airborne status produces the landing report.
        if (touchdown && Status is "FIN" or "APR" or "ICL"
                                  or "ENR" or "TOF")
            Touchdown(r, p, t);
        else if (touchdown && Status == "LAN")
        {
            // did we fly off again within a few seconds ⇒ bounce
            if (Record.LandingReport is { } lr && now - lr.At < TimeSpan.FromSeconds(15))
            {
                // A bounce is a second contact while still in "LAN" within 15 s of the landing
                // report. A contact 6 s after a touchdown at 12:00:00 raises Bounces to 1.
                Record.LandingReport = lr with { Bounces = lr.Bounces + 1 };
                Log(r, t, "Bounce");
            }
        }
    }

    private void AirborneAgain(FeedResult r, Telemetry t)
    {
        // Takeoff is already set, so Liftoff will not run again. The gate and both timers restart
        // for the new flight segment.
        TaxiIn = false; _gateChecked = false; _since.Remove("level"); _since.Remove("tod");
        SetStatus(r, t, "ICL", $"Airborne again at {Th(Math.Round(t.AltitudeMslFt / 100) * 100)} ft");
    }

    private void BlockOff(FeedResult r, Telemetry t, string text)
    {
        // Block fuel is the reference for FuelUsed in Summary and BuildFile.
        Record.BlockOff = t.CapturedAt; Record.BlockFuel = t.FuelLbs;
        SetStatus(r, t, "PBT", text);
        Log(r, t, _plan.PlannedRampFuelLbs is { } a ? $"Block fuel {Th(t.FuelLbs)} lbs, planned {Th(a)} lbs" : $"Block fuel {Th(t.FuelLbs)} lbs");
        r.Fields["Blocks Off Time"] = Z(t.CapturedAt);
        r.Fields["Block Fuel"] = N(t.FuelLbs);
        if (_plan.PlannedRampFuelLbs is { } b) r.Fields["Planned Block Fuel"] = N(b);
        if (t.TotalWeightLbs is { } w) r.Fields["Ramp Weight"] = N(w);
    }

    private void Liftoff(FeedResult r, Telemetry t)
    {
        // Only the first lift-off is recorded; touch and goes and later departures keep it.
        if (Record.Takeoff != null) return;
        Record.Takeoff = t.CapturedAt; Record.TakeoffFuel = t.FuelLbs;
        // _recent always holds the current sample by now, so att is up to seven samples earlier,
        // on the takeoff run.
        var att = _recent.Count > 0 ? _recent[0] : t;   // attitude/config from the run just before lift-off
        var a = _runways?.Analyze(att.Lat, att.Lon, t.HeadingTrue, null);
        Log(r, t, $"Takeoff{(a != null ? " from " + a.Runway : "")} at {N(t.IasKt)} kt, flaps {_profile.FlapName(t.FlapsIndex ?? 0)}");
        r.Fields["Takeoff Time"] = Z(t.CapturedAt);
        if (a != null) r.Fields["Takeoff Runway"] = a.Runway;
        r.Fields["Takeoff Speed"] = N(t.IasKt);
        r.Fields["Takeoff Pitch"] = N(t.PitchDeg, 1);
        r.Fields["Takeoff Flaps"] = _profile.FlapName(t.FlapsIndex ?? 0);
        r.Fields["Takeoff Fuel"] = N(t.FuelLbs);
        if (att.Autobrake != null) r.Fields["Takeoff Autobrake"] = att.Autobrake;
        if (att.SpoilersArmed is { } sa) r.Fields["Takeoff Spoilers Armed"] = sa ? "Yes" : "No";
        if (att.TransponderMode is { } tr)
            r.Fields["Takeoff Transponder"] = tr + (att.TcasMode is { } tc ? ", TCAS " + tc : "");
        if (att.Autothrust is { } at) r.Fields["Takeoff Autothrust"] = at ? "On" : "Off";
        if (t.TotalWeightLbs is { } w) r.Fields["Takeoff Weight"] = N(w);
        // Status becomes "TOF" even when lift-off came straight from "TXI".
        if (Status != "ICL") SetStatus(r, t, "TOF");
    }

    private void Touchdown(FeedResult r, Telemetry p, Telemetry t)
    {
        // Prefer the Simulation Variable (it's the actual impact rate); fall back
        // to the pre-touch VS reading
        double rate = t.TouchdownVsFpm is { } tv && tv < -1 ? tv : Math.Min(p.VsFpm, 0);
        // Peak G over the last 8 samples, including the touchdown sample.
        double g = _recent.Select(x => x.GForce).DefaultIfEmpty(1).Max();
        // Flaps are taken from the touchdown sample, then the previous one, then 0.
        string flaps = _profile.FlapName(t.FlapsIndex ?? p.FlapsIndex ?? 0);
        var a = _runways?.Analyze(t.Lat, t.Lon, t.HeadingTrue, _approach);
        _landingRunway = a?.End;
        Record.Landing = t.CapturedAt; Record.LandingFuel = t.FuelLbs;
        Record.LandingReport = new LandingReport(t.CapturedAt, Math.Round(rate), Math.Round(g, 2),
            Math.Round(p.IasKt), Math.Round(p.PitchDeg, 1), flaps, t.Lat, t.Lon, 0,
            a?.Runway, a?.DistanceFt, a?.CenterlineFt, a?.CrossingHeightFt);
        SetStatus(r, t, "LAN", a != null
            ? $"Landed on {a.Runway} at {N(rate)} fpm, {N(g, 2)} G, {Th(a.DistanceFt)} ft past the threshold"
            : $"Landed at {N(rate)} fpm, {N(g, 2)} G");
        r.Fields["Landing Time"] = Z(t.CapturedAt);
        r.Fields["Landing Rate"] = N(rate);
        r.Fields["Landing G-Force"] = N(g, 2);
        r.Fields["Landing Speed"] = N(p.IasKt);
        r.Fields["Landing Pitch"] = N(p.PitchDeg, 1);
        r.Fields["Landing Flaps"] = flaps;
        r.Fields["Landing Fuel"] = N(t.FuelLbs);
        if (p.Autobrake != null) r.Fields["Landing Autobrake"] = p.Autobrake;
        if (p.SpoilersArmed is { } sp) r.Fields["Landing Spoilers Armed"] = sp ? "Yes" : "No";
        // "Autoland" when the autopilot was still engaged on the sample before contact. Otherwise
        // the recorded disconnect height, or "Hand flown" if none.
        if (p.AutopilotMaster is { } ap)
            r.Fields["Autopilot Off"] = ap ? "Autoland"
                : _apOffAglFt is { } ht ? Th(ht) + " ft AGL" : "Hand flown";
        // The field is written only when the aircraft reports the approach-arm state at all.
        if (p.ApproachArmed is { })
            r.Fields["Approach Mode"] = _approachMode ?? "None";
        if (t.TotalWeightLbs is { } w) r.Fields["Landing Weight"] = N(w);
        if (a != null)
        {
            r.Fields["Landing Runway"] = a.Runway;
            r.Fields["Touchdown Distance"] = N(a.DistanceFt) + " ft";
            r.Fields["Centerline Deviation"] = N(Math.Abs(a.CenterlineFt)) + " ft";
            if (a.CrossingHeightFt is { } ch) r.Fields["Threshold Crossing Height"] = N(ch) + " ft";
        }
        // With no limit, the lambda uses 500, so -620 fpm is a hard landing and -480 is not.
        Hit(r, t, _rules.Event("HARD_LANDING", t.CapturedAt, lim => rate < -(lim ?? 500)));
    }

    private void CheckOverrun(FeedResult r, Telemetry t, DateTime now)
    {
        // Checks only on the ground above 30 kt with a known landing runway.
        if (_landingRunway is not { } e || !t.OnGround || t.GroundSpeedKt < 30) return;
        var (along, _) = RunwayDatabase.Relative(e, t.Lat, t.Lon);
        // For a 9,000 ft runway, a hit requires being more than 9,050 ft along it.
        if (along > e.LengthFt + 50) Hit(r, t, _rules.Event("RUNWAY_OVERRUN", now, _ => true));
    }

    private void BlockOn(FeedResult r, Telemetry t)
    {
        Record.BlockOn = t.CapturedAt; Record.BlockOnFuel = t.FuelLbs;
        SetStatus(r, t, "ARR", "On block at " + (Record.DivertedTo ?? _plan.Arrival));
        r.Fields["Blocks On Time"] = Z(t.CapturedAt);
        // Block time truncates, so 95.8 minutes reads "95 min".
        if (Record.BlockOff is { } bo) r.Fields["Block Time"] = $"{(int)(t.CapturedAt - bo).TotalMinutes} min";
    }

    public FeedResult Divert(string icao, Telemetry t)
    {
        var r = new FeedResult();
        // The airport code is upper-cased before it is stored, logged and sent.
        Record.DivertedTo = icao.ToUpperInvariant();
        r.Fields["Diversion Airport"] = Record.DivertedTo;
        Log(r, t, "Diverting to " + Record.DivertedTo);
        // "DV" is never assigned to Status; only the next Summary reports it.
        _pendingStatus = "DV";
        return r;
    }

    private void SamplePosition(FeedResult r, Telemetry t, DateTime now)
    {
        // cruise: infrequently; intense phases: more often
        int min = Status switch
        {
            "BST" or "ARR" => 60,
            "PBT" or "TXI" => 15,
            "TOF" or "LAN" => 5,
            "ICL" or "APR" or "FIN" => 20,
            _ => 60,
        };
        // The heading change is wrapped into -180 to 180. From 355° to 20°: (20 - 355 + 540) % 360
        // - 180 = 25, which is over 20, so it counts as a turn.
        bool turn = !t.OnGround && _lastPositionHeading is { } hp
            && Math.Abs((((t.HeadingTrue - hp + 540) % 360) - 180)) > 20;
        // Turns force a report between intervals; otherwise reports wait out the phase's minimum
        // interval.
        if (_lastPositionAt is { } at && (now - at).TotalSeconds < min && !turn) return;
        // Rounding 359.6° gives 360, and the modulo turns it into 0.
        _lastPositionAt = now; _lastPositionHeading = t.HeadingTrue;
        r.Positions.Add(new PositionDto
        {
            Lat = Math.Round(t.Lat, 5), Lon = Math.Round(t.Lon, 5),
            Status = Status, AltitudeMsl = Math.Round(t.AltitudeMslFt, 2), AltitudeAgl = Math.Round(t.AltitudeAglFt, 2),
            Heading = (int)Math.Round(t.HeadingTrue) % 360, Gs = Math.Round(t.GroundSpeedKt, 2), Ias = Math.Round(t.IasKt, 2),
            Vs = Math.Round(t.VsFpm, 2), Fuel = Math.Round(t.FuelLbs, 2), Transponder = t.Transponder,
            Distance = Math.Round(Record.DistanceNm, 2), SimTime = t.SimTimeUtc, CreatedAt = t.CapturedAt,
        });
    }

    public PirepUpdate Summary(DateTime nowUtc, double? fuelNow)
    {
        // A pending diversion status is sent once and then cleared.
        var status = _pendingStatus ?? Status; _pendingStatus = null;
        var u = new PirepUpdate { Status = status };
        // Before blocks on, flight time runs to nowUtc and truncates to whole minutes.
        if (Record.BlockOff is { } a)
            u.FlightTime = (int)((Record.BlockOn ?? nowUtc) - a).TotalMinutes;
        u.Distance = Math.Round(Record.DistanceNm, 1);
        // FuelUsed is null unless both block fuel and current fuel are known, and it never goes
        // below 0.
        u.FuelUsed = Record.BlockFuel is { } bf && fuelNow is { } fn ? Math.Max(0, Math.Round(bf - fn, 1)) : null;
        u.BlockFuel = Record.BlockFuel != null ? Math.Round(Record.BlockFuel.Value, 1) : null;
        u.BlockOffTime = Record.BlockOff;
        u.LandingRate = Record.LandingReport?.RateFpm;
        u.Score = Record.Score;
        return u;
    }

    /// <summary>Build fields for PHPVMS PIREP fill on arrival.</summary>
    public FileRequest BuildFile(string? notes)
    {
        // These fall back to the takeoff and landing times, then to the current UTC clock. Minutes
        // are rounded here, while Summary truncates.
        var blockOff = Record.BlockOff ?? Record.Takeoff ?? DateTime.UtcNow;
        var blockOn = Record.BlockOn ?? Record.Landing ?? DateTime.UtcNow;
        int minutes = (int)Math.Round((blockOn - blockOff).TotalMinutes);
        double fuel = Record.BlockFuel is { } bf && Record.BlockOnFuel is { } bo ? Math.Max(0, Math.Round(bf - bo, 1)) : 0;
        return new FileRequest
        {
            Distance = Math.Round(Record.DistanceNm, 1),
            FlightTime = minutes,
            FuelUsed = fuel,
            LandingRate = Record.LandingReport?.RateFpm,
            Score = Record.Score,
            Level = Record.MaxAltFt > 0 ? Math.Round(Record.MaxAltFt / 100) * 100 : null,
            BlockOffTime = Record.BlockOff, BlockOnTime = Record.BlockOn,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        };
    }

    /// <summary>
    /// Only status, taxi-in, the airborne flag and Record are captured. Timers, the previous
    /// sample, buffers, the gate flag and the landing runway start empty after Restore.
    /// </summary>
    public EngineSnapshot Snapshot() => new(Status, TaxiIn, _airborneSeen, Record);
    public void Restore(EngineSnapshot s)
    {
        Status = s.Status; TaxiIn = s.TaxiIn; _airborneSeen = s.AirborneSeen; Record = s.Record;
        // The rule engine takes the saved hits, and Record.Hits becomes a fresh list of the rule
        // engine's hits.
        _rules.Restore(s.Record.Hits);
        Record.Hits = _rules.Hits.ToList();
    }

    /// <summary>
    /// Actual on-block time as minutes relative to the scheduled STA. Always
    /// returns whole minutes, so it drops in cleanly with "min" after it.
    /// 0–5 min late reads as "On time".
    /// </summary>
    public static (string Text, int Minutes)? OnTime(DateTime arrivalUtc, DateTime? schedIn)
    {
        // No scheduled time means no result.
        if (schedIn == null) return null;
        // Minutes are rounded, so 3.4 minutes late gives 3, "On time", and 5.6 gives 6, "Late 6
        // min".
        int m = (int)Math.Round((arrivalUtc - schedIn.Value).TotalMinutes);
        // Early arrivals show the positive count, so -2 gives "Early 2 min" while Minutes stays
        // -2.
        string s = m < 0 ? $"Early {-m} min" : m <= 5 ? "On time" : $"Late {m} min";
        return (s, m);
    }
}
