using System.Net;
using System.Text.Json;
using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Notifications;

/// <summary>One thing the website wants the pilot to see, as the website words it.</summary>
public sealed record PilotNotification(
    string Id,      // server's key, or "rank:<id>"
    string Type,
    string Title,
    string Body,
    string? Path,
    DateTime At);

/// <summary>
/// Polls the website for notifications and reports what's new. The client decides what a new
/// one is worth saying (the balloon) versus having been away for (the panel).
/// </summary>
public sealed class NotificationService
{
    private readonly PhpvmsClient _api;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;

    /// <summary>Catch-up cursor: everything the server put out before this already happened.</summary>
    private DateTime _since;

    /// <summary>Last rank seen. Ranks have no timestamp, so a change of id is the event.</summary>
    private int? _rankId;

    /// <summary>
    /// What this instance has already reported. Lives in memory, not state.json: the server's
    /// 30-day window covers a restart, and remembering ids unboundedly would grow forever.
    /// </summary>
    private readonly HashSet<string> _seen = new();

    /// <summary>How long to wait between polls.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A polling loop that disables itself on 404 (remote off) or a 401/403 signing error,
    /// needing a restart.
    /// </summary>
    public NotificationService(PhpvmsClient api, DateTime? since, int? lastRankId,
        TimeProvider? time = null, Action<string>? log = null)
    {
        _api = api;
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
        // With no saved cursor, catch-up starts from now, so nothing older is ever reported on a
        // first run.
        _since = since ?? _time.GetUtcNow().UtcDateTime;
        _rankId = lastRankId;
    }

    /// <summary>Raised once for each notification this instance hasn't reported yet, and for a rank change.</summary>
    public event Action<PilotNotification>? Notified;

    /// <summary>The cursor and rank to remember next time — the caller's state.json copy.</summary>
    public (DateTime Since, int? RankId) Position => (_since, _rankId);

    /// <summary>One poll.</summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        var data = await _api.GetNotificationsAsync(_since, ct);

        // Only past what the server has seen, and never past its clock. Moved before anything is
        // raised, so a Notified handler that saves Position saves this poll's.
        if (data.TryGetProperty("now", out var now) && now.ValueKind == JsonValueKind.String)
            _since = now.GetDateTime().ToUniversalTime();

        foreach (var item in data.GetProperty("data").EnumerateArray())
        {
            var n = new PilotNotification(
                item.GetProperty("id").GetString()!,
                item.GetProperty("type").GetString()!,
                item.GetProperty("title").GetString()!,
                item.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "",
                item.TryGetProperty("path", out var p) ? p.GetString() : null,
                // Server sends the website's timezone, unlabelled.
                item.GetProperty("at").GetDateTime().ToUniversalTime());

            // The id set decides what gets raised. The same item coming back in later polls (the
            // server's window overlaps) raises nothing.
            if (_seen.Add(n.Id))
                Notified?.Invoke(n);
        }

        // A missing or non-object rank leaves _rankId untouched, so a later change is still
        // measured against the last rank actually seen.
        if (data.TryGetProperty("rank", out var rank) && rank.ValueKind == JsonValueKind.Object)
        {
            var id = rank.GetProperty("id").GetInt32();
            var prev = _rankId;
            // This is recorded even on the first poll, so the next change counts from here. It is
            // also recorded when the rank is unchanged.
            _rankId = id;
            // First run just records it: the name is already under the pilot's name in the header.
            if (prev != null && prev != id)
                Notified?.Invoke(new PilotNotification(
                    $"rank:{id}", "rank",
                    "New rank: " + rank.GetProperty("name").GetString(),
                    "", null, _time.GetUtcNow().UtcDateTime));
        }
    }

    /// <summary>Polls every <see cref="Interval"/> until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Only a 404, an auth error or cancellation ends the loop. Other API failures are logged
        // and retried after the usual interval.
        while (!ct.IsCancellationRequested)
        {
            // Exceptions other than PhpvmsApiException and caller cancellation are not caught here
            // and end RunAsync with that exception.
            try { await CheckAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (PhpvmsApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound || ex.Kind == ApiErrorKind.Auth)
            {
                // 404: remote off. 401/403: the key was signed out or revoked. Stop polling
                // rather than hammer a server that's saying no; the pilot signs in again to
                // bring this back.
                _log("notifications: off (" + ex.Message + ")");
                // Nothing in this class restarts the loop after this point. A fresh RunAsync call
                // is needed.
                break;
            }
            catch (PhpvmsApiException ex)
            {
                _log("notifications: " + ex.Message);
            }
            // The delay runs on the injected TimeProvider, so tests can advance time without
            // waiting the real 60 seconds.
            try { await Task.Delay(Interval, _time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
}
