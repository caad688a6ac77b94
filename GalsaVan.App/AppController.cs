/*
 * Runs the desktop app's pilot workflow behind a web page. HandleAsync receives JSON commands from
 * the page and changes controller state, and each command ends with Publish, which serializes a
 * full snapshot built by State back to the page. Sign-in restores an API client, starts chat and
 * notification polling, loads scoring rules and fills the dispatch lists. Selecting a flight
 * fetches its SimBrief plan and airport data, and StartFlightAsync or ResumeAsync then build a
 * FlightSession that OnTelemetry feeds from the sim's thread. The cabin engine is replaced and
 * stepped under _lock, while the flight log, track and phase times have locks of their own.
 * Background loops check for updates every 30 minutes and consider a livery sync every 60 seconds.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using GalsaVan.Core.Aircraft;
using GalsaVan.Core.Cabin;
using GalsaVan.Core.Chat;
using GalsaVan.Core.Flight;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Queue;
using GalsaVan.Core.Sim;
using GalsaVan.Core.Notifications;
using GalsaVan.Core.Liveries;
using GalsaVan.Sim.Msfs;

namespace GalsaVan.App;

/// <summary>
/// The whole dispatch + flight feature. Commands come in as JSON from the WebView page;
/// state goes back out the same way. Everything touching <c>_cabin</c> runs under
/// <c>_lock</c> because sim telemetry comes in on another thread.
/// </summary>
public sealed class AppController : IAsyncDisposable {
    /// <summary>
    /// Base address for the clients built by Http() and the prefix of every browser link opened
    /// here. The environment variable overrides the default. Paths such as "simbrief/generate" and
    /// "pireps/" are appended by plain concatenation, so the value needs its trailing slash.
    /// </summary>
    public static readonly string SiteUrl = Environment.GetEnvironmentVariable("GALSAVAN_SITE_URL") ?? "https://airline.example/";
    /// <summary>
    /// Three-part assembly version, for example 2.4.1, used in user agents, log lines and the page;
    /// "1.0.0" when the assembly carries no version.
    /// </summary>
    public static readonly string Version =
        typeof(AppController).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Receives the camelCase JSON snapshot that Publish serializes from State().
    /// </summary>
    private readonly Action<string> _publish;
    private readonly Action<string, string> _notify;
    private readonly FileLog _log = new();
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly DpapiSecretStore _secrets = new(AppPaths.Account);
    private readonly Outbox _outbox;
    private readonly MsfsSimSource _sim;
    /// <summary>
    /// Telemetry samples whose Check result is not ok are dropped in OnTelemetry before the
    /// session, the track or the cabin sees them.
    /// </summary>
    private readonly TelemetryFilter _filter = new();
    /// <summary>
    /// Monotonic seconds since construction, the time base handed to the cabin engine, so
    /// wall-clock changes don't shift announcement timing.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _mono = System.Diagnostics.Stopwatch.StartNew();
    private readonly CabinAudio _audio;
    private readonly Updater _updater;
    private readonly Action _exit;
    /// <summary>
    /// A link that arrived while signed out; RestoreAsync opens it once sign-in succeeds, then
    /// clears it.
    /// </summary>
    private string? _pendingLink;

    private PhpvmsClient? _api;
    private UserInfo? _pilot;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Written by the sim's StateChanged handler; read by Checks and State.
    /// </summary>
    private SimConnectionState _simState;
    /// <summary>
    /// Latest sample that passed the filter, replaced from the sim thread; readers copy it to a
    /// local first so one snapshot stays consistent.
    /// </summary>
    private Telemetry? _telemetry;
    private FlightOption? _selected;
    /// <summary>
    /// Set from the selected flight's SimbriefAircraftId; SelectedAircraft resolves it against the
    /// flight's aircraft list or the OFP.
    /// </summary>
    private int? _aircraftId;
    private FlightSession? _session;
    /// <summary>
    /// PIREP returned by FileAsync; once set, FlightState reports the done block with the PIREP's
    /// link.
    /// </summary>
    private PirepInfo? _filed;
    private ChatService? _chat;
    /// <summary>
    /// One token shared by the chat and notification loops, so a single Cancel stops both.
    /// </summary>
    private CancellationTokenSource? _chatCts;
    private Ofp? _ofp;
    private string? _ofpError;
    private IReadOnlyList<RuleConfig>? _rules;
    private RunwayDatabase? _runways;
    /// <summary>
    /// PIREP id and checkpoint found in the outbox at sign-in; offered on the dispatch screen until
    /// resumed or discarded.
    /// </summary>
    private (string PirepId, FlightSession.Saved Saved)? _resume;
    private CabinEngine? _cabin;
    /// <summary>
    /// Screens used here are signin, dispatch, preflight and flying.
    /// </summary>
    private string _screen = "signin";
    private List<FlightOption> _bids = new();
    private List<FlightOption> _nearby = new();
    /// <summary>
    /// ICAO to name, country and position, filled by Airport(); only successful lookups are stored,
    /// so failed ones are retried later.
    /// </summary>
    private readonly Dictionary<string, AirportInfo> _airports = new();
    /// <summary>
    /// Entries are anonymous {t, log} objects; the list itself is the lock object, and _track is
    /// guarded by the same lock.
    /// </summary>
    private readonly List<object> _flightLog = new();
    /// <summary>
    /// Points are [lat, lon] pairs for the flown-track map.
    /// </summary>
    private readonly List<double[]> _track = new();
    /// <summary>
    /// Status code to the first UTC time it was reached, as "HH:mmz"; locked on itself because
    /// StatusChanged can fire from the telemetry thread.
    /// </summary>
    private readonly Dictionary<string, string> _phaseTimes = new();

    /// <summary>
    /// Guards _cabin, which the sim thread steps while page commands fire clips and replace the
    /// engine.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Flight id pinned at the top of the nearby list because it came from a link and isn't a bid
    /// or a nearby result.
    /// </summary>
    private string? _linked;
    /// <summary>
    /// Last logged LVar values; null means the next matching sample is logged as a full snapshot.
    /// </summary>
    private Dictionary<string, double>? _lvars;
    /// <summary>
    /// Set once a restart is under way, so neither update path starts a second restart.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Makes the page's "ready" command run RestoreAsync once per launch.
    /// </summary>
    private bool _started;
    private string? _updateStatus;
    private const string ResumeArg = "--resume-after-update";
    /// <summary>
    /// True when this process was launched with ResumeArg, which UpdateNowAsync adds only while a
    /// flight is in progress.
    /// </summary>
    private readonly bool _resumeAfterUpdate =
        Environment.GetCommandLineArgs().Contains(ResumeArg);
    /// <summary>
    /// Host folder dialog taking the initial folder; null turns folder picking off in the livery
    /// settings.
    /// </summary>
    private readonly Func<string, Task<string?>>? _pickFolder;
    private LiveryManager? _liveries;
    /// <summary>
    /// Start time of the last livery sync; the background loop compares it with LiveryInterval.
    /// </summary>
    private DateTime _liveriesChecked = DateTime.MinValue;
    /// <summary>
    /// Cached SimLook result with its timestamp; reused for five seconds unless a fresh look is
    /// asked for.
    /// </summary>
    private (DateTime At, bool Msfs20, bool Msfs24, IReadOnlyList<SimLocation> Locations)? _simLook;

    /// <remarks>
    /// <paramref name="publish"/> delivers a JSON snapshot of the whole UI state to the page.
    /// <paramref name="notify"/> shows an OS toast (injected so Windows notifications live in
    /// the host, not here). <paramref name="exit"/> closes the app; it's injected so the
    /// controller never needs a reference to the window it's driving.
    /// </remarks>
    public AppController(Action<string> publish, Action<string, string> notify, Action exit,
        Func<string, Task<string?>>? pickFolder = null)
    {
        _publish = publish;
        _pickFolder = pickFolder;
        _notify = notify;
        _exit = exit;
        // The data directory has to exist before the outbox opens its files inside it.
        Directory.CreateDirectory(AppPaths.Data);
        _outbox = new Outbox(AppPaths.Outbox);
        _audio = new CabinAudio(AppPaths.Chime) { Log = Log, DeviceNumber = _settings.AudioDevice };
        _updater = new Updater(Log);
        // Update loop for the app's lifetime: check, then restart if idle, then wait 30 minutes.
        // Exceptions are logged inside the loop so one failed check doesn't end it.
        _ = Task.Run(async () =>
        {
            while (true) {
                try { await _updater.CheckAsync(); await MaybeUpdateAsync(); } catch (Exception e) { Log("update: " + e.Message); }
                await Task.Delay(TimeSpan.FromMinutes(30));
            }
        });

        // We don't know what the user has loaded until the sim is running, so ask for every
        // LVar any known aircraft profile uses.
        _sim = new MsfsSimSource(options: new MsfsSimOptions { LVars = AircraftProfiles.AllLVars });
        // The old state is captured before it is overwritten, so only a Connected-to-anything-else
        // transition triggers the delayed livery resync.
        _sim.StateChanged += (s, reason) => {
            var previous = _simState;
            _simState = s;
            Log($"sim: {s} ({reason})");
            // Losing the connection means possibly switching aircraft, then coming back
            // and re-detecting it, so the installed-livery scan has to run again.
            if (previous == SimConnectionState.Connected && s != SimConnectionState.Connected) SyncLiveriesSoonAsync();
        };
        _sim.Diagnostic += m => Log("sim: " + m);
        // Telemetry is raised on the sim source's thread, not the UI thread, which is why
        // OnTelemetry locks around shared collections.
        _sim.TelemetryReceived += OnTelemetry;
        _sim.Start();

        // Created after the sim source starts; its callbacks read _api and _settings lazily, so it
        // works across sign-in and sign-out.
        _liveries = CreateLiveryManager();

        // The runway database loads off the constructor's thread; until it finishes _runways is
        // null, and that null is what a session created earlier receives.
        _ = Task.Run(() => {
            try {
                _runways = RunwayDatabase.Load(Path.Combine(AppPaths.App, "data", "runways.csv"));
                Log($"runways: {_runways.Count} loaded");
            } catch (Exception e) { Log("runways: " + e.Message); }
        });

        Log("GALSAVAN " + Version + " started");
    }

    private void Log(string msg) => _log.Write(msg);

    // ----- commands from the page ------------------------------------------

    public async Task HandleAsync(string json) {
        // The document is disposed when HandleAsync returns, so every property has to be read
        // before then, which Str and Bool do.
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        var cmd = Str(m, "cmd");
        // Errors belong to one command: clearing here means a message only shows after the command
        // that caused it.
        _error = null;
        try {
            switch (cmd) {
                case "ready":
                    if (!_started) {           // only start once
                        _started = true;
                        // If restoring throws, _started is reset before rethrowing so the page's
                        // next "ready" can try again; the outer catch turns the exception into
                        // _error.
                        try { await RestoreAsync(); }
                        catch { _started = false; throw; }
                    }
                    break;

                case "signin":
                    await SignInAsync(Str(m, "login"), Str(m, "password"));
                    break;

                case "signout":
                    await SignOutAsync();
                    break;

                case "refresh":
                    await LoadDispatchAsync();
                    break;

                case "bid":
                    await BidAsync(Str(m, "flightId"));
                    break;

                case "select":
                    await SelectAsync(Str(m, "flightId"));
                    break;

                case "reloadOfp":
                    // Refreshes the lists first so the flight's SimbriefId is current, then
                    // reselects to fetch the new OFP.
                    if (_selected != null) { Busy(); await LoadDispatchAsync(); await SelectAsync(_selected.FlightId); }
                    break;

                case "prepare":
                    // Preflight is only reachable with a selected flight; the checks list is
                    // published only on that screen.
                    if (_selected != null) _screen = "preflight";
                    break;

                case "back":
                    // Ignored while a session exists, so a flight in progress can't be left for
                    // dispatch.
                    if (_session == null) _screen = "dispatch";
                    break;

                case "start":
                    await StartFlightAsync();
                    break;

                case "divert":
                    await DivertAsync(Str(m, "icao"));
                    break;

                case "resume":
                    await ResumeAsync();
                    break;

                case "updateNow":
                    await UpdateNowAsync();
                    break;

                case "discardResume":
                    await DiscardResumeAsync();
                    break;

                case "planSimbrief":
                    // Opens the site's SimBrief generation page for the selected flight in the
                    // default browser.
                    if (_selected != null)
                        Process.Start(new ProcessStartInfo {
                            FileName = SiteUrl + "simbrief/generate?flight_id=" + _selected.FlightId,
                            UseShellExecute = true,
                        });
                    break;

                case "cancel":
                    await CancelFlightAsync();
                    break;

                case "file":
                    await FileAsync(Str(m, "notes"));
                    break;

                case "done":
                    await FinishAsync();
                    // Finishing returns to dispatch with no session, the first point an automatic
                    // restart can pass the idle check; it is started without being awaited.
                    MaybeUpdateAsync();
                    break;

                case "theme":
                    // A missing or non-boolean value counts as false, because Bool returns null
                    // and only true passes the comparison.
                    _settings.Dark = Bool(m, "dark") == true;
                    _settings.Save();
                    break;

                case "compact":
                    _settings.Compact = Bool(m, "on") == true;
                    _settings.Save();
                    break;

                case "chatOpen":
                    // Opening a conversation marks it read and persists the read positions, so
                    // unread counts survive a restart.
                    _chatKey = Str(m, "key");
                    _chat?.MarkRead(_chatKey);
                    SaveChatRead();
                    break;

                case "chatSend":
                    await ChatSendAsync(Str(m, "key"), Str(m, "body"), Str(m, "to"));
                    break;

                case "dismiss":
                    _notice = null;
                    break;

                case "settings":
                    ApplySettings(m);
                    break;

                case "liveries":
                    await LiveriesCommandAsync(m);
                    break;

                case "cabinPlay":
                    // Manual play at the current monotonic time, tagged "manual"; without a cabin
                    // engine nothing happens.
                    lock (_lock) _cabin?.Fire(Str(m, "type"), _mono.Elapsed.TotalSeconds, "manual");
                    break;

                case "cabinSkip":
                    _audio.Skip();
                    break;

                case "cabinMusic":
                    // Only a literal JSON true starts boarding music; anything else, including a
                    // missing "on", fades music out over 3000.
                    if (m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True)
                        lock (_lock) _cabin?.Fire("BoardingMusic", _mono.Elapsed.TotalSeconds, "manual");
                    else
                        _audio.StopMusic(3000);
                    break;

                case "openSite":
                    // Leading slashes are stripped so SiteUrl's trailing slash isn't doubled:
                    // "/pireps" opens SiteUrl + "pireps".
                    Process.Start(new ProcessStartInfo { FileName = SiteUrl + Str(m, "path").TrimStart('/'), UseShellExecute = true });
                    break;

                case "openLogs":
                    Process.Start(new ProcessStartInfo { FileName = AppPaths.Logs, UseShellExecute = true });
                    break;
            }
        }
        catch (PhpvmsApiException ex) {
            _error = SignIn.UserMessage(ex);
            Log($"{cmd}: {ex}");
            if (ex.Kind == ApiErrorKind.Auth && _session == null && _api != null) await SignOutAsync(keepError: true);
        }
        catch (Exception ex) {
            _error = "Something went wrong: " + ex.Message;
            Log($"{cmd}: {ex}");
        }
        finally {
            // Runs on success and failure alike, so each command ends with busy cleared and
            // exactly one snapshot published.
            _busy = false;
            Publish();
        }
    }

    /// <summary>
    /// Publishes at once so the page shows its spinner before the awaited network calls start.
    /// </summary>
    private void Busy() { _busy = true; Publish(); }

    /// <summary>
    /// A new client for each use, with a 20-second timeout and SiteUrl as base address; the API
    /// client built from it lives until sign-out.
    /// </summary>
    private HttpClient Http() => new() {
        BaseAddress = new Uri(SiteUrl),
        Timeout = TimeSpan.FromSeconds(20),
    };

    // ----- account ----------------------------------------------------------

    private async Task RestoreAsync() {
        // No stored key means nothing to restore, so the sign-in screen stays.
        var key = _secrets.Load();
        if (key == null) { _screen = "signin"; return; }
        _api = new PhpvmsClient(Http(), key, "GALSAVAN/" + Version);
        // Fetching the user also proves the key still works; an API exception here propagates to
        // HandleAsync, which can sign out.
        _pilot = await _api.GetUserAsync();
        Log("account: signed in as " + _pilot.Ident);
        // Chat and the livery sync start without waiting; rules are awaited so the preflight
        // checks can see them.
        StartChat();
        SyncLiveriesAsync();
        await LoadRulesAsync();
        // A checkpoint is only offered when no session is active and it carries a plan.
        if (_session == null && _outbox.ActiveFlight() is var (activeId, savedJson)) {
            var saved = FlightSession.LoadSaved(savedJson);
            if (saved?.Plan != null) _resume = (activeId, saved);
        }
        _screen = "dispatch";
        // Not quiet, so the spinner shows while bids and nearby flights load.
        await LoadDispatchAsync(quiet: false);

        // A link clicked before sign-in is opened only now that _api is set.
        var pending = _pendingLink;
        if (pending != null) {
            _pendingLink = null;
            await OpenLinkAsync(pending);
        }

        // The user clicked Update now: getting back into the aircraft is part of it.
        if (_resumeAfterUpdate && _resume != null) {
            // API failures while resuming are caught here so the rest of restore stands; other
            // exceptions still propagate.
            try { await ResumeAsync(); Log("update: flight resumed after update"); }
            catch (PhpvmsApiException ex) { _error = SignIn.UserMessage(ex); Log("update: resume failed: " + ex); }
            finally { _busy = false; }   // let the pilot see whichever screen we landed on if it failed
        }
    }

    /// <summary>
    /// Failure leaves _rules null: the preflight check shows that, and StartFlightAsync tries
    /// loading again before refusing.
    /// </summary>
    private async Task LoadRulesAsync() {
        if (_api == null) return;
        try {
            _rules = await _api.GetRulesAsync();
            Log($"rules: {_rules.Count(r => r.Enabled)} enabled of {_rules.Count}");
        }
        catch (PhpvmsApiException ex) { _rules = null; Log("rules: " + ex.Message); }
    }

    /// <summary>
    /// The login is trimmed but the password is sent as typed; the returned key is stored before
    /// RestoreAsync uses it.
    /// </summary>
    private async Task SignInAsync(string login, string password) {
        Busy();
        using var http = Http();
        var p = await SignIn.SignInAsync(http, login.Trim(), password, "GALSAVAN/" + Version);
        _secrets.Save(p.ApiKey);
        await RestoreAsync();
    }

    /// <summary>
    /// The current error is captured first, because the caller's message has to survive the reset
    /// below unless keepError replaces it.
    /// </summary>
    private async Task SignOutAsync(bool keepError = false) {
        var error = _error;
        // Cancelling the shared token stops both the chat and the notification loops.
        _chatCts?.Cancel(); _chat = null;
        // Clearing the stored key makes the next launch start at the sign-in screen.
        _secrets.Clear();
        _api = null; _pilot = null; _bids.Clear(); _nearby.Clear(); _selected = null;
        _screen = "signin";
        _error = keepError ? "Please sign in again." : error;
        await Task.CompletedTask;
    }

    /// <summary>
    /// ELVIVEX users live in the dispatch screen; without this the flights list goes stale (and
    /// the nearby list leaves you at the field you bid from even after you've flown there).
    /// Quiet: no spinner, and if refreshing the selected flight finds a better source for its
    /// OFP -- SimBrief landed after we opened it -- it's swapped in without disturbing what's
    /// showing. Never runs while flying, when the dispatch calls are just wasted requests.
    /// </summary>
    public async Task AutoRefreshAsync() {
        // Runs only signed in, without a flight, when nothing is busy and on the dispatch or
        // preflight screen.
        if (_api == null || _session != null || _busy || _screen is not ("dispatch" or "preflight"))
            return;
        try {
            await LoadDispatchAsync(quiet: true);
            // Matches the selected flight against the refreshed lists. A changed SimbriefId, or a
            // plan now available when none was loaded, reselects to fetch the OFP; otherwise the
            // fresh entry replaces the old one and the loaded OFP stays.
            if (_selected is { } old &&
                _bids.Concat(_nearby).FirstOrDefault(f => f.FlightId == old.FlightId) is { } fresh) {
                if (fresh.SimbriefId != old.SimbriefId || (_ofp == null && fresh.SimbriefId != null))
                    await SelectAsync(fresh.FlightId);
                else
                    _selected = fresh;
            }
        }
        catch (Exception ex) { Log("auto-refresh: " + ex.Message); }   // best-effort; the next tick retries
        // Publishes whether or not the refresh succeeded, so the page reflects whatever did
        // change.
        Publish();
    }

    // ----- ACARS links ----------------------------------------------------------

    /// <summary>
    /// ACARS links are clicked on the web, where the app's window is usually in the background.
    /// Read the navigation, show the flight, let the pilot see the plan -- but never fly it on
    /// your behalf; stepping towards the aircraft with the real plan is the whole point.
    /// </summary>
    public async Task OpenLinkAsync(string link) {
        try {
            Log("link: " + link);
            // A bid link carries the bid ID, not the flight ID -- look the
            // flight up in our own bids first, which also means: no API call for it at all.
            var path = link[(link.IndexOf(':') + 1)..].Trim('/');
            var parts = path.Split('/', 2);
            if (parts.Length != 2) return;
            // Refused while flying; this path publishes itself, and the finally block publishes
            // again.
            if (_session != null) { _error = "Finish or cancel the current flight first."; Publish(); return; }
            // While signed out the link is parked; RestoreAsync opens it after sign-in.
            if (_api == null) { _pendingLink = link; Publish(); return; }   // signed out: sign-in, then come here
            // Quietly refreshes the bids first, so a bid id from the web resolves against current
            // data.
            await LoadDispatchAsync(quiet: true);
            // A bid link is resolved through the bids' own ids to a flight id; a flight link
            // carries the flight id; any other kind gives null.
            var flightId = parts[0] switch {
                "bid" => _bids.FirstOrDefault(b => b.BidId?.ToString() == parts[1])?.FlightId,
                "flight" => parts[1],
                _ => null,
            };
            if (flightId == null) { _error = "That bid isn't on your account any more."; return; }

            // And dispatch only ever plans from searches, so a flight on the other side of the
            // world won't be there: bring it in if it isn't.
            if (!_bids.Concat(_nearby).Any(f => f.FlightId == flightId)) {
                var full = await _api.GetFlightAsync(flightId);
                _nearby.Insert(0, FlightOption.Parse(full));
                _linked = flightId;
            }
            await SelectAsync(flightId);
            // The screen is set last, so a failed selection leaves the pilot where they were.
            _screen = "dispatch";
        }
        catch (PhpvmsApiException ex) { _error = SignIn.UserMessage(ex); Log("link: " + ex); }
        finally { _busy = false; Publish(); }
    }

    private async Task LoadDispatchAsync(bool quiet = false) {
        if (_api == null) return;
        if (!quiet) Busy();
        // Each bid entry wraps its flight; the bid's id is kept only when it is numeric, otherwise
        // the option has no bid id.
        var bids = await _api.GetBidsAsync();
        _bids = bids.EnumerateArray().Select(b => FlightOption.Parse(
            b.GetProperty("flight"), b.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null)).ToList();
        // The user is re-fetched because their current airport changes after each flight, and the
        // nearby search depends on it.
        _pilot = await _api.GetUserAsync();
        var airport = _pilot.CurrAirport;
        // Without a current airport there is nothing to search from, so nearby is empty.
        _nearby = string.IsNullOrEmpty(airport) ? new() :
            (await _api.SearchFlightsAsync(airport)).EnumerateArray().Select(f => FlightOption.Parse(f)).ToList();

        // A flight reached through an ACARS link is neither a bid nor in the nearby search;
        // it keeps its place at the top of the list.
        if (_linked is { } linked && _bids.Concat(_nearby).All(f => f.FlightId != linked)) {
            try { _nearby.Insert(0, FlightOption.Parse(await _api.GetFlightAsync(linked))); }
            catch (PhpvmsApiException) { _linked = null; }   // it's gone; stop holding the slot open
        }

        // With nothing selected, the first bid is chosen, which also loads its OFP and airports.
        if (_selected == null && _bids.Count > 0) await SelectAsync(_bids[0].FlightId);
    }

    /// <summary>
    /// Adds the bid, reloads so it appears with its bid id, then selects it.
    /// </summary>
    private async Task BidAsync(string flightId) {
        if (_api == null) return;
        Busy();
        await _api.AddBidAsync(flightId);
        await LoadDispatchAsync();
        await SelectAsync(flightId);
    }

    private async Task SelectAsync(string flightId) {
        // Bids are searched before nearby flights, so a flight in both resolves to the bid entry,
        // which carries the bid id.
        _selected = (_bids.Concat(_nearby)).FirstOrDefault(f => f.FlightId == flightId);
        if (_selected == null) return;
        _aircraftId = _selected.SimbriefAircraftId;
        // The previous flight's plan and error are cleared before fetching, so a failed fetch
        // can't leave another flight's OFP showing.
        _ofp = null;
        _ofpError = null;
        if (_selected.SimbriefId != null && _api != null) {
            try { _ofp = await _api.GetOfpAsync(_selected.SimbriefId); }
            // SimBrief is an external site and can be down.
            catch (Exception ex) { _ofpError = "Couldn't load your SimBrief plan."; Log("ofp: " + ex.Message); }
        }
        // Loads departure, arrival and alternate (the OFP's alternate first, else the flight's)
        // into the cache for names, the map and the distance check.
        await Airport(_selected.Dep);
        await Airport(_selected.Arr);
        await Airport(_ofp?.Alternate ?? _selected.Alt);
    }

    private async Task<AirportInfo?> Airport(string? icao) {
        // Returns null without a client or a code; cached entries need no request.
        if (_api == null || string.IsNullOrEmpty(icao)) return null;
        if (_airports.TryGetValue(icao, out var known)) return known;
        try {
            var j = await _api.GetAirportAsync(icao);
            // The name falls back to the ICAO code and the country may be absent, but lat and lon
            // must exist: a missing one throws, is logged, and returns null uncached.
            var info = new AirportInfo(icao, j.GetProperty("name").GetString() ?? icao,
                j.TryGetProperty("country", out var c) ? c.GetString() : null,
                j.GetProperty("lat").GetDouble(), j.GetProperty("lon").GetDouble());
            _airports[icao] = info;
            return info;
        }
        catch (Exception ex) { Log($"airport {icao}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// The flight's aircraft with the planned id, else one built from the OFP with "?" for missing
    /// fields: id 12 absent from the list but OFP registration "ABCDE" gives (12, "ABCDE", ICAO,
    /// null). Null without an id or a flight.
    /// </summary>
    private AircraftOption? SelectedAircraft =>
        _aircraftId is int id && _selected != null
            ? _selected.Aircraft.FirstOrDefault(a => a.Id == id) ?? (_ofp is { } o
                ? new AircraftOption(id, o.Registration ?? "?", o.AircraftIcao ?? "?", null) : null)
            : null;

    /// <summary>
    /// Preflight rows in display order; StartFlightAsync needs every Ok to be true, so a new row
    /// here also gates starting.
    /// </summary>
    private List<(bool Ok, string Text)> Checks() {
        var list = new List<(bool, string)>();
        var t = _telemetry;
        // Connected alone isn't enough: no telemetry yet means the row fails while still reading
        // as connected.
        list.Add((_simState == SimConnectionState.Connected && t != null,
                  _simState == SimConnectionState.Connected ? "Connected to MSFS" : "Waiting for MSFS"));
        var ac = SelectedAircraft;
        if (ac != null) {
            // Compares the planned ICAO type with the sim's aircraft title and ATC model; the
            // failing text names what the sim has loaded, if known.
            bool model = t != null && Core.Aircraft.AircraftMatch.Matches(ac.Icao, t.AircraftTitle, t.AtcModel);
            list.Add((model, model
                ? t!.AircraftTitle + " matches the bid (" + ac.Icao + ")"
                : "Load a " + ac.Icao + " in the sim" + (t?.AircraftTitle is { } got ? $" (sim has {got})" : "")));
        }
        else list.Add((false, "Plan the flight on SimBrief to choose the aircraft"));
        // Shown only once the departure airport is cached. Without telemetry the distance is
        // MaxValue and fails; otherwise under 5 nm passes, and 12.4 nm shows "(12 nm away)".
        if (_selected != null && _airports.TryGetValue(_selected.Dep, out var dep)) {
            var dist = t == null ? double.MaxValue : Core.Sim.Geo.DistanceNm(t.Lat, t.Lon, dep.Lat, dep.Lon);
            list.Add((dist < 5, dist < 5 ? "At " + dep.Icao : "Move the aircraft to " + dep.Icao + (t != null ? $" ({dist:0} nm away)" : "")));
        }
        // Flight level is cruise feet over 100: 35000 ft shows FL350.
        list.Add((_ofp != null, _ofp != null ? $"SimBrief plan loaded (FL{_ofp.CruiseFt / 100}, {_ofp.Route})" : "Create your SimBrief plan"));
        // Parked means on the ground and below 1 kt; missing telemetry fails the pattern.
        list.Add((t is { OnGround: true, GroundSpeedKt: < 1 }, "Parked"));
        list.Add((_rules != null, _rules != null ? "ELVIVEX scoring rules loaded" : "Couldn't load the ELVIVEX scoring rules"));
        return list;
    }

    // ----- flight ------------------------------------------------------------

    private async Task StartFlightAsync() {
        // Quietly does nothing without a client, a selected flight or a resolvable aircraft.
        if (_api == null || _selected is not { } flight || SelectedAircraft is not { } aircraft) return;
        // With a session already running, start only returns to the flying screen.
        if (_session != null) { _screen = "flying"; return; }
        Busy();
        // A failed rules load is retried here, so the check below sees the newest result.
        if (_rules == null) await LoadRulesAsync();
        // Checks are recomputed now rather than taken from the last publish, so a condition that
        // changed since then still blocks the start.
        if (Checks().Any(c => !c.Ok) || _ofp is not { } ofp || _rules == null) {
            _error = "Fix the checks above first."; return;
        }

        // Airports, level, fuel and runways come from the OFP rather than the schedule; distance
        // prefers the route distance and falls back to air distance.
        var plan = new FlightPlan {
            FlightNumber = flight.Ident,
            Departure = ofp.Origin, Arrival = ofp.Destination, Alternate = ofp.Alternate,
            AircraftIcao = aircraft.Icao, Registration = aircraft.Registration,
            PlannedLevelFt = ofp.CruiseFt, PlannedDistanceNm = ofp.RouteDistanceNm ?? ofp.AirDistanceNm,
            PlannedBlockMin = ofp.BlockMin, PlannedRampFuelLbs = ofp.RampFuelLbs,
            SchedOut = ofp.SchedOut, SchedIn = ofp.SchedIn,
            DepartureRunway = ofp.OriginRunway, ArrivalRunway = ofp.DestinationRunway,
            Fixes = ofp.Fixes,
        };
        var session = new FlightSession(_api, _outbox, plan, _rules, _runways, Log);
        // The prefile request takes the same OFP figures plus the flight's and aircraft's ids, so
        // the server-side PIREP matches the local plan.
        var startRequest = new PrefileRequest {
            SimbriefId = flight.SimbriefId, AirlineId = flight.AirlineId, AircraftId = aircraft.Id,
            FlightNumber = flight.FlightNumber,
            DptAirportId = ofp.Origin, ArrAirportId = ofp.Destination,
            FlightId = flight.FlightId, AltAirportId = ofp.Alternate,
            Level = ofp.CruiseFt, PlannedDistance = plan.PlannedDistanceNm,
            PlannedFlightTime = ofp.BlockMin, BlockFuel = ofp.RampFuelLbs, Zfw = ofp.ZfwLbs,
            Route = ofp.Route,
        };
        // Starting comes before _session is set: if it throws, no session is recorded and the
        // screen stays on preflight.
        await session.StartAsync(startRequest);
        WireSession(session);
        _filed = null;
        _session = session;
        SetupCabin(aircraft.Icao, plan);
        _screen = "flying";
    }

    private void WireSession(FlightSession session) {
        // A new session starts with an empty event log, track and phase times.
        lock (_flightLog) { _flightLog.Clear(); _track.Clear(); }
        lock (_phaseTimes) _phaseTimes.Clear();
        session.Logged += l => { lock (_flightLog) _flightLog.Add(new { t = l.CreatedAt.ToString("HH:mm"), log = l.Log }); };
        // TryAdd keeps the first time per status; a taxi after landing is stored as "TXI-in" so
        // taxi-out and taxi-in each keep their own time.
        session.StatusChanged += s => { lock (_phaseTimes) _phaseTimes.TryAdd(s == "TXI" && session.Engine.TaxiIn ? "TXI-in" : s, DateTime.UtcNow.ToString("HH:mm") + "z"); };
    }

    /// <summary>
    /// Reopen a checkpointed flight. <see cref="StartFlightAsync"/> always creates a PIREP, which
    /// would file a second one for the same flight; this path attaches to the one the server
    /// already has.
    /// </summary>
    private async Task ResumeAsync() {
        // Nothing to do without a client or an offered checkpoint.
        if (_api == null || _resume is not var (pirepId, saved)) return;
        // A running session wins: the offer is dropped, and if it is the same PIREP the pilot is
        // just taken back to the flying screen.
        if (_session != null) {
            _resume = null;
            if (_session.PirepId == pirepId) { _screen = "flying"; return; }
            _error = "Finish or cancel the current flight first."; return;
        }
        Busy();
        await LoadRulesAsync();
        // Built from the checkpoint's plan with freshly loaded rules, then wired before resuming
        // so later events reach the log.
        var session = new FlightSession(_api, _outbox, saved.Plan!, _rules, _runways, Log);
        WireSession(session);
        // The offer is cleared even when resuming throws, so the page no longer shows it after a
        // failure.
        try { await session.ResumeAsync(pirepId, saved.Engine!, logs: saved.Logs, prefile: saved.Prefile); }
        finally { _resume = null; }
        // Restored log entries go in front of anything logged while resuming, keeping the history
        // in order.
        lock (_flightLog) _flightLog.InsertRange(0, session.Logs.Select(l => new { t = l.CreatedAt.ToString("HH:mm"), log = l.Log }));
        // Loads the plan's airports into the cache for names, map positions and the ETA.
        foreach (var icao in new[] { saved.Plan!.Departure, saved.Plan.Arrival, saved.Plan.Alternate })
            if (icao != null) await Airport(icao);
        _filed = null;
        _session = session;
        SetupCabin(saved.Plan!.AircraftIcao ?? "", saved.Plan);
        _screen = "flying";
    }

    private async Task DiscardResumeAsync() {
        if (_api == null || _resume is not var (pirepId, _)) return;
        Busy();
        // The server's PIREP is cancelled; if the server reports the flight gone, the local
        // cleanup still runs.
        try { await _api.CancelAsync(pirepId); }
        catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.FlightGone) { /* already evaluated */ }
        // The outbox's queued items for that PIREP are purged, and its saved flight is overwritten
        // with an empty JSON object.
        _outbox.Purge(pirepId);
        _outbox.SaveFlight(pirepId, "{}");
        _resume = null;
    }

    /// <summary>Re-point an in-progress flight at another airport and let the engine pick it up.</summary>
    private async Task DivertAsync(string? icao) {
        if (_session == null) return;
        // Normalised before checking: " egll " becomes "EGLL".
        icao = icao?.Trim().ToUpperInvariant();
        // Needs 3 or 4 characters and a successful airport lookup, which also caches the position
        // the map and ETA use for the new destination.
        if (icao is not { Length: >= 3 and <= 4 } || await Airport(icao) is null) {
            _error = $"{icao} isn't an airport ELVIVEX knows. Check the ICAO code."; return;
        }
        _session.Divert(icao);
    }

    private void SetupCabin(string icao, FlightPlan f) {
        // A saved per-type choice wins; otherwise CabinPolicy decides from the type and the loaded
        // aircraft's title.
        var auto = _settings.Announcements.TryGetValue(icao, out var saved)
            ? saved
            : CabinPolicy.EnabledByDefault(icao, _telemetry?.AircraftTitle);
        var clips = ClipLibrary.FromFolders(new[] { AppPaths.AudioLibrary });
        var settings = new CabinSettings {
            FlightTimeMin = f.PlannedBlockMin,
            International = _airports.TryGetValue(f.Departure, out var dep) && _airports.TryGetValue(f.Arrival, out var arr) && dep.Country != arr.Country,
        };
        // The engine is replaced under _lock because OnTelemetry may be stepping the old one on
        // the sim thread.
        lock (_lock) _cabin = new CabinEngine(clips, _audio, settings, log: m => Log("cabin: " + m)) { Aircraft = icao, Auto = auto };
        Log($"cabin: announcements {(auto ? "on" : "off")} for {icao} ({_telemetry?.AircraftTitle})");
    }

    private void OnTelemetry(Telemetry t) {
        // Runs on the sim source's thread; samples rejected by the filter change nothing, not even
        // _telemetry.
        if (!_filter.Check(t).ok) return;
        LogLVarChanges(t);
        _telemetry = t;
        switch (_session) {
            // Only an unfiled session gets telemetry and track points; after filing the cabin
            // still steps below.
            case { Filed: false } flight:
                flight.OnTelemetry(t);
                lock (_flightLog)
                    if (_track.Count == 0 || Geo.DistanceNm(_track[^1][0], _track[^1][1], t.Lat, t.Lon) > 0.5)
                        _track.Add([Math.Round(t.Lat, 4), Math.Round(t.Lon, 4)]);   // ~10 m resolution
                break;
        }
        lock (_lock) {
            if (_cabin != null) {
                // The sim's local hour, when known, is passed on before stepping with a snapshot
                // stamped in monotonic seconds.
                if (t.LocalHour is { } hour) _cabin.SimHour = hour;
                _cabin.Step(CabinSnapshotMapper.From(t, _mono.Elapsed.TotalSeconds));
            }
        }
    }

    /// <summary>The LVars in the connected aircraft's profile, logged on change -- so a profile can learn an aircraft.</summary>
    private void LogLVarChanges(Telemetry t) {
        if (t.LVars is not { Count: > 0 }) return;
        // Profile names get an "L:" prefix, and sample keys match with or without it, so both
        // "L:X" and "X" count for a profile LVar "X".
        var mine = AircraftProfiles.For(t.AircraftTitle).LVars.Select(n => "L:" + n).ToHashSet();
        var lvars = t.LVars.Where(kv => mine.Contains(kv.Key) || mine.Contains("L:" + kv.Key))
                           .ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 2));
        // With no matching LVars the snapshot resets, so the next matching sample logs a full
        // snapshot again.
        if (lvars.Count == 0) { _lvars = null; return; }
        // The first sample logs all values sorted by name; later ones log only changes, and a
        // newly seen key logs with 0 as its previous value.
        if (_lvars is null) Log("lvar: snapshot " + string.Join(", ", lvars.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}")));
        else foreach (var (code, value) in lvars)
            if (!_lvars.TryGetValue(code, out var before) || before != value) Log($"lvar: {code} {before} -> {value}");
        _lvars = lvars;
    }

    private async Task FileAsync(string notes) {
        // Filing needs a session whose engine is ready to file; otherwise the command does
        // nothing.
        if (_session is not { Engine.ReadyToFile: true } flight) return;
        Busy();
        _filed = await flight.FileAsync(notes);
        _audio.StopMusic(500);
    }

    private async Task CancelFlightAsync() {
        if (_session == null) return;
        Busy();
        // The server cancel comes first: if it throws, the session stays and the pilot remains on
        // the flight.
        await _session.CancelAsync();
        await EndSessionAsync();
        _screen = "dispatch";
        await LoadDispatchAsync();
    }

    private async Task FinishAsync() {
        await EndSessionAsync();
        // The selection is cleared so the reload picks the first bid afresh instead of keeping the
        // flown flight.
        _selected = null;
        _screen = "dispatch";
        await LoadDispatchAsync();
    }

    private async Task EndSessionAsync() {
        // The cabin is cleared under _lock first, so the sim thread stops stepping it before audio
        // is stopped and the session disposed.
        lock (_lock) _cabin = null;
        _audio.Skip(); _audio.StopMusic(500);
        if (_session != null) await _session.DisposeAsync();
        _session = null;
    }

    // ----- chat ---------------------------------------------------------------

    private string _chatKey = "crew";
    /// <summary>
    /// User id to "ident name", filled from received messages and the online list; Label uses it
    /// for direct-message conversation names.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();
    /// <summary>
    /// Banner text for the page; the "dismiss" command clears it.
    /// </summary>
    private string? _notice;
    private string _noticeKind = "info";
    private NotificationService? _notifications;

    private void StartChat() {
        if (_api == null || _pilot == null) return;
        // Cancels any previous loops before new ones start, so re-signing in doesn't leave two
        // pollers running.
        _chatCts?.Cancel();
        _chatCts = new CancellationTokenSource();
        // Seeded with the saved read positions so unread counts carry across launches.
        _chat = new ChatService(_api, _pilot.Id, _settings.ChatRead, log: Log);
        _chat.Received += msgs => {
            // Senders are cached for labels before any sound or toast, and one tone plays per
            // batch only when a message is from someone else.
            foreach (var m in msgs) if (m.From is { } f) _names[f.Id] = $"{f.Ident} {f.Name}";
            if (_settings.MessageSound && msgs.Any(m => m.From?.Id != _chat?.MyUserId)) _audio.PlayTone(AppPaths.MessageTone);
            // Toasts go out for every message except important broadcasts, which the
            // ImportantBroadcast handler shows as a warning banner and toast.
            if (_settings.DesktopNotifications)
                foreach (var m in msgs.Where(m => m.Channel is not "broadcast" || !m.Important))
                    _notify(m.From is { } f ? f.Ident + " " + f.Name : "ELVIVEX staff", m.Body);
        };
        _chat.ImportantBroadcast += m => { _notice = m.Body; _noticeKind = "warn"; _notify("ELVIVEX staff", m.Body); };
        // A stop is surfaced through _error, which the next publish shows.
        _chat.Stopped += _ => _error = "Chat stopped: please sign in again.";
        // Started without awaiting, so StartChat returns at once; both loops take the shared token
        // that sign-out and dispose cancel.
        _chat.RunAsync(_chatCts.Token);
        // Starts from the saved position and rank, and each notification saves the advanced
        // position so it isn't shown again after a restart.
        _notifications = new NotificationService(_api, _settings.NotificationsSince, _settings.LastRankId, log: Log);
        _notifications.Notified += n => {
            // An empty body shows only the title; a rejected PIREP shows as a warning, anything
            // else as info.
            _notice = n.Body.Length > 0 ? n.Title + ". " + n.Body : n.Title; _noticeKind = n.Type == "pirep_rejected" ? "warn" : "info";
            if (_settings.DesktopNotifications) _notify(n.Title, n.Body);
            (_settings.NotificationsSince, _settings.LastRankId) = (_notifications.Position.Since, _notifications.Position.RankId);
            _settings.Save();
        };
        _notifications.RunAsync(_chatCts.Token);
    }

    /// <summary>
    /// Re-copy the fleets now rather than waiting out the installer's own 30 minutes, so
    /// pressing Check, changing a preference, or picking a folder don't appear to do nothing.
    /// </summary>
    private async Task LiveriesCommandAsync(System.Text.Json.JsonElement m) {
        // Each recognised action saves the settings and syncs now; an unknown action returns
        // without saving or syncing.
        switch (Str(m, "action")) {
            // Missing or non-boolean "on" turns automatic liveries on.
            case "auto": _settings.LiveriesAuto = Bool(m, "on") ?? true; break;
            case "fleet":
                // "on": false adds the fleet to the off set; true or a missing value removes it,
                // turning it on.
                if (Str(m, "fleet") is { Length: > 0 } fleet)
                    if (Bool(m, "on") == false) _settings.LiveryFleetsOff.Add(fleet); else _settings.LiveryFleetsOff.Remove(fleet);
                break;
            case "pickFolder": {
                var sim = Str(m, "sim");
                // Only the two known sim keys are accepted, and only when the host supplied a
                // folder dialog.
                if (sim is not ("2020" or "2024") || _pickFolder is null) return;
                // The dialog opens at the Community folder already found for that sim, if any; a
                // cancelled dialog returns without saving.
                var initial = LocateCommunity().FirstOrDefault(l => l.Sims.Contains(sim))?.Community;
                if (await _pickFolder(initial) is not { } chosen) return;   // cancelled
                // A folder that isn't itself named Community but contains one is used through that
                // child: picking "D:\MSFS\Packages" that holds "Community" stores
                // "D:\MSFS\Packages\Community".
                if (!string.Equals(Path.GetFileName(chosen.TrimEnd('\\', '/')), "Community", StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(Path.Combine(chosen, "Community")))
                    chosen = Path.Combine(chosen, "Community");
                _settings.CommunityFolders[sim] = chosen;
                Log($"liveries: MSFS {sim} Community folder set to {chosen}");
                break;
            }
            case "resetFolder":
                _settings.CommunityFolders.Remove(Str(m, "sim"));
                break;
            // Check changes nothing; it only falls through to the save, the fresh sim look and the
            // sync below.
            case "check":
                break;
            default: return;
        }
        _settings.Save();
        // A fresh look so the page shows the new folders and running state at once instead of
        // after the five-second cache.
        SimLook(fresh: true);
        SyncLiveriesAsync();
    }

    private LiveryManager CreateLiveryManager() {
        // No client timeout, so long livery downloads aren't cut off by HttpClient's default 100
        // seconds.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GALSAVAN/" + Version);
        // The livery list is read through whichever client is current; while signed out that
        // callback throws.
        var manager = new LiveryManager(
            ct => _api is { } api ? api.GetLiveriesAsync(ct) : throw new InvalidOperationException("not signed in"),
            new LiveryInstaller(http, Log),
            AppPaths.Liveries, LocateCommunity, SimRunning,
            prefs: () => new LiveryPrefs(_settings.LiveriesAuto, _settings.LiveryFleetsOff),
            log: Log);

        // The installer reports often while it works; publish at most every 300 ms.
        var lastPublish = DateTime.MinValue;
        // Events within 300 ms of the last publish are dropped; the next later event or any other
        // Publish carries the state.
        manager.Changed += () => {
            if (DateTime.UtcNow - lastPublish < TimeSpan.FromMilliseconds(300)) return;
            lastPublish = DateTime.UtcNow;
            Publish();
        };

        // Sync on the interval, and sooner when items are waiting for both sims to be closed.
        _ = Task.Run(async () => {
            // Every 60 seconds: skip while signed out or mid-sync, otherwise sync when the
            // 30-minute interval has passed, or when items wait and neither sim is running.
            while (true) {
                await Task.Delay(TimeSpan.FromSeconds(60));
                if (_api == null || manager.Running) continue;
                var waiting = manager.Snapshot().Items.Any(i => i.State == "waiting");
                // A fresh look, so the running-sim test isn't answered from a cache up to five
                // seconds old.
                var (msfs20, msfs24, _) = SimLook(fresh: true);
                if (DateTime.UtcNow - _liveriesChecked > LiveryInterval || (waiting && !msfs20 && !msfs24))
                    await SyncLiveriesAsync();
            }
        });
        return manager;
    }

    /// <summary>
    /// Community folders of MSFS 2020 and MSFS 2024, found on the machine or set by the user.
    /// </summary>
    private IReadOnlyList<SimLocation> LocateCommunity() => SimFolders.Locate(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        _settings.CommunityFolders,
        Directory.Exists,
        p => File.Exists(p) ? File.ReadAllText(p) : null);

    /// <summary>Whether the given sim's process is running.</summary>
    private static bool SimRunning(string sim) {
        // An unknown sim key counts as not running.
        if (!SimFolders.ProcessNames.TryGetValue(sim, out var name)) return false;
        var procs = Process.GetProcessesByName(name);
        // Each returned process handle is disposed; the array's length still gives the count.
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }

    /// <summary>
    /// Both on one snapshot, so the two MSFS versions on a machine agree with each other rather
    /// than being locked at separate times. Cached for five seconds because this runs on every
    /// publish.
    /// </summary>
    private (bool Msfs20, bool Msfs24, IReadOnlyList<SimLocation> Locations) SimLook(bool fresh = false) {
        // Cache hit: under five seconds old and no fresh look asked for.
        if (!fresh && _simLook is var (at, m20, m24, locs) && DateTime.UtcNow - at < TimeSpan.FromSeconds(5))
            return (m20, m24, locs);
        IReadOnlyList<SimLocation> locations;
        // A locate failure is logged and treated as no folders found, so publishing never fails on
        // it.
        try { locations = LocateCommunity(); } catch (Exception e) { Log("liveries: locate: " + e.Message); locations = []; }
        var msfs20 = SimRunning("2020");
        var msfs24 = SimRunning("2024");
        // Both running flags and the folders are stored with one timestamp.
        _simLook = (DateTime.UtcNow, msfs20, msfs24, locations);
        return (msfs20, msfs24, locations);
    }

    /// <summary>
    /// How long after a sync's start the background loop syncs again.
    /// </summary>
    private static readonly TimeSpan LiveryInterval = TimeSpan.FromMinutes(30);

    /// <summary>Runs a livery sync; failures go to the log.</summary>
    private async Task SyncLiveriesAsync() {
        // Does nothing while signed out, since the livery list needs the API client.
        if (_api == null) return;
        // Stamped before syncing so the interval counts from the start; a failed sync still waits
        // the full interval.
        _liveriesChecked = DateTime.UtcNow;
        try { await _liveries!.SyncAsync(); }
        catch (Exception ex) { Log("liveries: " + ex); }
        finally { Publish(); }
    }

    /// <summary>After the sim disconnects, wait twenty seconds before syncing the liveries again.</summary>
    private async Task SyncLiveriesSoonAsync() {
        await Task.Delay(TimeSpan.FromSeconds(20));
        await SyncLiveriesAsync();
    }

    private void SaveChatRead() {
        if (_chat == null) return;
        // The read positions are copied into a new dictionary before saving.
        _settings.ChatRead = _chat.ReadPositions().ToDictionary(k => k.Key, k => k.Value);
        _settings.Save();
    }

    /// <summary>No flight, nothing to resume, nothing busy, and on the sign-in or dispatch screen.</summary>
    private bool IdleForUpdate => _session == null && _resume == null && !_busy && _screen is "signin" or "dispatch";

    /// <summary>
    /// Manual update from the web: check synchronously so the page gets our answer
    /// immediately, and restart at once if there's an update (the idle gate is skipped –
    /// the pilot asked). With a flight in progress the relaunch carries the resume flag,
    /// so after sign-in the flight comes back instead of starting again.
    /// </summary>
    private async Task UpdateNowAsync() {
        // Needs an installed updater and no restart already under way.
        if (!_updater.Installed || _updating) return;
        // The status moves through checking to failed, latest or restarting; each value is
        // published for the page.
        _updateStatus = "checking";
        Publish();
        string? version;
        try { version = await _updater.CheckNowAsync(); }
        catch (Exception ex) { Log("update: " + ex.Message); _updateStatus = "failed"; return; }
        // A null version means nothing newer is available.
        if (version == null) { _updateStatus = "latest"; return; }
        _updating = true;
        _updateStatus = "restarting";
        _notice = $"Updating GALSAVAN to {version}." + (_session != null ? " Your flight resumes after the restart." : "");
        _noticeKind = "info";
        Log($"update: restarting into {version} (update now{(_session != null ? ", flight in progress" : "")})");
        // Restart on exit; with a flight in progress the relaunch carries ResumeArg so
        // RestoreAsync resumes it after sign-in.
        _updater.RestartOnExit = true;
        if (_session != null) _updater.RestartArgs = [ResumeArg];
        Publish();
        // The 1.5-second pause lets the page show the restarting notice before the host closes the
        // app.
        await Task.Delay(1500);
        _exit();
    }

    private async Task MaybeUpdateAsync() {
        // Needs a downloaded version, no restart under way and an idle app.
        if (_updating || _updater.ReadyVersion is not { } v || !IdleForUpdate) return;
        _updating = true;
        _notice = $"Updating GALSAVAN to {v}. It restarts in a few seconds.";
        _noticeKind = "info"; Publish();
        // Five seconds of warning, then idle is checked again: a command started meanwhile cancels
        // the restart and removes the notice.
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (!IdleForUpdate) { _updating = false; _notice = null; Publish(); return; }
        Log("update: restarting into " + v);
        // Only a restart flag, no resume argument: the idle check already ruled out a flight or
        // checkpoint.
        _updater.RestartOnExit = true;
        _exit();
    }

    private async Task ChatSendAsync(string key, string body, string? to) {
        // Blank bodies and a missing chat service are ignored.
        if (_chat == null || string.IsNullOrWhiteSpace(body)) return;
        ChatMessage r;
        // "crew" posts to crew, "dm:57" sends to user 57, and any other key sends to the typed
        // recipient.
        if (key == "crew") r = await _chat.SendToCrewAsync(body);
        else if (key.StartsWith("dm:") && key.Length > 3) r = await _chat.SendDirectAsync(key[3..], body);
        else r = await _chat.SendDirectAsync(to, body);   // compose to an arbitrary callsign
        // After a direct send the view follows into that conversation: sending to a callsign whose
        // user id is 57 switches _chatKey to "dm:57".
        if (r.ToUserId is int id && key != "crew") _chatKey = "dm:" + id;     // follow through into a new conversation
    }

    public async ValueTask DisposeAsync() {
        // Persistence runs before teardown: the updater's exit step, read positions, then the
        // notification position.
        _updater.ApplyOnExit();
        SaveChatRead();
        if (_notifications != null) {
            (_settings.NotificationsSince, _settings.LastRankId) = (_notifications.Position.Since, _notifications.Position.RankId);
            _settings.Save();
        }
        // Loops are cancelled and the sim stopped before the session ends, so no telemetry arrives
        // during teardown.
        _chatCts?.Cancel();
        _sim.Stop();
        await EndSessionAsync();
        _audio.Dispose();
        _outbox.Dispose();
        _log.Dispose();
    }

    private void ApplySettings(System.Text.Json.JsonElement m) {
        // Each setting is optional; numbers are applied only when the JSON value is a number, and
        // the audio object takes the new value at once.
        if (m.TryGetProperty("audioDevice", out var dev) && dev.ValueKind == System.Text.Json.JsonValueKind.Number) {
            _settings.AudioDevice = dev.GetInt32();
            _audio.DeviceNumber = _settings.AudioDevice;
        }
        if (m.TryGetProperty("announcementVolume", out var av) && av.ValueKind == System.Text.Json.JsonValueKind.Number) {
            _settings.AnnouncementVolume = av.GetDouble();
            // Volumes are stored as doubles and handed to the audio object as floats.
            _audio.AnnouncementVolume = (float)av.GetDouble();
        }
        if (m.TryGetProperty("musicVolume", out var mv) && mv.ValueKind == System.Text.Json.JsonValueKind.Number) {
            _settings.MusicVolume = mv.GetDouble();
            _audio.MusicVolume = (float)mv.GetDouble();
        }
        // Present but not literally true turns the option off.
        if (m.TryGetProperty("notifications", out var n)) _settings.DesktopNotifications = n.ValueKind == JsonValueKind.True;
        if (m.TryGetProperty("messageSound", out var ms)) _settings.MessageSound = ms.ValueKind == JsonValueKind.True;
        // Announcements are stored per aircraft type and need a selected aircraft; a running cabin
        // engine picks up the change under the lock.
        if (m.TryGetProperty("announcements", out var ann) && SelectedAircraft is { } ac) {
            _settings.Announcements[ac.Icao] = ann.ValueKind == System.Text.Json.JsonValueKind.True;
            lock (_lock) if (_cabin != null) _cabin.Auto = _settings.Announcements[ac.Icao];
        }
        _settings.Save();
    }

    // ----- state out -----------------------------------------------------------

    public void Publish() {
        // Serialization errors are logged and nothing is sent, so one bad field doesn't break the
        // command that called Publish.
        try { _publish(JsonSerializer.Serialize(State(), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })); }
        catch (Exception ex) { Log("publish: " + ex.Message); }
    }

    private object State() {
        // Shared flight shape for bids, nearby flights and the selection; "type" joins the
        // aircraft types, for example "A320, A321".
        object FlightJson(FlightOption f) => new {
            flightId = f.FlightId, bidId = f.BidId, ident = f.Ident, dep = f.Dep, arr = f.Arr,
            alt = f.Alt, depTime = f.DepTime, blockMin = f.BlockMin, distanceNm = f.DistanceNm,
            level = f.Level, hasBid = f.HasBid, type = string.Join(", ", f.Types),
            selected = f.FlightId == _selected?.FlightId,
        };
        // Telemetry is read once because the sim thread may replace it while the snapshot is
        // built.
        var telemetry = _telemetry;
        var aircraft = SelectedAircraft;
        // Nearby excludes flights already bid on; checks are computed only on the preflight
        // screen; announcements show the saved per-type choice, else the default; cabin is null
        // without an engine.
        return new {
            version = Version, update = _updater.ReadyVersion, updateStatus = _updateStatus,
            updatable = _updater.Installed, screen = _screen, busy = _busy, error = _error,
            notice = _notice, noticeKind = _noticeKind,
            dark = _settings.Dark, compact = _settings.Compact,
            pilot = _pilot == null ? null : new { ident = _pilot.Ident, name = _pilot.Name, airport = _pilot.CurrAirport },
            sim = new { connected = _simState == SimConnectionState.Connected, status = _simState.ToString(), aircraft = telemetry?.AircraftTitle },
            dispatch = new {
                bids = _bids.Select(FlightJson), nearby = _nearby.Where(f => _bids.All(b => b.FlightId != f.FlightId)).Select(FlightJson),
                resume = _resume is var (_, sv) ? new { ident = sv.Plan!.FlightNumber, dep = sv.Plan.Departure, arr = sv.Plan.Arrival, status = sv.Engine!.Status } : null,
                selectedFlight = _selected == null ? null : new { flight = FlightJson(_selected), route = _selected.Route,
                    ofp = _ofp == null ? null : new { level = _ofp.CruiseFt, route = _ofp.Route, distanceNm = _ofp.RouteDistanceNm ?? _ofp.AirDistanceNm,
                        blockMin = _ofp.BlockMin, fuelLbs = _ofp.RampFuelLbs, alternate = _ofp.Alternate,
                        originRunway = _ofp.OriginRunway, destinationRunway = _ofp.DestinationRunway,
                        aircraftIcao = _ofp.AircraftIcao, registration = _ofp.Registration,
                        schedOut = _ofp.SchedOut?.ToString("HH:mm") + (_ofp.SchedOut != null ? "z" : ""),
                        schedIn = _ofp.SchedIn?.ToString("HH:mm") + (_ofp.SchedIn != null ? "z" : "") },
                    ofpError = _ofpError, freePlan = _selected.SimbriefId != null,
                    dep = AirportName(_selected.Dep), arr = AirportName(_selected.Arr),
                    aircraft = SelectedAircraft is { } sa ? $"{sa.Registration} ({sa.Icao})" : null },
            },
            checks = _screen == "preflight" ? Checks().Select(c => new { ok = c.Ok, text = c.Text }) : null,
            flight = _session == null ? null : FlightState(_session, telemetry, AirportName,
                icao => icao != null && _airports.TryGetValue(icao, out var ap) ? new[] { ap.Lat, ap.Lon } : null),
            chat = ChatState(),
            settings = new { audioDevice = _settings.AudioDevice, audioDevices = SafeDevices(),
                announcementVolume = _settings.AnnouncementVolume, musicVolume = _settings.MusicVolume,
                notifications = _settings.DesktopNotifications, messageSound = _settings.MessageSound,
                aircraft = aircraft?.Icao,
                announcements = aircraft == null ? (bool?)null
                    : _settings.Announcements.TryGetValue(aircraft.Icao, out var aa) ? aa
                    : CabinPolicy.EnabledByDefault(aircraft.Icao, telemetry?.AircraftTitle) },
            liveries = LiveriesState(),
            cabin = _cabin == null ? null : new {
                auto = _cabin.Auto, nowPlaying = _audio.NowPlaying, musicPlaying = _audio.MusicPlaying,
                types = _cabin.Types(), played = CabinPlayed(), phase = _cabin.Tracker.Phase },
        };
    }

    private object LiveriesState() {
        // _liveries is set in the constructor, so it is never null when publishing.
        var status = _liveries!.Snapshot();
        // Uses the cached look; this runs on every publish.
        var look = SimLook();
        object SimJson(string sim) {
            // Per sim: the folder found, whether a custom folder is set, the custom path if it
            // can't be found, and whether that sim is running.
            var location = look.Locations.FirstOrDefault(l => l.Sims.Contains(sim));
            var custom = _settings.CommunityFolders.TryGetValue(sim, out var c) ? c : null;
            return new {
                key = sim,
                found = location?.Community,
                custom = custom != null,
                missing = custom != null && location == null ? custom : null,
                running = sim == "2020" ? look.Msfs20 : look.Msfs24,
            };
        }
        // Sizes in bytes are divided by 1048576, so 5242880 bytes shows as 5 MB; each fleet's
        // count and size cover only its own items.
        return new {
            auto = _settings.LiveriesAuto,
            running = _liveries.Running,
            message = status.Message,
            lastCheck = status.LastCheck?.ToString("HH:mm"),
            canPick = _pickFolder is not null,
            sims = new object[] { SimJson("2020"), SimJson("2024") },
            fleets = status.Fleets.Select(f => new {
                key = f.Key, name = f.Name,
                enabled = !_settings.LiveryFleetsOff.Contains(f.Key),
                items = status.Items.Count(i => i.Fleet == f.Key),
                mb = status.Items.Where(i => i.Fleet == f.Key).Sum(i => i.Size) / 1048576,
            }),
            items = status.Items.Select(i => new { i.Id, i.Title, i.Fleet, i.FleetName,
                i.Sim, i.Version, mb = i.Size / 1048576, i.State, i.Text, i.Image }),
        };
    }

    private string[] CabinPlayed() {
        // Copied under _lock because the sim thread adds to the played list.
        lock (_lock) return _cabin?.Played.ToArray() ?? [];
    }

    /// <summary>
    /// Listing devices may throw; an empty list keeps the settings panel working.
    /// </summary>
    private static IReadOnlyList<string> SafeDevices() { try { return CabinAudio.OutputDevices(); } catch { return []; } }

    /// <summary>
    /// Name from the airport cache only; an unknown code gives null.
    /// </summary>
    private string? AirportName(string? icao) => icao != null && _airports.TryGetValue(icao, out var a) ? a.Name : null;

    private object FlightState(FlightSession s, Telemetry? t, Func<string?, string?> name, Func<string?, double[]?> pos) {
        var e = s.Engine;
        var r = e.Record;
        var p = s.Plan;
        // A diversion replaces the arrival for naming, distance and ETA, while arrIcao still
        // reports the planned arrival.
        var to = r.DivertedTo ?? p.Arrival;

        // ETA from the distance to the arrival airport and ground speed, once airborne above 100 kt.
        DateTime? eta = (pos(to) is { } here && t != null) ? Core.Sim.Geo.DistanceNm(t.Lat, t.Lon, here[0], here[1]) is var d
            && t is { GroundSpeedKt: > 100, OnGround: false } ? DateTime.UtcNow.AddHours(d / Math.Max(t.GroundSpeedKt * 0.85, 120)).AddMinutes(6) : null : null;

        // Estimated arrival, worked out above: distance over 85% of ground speed, floored at 120
        // kt, plus 6 minutes, airborne above 100 kt only. 340 nm at 400 kt is 340 / 340 = 1 hour,
        // so 66 minutes from now.
        var uplink = s.Uplink?.Status;

        List<object> log;
        List<double[]> track;
        // The newest 40 events, newest first, and a track copy, both taken under the list lock so
        // the telemetry thread can keep appending.
        lock (_flightLog) { log = _flightLog.TakeLast(40).Reverse().ToList(); track = _track.ToList(); }
        Dictionary<string, string> times;
        // Phase times copied under their own lock.
        lock (_phaseTimes) times = new(_phaseTimes);
        var arrPos = pos(to);

        // On-time uses the actual block-on time, else the ETA; minute totals are truncated, so
        // 95.8 becomes 95; scoring hits with zero points are hidden and the rest shown negated, so
        // -5 displays as 5.
        return new {
            filed = s.PirepId,
            flightNumber = p.FlightNumber,
            depIcao = p.Departure,
            arrIcao = p.Arrival,
            altIcao = p.Alternate,
            divertedTo = to,
            depName = name(p.Departure),
            arrName = name(to),
            depPos = pos(p.Departure),
            arrPos,
            altPos = pos(p.Alternate),
            aircraft = $"{p.AircraftIcao}, {p.Registration}",
            plannedTrack = p.Fixes.Select(x => new[] { x.Lat, x.Lon }),
            onTime = (e.Record.BlockOn ?? eta) is { } en ? FlightEngine.OnTime(en, p.SchedIn) is { } ot
                ? new { text = ot.Text, late = ot.Minutes, actual = e.Record.BlockOn != null } : null : null,
            status = e.Status,
            taxiIn = e.TaxiIn,
            diverted = r.DivertedTo,
            times,
            telemetry = t == null ? null : new {
                altitude = Math.Round(t.AltitudeMslFt), gs = Math.Round(t.GroundSpeedKt),
                vs = Math.Round(t.VsFpm) + 0d, fuel = Math.Round(t.FuelLbs),
                distanceToArrNm = t == null || arrPos == null ? (double?)null
                    : Math.Round(Core.Sim.Geo.DistanceNm(t.Lat, t.Lon, arrPos[0], arrPos[1])),
                eta = eta?.ToString("HH:mm") + (eta != null ? "z" : ""),
            },
            position = t == null ? null : new[] { t.Lat, t.Lon, t.HeadingTrue },
            track,
            events = log,
            stuck = uplink is { ConsecutiveFailures: > 0 },
            pending = uplink == null ? 0 : uplink.PendingPositions + uplink.PendingLogs,
            stoppedBy = uplink?.StoppedBy is { } sb ? SignIn.UserMessage(sb) : null,
            readyToFile = e.ReadyToFile,
            done = _filed == null ? null : new { id = _filed.Id, url = SiteUrl + "pireps/" + _filed.Id },
            landing = r.LandingReport == null ? null : new {
                rateFpm = r.LandingReport.RateFpm, gForce = r.LandingReport.GForce,
                speedKt = r.LandingReport.SpeedKt, pitchDeg = r.LandingReport.PitchDeg,
                flaps = r.LandingReport.Flaps, bounces = r.LandingReport.Bounces,
                runway = r.LandingReport.Runway, touchdownFt = r.LandingReport.TouchdownFt,
                centerlineFt = r.LandingReport.CenterlineFt is { } cl ? Math.Abs(cl) : (double?)null,
                crossingHeightFt = r.LandingReport.CrossingHeightFt,
            },
            flight = new {
                depTime = r.BlockOff?.ToString("HH:mm") + (r.BlockOff != null ? "z" : ""),
                takeoff = r.Takeoff?.ToString("HH:mm") + (r.Takeoff != null ? "z" : ""),
                landing = r.Landing?.ToString("HH:mm") + (r.Landing != null ? "z" : ""),
                arrTime = r.BlockOn?.ToString("HH:mm") + (r.BlockOn != null ? "z" : ""),
                blockMinutes = r.BlockOff is { } off && r.BlockOn is { } on ? (int?)(on - off).TotalMinutes : null,
                flightMinutes = r.Takeoff is { } tk && r.Landing is { } ldT ? (int?)(ldT - tk).TotalMinutes : null,
                landDownMinutes = r.Landing is { } ld && r.BlockOn is { } bo ? (int?)(bo - ld).TotalMinutes : null,
                distanceNm = Math.Round(r.DistanceNm),
                fuelUsed = r.BlockFuel is { } a && r.BlockOnFuel is { } b ? (double?)Math.Round(a - b) : null,
            },
            score = r.Score,
            hits = r.Hits.Where(h => h.Points != 0).Select(h => new { rule = h.Name, points = -h.Points }),
        };
    }

    private object? ChatState() {
        // Null while signed out; the page then shows no chat.
        if (_chat == null) return null;
        // Online users refresh the name cache before any labels are made.
        foreach (var o in _chat.Online) _names[o.Id] = $"{o.Ident} {o.Name}";
        var convs = _chat.Conversations().ToList();
        // Crew is always first, even with no messages yet.
        if (!convs.Contains("crew")) convs.Insert(0, "crew");
        // A direct conversation just started from compose has no messages yet; adding it keeps it
        // in the list.
        if (_chatKey.StartsWith("dm:") && !convs.Contains(_chatKey)) convs.Add(_chatKey);
        // Resolve names for anyone we haven't met since launch.
        foreach (var m in _chat.Conversation(_chatKey)) if (m.From is { } f) _names[f.Id] = $"{f.Ident} {f.Name}";
        // Only the newest 200 messages are sent; the open conversation shows 0 unread, and day and
        // time are in UTC.
        return new {
            current = _chatKey,
            unread = _chat.UnreadTotal(),
            conversations = convs.Select(k => new { key = k, name = Label(k), unread = k == _chatKey ? 0 : _chat.Unread(k) }),
            messages = _chat.Conversation(_chatKey).TakeLast(200).Select(m => new {
                id = m.Id, mine = m.From?.Id == _chat.MyUserId,
                from = m.From is { } u ? $"{u.Ident} {u.Name}" : "ELVIVEX staff",
                body = m.Body, time = m.CreatedAt.ToUniversalTime().ToString("HH:mm") + "z", imp = m.Important,
                day = m.CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            }),
            online = _chat.Online.Select(p => new {
                id = p.Id, ident = p.Ident, name = p.Name, me = p.Id == _chat.MyUserId,
                flight = p.Flight == null ? null : new { ident = p.Flight.Ident, dep = p.Flight.Dep, arr = p.Flight.Arr, status = p.Flight.Status },
            }),
        };
    }

    /// <summary>
    /// "dm:57" shows the cached name or "Pilot 57"; any other key is shown as is.
    /// </summary>
    private string Label(string key) => key switch {
        "crew" => "Crew",
        "broadcast" => "ELVIVEX staff",
        _ when key.StartsWith("dm:") && int.TryParse(key[3..], out var id) => _names.GetValueOrDefault(id, "Pilot " + id),
        _ => key,
    };

    // ----- web message helpers ---------------------------------------------

    private static string Str(System.Text.Json.JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Null when the property is missing or not a JSON boolean, so callers can tell absent from
    /// false.
    /// </summary>
    private static bool? Bool(System.Text.Json.JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetBoolean() : null;
}
