using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Queue;

namespace GalsaVan.Core.Flight;

/// <summary>
/// The flight's durable link to phpVMS. Positions, ACARS logs and PIREP fields are
/// enqueued into the outbox first and drained from there. Heartbeats are sent straight
/// from the latest summary.
/// </summary>
public sealed class Uplink
{
    private readonly PhpvmsClient _api;
    private readonly Outbox _box;
    private readonly UplinkOptions _opt;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    private bool _anyPositionSent;

    public Uplink(PhpvmsClient api, Outbox box, string pirepId, UplinkOptions? options = null,
                  TimeProvider? time = null, Action<string>? log = null)
    {
        _api = api;
        _box = box;
        PirepId = pirepId;
        _opt = options ?? new UplinkOptions();
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
    }

    public string PirepId { get; }

    // Heartbeat content — the flight updates this from its main loop without blocking.
    private readonly object _summaryLock = new();
    private PirepUpdate _summary = new();
    public void SetSummary(PirepUpdate summary) { lock (_summaryLock) { _summary = summary; } }

    // Uplink health for the UI — survives Stop(): a crashed uplink must still be visible.
    private DateTimeOffset? _lastSuccess;
    private int _failures;
    private string? _lastError;
    private PhpvmsApiException? _stoppedBy;

    public UplinkStatus Status => new(_lastSuccess, _failures, _lastError, _stoppedBy,
        PendingPositions: _box.Count(PirepId, OutboxKind.Position),
        PendingLogs: _box.Count(PirepId, OutboxKind.Log),
        DeadLetters: _box.DeadLetterCount(PirepId));

    public bool Stopped => _stoppedBy is not null; // a rejected PIREP is dead for good — surface it

    private DateTimeOffset _nextHeartbeat = DateTimeOffset.MinValue;
    private DateTimeOffset _nextPositions = DateTimeOffset.MinValue;
    private DateTimeOffset _nextLogs = DateTimeOffset.MinValue;

    // Never busy-retry a dead server: a failed attempt earns a backoff gate.
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;

    public void QueuePosition(PositionDto p) => _box.Enqueue(PirepId, OutboxKind.Position, Ser(p));
    public void QueueLog(LogDto l) => _box.Enqueue(PirepId, OutboxKind.Log, Ser(l));
    public void QueueFields(IReadOnlyDictionary<string, string> fields) =>
        _box.Enqueue(PirepId, OutboxKind.Fields, Ser(fields)); // merged on send, in order

    /// <summary>Steps once a second until cancelled or stopped.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !Stopped)
        {
            try { await StepAsync(force: false, ct); await Task.Delay(TimeSpan.FromSeconds(1), _time, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Best‑effort final push on shutdown — failures stay in the outbox.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct, int timeoutSeconds = 10)
    {
        var deadline = _time.GetUtcNow().AddSeconds(timeoutSeconds);
        // Shutdown means "try again now" — the backoff gate must not survive the flight,
        // or a blip at landing would strand the last rows (and flip "completed" to false).
        while (_time.GetUtcNow() < deadline && !Stopped)
        {
            // Cleared on every attempt so a backoff set during the flight cannot block this final
            // push; each attempt retries immediately and then waits its own backoff.
            _retryAt = DateTimeOffset.MinValue;
            await StepAsync(force: true, ct);
            // An outbox that was already empty also returns true, as long as the last step had no
            // transient failure.
            if (_failures == 0 && _box.Count(PirepId) == 0) return true; // empty outbox counts too
            // The delay grows with _failures, e.g. three failures wait 8 seconds, capped at
            // MaxBackoff.
            var left = deadline - _time.GetUtcNow();
            if (_failures > 0 && left > TimeSpan.Zero) await Task.Delay(Backoff(_failures) < left ? Backoff(_failures) : left, _time, ct); // uplink stats untouched
        }
        // Reports success only if the uplink was not stopped and nothing for this PIREP is left
        // queued.
        return !Stopped && _box.Count(PirepId) == 0;
    }

    /// <summary>One pass over the outbox. <paramref name="force"/> drains everything now.</summary>
    public async Task StepAsync(bool force, CancellationToken ct)
    {
        if (Stopped) return;
        var now = _time.GetUtcNow();
        if (!force && now < _retryAt) return; // previous attempt failed — let the server breathe

        try
        {
            // Fields go first in every step, even when positions and logs are not due, so report
            // data is never held back by their flush intervals.
            await SendFieldsAsync(ct);

            // Positions are sent on every step until one batch has been acknowledged, so the first
            // position goes out without waiting a full interval.
            if (force || now >= _nextPositions || !_anyPositionSent)
            {
                await SendBatchesAsync<PositionDto>(OutboxKind.Position,
                    (b, c) => _api.PostPositionsAsync(PirepId, b, c), force, ct);
                _nextPositions = now + _opt.PositionFlushInterval;
            }

            if (force || now >= _nextLogs)
            {
                await SendBatchesAsync<LogDto>(OutboxKind.Log,
                    (b, c) => _api.PostLogsAsync(PirepId, b, c), force, ct);
                _nextLogs = now + _opt.LogFlushInterval;
            }

            if (force || now >= _nextHeartbeat)
            {
                await SendHeartbeatAsync(now, ct);
                _nextHeartbeat = now + _opt.HeartbeatInterval;
            }

            // Only reached when every due send either succeeded or had its rejected rows
            // dead-lettered; a transient failure skips the reset below. The transient error is
            // cleared here; a heartbeat rejection stays until a heartbeat goes through.
            if (_failures > 0)
            {
                _log($"uplink: recovered after {_failures} failed attempt(s)"); // evidence, not silence
                _lastError = null;
            }
            _failures = 0;
            _lastSuccess = now;
        }
        catch (PhpvmsApiException ex) when (ex.Kind is ApiErrorKind.Auth or ApiErrorKind.FlightGone)
        {
            // Auth expiry or a closed PIREP stops all further steps; Stopped stays true and
            // FlushAsync gives up too.
            _stoppedBy = ex; _lastError = ex.Message; // surface it: "uplink stopped" must not look like "offline"
            _log($"uplink: STOPPED: {ex}");
        }
        catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.Transient)
        {
            _failures++; _lastError = ex.Message;
            // Backoff doubles per failure: 1 failure waits 2s, 4 failures 16s, held at MaxBackoff
            // and at 1024s once failures exceed 10.
            _retryAt = now + Backoff(_failures);
            _log($"uplink: attempt failed ({_failures}), retry in {Backoff(_failures).TotalSeconds:0}s: {ex.Message}");
        }
    }

    private async Task SendHeartbeatAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Copied under the lock so SetSummary can swap the summary while the request is in flight;
        // the timestamp is stamped on the copy only.
        PirepUpdate s; lock (_summaryLock) s = _summary with { UpdatedAt = now.UtcDateTime };
        try { await _api.UpdateAsync(PirepId, s, ct); _lastError = null; }
        catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.Invalid)
        {
            _lastError = ex.Message;
            _log($"uplink: heartbeat rejected: {ex}"); // content bug in a PIREP field — fix upstream
        }
    }

    /// <summary>All pending field payloads merged LAST‑wins so the server sees oldest→newest.</summary>
    private async Task SendFieldsAsync(CancellationToken ct)
    {
        // At most 50 field payloads per step; any beyond that wait for the next step.
        var items = _box.Peek(PirepId, OutboxKind.Fields, 50);
        if (items.Count == 0) return;
        var merged = new Dictionary<string, string>();
        foreach (var it in items)
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(it.Payload, PhpvmsJson.Options)!)
                merged[kv.Key] = kv.Value;
        try
        {
            await _api.PostFieldsAsync(PirepId, merged, ct);
            _box.Ack(items);
        }
        catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.Invalid)
        {
            // Every payload in the merged set is dead-lettered, because the server rejected them
            // as one request.
            foreach (var it in items) _box.DeadLetter(it, ex.Message); // content bug — don't wedge the drain
            _log($"uplink: fields rejected, dead-lettered: {ex}");
        }
        // transient failures propagate → whole step retries (fields are last-wins idempotent)
    }

    /// <summary>
    /// FIFO batch drain with strict ordering: a batch is removed ONLY after its response,
    /// so a timeout re-sends it. A rejected batch falls back to per-item so one bad row
    /// can't head-of-line-block the stream; a rejected item is dead‑lettered with a
    /// reason, not retried forever.
    /// </summary>
    private async Task SendBatchesAsync<T>(OutboxKind kind,
        Func<IReadOnlyList<T>, CancellationToken, Task<int>> post, bool force, CancellationToken ct)
    {
        int sent = 0;
        // When force is set the loop ends only once the outbox is empty; otherwise it sends at
        // most MaxBatchesPerStep batches.
        while (force || sent < _opt.MaxBatchesPerStep)
        {
            var items = _box.Peek(PirepId, kind, _opt.MaxBatch);
            if (items.Count == 0) return;
            var batch = items.Select(i => JsonSerializer.Deserialize<T>(i.Payload, PhpvmsJson.Options)!).ToList();
            try
            {
                var stored = await post(batch, ct);
                // A short count is only logged; the batch is still acknowledged and not re-sent.
                if (stored < batch.Count)
                    _log($"uplink: server stored {stored}/{batch.Count} {kind} rows (check laravel log)");
                _box.Ack(items);
                if (kind == OutboxKind.Position) _anyPositionSent = true;
            }
            catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.Invalid)
            {
                _log($"uplink: {kind} batch of {items.Count} rejected, retrying individually: {ex.Message}");
                // Each item is acked or dead-lettered on its own, so the good rows keep their
                // queue order and a transient error here still leaves the rest queued.
                for (int i = 0; i < items.Count; i++)
                {
                    try { await post([batch[i]], ct); _box.Ack([items[i]]); }
                    catch (PhpvmsApiException e) when (e.Kind == ApiErrorKind.Invalid) { _box.DeadLetter(items[i], e.Message); }
                }
            }
            // transient failure → propagate; the whole step retries with backoff
            sent++;
        }
    }

    /// <summary>
    /// The exponent is capped at 10 so Math.Pow stays bounded whatever the failure count.
    /// </summary>
    private TimeSpan Backoff(int failures) =>
        TimeSpan.FromSeconds(Math.Min(_opt.MaxBackoff.TotalSeconds, Math.Pow(2, Math.Min(failures, 10))));

    private static string Ser<T>(T value) => JsonSerializer.Serialize(value, PhpvmsJson.Options);
}
