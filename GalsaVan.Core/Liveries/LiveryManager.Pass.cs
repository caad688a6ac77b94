namespace GalsaVan.Core.Liveries;

public sealed partial class LiveryManager
{
    /// <summary>
    /// One pass: fetch the feed, find the community folders, plan against the state file and what is on disk,
    /// then carry the plan out. A livery that fails shows its error on its own line; a pass that fails as a
    /// whole (no feed, say) shows in the phase and message and goes to the log.
    /// </summary>
    private async Task PassAsync(CancellationToken ct)
    {
        Set("checking", "Checking the livery list");
        try
        {
            var feed = await _fetch(ct);
            var locations = _locate();
            lock (_lock) { _feed = feed; _locations = locations; }
            if (locations.Count == 0) { Finish("idle", "No MSFS Community folder found."); return; }

            var prefs = _prefs();
            var installed = LoadState();
            // DisabledFleets is asked item by item, so its own comparer decides.
            var enabled = new HashSet<string>(feed.Items.Select(i => i.Fleet).Where(f => !prefs.DisabledFleets.Contains(f)));
            var plan = LiveryPlanner.Plan(feed.Items, enabled, locations, installed, LiveryInstaller.KindAt);

            // A link anywhere shows on the item even when its other folders install.
            var links = plan.Where(a => a.Kind == LiveryActionKind.BlockedByLink).GroupBy(a => a.Item.Id)
                .ToDictionary(g => g.Key, g => $"A link is in the way at {g.First().Target}; it is left alone");
            lock (_lock)
            {
                // Set afresh each pass, later kinds winning: installed, then queued, then blocked.
                _states.Clear();
                foreach (var a in plan.Where(a => a.Kind == LiveryActionKind.UpToDate))
                    _states[a.Item.Id] = ("installed", $"Installed v{a.Item.Version}");
                foreach (var a in plan.Where(IsInstall))
                    _states[a.Item.Id] = ("queued", a.Record is null ? "Queued" : $"Update to v{a.Item.Version} queued");
                foreach (var l in links) _states[l.Key] = ("blocked", l.Value);
            }
            // With automatic install off nothing on disk changes; the items show as off.
            if (!prefs.Auto) { Finish("idle", "Automatic install is off."); return; }

            Set("installing", "Updating liveries");
            int done = 0, removed = 0, waiting = 0, failed = 0;
            try
            {
                foreach (var a in plan.Where(a => a.Kind == LiveryActionKind.Forget))
                {
                    installed.RemoveAll(r => Same(r, a.Location.Community, a.Package));
                    _log($"liveries: {a.Target} is gone; forgetting it");
                }
                foreach (var a in plan.Where(a => a.Kind == LiveryActionKind.BlockedByLink))
                    _log($"liveries: {a.Target} is a link; not touching it");

                foreach (var a in plan.Where(a => a.Kind == LiveryActionKind.Remove))
                {
                    // A running sim holds its packages open; the removal waits for a later pass.
                    if (a.Location.Sims.Any(_simRunning)) { waiting++; continue; }
                    try
                    {
                        LiveryInstaller.Remove(a.Target);
                        installed.RemoveAll(r => Same(r, a.Location.Community, a.Package));
                        SaveState(installed);
                        removed++;
                        _log($"liveries: removed {a.Target}, no longer wanted");
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        failed++;
                        _log($"liveries: could not remove {a.Target}: {e.Message}");
                    }
                }

                foreach (var g in plan.Where(IsInstall).GroupBy(a => a.Item.Id))
                {
                    var item = g.First().Item;
                    // Folders whose sim is running wait for it to close; the others go ahead now.
                    var ready = g.Where(a => !a.Location.Sims.Any(_simRunning)).ToList();
                    try
                    {
                        if (ready.Count > 0) { await InstallAsync(item, ready, installed, ct); done++; }
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        _log($"liveries: {item.Title}: {e.Message}");
                        // A sim started during the install makes it wait rather than fail.
                        if (g.Any(a => a.Location.Sims.Any(_simRunning))) { waiting++; SetItem(item.Id, "waiting", e.Message); }
                        else { failed++; SetItem(item.Id, "error", e.Message); }
                        continue;
                    }
                    if (ready.Count < g.Count()) { waiting++; SetItem(item.Id, "waiting", "Waiting for MSFS to close"); }
                    else if (links.TryGetValue(item.Id, out var link)) SetItem(item.Id, "blocked", link);
                    else SetItem(item.Id, "installed", $"Installed v{item.Version}");
                }
            }
            finally
            {
                foreach (var dir in locations.Select(l => l.Community).Concat(plan.Select(a => a.Location.Community))
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                    LiveryInstaller.CleanStaging(dir);
                SaveState(installed);
            }

            var parts = new List<string>();
            if (done > 0) parts.Add($"{done} installed");
            if (removed > 0) parts.Add($"{removed} removed");
            if (waiting > 0) parts.Add($"{waiting} waiting for MSFS to close");
            if (links.Count > 0) parts.Add($"{links.Count} blocked by a link");
            if (failed > 0) parts.Add($"{failed} failed");
            Finish("idle", parts.Count == 0 ? "All liveries are up to date." : string.Join(", ", parts) + ".");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Set("idle"); throw; }
        catch (Exception e)
        {
            _log("liveries: check failed: " + e.Message);
            Set("error", "Livery check failed: " + e.Message);
        }
    }

    private static bool IsInstall(LiveryAction a) =>
        a.Kind is LiveryActionKind.Install or LiveryActionKind.InstallReplacingForeign;

    /// <summary>Ends a pass that ran its check: stamps the time and shows the outcome.</summary>
    private void Finish(string phase, string message)
    {
        lock (_lock) _lastCheck = DateTime.Now;
        Set(phase, message);
    }
}
