using System.Net.Http;
using System.Text.Json;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Queue;
using GalsaVan.Core.Sim;

namespace GalsaVan.Core.Flight;

/// <summary>
/// One flight: the engine, the uplink and a durable queue in the database.
/// It prefiles itself and can carry on from saved state after a restart.
/// </summary>
public sealed class FlightSession : IAsyncDisposable
{
    /// <summary>How much ACARS chatter to remember and save.</summary>
    private const int KeepLogs = 300;

    private readonly PhpvmsClient _api;
    private readonly Outbox _box;
    private readonly Action<string> _log;
    private readonly TelemetryFilter _filter = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _uplinkTask;
    private Telemetry? _last;
    private DateTime _lastSnapshot;
    private PrefileRequest? _prefile;
    private readonly List<LogDto> _logs = new();
    private bool _ended;

    public FlightSession(PhpvmsClient api, Outbox box, FlightPlan plan,
        IEnumerable<RuleConfig>? rules = null, RunwayDatabase? runways = null, Action<string>? log = null, FlightEngineSettings? settings = null)
    {
        _api = api; _box = box; Plan = plan; _log = log ?? (_ => { });
        Engine = new FlightEngine(plan, rules, runways, settings);
    }

    public FlightPlan Plan { get; }
    public FlightEngine Engine { get; }
    public string? PirepId { get; private set; }
    public Uplink? Uplink { get; private set; }

    /// <summary>The newest telemetry the session has accepted, if any.</summary>
    public Telemetry? LastTelemetry => _last;
    public bool Filed { get; private set; }
    public event Action<LogDto>? Logged;
    public event Action<string>? StatusChanged;
    /// <summary>The ACARS chatter so far, oldest first; it is saved with the flight state.</summary>
    public IReadOnlyList<LogDto> Logs { get { lock (_logs) return _logs.ToList(); } }

    /// <summary>Prefile the flight and start the uplink. Throws if the server says no.</summary>
    public async Task StartAsync(PrefileRequest prefile, UplinkOptions? options = null, CancellationToken ct = default)
    {
        var info = await _api.PrefileAsync(prefile, ct);
        PirepId = info.Id;
        _prefile = prefile;
        // State is saved once the pirep id is known and before the uplink starts, so a crash right
        // after prefiling can still be resumed.
        SaveState();
        Uplink = new Uplink(_api, _box, info.Id, options, log: _log);
        _uplinkTask = Uplink.RunAsync(_cts.Token);
        _log($"flight: prefiled {info.Id} ({Plan.FlightNumber} {Plan.Departure}-{Plan.Arrival})");
        await PostRouteAsync(ct);
    }

    /// <summary>Carry on from a flight whose state is in the database after a restart: the saved engine state, the same pirep, the queue.</summary>
    /// <param name="logs">The ACARS chatter so far, if the database has it.</param>
    /// <param name="prefile">The saved prefile request, kept so later saves still carry it.</param>
    public async Task ResumeAsync(string pirepId, EngineSnapshot snapshot, UplinkOptions? options = null, CancellationToken ct = default, IEnumerable<LogDto>? logs = null, PrefileRequest? prefile = null)
    {
        var info = await _api.GetPirepAsync(pirepId, ct);
        // Only a pirep still in progress can be resumed; any other state clears the local saved
        // flight before throwing, so the same flight is not offered again.
        if (info.State != PirepState.InProgress)
        {
            // Already filed, accepted or cancelled while the app was away.
            _box.SaveFlight(pirepId, "{}", false);
            throw new PhpvmsApiException(ApiErrorKind.FlightGone,
                "That flight is no longer in progress on the Skyhaven website.");
        }

        PirepId = pirepId;
        _prefile = prefile;
        Engine.Restore(snapshot);
        if (logs is not null)
            lock (_logs)
                _logs.AddRange(logs.TakeLast(KeepLogs));
        Uplink = new Uplink(_api, _box, pirepId, options, log: _log);
        _uplinkTask = Uplink.RunAsync(_cts.Token);
        _log($"flight: resumed {pirepId} at {snapshot.Status}");
        await PostRouteAsync(ct);
    }

    /// <summary>The flight plan's named waypoints, numbered in order. Airports and coordinate-only fixes are left out.</summary>
    public static IReadOnlyList<RoutePointDto> RoutePoints(FlightPlan plan)
        => plan.Fixes.Where(f => f.IsWaypoint && f.Ident.Length > 0)
            .Select((f, i) => new RoutePointDto
            {
                Name = f.Ident, Order = i + 1,
                Lat = Math.Round(f.Lat, 5), Lon = Math.Round(f.Lon, 5)
            }).ToList();

    /// <summary>Push the waypoints after prefiling. One round trip, best effort: a failure never takes the prefile down.</summary>
    private async Task PostRouteAsync(CancellationToken ct)
    {
        var route = RoutePoints(Plan);
        if (route.Count == 0 || PirepId is null) return;
        try
        {
            await _api.PostRouteAsync(PirepId, route, ct);
            _log($"flight: route posted ({route.Count} waypoints)");
        }
        catch (Exception ex) when (ex is PhpvmsApiException or HttpRequestException or TaskCanceledException)
        {
            _log($"flight: route not posted: {ex.Message}");
        }
    }

    /// <summary>The local state saved with the flight: the plan, the prefile, the engine's snapshot and the ACARS chatter so far.</summary>
    public sealed record Saved(FlightPlan Plan, PrefileRequest? Prefile, EngineSnapshot Engine, List<LogDto>? Logs = null);

    public static Saved? LoadSaved(string json)
    {
        // Any deserialization error gives null, so unreadable saved state is treated as having
        // nothing to resume.
        try { return JsonSerializer.Deserialize<Saved>(json, PhpvmsJson.Options); }
        catch { return null; }
    }

    private void SaveState()
    {
        // Nothing is saved before prefiling, since there is no pirep id to key it by, and nothing
        // is saved after filing or cancelling, which would bring back a cleared entry.
        if (PirepId is null || _ended) return;
        List<LogDto> logs;
        lock (_logs) logs = _logs.ToList();
        _box.SaveFlight(PirepId, JsonSerializer.Serialize(new Saved(Plan, _prefile, Engine.Snapshot(), logs), PhpvmsJson.Options), true);
        _lastSnapshot = DateTime.UtcNow;
    }

    /// <summary>Feed a telemetry frame to the engine and queue what comes out. Ignored before the start and once filed.</summary>
    public void OnTelemetry(Telemetry t)
    {
        // Frames arriving before StartAsync or ResumeAsync has built the uplink, or after filing
        // or cancelling, are dropped and never reach the engine.
        if (Uplink is null || Filed || _ended) return;
        if (!_filter.Check(t).ok) return;   // stale replay or teleport: keep the last good state
        _last = t;
        var result = Engine.Feed(t);
        Queue(result);
        Uplink.SetSummary(Engine.Summary(t.CapturedAt, t.FuelLbs));
        // A snapshot is saved on every status change and otherwise at most about every 15 seconds,
        // so after a crash the resumed flight loses at most that much engine progress.
        if (result.NewStatus is not null || (DateTime.UtcNow - _lastSnapshot).TotalSeconds > 15)
            SaveState();   // the state rides along with the flight
    }

    /// <summary>The pilot said "we're diverting to …": the divert rule takes over. Queue the lines and update the summary.</summary>
    public void Divert(string icao)
    {
        // Diverting needs at least one accepted frame, because the engine works from the last
        // position and the summary uses its time and fuel.
        if (_last is null || Uplink is null) return;
        var result = Engine.Divert(icao, _last);
        Queue(result);
        Uplink.SetSummary(Engine.Summary(_last.CapturedAt, _last.FuelLbs));
    }

    private void Queue(FeedResult r)
    {
        foreach (var p in r.Positions) Uplink!.QueuePosition(p);
        foreach (var l in r.Logs)
        {
            Uplink!.QueueLog(l);
            // The chatter is capped at KeepLogs: once the 301st line goes in, the oldest is
            // removed, so the list and the saved state never hold more than 300 lines.
            lock (_logs) { _logs.Add(l); if (_logs.Count > KeepLogs) _logs.RemoveAt(0); }
            Logged?.Invoke(l);
        }
        if (r.Fields.Count > 0) Uplink!.QueueFields(r.Fields);
        if (r.NewStatus is not null) StatusChanged?.Invoke(r.NewStatus);
    }

    /// <summary>Post the pilot's PIREP. Waits for the queued reports to go out first.</summary>
    public async Task<PirepInfo> FileAsync(string? notes, CancellationToken ct = default)
    {
        if (Uplink is null || PirepId is null) throw new InvalidOperationException("Flight not started");
        // The queued positions and logs must reach the server before the PIREP is filed; if the
        // flush does not finish within 10 seconds, nothing is filed and the pilot can retry.
        if (!await Uplink.FlushAsync(ct, timeoutSeconds: 10))
            throw new PhpvmsApiException(ApiErrorKind.Transient,
                "Couldn't send the last reports. Check your connection and try again.");
        var info = await _api.FileAsync(PirepId, Engine.BuildFile(notes), ct);
        // Filed and _ended are set only after the server accepts the file, so a failed file leaves
        // the session running and still saving its state.
        Filed = true;
        _ended = true;
        // The saved state is overwritten with "{}" and the flag cleared, so a restart does not
        // offer to resume a filed flight.
        _box.SaveFlight(PirepId, "{}", false);   // nothing left to carry on from
        _cts.Cancel();
        _log($"flight: filed {PirepId}");
        return info;
    }

    /// <summary>The pilot threw the flight away on the server: cancel it and forget the local copy.</summary>
    public async Task CancelAsync(CancellationToken ct = default)
    {
        if (PirepId is null) return;
        // _ended is set before the server call so that a SaveState from DisposeAsync or a late
        // frame cannot rewrite the state of a cancelled flight.
        _ended = true;
        _cts.Cancel();
        try { await _api.CancelAsync(PirepId, ct); }
        finally
        {
            // The finally block drops the queue and the saved state even when the cancel request
            // fails, so the local copy is forgotten either way.
            _box.Purge(PirepId);
            _box.SaveFlight(PirepId, "{}", false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The state is saved before the uplink is stopped, so a normal shutdown leaves a flight
        // that can be resumed.
        SaveState();
        _cts.Cancel();
        if (_uplinkTask is not null)
            await _uplinkTask.ConfigureAwait(false);
        _cts.Dispose();
    }
}
