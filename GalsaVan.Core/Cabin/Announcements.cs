/*
 * Turns a time-ordered stream of flight-state snapshots into timed cabin announcement requests.
 * CabinTracker.Update is called once per snapshot and hands it to the method for the current
 * Phase. That method may advance Phase and Sub and append CabinAction entries, each pairing a
 * delay with an announcement type. Announcements that should play once are keyed in a fired set.
 * Held measures how long a condition has stayed true across calls. The previous snapshot is kept
 * to spot door, light and seatbelt changes.
 */
namespace GalsaVan.Core.Cabin;

public sealed record CabinSnapshot
{
    public required double T { get; init; }
    public required bool OnGround { get; init; }
    public required double AltFt { get; init; }
    public required double AglFt { get; init; }
    public required double GsKt { get; init; }
    public required double VsFpm { get; init; }
    public required bool ParkingBrake { get; init; }
    public required int EnginesRunning { get; init; }
    /// <summary>
    /// Null means no door reading. Boarding then falls back to engine or motion cues, and deplaning
    /// falls back to a timeout.
    /// </summary>
    public bool? DoorOpen { get; init; }
    public bool GearDown { get; init; } = true;
    public bool LandingLights { get; init; }
    public bool Strobes { get; init; }
    public double G { get; init; } = 1.0;
    public bool? Seatbelt { get; init; }
}

public sealed class CabinSettings
{
    public bool LongHaul { get; set; }
    public bool International { get; set; }
    /// <summary>
    /// Minutes of planned flight. On long-haul flights PreArrival fires 120 minutes before this is
    /// reached, measured from takeoff.
    /// </summary>
    public double? FlightTimeMin { get; set; }
    public double BoardingWelcomeDelay { get; set; } = 20;
    public double CruiseVsBand { get; set; } = 300;
    public double CruiseHoldS { get; set; } = 60;
    /// <summary>
    /// Vertical speed in feet per minute; descent is recognised only below this negative value.
    /// </summary>
    public double TodVs { get; set; } = -500;
    public double TodHoldS { get; set; } = 40;
    public double ServiceAfterCruiseS { get; set; } = 120;
    public double RestAfterMealMin { get; set; } = 45;
    public double TurbulenceG { get; set; } = 0.3;
    public double TurbulenceCooldownS { get; set; } = 600;
    public double SecureAfterTodS { get; set; } = 150;
}

public readonly record struct CabinAction(double Delay, string Type);

public sealed class CabinTracker
{
    public CabinSettings Settings { get; }
    public string Phase { get; private set; } = "PreFlight";
    public string Sub { get; private set; } = "boarding";
    public MusicCommand Music { get; private set; }
    public IReadOnlyCollection<string> Fired => _fired;

    private readonly HashSet<string> _fired = new();
    private readonly Dictionary<string, double> _since = new();
    private double? _t0;
    private CabinSnapshot? _prev;
    private double _depElev;
    private double? _takeoffT, _mealT, _todT;
    /// <summary>
    /// Starts far in the past, so the first turbulence event is never blocked by the cooldown.
    /// </summary>
    private double _lastTurb = -1e9;
    private bool _wasAirborne, _doorSeenOpen;

    public CabinTracker(CabinSettings? settings = null) { Settings = settings ?? new(); }

    /// <summary>
    /// Returns false and appends nothing if the key has already fired, so a group of actions is
    /// emitted whole or not at all.
    /// </summary>
    private bool Once(string key, List<CabinAction> output, params CabinAction[] items)
    {
        if (!_fired.Add(key)) return false;
        output.AddRange(items);
        return true;
    }

    /// <summary>
    /// The timer restarts whenever the condition is false. With secs = 60 and the condition true
    /// from T=100, this returns true from T=160 onward.
    /// </summary>
    private bool Held(string name, bool cond, double now, double secs)
    {
        if (!cond) { _since.Remove(name); return false; }
        if (!_since.TryGetValue(name, out var t0)) _since[name] = t0 = now;
        return now - t0 >= secs;
    }

    public List<CabinAction> Update(CabinSnapshot x)
    {
        var actions = new List<CabinAction>();
        Music = MusicCommand.None;

        // The first snapshot fixes the departure elevation as AltFt minus AglFt. When tracking
        // starts airborne, all pre-flight keys are marked fired and tracking begins in Cruise.
        // _takeoffT stays null, so PreArrival cannot fire.
        if (_t0 is null)
        {
            _t0 = x.T;
            _depElev = x.AltFt - x.AglFt;
            if (!x.OnGround)
            {
                Phase = "Cruise"; Sub = "cruise"; _wasAirborne = true;
                foreach (var k in new[] { "board", "welcome", "doors_closed", "taxi", "lineup", "after_takeoff" })
                    _fired.Add(k);
            }
        }
        var prev = _prev;
        // Latched for the rest of the flight, so door-edge logic only trusts door data once an
        // open door has been seen.
        if (x.DoorOpen == true) _doorSeenOpen = true;

        switch (Phase)
        {
            case "PreFlight": PreFlight(x, prev, actions); break;
            case "Takeoff":
            case "Climb": Climb(x, actions); break;
            case "Cruise": Cruise(x, actions); break;
            case "Descent":
            case "Approach": Descent(x, actions); break;
            case "Done": Done(x, prev, actions); break;
        }
        // Runs after the phase handler, so touchdown is only noticed once the aircraft has been
        // airborne. PreFlight is excluded.
        if (_wasAirborne && x.OnGround && Phase is "Takeoff" or "Climb" or "Cruise" or "Descent" or "Approach")
        {
            Phase = "Done"; Sub = "rollout";
        }

        _prev = x;
        return actions;
    }

    private void PreFlight(CabinSnapshot x, CabinSnapshot? p, List<CabinAction> output)
    {
        bool enginesOff = x.EnginesRunning == 0;
        if (Sub == "boarding")
        {
            // Boarding starts only on the ground with all engines stopped. It emits no action; it
            // starts music and the welcome timer.
            if (!_fired.Contains("board") && x.OnGround && enginesOff)
            {
                _fired.Add("board"); Music = MusicCommand.Start;
                _since["welcome"] = x.T;
            }
            // With the default 20 s delay, boarding at T=10 gives BoardingWelcome on the first
            // snapshot at or after T=30.
            if (_fired.Contains("board") && !_fired.Contains("welcome") && x.T - _since.GetValueOrDefault("welcome", x.T) >= Settings.BoardingWelcomeDelay)
                Once("welcome", output, new CabinAction(0, "BoardingWelcome"));

            // Doors count as closed on an open-to-closed change, or, when door data is absent or
            // never showed open, once engines run or ground speed passes 1 kt.
            bool doorEdge = p is not null && _doorSeenOpen && p.DoorOpen == true && x.DoorOpen == false;
            bool doorGone = x.DoorOpen is null || !_doorSeenOpen;
            bool moving = x.GsKt > 1.0;
            if (doorEdge || (doorGone && (x.EnginesRunning > 0 || moving)))
            {
                Music = MusicCommand.Stop;
                // Marked fired so a still-pending welcome is skipped once doors close.
                _fired.Add("welcome");
                Once("doors_closed", output,
                    new CabinAction(0, "BoardingComplete"),
                    new CabinAction(8, "CaptainWelcome"),
                    new CabinAction(40, "ArmDoors"));
                Sub = "doors_closed";
            }
        }
        if (Sub == "doors_closed" && x.GsKt > 3 && x.EnginesRunning > 0)
        {
            Once("taxi", output,
                new CabinAction(2, "PreSafetyBriefing"),
                new CabinAction(12, "SafetyBriefing"),
                new CabinAction(150, "CabinSecured"),
                new CabinAction(165, "CabinDim"));
            Sub = "taxi";
        }
        if (Sub == "taxi")
        {
            // Triggers only when landing lights or strobes switch on relative to the previous
            // snapshot, or when ground speed passes 40 kt.
            bool lightsOn = (x.LandingLights || x.Strobes) && (p is null || (!p.LandingLights && !p.Strobes));
            bool accel = x.GsKt > 40;
            if (lightsOn || accel)
            {
                Once("lineup", output, new CabinAction(0, "CrewTakeSeats"));
                Sub = "lineup";
            }
        }
        // Checked from any boarding sub-state. Earlier keys are marked fired, so steps that were
        // skipped never play later.
        if (!x.OnGround && x.AglFt > 50)
        {
            Phase = "Takeoff"; Sub = "takeoff"; _wasAirborne = true;
            _takeoffT = x.T;
            foreach (var k in new[] { "board", "welcome", "doors_closed", "taxi", "lineup" })
                _fired.Add(k);
        }
    }

    private void Climb(CabinSnapshot x, List<CabinAction> output)
    {
        if (Phase == "Takeoff" && x.AglFt > 1500) Phase = "Climb";
        // Needs 10000 ft above either the departure elevation or sea level, while still climbing.
        if ((x.AltFt - _depElev > 10000 || x.AltFt > 10000) && x.VsFpm > 0)
            Once("after_takeoff", output, new CabinAction(0, "AfterTakeoff"));

        // Cruise is declared after vertical speed stays within the band above 4000 ft AGL for
        // CruiseHoldS seconds. AfterTakeoff is then suppressed if it has not yet played.
        bool level = Math.Abs(x.VsFpm) < Settings.CruiseVsBand && x.AglFt > 4000;
        if (Held("level", level, x.T, Settings.CruiseHoldS))
        {
            _fired.Add("after_takeoff");
            Phase = "Cruise"; Sub = "cruise";
            string svc = Settings.LongHaul ? "MealService" : "CabinService";
            Once("cruise", output,
                new CabinAction(0, "CaptainCruise"),
                new CabinAction(Settings.ServiceAfterCruiseS, svc));
            // Records when the meal service should begin; the rest announcement is timed from
            // this.
            if (Settings.LongHaul) _mealT = x.T + Settings.ServiceAfterCruiseS;
        }

        if (x.Seatbelt == false && _prev is not null && _prev.Seatbelt == true)
            Once("belt_off", output, new CabinAction(0, "SeatbeltSignOff"));

        // Descent detection runs during climb only above 3000 ft AGL, so Climb can go straight to
        // Descent.
        if (x.AglFt > 3000) CheckTod(x, output);
    }

    private void Cruise(CabinSnapshot x, List<CabinAction> output)
    {
        var p = _prev;
        // With the meal at T=1000 and the 45-minute default, CabinRest fires once T passes 3700.
        if (Settings.LongHaul && _mealT.HasValue && _mealT.Value != 0 && x.T - _mealT.Value > Settings.RestAfterMealMin * 60)
            Once("rest", output, new CabinAction(0, "CabinRest"));

        // For FlightTimeMin = 300, PreArrival fires after (300 - 120) * 60 = 10800 s since
        // takeoff.
        if (Settings.LongHaul && Settings.FlightTimeMin.HasValue && Settings.FlightTimeMin.Value != 0 && _takeoffT.HasValue)
            if (x.T - _takeoffT.Value > (Settings.FlightTimeMin.Value - 120) * 60)
                Once("prearrival", output, new CabinAction(0, "PreArrival"));

        // Not keyed with Once, so every off-to-on change of the seatbelt sign announces again.
        if (x.Seatbelt == true && p is not null && p.Seatbelt == false)
            output.Add(new(0, "FastenSeatbelt"));

        // With defaults, G above 1.3 or below 0.7 triggers, at most once per 600 s.
        if (Math.Abs(x.G - 1.0) > Settings.TurbulenceG && x.T - _lastTurb > Settings.TurbulenceCooldownS)
        {
            _lastTurb = x.T;
            output.Add(new(0, "Turbulence"));
        }

        CheckTod(x, output);
    }

    private void CheckTod(CabinSnapshot x, List<CabinAction> output)
    {
        // With defaults, vertical speed must stay below -500 fpm for 40 s.
        if (Held("tod", x.VsFpm < Settings.TodVs, x.T, Settings.TodHoldS))
        {
            Phase = "Descent"; Sub = "descent"; _todT = x.T;
            var items = new List<CabinAction> { new(0, "CaptainDescent"), new(35, "DescentStarted") };
            if (Settings.International) items.Add(new(120, "ArrivalInternational"));
            Once("tod", output, items.ToArray());
        }
    }

    private void Descent(CabinSnapshot x, List<CabinAction> output)
    {
        // Approach needs to be below 10000 ft AGL, descending, and more than SecureAfterTodS
        // seconds past top of descent.
        if (x.AglFt < 10000 && x.VsFpm < 0 && (_todT is null || x.T - _todT.Value > Settings.SecureAfterTodS))
        {
            Phase = "Approach";
            Once("secure_landing", output, new CabinAction(0, "CabinSecured"));
        }
        if (Phase == "Approach" && x.GearDown && x.AglFt < 5000)
            Once("seats_landing", output, new CabinAction(0, "CrewTakeSeats"));

        if (x.VsFpm > 1500 && x.AglFt > 3000) _since.Remove("level");
    }

    private void Done(CabinSnapshot x, CabinSnapshot? p, List<CabinAction> output)
    {
        // Rollout ends below 30 kt.
        if (Sub == "rollout" && x.GsKt < 30)
        {
            Once("after_landing", output, new CabinAction(3, "AfterLanding"));
            Sub = "taxi_in";
        }
        // Parking needs the aircraft stopped, the parking brake set and every engine off. The
        // parked time feeds the door timeout below.
        if (Sub == "taxi_in" && x.GsKt < 1 && x.ParkingBrake && x.EnginesRunning == 0)
        {
            Once("disarm", output, new CabinAction(5, "DisarmDoors"));
            Sub = "parked"; _since["parked"] = x.T;
        }
        if (Sub == "parked")
        {
            bool doorEdge = x.DoorOpen == true && p is not null && p.DoorOpen == false;
            // Without door data, deplaning is assumed 45 s after parking.
            bool doorGone = x.DoorOpen is null && x.T - _since.GetValueOrDefault("parked", x.T) > 45;
            if (doorEdge || doorGone)
            {
                Once("deplane", output, new CabinAction(2, "DeboardingStarted"));
                Sub = "deplaning";
            }
        }
    }
}
