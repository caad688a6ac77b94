/*
 * Covers the SQLite-backed Outbox, PhpvmsClient.Classify, and the Uplink that drains the outbox
 * over HTTP. Each test gets a fresh database file and a Clock whose time moves only when a timer
 * is created, so backoff waits and flush timeouts finish at once with exact times. Server logs
 * every request as "path body" and answers through the test's function. Link connects a client to
 * the outbox for pirep P1 with batches of up to 10.
 */
using System.Globalization;
using System.Net;
using GalsaVan.Core.Flight;
using GalsaVan.Core.Phpvms;
using GalsaVan.Core.Queue;

namespace GalsaVan.Tests;

/// <summary>The outbox on SQLite, error classification, and the uplink draining the outbox to a test server.</summary>
public class UplinkTests : IDisposable
{
    /// <summary>A clock that stands still until a timer is made; the timer jumps it to its due time and fires.</summary>
    sealed class Clock : TimeProvider
    {
        /// <summary>
        /// This is a public field so tests can set the time directly between steps.
        /// </summary>
        public DateTimeOffset Now = new(2025, 5, 1, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
        /// <summary>
        /// The callback runs synchronously inside CreateTimer, so a delay made through this
        /// provider finishes before the call returns. The period is ignored, so the timer fires
        /// only once.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback cb, object? state, TimeSpan due, TimeSpan period)
        { Now += due; cb(state); return new Fired(); }
        sealed class Fired : ITimer
        {
            public bool Change(TimeSpan due, TimeSpan period) => false;
            public void Dispose() { }
            public ValueTask DisposeAsync() => default;
        }
    }

    /// <summary>Answers each request from the test's function and records "path body".</summary>
    sealed class Server(Func<string, string, (int Code, string Body)> answer) : HttpMessageHandler
    {
        public readonly List<string> Calls = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            var body = r.Content == null ? "" : await r.Content.ReadAsStringAsync();
            var path = r.RequestUri!.AbsolutePath;
            // The lock keeps the log consistent if several sends run at the same time.
            lock (Calls) Calls.Add(path + " " + body);
            var (code, text) = answer(path, body);
            return new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(text) };
        }
    }

    const string Pirep = "P1";
    const string Ok = "{\"data\":{\"id\":\"P1\",\"state\":0},\"count\":1}";
    readonly string _db = Path.Combine(Path.GetTempPath(), "gv-outbox-" + Guid.NewGuid().ToString("N") + ".db");
    readonly Outbox _box;
    readonly Clock _clock = new();
    public UplinkTests() => _box = new Outbox(_db);
    /// <summary>
    /// Deletes the database file along with any files that share its name as a prefix.
    /// </summary>
    public void Dispose() { _box.Dispose(); foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_db) + "*")) File.Delete(f); }

    Uplink Link(Server s) => new(new PhpvmsClient(new HttpClient(s) { BaseAddress = new Uri("http://127.0.0.1:9/") }, "key"),
        _box, Pirep, new UplinkOptions { MaxBatch = 10 }, _clock);

    /// <summary>
    /// CreatedAt is a fixed UTC time, so the serialized created_at can be compared exactly.
    /// </summary>
    static PositionDto Pos(double lat) => new() { Lat = lat, Lon = 4.7, CreatedAt = new DateTime(2025, 5, 1, 10, 0, 0, DateTimeKind.Utc) };

    [Fact]
    public void Outbox_keeps_fifo_per_kind_and_per_pirep_across_a_reopen()
    {
        // Kinds are interleaved; a peek on one kind must return only its own rows, in the order
        // they were added.
        foreach (var (kind, text) in new[] { (OutboxKind.Position, "p1"), (OutboxKind.Log, "l1"), (OutboxKind.Position, "p2"), (OutboxKind.Log, "l2"), (OutboxKind.Position, "p3") })
            _box.Enqueue(Pirep, kind, text);
        _box.Enqueue("P2", OutboxKind.Position, "other");
        // Acknowledges p1, the oldest position. The P2 row belongs to another pirep and is never
        // counted for P1.
        _box.Ack(_box.Peek(Pirep, OutboxKind.Position, 1));
        _box.Dispose();

        using var again = new Outbox(_db);
        Assert.Equal(["p2", "p3"], again.Peek(Pirep, OutboxKind.Position, 10).Select(i => i.Payload));
        Assert.Equal(["l1"], again.Peek(Pirep, OutboxKind.Log, 1).Select(i => i.Payload));
        again.DeadLetter(again.Peek(Pirep, OutboxKind.Log, 1)[0], "422");
        // p2, p3 and l2 are still pending, which gives 3. The dead-lettered l1 is counted
        // separately, which gives 1.
        Assert.Equal((3, 1), (again.Count(Pirep), again.DeadLetterCount(Pirep)));
    }

    [Theory]
    [InlineData(401, "api/pireps/P1/update", "", ApiErrorKind.Auth)]
    [InlineData(404, "api/pireps/P1/acars/positions", "{\"message\":\"Not found\"}", ApiErrorKind.FlightGone)]
    [InlineData(404, "api/flights/briefing", "", ApiErrorKind.Invalid)]
    [InlineData(422, "api/pireps/P1/fields", "{\"type\":\"https://x/errors/validation\",\"details\":\"lat\"}", ApiErrorKind.Invalid)]
    [InlineData(503, "api/pireps/P1/update", "<html>Bad gateway</html>", ApiErrorKind.Transient)]
    [InlineData(422, "api/pireps/P1/update", "{\"type\":\"https://x/errors/pirep-cancelled\"}", ApiErrorKind.FlightGone)]
    public void Classify_maps_status_and_problem_type_to_a_kind(int status, string path, string body, ApiErrorKind kind) =>
        Assert.Equal(kind, PhpvmsClient.Classify(HttpMethod.Post, path, (HttpStatusCode)status, body).Kind);

    [Fact]
    public async Task Rejected_batch_falls_back_per_item_and_dead_letters_only_the_bad_row()
    {
        // Any positions post whose body contains lat 99 is rejected with a 422.
        var s = new Server((path, body) => path.EndsWith("/positions") && body.Contains("\"lat\":99") ? (422, "{\"details\":\"bad lat\"}") : (200, Ok));
        var up = Link(s);
        var culture = CultureInfo.CurrentCulture;
        // Positions are queued under a Buddhist-era culture, and created_at must still come out as
        // the invariant UTC text.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // a Buddhist-era calendar
        foreach (var lat in new[] { 1.0, 99, 2 }) up.QueuePosition(Pos(lat));
        CultureInfo.CurrentCulture = culture;

        Assert.True(await up.FlushAsync(default));
        Assert.Contains("\"created_at\":\"2025-05-01T10:00:00Z\"", s.Calls[0]);
        // Collects the lat values from each positions call, joined with commas.
        var posts = s.Calls.Where(c => c.Contains("/positions")).Select(c => string.Join(",", c.Split(new[] { "\"lat\":" }, StringSplitOptions.None).Skip(1).Select(x => x.Split(',')[0]))).ToList();
        // The whole batch fails first, then each row is retried on its own; only the 99 row is
        // dead-lettered.
        Assert.Equal(["1,99,2", "1", "99", "2"], posts);
        Assert.Equal((0, 1), (up.Status.PendingPositions, up.Status.DeadLetters));
    }

    [Theory]
    [InlineData(401)]
    [InlineData(404)]
    public async Task Auth_or_gone_pirep_stops_the_uplink_for_good(int status)
    {
        var s = new Server((_, _) => (status, "{}"));
        var up = Link(s);
        up.QueuePosition(Pos(1));
        // A 401, or a 404 on the pirep path, stops the uplink after a single request. Later
        // flushes return false without sending anything, and the row is kept.
        await up.StepAsync(false, default);
        Assert.True(up.Stopped);
        Assert.False(await up.FlushAsync(default));
        Assert.Single(s.Calls);
        Assert.Equal(1, up.Status.PendingPositions);
    }

    [Fact]
    public async Task Transient_failures_back_off_doubling_then_recover()
    {
        int fails = 2;
        var s = new Server((_, _) => fails-- > 0 ? (503, "") : (200, Ok));
        var up = Link(s);
        up.QueuePosition(Pos(1));
        async Task<int> StepAt(int sec) { _clock.Now = new DateTimeOffset(2025, 5, 1, 10, 0, sec, TimeSpan.Zero); await up.StepAsync(false, default); return s.Calls.Count; }

        // The first failure waits 2 s and the second waits 4 s. So nothing is sent at second 1,
        // the retry at second 2 fails, second 5 is still too early, and second 6 succeeds.
        Assert.Equal(1, await StepAt(0));   // fails: wait 2 s
        Assert.Equal(1, await StepAt(1));
        Assert.Equal(2, await StepAt(2));   // fails again: wait 4 s
        Assert.Equal(2, await StepAt(5));
        Assert.True(await StepAt(6) > 2);
        Assert.Equal((0, 0), (up.Status.ConsecutiveFailures, up.Status.PendingPositions));
    }

    [Fact]
    public async Task Flush_gives_up_at_its_timeout_and_keeps_the_rows()
    {
        var s = new Server((_, _) => (503, ""));
        var up = Link(s);
        up.QueuePosition(Pos(1));
        var start = _clock.Now;
        // Each retry wait moves the clock forward. Flush stops at exactly 10 s and leaves the row
        // queued.
        Assert.False(await up.FlushAsync(default, timeoutSeconds: 10));
        Assert.Equal(TimeSpan.FromSeconds(10), _clock.Now - start);
        Assert.Equal(1, up.Status.PendingPositions);
    }
}
