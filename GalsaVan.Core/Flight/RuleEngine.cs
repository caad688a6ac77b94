/*
 * Scores flight telemetry against the enabled rules. Each violation becomes a timed hit that
 * lowers a score starting at 100. Evaluate runs once per telemetry sample and checks every
 * continuous rule's condition. Event handles one-off occurrences whose threshold the caller checks
 * through a callback. Both paths share per-rule state (violation start, last hit, hit count) and
 * one hit log. Restore rebuilds that state from an earlier log so repeatability and cooldowns
 * carry over.
 */
using GalsaVan.Core.Sim;

namespace GalsaVan.Core.Flight;

/// <summary>
/// Parameter, when set, replaces a rule's built-in threshold. DelayS is how long a continuous
/// violation must last, CooldownS the minimum gap between hits, and Points the deduction per hit.
/// </summary>
public sealed record RuleConfig(string Id, string Name, double? Parameter, bool Repeatable, double DelayS, double CooldownS, int Points, bool Enabled);

public sealed record RuleHit(string Id, string Name, int Points, DateTime At);

/// <summary>
/// Status is matched against "PBT" and "TXI" for ground-movement rules. OnRunway only exempts the
/// taxi landing-light rule.
/// </summary>
public readonly record struct RuleContext(string Status, bool TaxiIn, bool Airborne, bool OnRunway = false);

/// <summary>Opérationnel temps réel — états continus AFTL Manager, deltas VMC. La phase est fournie en contexte — non re-dérivée.</summary>
public sealed class RuleEngine
{
    /// <summary>TelemetryRuleID AFTL Manager supportés ici. Les autres (sol, avionique non propagée par MobiFlight) sont NON ÉVALUÉS.</summary>
    private static readonly HashSet<string> Continuous = new()
    {
        "BEACON_LIGHTS_ON_ENGINE_RUNNING", "EXCESS_BANK", "EXCESS_GFORCE", "EXCESS_PITCH", "EXCESS_TAXI_SPEED",
        "LAND_LIGHTS_OFF_TAXI", "LAND_LIGHTS_OVER_10K", "LAND_LIGHTS_UNDER_10K", "OVERSPEED_WARNING",
        "SIMRATE_INCREASED", "SLEW_ACTIVATED", "SPEED_UNDER_10K", "STALL_WARNING",
        "STROBES_ON_IN_FLIGHT", "STROBES_ON_TAXI", "THRUST_REVERSERS_INFLIGHT", "THRUST_REVERSERS_SPEED",
    };

    /// <summary>
    /// These ids are never checked by Evaluate and fire only through Event.
    /// </summary>
    private static readonly HashSet<string> Events = new() { "FUEL_REFILLED", "HARD_LANDING", "RUNWAY_OVERRUN", "STABILIZED_APPROACH" };

    private readonly Dictionary<string, RuleConfig> _rules;
    private readonly Dictionary<string, State> _state = new();
    private readonly List<RuleHit> _hits = new();

    public RuleEngine(IEnumerable<RuleConfig> rules)
    {
        // Dropping disabled rules here means every later lookup treats them as absent. Duplicate
        // enabled ids make ToDictionary throw.
        _rules = rules.Where(r => r.Enabled).ToDictionary(r => r.Id);
        Unsupported = _rules.Keys.Where(k => !Continuous.Contains(k) && !Events.Contains(k)).ToList();
    }

    public IReadOnlyList<RuleHit> Hits => _hits;
    public IReadOnlyList<string> Unsupported { get; }
    /// <summary>Score final annoncé dans le rapport : 100 − Σpoints, bande [0;100].</summary>
    public int Score => Math.Max(0, 100 - _hits.Sum(h => h.Points));

    /// <summary>
    /// Returns only the hits raised by this sample, and each one is also appended to Hits.
    /// </summary>
    public IReadOnlyList<RuleHit> Evaluate(Telemetry t, RuleContext ctx)
    {
        var hits = new List<RuleHit>();
        foreach (var id in Continuous)
        {
            if (!_rules.TryGetValue(id, out var r)) continue;
            var violating = Violating(id, r.Parameter, t, ctx);
            if (Tick(r, violating, t.CapturedAt) is { } h) hits.Add(h);
        }
        return hits;
    }

    /// <summary>Réémission en reprise d'un vol reconnecté : la log est l'historique du vol, elle ne repart pas de zéro.</summary>
    public void Restore(IEnumerable<RuleHit> hits)
    {
        foreach (var h in hits)
        {
            _hits.Add(h);
            // With rebuilt state, a non-repeatable rule that was already hit stays silent, and
            // cooldowns count from the restored time. Since is not set, so any persistence delay
            // starts over.
            var s = StateOf(h.Id);
            s.Hits++;
            s.LastHit = h.At;
        }
    }

    /// <summary>Événements ponctuels : recalcul du seuil par l'appelant, évaluation du droit par ici.</summary>
    public RuleHit? Event(string id, DateTime at, Func<double?, bool> violates)
    {
        // An unknown or disabled id, or a callback reporting no violation, returns null without
        // creating state.
        if (!_rules.TryGetValue(id, out var r) || !violates(r.Parameter)) return null;
        var s = StateOf(id);
        if (!r.Repeatable && s.Hits > 0) return null;
        // Unlike Tick, there is no persistence delay and no 1-second floor here.
        if (s.LastHit is { } last && (at - last).TotalSeconds < r.CooldownS) return null;
        return Hit(r, s, at);
    }

    /// <summary>
    /// Returns null both for a disabled rule and for an enabled rule without a parameter.
    /// </summary>
    public double? Parameter(string id) => _rules.TryGetValue(id, out var r) ? r.Parameter : null;
    public bool IsEnabled(string id) => _rules.ContainsKey(id);

    /// <summary>Condition de violation — transcription factuelle des règles AFTL Manager, aucune valeur inventée.</summary>
    private static bool Violating(string id, double? p, Telemetry t, RuleContext c)
    {
        var engineRunning = t.EnginesRunning.Any(e => e);
        var pbtTxi = t.OnGround && c.Status is "PBT" or "TXI";
        // Being in flight needs the context flag and telemetry to agree, plus more than 50 ft AGL.
        var inFlight = c.Airborne && !t.OnGround && t.AltitudeAglFt > 50;
        // The nullable comparisons (== true / == false) mean an unknown light or warning state
        // never counts as a violation. With the default 10000, landing lights on fire only above
        // 10500 ft and lights off only below 9500 ft, so neither rule fires between those heights.
        // SIMRATE_INCREASED with no parameter fires at 2 but not at 1.005.
        return id switch
        {
            "BEACON_LIGHTS_ON_ENGINE_RUNNING" => engineRunning && t.LightBeacon == false,
            "EXCESS_BANK" => inFlight && Math.Abs(t.BankDeg) > (p ?? 30),
            "EXCESS_GFORCE" => inFlight && t.GForce > (p ?? 2.0),
            "EXCESS_PITCH" => inFlight && Math.Abs(t.PitchDeg) > (p ?? 30),
            "EXCESS_TAXI_SPEED" => pbtTxi && t.GroundSpeedKt > (p ?? 30),
            "LAND_LIGHTS_OFF_TAXI" => pbtTxi && !c.OnRunway && t.GroundSpeedKt > 1 && t.LightLanding == true,
            "LAND_LIGHTS_OVER_10K" => inFlight && t.AltitudeMslFt > (p ?? 10000) + 500 && t.LightLanding == true,
            "LAND_LIGHTS_UNDER_10K" => inFlight && t.AltitudeMslFt < (p ?? 10000) - 500 && t.LightLanding == false,
            "OVERSPEED_WARNING" => t.OverspeedWarning == true,
            "SIMRATE_INCREASED" => t.SimRate > (p ?? 1) + 0.01,
            "SLEW_ACTIVATED" => t.Slew,
            "SPEED_UNDER_10K" => inFlight && t.AltitudeMslFt < 10000 && t.IasKt > 260,
            "STALL_WARNING" => inFlight && t.StallWarning == true,
            "STROBES_ON_IN_FLIGHT" => inFlight && t.LightStrobe == false,
            "STROBES_ON_TAXI" => pbtTxi && t.GroundSpeedKt > 1 && t.LightStrobe == true,
            "THRUST_REVERSERS_INFLIGHT" => inFlight && t.ReverserDeployed == true,
            "THRUST_REVERSERS_SPEED" => t.OnGround && t.ReverserDeployed == true && t.GroundSpeedKt < (p ?? 60),
            _ => false,
        };
    }

    /// <summary>Cycle commun : violation + délai de persistance + répétabilité + cooldown.</summary>
    private RuleHit? Tick(RuleConfig r, bool violating, DateTime now)
    {
        var s = StateOf(r.Id);
        // Any non-violating sample resets the persistence clock, so the delay needs an unbroken
        // run of violating samples.
        if (!violating) { s.Since = null; return null; }
        s.Since ??= now;
        // With DelayS 5 and the first violation at 10:00:00, samples before 10:00:05 return null,
        // and the first sample at or after it can hit.
        if ((now - s.Since.Value).TotalSeconds < r.DelayS) return null;
        if (!r.Repeatable && s.Hits > 0) return null;
        // Plancher anti-spam intégré — 1 s.
        if (s.LastHit is { } last && (now - last).TotalSeconds < Math.Max(r.CooldownS, 1)) return null;
        return Hit(r, s, now);
    }

    private RuleHit Hit(RuleConfig r, State s, DateTime at)
    {
        s.Hits++;
        s.LastHit = at;
        var h = new RuleHit(r.Id, r.Name, r.Points, at);
        _hits.Add(h);
        return h;
    }

    /// <summary>
    /// State is created on first use, so ids seen only through Restore or Event also get an entry.
    /// </summary>
    private State StateOf(string id) => _state.TryGetValue(id, out var s) ? s : _state[id] = new State();

    /// <summary>
    /// Since marks the start of the current unbroken continuous violation. LastHit and Hits drive
    /// cooldown and repeatability for both paths.
    /// </summary>
    private sealed class State
    {
        public DateTime? Since;
        public DateTime? LastHit;
        public int Hits;
    }
}
