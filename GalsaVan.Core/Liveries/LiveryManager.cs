using System.IO;
using System.Text.Json;

namespace GalsaVan.Core.Liveries;

/// <summary>
/// Keeps the core livery set on the virtual airline's fleets. Give it the feed, a way to find every simulator
/// location and what is running, and it installs what's missing, replaces what changed, and never touches a
/// pack the pilot put there.
/// </summary>
/// <remarks>
/// One pass at a time. Another request while a pass is running asks for one more pass afterwards instead of a
/// second pass in parallel.
/// <para>The state file is the record of what this tool installed: community folder, package, livery id,
/// version, hash.</para>
/// </remarks>
public sealed partial class LiveryManager
{
    private readonly Func<CancellationToken, Task<LiveryFeed>> _fetch;
    private readonly LiveryInstaller _installer;
    private readonly string _statePath;
    private readonly Func<IReadOnlyList<SimLocation>> _locate;
    private readonly Func<string, bool> _simRunning;
    private readonly Func<LiveryPrefs> _prefs;
    private readonly Action<string> _log;
    private readonly Func<string, long?> _freeSpace;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _again;

    private LiveryFeed? _feed;
    private IReadOnlyList<SimLocation> _locations = Array.Empty<SimLocation>();
    private readonly Dictionary<int, (string State, string Text)> _states = new();
    private string? _message;
    private DateTime? _lastCheck;
    private string _phase = "idle";

    public event Action? Changed;

    public LiveryManager(Func<CancellationToken, Task<LiveryFeed>> fetch, LiveryInstaller installer,
        string statePath, Func<IReadOnlyList<SimLocation>> locate, Func<string, bool> simRunning,
        Func<LiveryPrefs> prefs, Action<string> log, Func<string, long?>? freeSpace = null)
    {
        _fetch = fetch;
        _installer = installer;
        _statePath = statePath;
        _locate = locate;
        _simRunning = simRunning;
        _prefs = prefs;
        _log = log;
        _freeSpace = freeSpace ?? DriveFree;
    }

    /// <summary>A pass is running right now.</summary>
    public bool Running => _gate.CurrentCount == 0;

    /// <summary>
    /// Runs one pass. A request made while one is running is remembered: it runs one more pass when the current
    /// one finishes.
    /// </summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        // A zero wait never queues a second pass; it only flags that one more pass is needed after
        // the current one.
        if (!await _gate.WaitAsync(0, ct)) { _again = true; return; }
        try
        {
            do
            {
                // Cleared before the pass, so a request that arrives during the pass still
                // triggers another loop.
                _again = false;
                await PassAsync(ct);
            } while (_again && !ct.IsCancellationRequested);
        }
        finally { _gate.Release(); }
        // A request that came after the loop's last check but before the release found the gate
        // still held: its pass runs now.
        if (_again && !ct.IsCancellationRequested) await SyncAsync(ct);
    }

    /// <summary>What the windows show: the feed, the fleets, and where each package stands.</summary>
    public LiveryStatus Snapshot()
    {
        lock (_lock)
        {
            var prefs = _prefs();
            var items = (_feed?.Items ?? Array.Empty<LiveryItem>()).Select(i =>
            {
                // Items with no recorded state yet show as queued.
                var (state, text) = _states.TryGetValue(i.Id, out var s) ? s : ("queued", "Not installed yet");
                if (prefs.DisabledFleets.Contains(i.Fleet)) { state = "off"; text = "Off for this aircraft"; }
                else if (!prefs.Auto && state != "installed") { state = "off"; text = "Automatic install is off"; }
                return new LiveryStatusItem(i.Id, i.Title, i.Fleet, i.FleetName, i.Sim, i.Version, i.Size,
                    state, text, i.Image);
            }).ToList();
            return new LiveryStatus(_phase, _message, _locations, _feed?.Fleets ?? Array.Empty<LiveryFleet>(),
                items, _lastCheck);
        }
    }

    private void Set(string phase, string? message = null)
    {
        lock (_lock) { _phase = phase; _message = message; }
        Changed?.Invoke();
    }

    private void SetItem(int id, string state, string text)
    {
        lock (_lock) _states[id] = (state, text);
        Changed?.Invoke();
    }

    private bool IsBlocked(int id)
    {
        lock (_lock) return _states.TryGetValue(id, out var s) && s.State == "blocked";
    }

    private async Task InstallAsync(LiveryItem item, IReadOnlyList<LiveryAction> actions,
        List<InstalledPackage> installed, CancellationToken ct)
    {
        var cdir = actions[0].Location.Community;
        var dir = LiveryInstaller.StagingDir(cdir);
        var zipSize = item.Size;
        foreach (var loc in actions.Select(a => a.Location).Distinct())
        {
            // Each location needs room for the unpacked package plus 200 MB headroom; only the
            // staging folder's drive also holds the zip. Example: a 300 MB pack unpacking to 900
            // MB needs 1,400 MB there and 1,100 MB elsewhere.
            var need = item.UnpackedSize + (loc.Community == cdir ? zipSize : 0) + 200L * 1024 * 1024;
            var free = _freeSpace(loc.Community);
            // A null free-space reading skips the check instead of blocking the install.
            if (free is long f && f < need)
                throw new IOException($"Not enough free disk space for {item.Title} ({need / 1048576:N0} MB needed, " +
                                      $"{f / 1048576:N0} MB free).");
        }

        SetItem(item.Id, "downloading", "Downloading 0%");
        var lastPct = -1;
        var zip = await _installer.DownloadAsync(item, dir,
            (have, total) =>
            {
                // With an unknown total the bar stays at 0% rather than dividing by zero.
                var pct = total > 0 ? (int)(have * 100 / total) : 0;
                // Whole percent steps only.
                if (pct == lastPct) return;
                lastPct = pct;
                SetItem(item.Id, "downloading", $"Downloading {pct}%");
            }, ct);

        SetItem(item.Id, "installing", "Installing");

        foreach (var a in actions)
        {
            var pkg = item.Packages.First(p => string.Equals(p.Name, a.Package, StringComparison.OrdinalIgnoreCase));
            var staged = await Task.Run(() => LiveryInstaller.Extract(zip, pkg, LiveryInstaller.StagingDir(a.Location.Community)), ct);

            // Checked after extracting and right before the swap, so the folder is never replaced
            // while a simulator that uses it is running.
            if (a.Location.Sims.Any(_simRunning))
                throw new IOException("MSFS was started during the install. It finishes when MSFS closes.");

            string? foreign = _installer.Swap(staged, a.Target, a.Kind == LiveryActionKind.InstallReplacingForeign);
            // Any earlier record for the same folder and package is dropped first, so each pair
            // has one entry.
            installed.RemoveAll(r => Same(r, a.Location.Community, a.Package));
            installed.Add(new(a.Location.Community, a.Package, item.Id, item.Version, item.Sha256));
            // Saved after every swap, so a failure partway through still leaves the record
            // matching the folders already replaced.
            SaveState(installed);
            _log($"liveries: installed {item.Title} v{item.Version} -> {a.Target}" +
                 (foreign != null ? $" (the folder already there was moved to {foreign})" : ""));
        }
        // The download is left behind if deletion fails; the install has already succeeded.
        try { File.Delete(zip); } catch (IOException) { }
    }

    private static bool Same(InstalledPackage r, string community, string package) =>
        LiveryPlanner.SamePath(r.Community, community) && string.Equals(r.Package, package, StringComparison.OrdinalIgnoreCase);

    public List<InstalledPackage> LoadState()
    {
        try
        {
            var s = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_statePath));
            // A file holding JSON null gives an empty list.
            return s?.Installed ?? new();
        }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (JsonException e)
        {
            _log($"liveries: state file unreadable, starting fresh: {e.Message}");
            return new();
        }
    }

    private void SaveState(List<InstalledPackage> installed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        // Written to a side file and then moved over the old one, so an interrupted save never
        // leaves a half-written state file.
        var tmp = _statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new StateFile { Installed = installed },
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _statePath, true);
    }

    private sealed class StateFile
    {
        public List<InstalledPackage> Installed { get; set; } = new();
    }

    private static long? DriveFree(string path)
    {
        // Free space is per drive root; a path that cannot be resolved gives null and the check is
        // skipped.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
    }
}
