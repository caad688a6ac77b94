using System.Runtime.InteropServices;
using GalsaVan.Core.Sim;

namespace GalsaVan.Sim.Msfs;

/// <summary>
/// Talks to Microsoft Flight Simulator through SimConnect: waits for the sim to start, connects,
/// defines the datums, subscribes to the events, listens until the sim closes or goes away, and
/// then waits for it to come back. Never touches a UI thread.
///
/// The native calls live in <see cref="NativeSimConnectApi"/>; everything else is in
/// <see cref="Dispatch"/>, <see cref="DataDefinition"/> and <see cref="MsfsDatums"/>, where it can
/// be tested without a simulator.
/// </summary>
public sealed class MsfsSimSource : ISimSource, IDisposable
{
    /// <summary>
    /// Request id for the "Sim" system-state query. It is used both for the health check and for
    /// the first flying/not-flying reading, so a SimSystemState reply with this id counts as the
    /// sim being alive.
    /// </summary>
    private const uint ReqSimState = 10;
    /// <summary>
    /// Client event ids passed to SubscribeToSystemEvent. They come back as SimEvent.EventId, and
    /// the switch in Session matches on them, so they must stay distinct.
    /// </summary>
    private const uint EvPause = 1;
    private const uint EvSim = 2;
    private const uint EvAircraftLoaded = 3;
    private const uint EvFlightLoaded = 4;
    private const uint EvCrashed = 5;

    private readonly ISimConnectApi _api;
    private readonly MsfsSimOptions _opt;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Set by Stop. It also wakes both the retry wait in Run and the pump wait in Session, so
    /// stopping never has to wait out a full delay.
    /// </summary>
    private readonly ManualResetEventSlim _stopping = new(false);

    private Thread? _thread;
    private string? _lastReason;

    public string Name => "MSFS (SimConnect)";
    public SimConnectionState State { get; private set; }

    public event Action<SimConnectionState, string?>? StateChanged;
    public event Action<Telemetry>? TelemetryReceived;
    public event Action<string>? Diagnostic;
    public event Action<string, IReadOnlyDictionary<string, object>>? RawValues;

    /// <summary>Connection counters.</summary>
    public int Connects { get; private set; }
    public int Disconnects { get; private set; }

    public MsfsSimSource(ISimConnectApi? api = null, MsfsSimOptions? options = null, Func<DateTime>? utcNow = null)
    {
        _api = api ?? new NativeSimConnectApi();
        _opt = options ?? new MsfsSimOptions();
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Start the connection loop. Does nothing if it is already running.</summary>
    public void Start()
    {
        // Start only checks the thread field and does not lock it, so it is meant to be called
        // from one thread.
        if (_thread != null) return;
        _stopping.Reset();
        _thread = new Thread(Run) { IsBackground = true, Name = "SimConnect" };
        _thread.Start();
    }

    /// <summary>Stop the loop and wait for it to finish. Safe to call more than once.</summary>
    public void Stop()
    {
        _stopping.Set();
        // The join is capped at 3 s. If the loop is stuck in a native call, the field is cleared
        // anyway, and a later Start can run a second loop beside the first.
        _thread?.Join(TimeSpan.FromSeconds(3));
        _thread = null;
    }

    public void Dispose() => Stop();

    private void Run()
    {
        int attempt = 0;
        while (!_stopping.IsSet)
        {
            try
            {
                bool connected = Session(attempt);
                // The counter resets only after a real connection. It drives the "log on attempt 0
                // and every 12th" throttling, so a sim that stays closed does not flood the
                // diagnostics.
                attempt = connected ? 0 : attempt + 1;
            }
            catch (DllNotFoundException e)
            {
                SetState(SimConnectionState.Disconnected, "SimConnect.dll is missing next to the program");
                Diag("FATAL: " + e.Message);
                return; // no point retrying; the only fix is an install
            }
            catch (Exception e)
            {
                Diag("sim thread error: " + e.GetType().Name + ": " + e.Message);
                SetState(SimConnectionState.Disconnected, "connection error, retrying");
            }

            // Wait returns true when Stop is called, so the loop ends without sleeping out
            // RetryDelay.
            if (_stopping.Wait(_opt.RetryDelay)) break;
        }
        SetState(SimConnectionState.Disconnected, "stopped");
    }

    /// <summary>One connection attempt from <c>Open</c> to <c>Close</c>. True if it connected.</summary>
    private bool Session(int attempt)
    {
        // Connecting is set only from Disconnected. A reconnect after failed attempts therefore
        // keeps the more specific Connecting reason, and SetState dedupes repeats.
        if (State == SimConnectionState.Disconnected) SetState(SimConnectionState.Connecting, "looking for MSFS");

        using var evt = new AutoResetEvent(false);
        // The event handle is handed to SimConnect so it can signal when packets are queued. The
        // AutoResetEvent must outlive the handle, which the using scope and the finally Close
        // together ensure.
        int hr = _api.Open(out IntPtr h, "GALSAVAN", evt.SafeWaitHandle.DangerousGetHandle());
        if (hr < 0)
        {
            // With attempt 0 or a multiple of 12, for example attempts 0, 12 and 24, only every
            // 12th failure is logged. At a 5 s RetryDelay that is about once a minute.
            if (attempt == 0 || attempt % 12 == 0)
                Diag($"MSFS not available yet (SimConnect_Open 0x{hr:X8}), retrying every {_opt.RetryDelay.TotalSeconds:0} s");
            SetState(SimConnectionState.Connecting, "waiting for MSFS to start");
            return false;
        }

        bool connected = false;
        try
        {
            var core = MsfsDatums.Core();
            var systems = MsfsDatums.Systems();
            // The LVar definition goes third. The data handler recognises it by LVarsId, so
            // MsfsDatums.LVars must keep that id.
            DataDefinition[] defs = _opt.LVars.Count > 0
                ? [core, systems, MsfsDatums.LVars(_opt.LVars)]
                : [core, systems];

            // SimConnect reports exceptions by packet number, so the ones we sent are remembered.
            var packets = new Dictionary<uint, (DataDefinition? Definition, string What)>();
            var broken = new HashSet<DataDefinition>();
            // Keyed by definition id. Each decoder size mismatch is reported once per session even
            // though the data arrives every second.
            var seenTooShort = new HashSet<uint>(); // decoder errors to report once, not per second

            // All clocks start at open time. The open timeout, the first health check and the
            // no-data warning are all measured from the connection attempt.
            DateTime opened = _now(), lastHeard = opened, nextHealthCheck = opened, lastGood = opened;
            bool flying = false, paused = false, noDataWarned = false;
            Dictionary<string, object>? systemsValues = null;
            IReadOnlyDictionary<string, double>? lVars = null;

            string? reason = null;
            while (reason == null)
            {
                // The event handle wakes us when something is waiting; the timeout is there so
                // the health checks still happen when the sim is quiet.
                int which = WaitHandle.WaitAny([evt, _stopping.WaitHandle], _opt.PumpWait);
                // Index 1 is the stopping handle in the array above, so the two must be reordered
                // together.
                if (which == 1) { reason = "stopped"; break; }

                // Drains every queued packet before the health checks, because the auto-reset
                // event signals only once for many packets.
                while (reason == null && _api.GetNextDispatch(h) is { } raw)
                {
                    var now = _now();
                    var msg = Dispatch.Parse(raw);
                    switch (msg)
                    {
                        case SimOpen o:
                            connected = true;
                            Connects++;
                            lastHeard = now;
                            Diag($"connected: {o.AppName} {o.AppVersion}, SimConnect {o.SimConnectVersion}");
                            Setup(h, defs, packets);
                            SetState(SimConnectionState.Connected, "connected to " + o.AppName);
                            break;

                        case SimQuit:
                            reason = "MSFS closed";
                            break;

                        case SimException ex:
                            if (packets.TryGetValue(ex.SendId, out var who))
                            {
                                Diag("MSFS rejected " + who.What + ": " + ex.Name);
                                // Only datum rejections are rebuilt. Event and request rejections
                                // carry no datum name after the colon and are only logged.
                                if (who.Definition is { } d && who.What.StartsWith("datum "))
                                {
                                    // The datum name is everything after the first colon of "datum
                                    // Label:Name", which assumes the label itself has no colon.
                                    d.Reject(who.What[(who.What.IndexOf(':') + 1)..]);
                                    broken.Add(who.Definition);
                                }
                            }
                            else Diag($"MSFS exception {ex.Name} (packet {ex.SendId}, param {ex.Index})");
                            break;

                        case SimObjectData data:
                            // Any data packet resets the stall timer, even one for an unknown or
                            // undecodable definition.
                            lastGood = now;
                            noDataWarned = false;
                            DataDefinition? def = defs.FirstOrDefault(x => x.Id == data.DefineId);
                            if (def == null) break;
                            var (values, tooShort) = def.Decode(data.Payload);
                            if (values == null)
                            {
                                if (seenTooShort.Add(def.Id)) Diag("data size mismatch: " + tooShort);
                                break;
                            }
                            RawValues?.Invoke(def.Label, values);
                            // Systems and LVar values are cached and only forwarded with the next
                            // core packet. Telemetry is raised on core data alone, with whatever
                            // extras arrived last.
                            if (ReferenceEquals(def, systems)) systemsValues = values;
                            else if (def.Id == MsfsDatums.LVarsId)
                                lVars = values.Where(kv => kv.Value is double).ToDictionary(kv => kv.Key, kv => (double)kv.Value);
                            else if (!ReferenceEquals(def, core)) break;
                            else TelemetryReceived?.Invoke(MsfsDatums.ToTelemetry(values, systemsValues, paused, now) with { LVars = lVars });
                            break;

                        case SimEvent ev when ev.EventId == EvPause:
                            paused = ev.Data != 0;
                            Diag(paused ? "sim paused" : "sim unpaused");
                            break;
                        case SimEvent ev when ev.EventId == EvSim:
                            flying = ev.Data != 0;
                            Diag(flying ? "flight running" : "flight stopped (menu/loading)");
                            break;
                        case SimEvent ev when ev.EventId == EvCrashed:
                            Diag("aircraft crashed");
                            break;

                        case SimEventFilename fn:
                            Diag((fn.EventId == EvAircraftLoaded ? "aircraft loaded" : "flight loaded") + ": " + fn.FileName);
                            break;

                        case SimSystemState { RequestId: ReqSimState } ss:
                            lastHeard = now;
                            flying = ss.Integer == 1;
                            break;
                    }
                }
                if (reason != null) break;

                var t = _now();
                // Before SimOpen arrives nothing has been set up, so the only check is the open
                // timeout.
                if (!connected)
                {
                    if (t - opened > _opt.OpenTimeout)
                        reason = "MSFS didn't answer the connection";
                    continue;
                }

                // Datums the sim rejected: delete and re-add the rest (SimConnect has no delete by
                // name) and ask again.
                foreach (var def in broken)
                {
                    Diag("rebuilding " + def.Label + " data without: " + string.Join(", ", def.Rejected));
                    _api.ClearDataDefinition(h, def.Id);
                    DefineAndRequest(h, def, packets);
                }
                broken.Clear();

                if (t >= nextHealthCheck)
                {
                    // A failing send is taken as a dead connection. A successful one is answered
                    // by a SimSystemState that refreshes lastHeard.
                    if (_api.RequestSystemState(h, ReqSimState, "Sim", out _) < 0)
                        reason = "lost the connection to MSFS";
                    nextHealthCheck = t + _opt.HealthInterval;
                }

                if (reason == null && t - lastHeard > _opt.HealthTimeout)
                    reason = $"MSFS stopped responding for {_opt.HealthTimeout.TotalSeconds:0} s";

                // The warning is given only while flying and unpaused, since menus and pause
                // legitimately send no data.
                if (reason == null && flying && !paused && !noDataWarned && t - lastGood > _opt.NoDataWarning)
                {
                    Diag($"no aircraft data for {_opt.NoDataWarning.TotalSeconds:0} s (loading screen?)");
                    noDataWarned = true; // once per stall; reported again if it happens again later
                }
            }

            // An open that never got SimOpen counts as a failed attempt, not a disconnect. It
            // keeps attempt growing and leaves Disconnects unchanged.
            if (!connected && reason != "stopped")
            {
                SetState(SimConnectionState.Connecting, "MSFS is starting up");
                if (attempt == 0 || attempt % 12 == 0)
                    Diag("MSFS is starting up (not answering yet), retrying");
                return false;
            }

            if (connected) Disconnects++;
            SetState(SimConnectionState.Disconnected, reason ?? "disconnected");
            if (reason != "stopped") Diag("disconnected: " + reason + "; will reconnect");
            return connected;
        }
        finally { _api.Close(h); }
    }

    /// <summary>Ask SimConnect what to tell us: the datums, the events and SimState.</summary>
    private void Setup(IntPtr h, DataDefinition[] defs, Dictionary<uint, (DataDefinition? Definition, string What)> packets)
    {
        foreach (var def in defs) DefineAndRequest(h, def, packets);

        void Sub(uint id, string name)
        {
            // Only accepted subscriptions are remembered. A failed send has no packet id to match
            // later exceptions against.
            if (_api.SubscribeToSystemEvent(h, id, name, out uint p) >= 0)
                packets[p] = (null, "event " + name);
        }
        Sub(EvPause, "Pause");
        Sub(EvSim, "Sim");
        Sub(EvAircraftLoaded, "AircraftLoaded");
        Sub(EvFlightLoaded, "FlightLoaded");
        Sub(EvCrashed, "Crashed");

        // Gets the initial flying state right away instead of waiting for the first health check.
        _api.RequestSystemState(h, ReqSimState, "Sim", out _);
    }

    /// <summary>(Re)define the datums of one request and (re)request them once a second.</summary>
    private void DefineAndRequest(IntPtr h, DataDefinition def, Dictionary<uint, (DataDefinition?, string)> packets)
    {
        // Once every datum is rejected, the definition is neither defined nor requested again.
        if (!def.Accepted.Any()) { Diag(def.Label + ": no variables left, not requesting"); return; }

        foreach (var x in def.Accepted)
        {
            if (_api.AddToDataDefinition(h, def.Id, x.Name, x.Units, x.Type, out uint p) >= 0)
                packets[p] = (def, "datum " + def.Label + ":" + x.Name);
        }
        // The definition id doubles as the request id.
        if (_api.RequestDataOnSimObject(h, def.Id, def.Id, NativeSimConnectApi.ObjectIdUser,
                                        SimPeriod.Second, out uint r) >= 0)
            packets[r] = (def, "request " + def.Label);
    }

    private void SetState(SimConnectionState s, string? reason)
    {
        // A state is reported only when the state or the reason changes, so repeated retries with
        // the same text raise no events.
        if (s == State && reason == _lastReason) return;
        State = s;
        _lastReason = reason;
        StateChanged?.Invoke(s, reason);
    }

    private void Diag(string msg) => Diagnostic?.Invoke(msg);
}
