using Velopack;
using Velopack.Sources;

namespace GalsaVan.App;

/// Updates through Velopack from a static web feed. A downloaded update is applied
/// when the app exits.
public sealed class Updater
{
    public const string FeedUrl = "https://updates.example/acars/feed";

    private readonly UpdateManager _mgr = new(new SimpleWebSource(FeedUrl));
    private readonly Action<string> _log;
    private UpdateInfo? _ready;

    public Updater(Action<string> log) => _log = log;

    /// False when the app was not installed by Velopack (e.g. a dev build) — the whole updater stays inert there
    public bool Installed => _mgr.IsInstalled;

    public bool RestartOnExit { get; set; }

    /// The version downloaded and waiting to be applied on exit, when there is one
    public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

    public async Task CheckAsync()
    {
        // Skipped outside a Velopack install, and once an update is already downloaded, so it
        // downloads only once.
        if (!_mgr.IsInstalled || _ready != null) return;
        try
        {
            // Null means no newer release on the feed.
            var info = await _mgr.CheckForUpdatesAsync();
            if (info == null) return;
            await _mgr.DownloadUpdatesAsync(info);
            _ready = info;
            _log("update: " + ReadyVersion + " downloaded, installs when the app closes");
        }
        catch (Exception ex) { _log("update: " + ex.Message); }
    }

    /// On-demand check + download — returns the version now ready, or null when already current.
    /// Unlike CheckAsync it throws on failure, so the caller can show the error.
    public async Task<string?> CheckNowAsync()
    {
        // No installed check here; the update manager's own failure reaches the caller.
        if (_ready != null) return ReadyVersion;
        var info = await _mgr.CheckForUpdatesAsync();
        if (info == null) return null;
        await _mgr.DownloadUpdatesAsync(info);
        _ready = info;
        _log("update: " + ReadyVersion + " downloaded (update now)");
        return ReadyVersion;
    }

    /// Arguments passed to the relaunched app when RestartOnExit
    public string[]? RestartArgs { get; set; }

    public void ApplyOnExit()
    {
        if (_ready == null) return;
        // Velopack waits for this process to exit, then applies silently; restart with RestartArgs
        // only when RestartOnExit was set.
        try { _mgr.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: RestartOnExit, restartArgs: RestartArgs); }
        catch (Exception ex) { _log("update: " + ex.Message); }
    }
}
