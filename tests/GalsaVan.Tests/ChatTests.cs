/*
 * Exercises the crew chat and notification polling loops end to end, with services polling every
 * 10 ms and the tests waiting on visible state through a bounded retry loop. Site is an
 * HttpMessageHandler that counts requests and hands each one to a delegate that builds the JSON
 * reply. Room keeps chat rows in memory and answers "since" cursor requests from them, with queued
 * failures answered first. Start launches ChatService from saved read positions, and each test
 * cancels the token and awaits the run task before finishing. The notification test drives its own
 * Site from a list of timed items and a moving server clock.
 */
using System.Globalization;
using System.Net;
using GalsaVan.Core.Chat;
using GalsaVan.Core.Notifications;
using GalsaVan.Core.Phpvms;
using GalsaVan.Stubs.Phpvms;

namespace GalsaVan.Tests;

/// <summary>Crew chat and notifications: the job against the phpVMS stand-in, the rules against a test-local site.</summary>
public class ChatTests
{
    /// <summary>
    /// A 10 ms poll interval lets a loop run many cycles within the roughly five seconds that Until
    /// waits.
    /// </summary>
    static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(10);

    /// <summary>The website as seen through HTTP: every request goes to <paramref name="respond"/>.</summary>
    sealed class Site(Func<HttpRequestMessage, (int Code, string Json)> respond) : HttpMessageHandler
    {
        /// <summary>
        /// This is a public field rather than a property so Interlocked.Increment can take it by
        /// ref, because the polling task increments it while the test thread reads it.
        /// </summary>
        public int Requests;
        /// <summary>
        /// Each read builds a new client around this same handler, so every client shares one
        /// request count and one responder. The base address only forms absolute URIs and no socket
        /// is opened.
        /// </summary>
        public PhpvmsClient Api => new(new HttpClient(this) { BaseAddress = new Uri("http://127.0.0.1/") }, "key-1");
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            // The int status is cast straight to HttpStatusCode, so queued codes such as 503 or
            // 401 come back as real error responses whose body is the given JSON.
            var (code, json) = respond(r);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(json) });
        }
    }

    /// <summary>The chat feed: rows by id, a cursor, deletions, failures to answer with first.</summary>
    sealed class Room
    {
        /// <summary>
        /// Ids are list position plus one, so they run from 1 to Count with no gaps, and Count
        /// doubles as latest_id.
        /// </summary>
        readonly List<(long Id, string Json)> _rows = new();
        /// <summary>
        /// Every reply carries these ids whatever its cursor is, so the client has to drop rows it
        /// already holds.
        /// </summary>
        public readonly List<long> Deleted = new();
        /// <summary>
        /// Each queued code answers exactly one request, in order, before any data is served. For
        /// example, 503 then 401 answers the first two polls.
        /// </summary>
        public readonly Queue<int> Fail = new();
        public readonly Site Site;
        public Room() => Site = new Site(Respond);

        /// <summary>
        /// A sender of 0 writes a JSON null sender, which is how broadcasts are posted. Channel and
        /// body go into the JSON unescaped, so test text must not contain quotes or backslashes.
        /// </summary>
        public void Post(int from, string channel, string body, string? expires = null)
        {
            lock (_rows)
            {
                var id = _rows.Count + 1L;
                // The ident is the number appended to "GVN000", so sender 2 becomes GVN0002 and
                // sender 1 becomes GVN0001.
                var user = from == 0 ? "null" : $$"""{"id":{{from}},"ident":"GVN000{{from}}","name":"Pilot {{from}}"}""";
                _rows.Add((id, $$"""{"id":{{id}},"channel":"{{channel}}","body":"{{body}}","priority":1,"from":{{user}},"created_at":"2025-05-01T10:00:00Z","expires_at":{{(expires == null ? "null" : $"\"{expires}\"")}}}"""));
            }
        }

        (int, string) Respond(HttpRequestMessage r)
        {
            lock (_rows)
            {
                // Failures are checked under the same lock before the query is read, so a failing
                // request changes nothing else.
                if (Fail.Count > 0) return (Fail.Dequeue(), "{}");
                var q = Uri.UnescapeDataString(r.RequestUri!.Query);
                // The query must be exactly "?since=N" once unescaped. Any other shape makes
                // long.Parse throw.
                var since = long.Parse(q.Substring("?since=".Length));
                // Only rows above the cursor are returned, while latest_id and deleted_ids always
                // describe the whole room. For example, since=1 with three rows returns rows 2 and
                // 3 and latest_id 3.
                return (200, $$"""{"data":[{{string.Join(",", _rows.Where(x => x.Id > since).Select(x => x.Json))}}],"latest_id":{{_rows.Count}},"deleted_ids":[{{string.Join(",", Deleted)}}]}""");
            }
        }
    }

    /// <summary>
    /// Checks the condition every 10 ms for up to 500 tries, then asserts once more. A timeout
    /// therefore fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> ok)
    {
        for (var i = 0; i < 500 && !ok(); i++) await Task.Delay(10);
        Assert.True(ok());
    }

    /// <summary>Started the way AppController.StartChat starts it, from the saved read positions.</summary>
    static (ChatService Chat, CancellationTokenSource Cts, Task Run) Start(Room room, Dictionary<string, long> saved, List<string>? log = null)
    {
        // User id 1 is the signed-in pilot here, so rows posted from 1 count as own messages. The
        // log lambda tolerates a null list.
        var chat = new ChatService(room.Site.Api, 1, saved, log: m => log?.Add(m)) { Interval = Fast };
        var cts = new CancellationTokenSource();
        // The loop runs unawaited, and callers stop it by cancelling the source and awaiting Run.
        return (chat, cts, chat.RunAsync(cts.Token));
    }

    /// <summary>The chat job against the phpVMS stand-in: signed in and started as AppController does.</summary>
    [Fact]
    public async Task ChatJob_ServerMessagesReachConversationsAndSendsShowAtOnce()
    {
        // Every HTTP call in this test goes to a real local PhpvmsStub server, started here and
        // disposed when the test ends.
        using var site = new PhpvmsStub().Start();
        async Task<PhpvmsClient> SignedIn(string login, string password)
        {
            var http = new HttpClient { BaseAddress = new Uri(site.BaseUrl) };
            return new PhpvmsClient(http, (await SignIn.SignInAsync(http, login, password, "GALSAVAN/test")).ApiKey);
        }
        var api = await SignedIn("anna@airline.example", "galsavan1");
        var piet = await SignedIn("piet@airline.example", "galsavan2");
        // The own user id comes from the server, so own-message checks match the signed-in
        // account. Empty read positions leave everything unread.
        var chat = new ChatService(api, (await api.GetUserAsync()).Id, new Dictionary<string, long>(), log: _ => { }) { Interval = Fast };
        var received = new List<ChatMessage>();
        // Received passes each batch of new messages, and the method group appends the whole
        // batch.
        chat.Received += received.AddRange;
        using var cts = new CancellationTokenSource();
        var run = chat.RunAsync(cts.Token);

        // The first poll loads the seeded history, which counts toward unread but is never raised
        // through Received.
        await Until(() => chat.Conversation("crew").Count == 1);   // the seeded crew message
        Assert.Equal(1, chat.UnreadTotal());
        Assert.Empty(received);                                     // the history is not news

        // The second signed-in pilot sends a direct message addressed to the first pilot's ident.
        await piet.SendChatAsync("dm", "Fancy the E190?", "GVN0001");
        await Until(() => received.Count == 1);
        Assert.Contains(chat.Online, p => p.Ident == "GVN0002");     // seen by the site when he sent it
        // A direct conversation is keyed "dm:" plus the other pilot's user id, here 2.
        Assert.Equal(new[] { "crew", "dm:2" }, chat.Conversations());
        Assert.Equal(2, chat.UnreadTotal());

        var crew = await chat.SendToCrewAsync("Taking GVN101");
        Assert.Equal(crew.Id, chat.Conversation("crew").Last().Id);  // shown at once
        // The lowercase ident still resolves to user 2.
        var dm = await chat.SendDirectAsync("gvn0002", "Yes please");  // a typed callsign
        Assert.Equal(2, dm.ToUserId);
        Assert.Equal(new[] { "Fancy the E190?", "Yes please" }, chat.Conversation("dm:2").Select(m => m.Body));
        // 200 ms is about twenty polls, enough for the server's copy of the sent crew message to
        // come back and be matched by id.
        await Task.Delay(200);
        Assert.Equal(2, chat.Conversation("crew").Count);           // the poll brings it back, not twice
        chat.MarkRead("dm:2");
        Assert.Equal(1, chat.UnreadTotal());                        // own messages are never unread
        // An unknown ident fails before anything is posted, and SignIn.UserMessage turns the
        // exception into page text.
        var unknown = await Assert.ThrowsAsync<PhpvmsApiException>(() => chat.SendDirectAsync("NOBODY", "anyone?"));
        Assert.Equal("No pilot NOBODY.", SignIn.UserMessage(unknown));   // what the page shows
        // Awaiting the run after cancelling ends the loop before the site is disposed.
        cts.Cancel(); await run;
    }

    [Fact]
    public async Task DeletedIdsAndExpiredBroadcastsAreLeftOut()
    {
        var room = new Room();
        room.Post(2, "crew", "typo");
        // A sender-less broadcast whose expiry has already passed must never appear as a
        // conversation.
        room.Post(0, "broadcast", "Server down tonight", expires: "2000-01-01T00:00:00Z");
        room.Post(2, "crew", "fixed");
        var (chat, cts, run) = Start(room, new());
        // Rows 1 and 3 make up the crew conversation.
        await Until(() => chat.Conversation("crew").Count == 2);
        Assert.DoesNotContain("broadcast", chat.Conversations());

        // The cursor is already past row 1, so only deleted_ids in the next reply can remove it.
        room.Deleted.Add(1);
        await Until(() => chat.Conversation("crew").Count == 1);
        Assert.Equal("fixed", chat.Conversation("crew").Single().Body);
        // The deleted row no longer counts as unread.
        Assert.Equal(1, chat.UnreadTotal());
        cts.Cancel(); await run;
    }

    [Fact]
    public async Task ReadPositionsSurviveRestart_OwnMessagesNeverUnread()
    {
        var room = new Room();
        room.Post(2, "crew", "one");
        var (first, cts, run) = Start(room, new());
        await Until(() => first.Unread("crew") == 1);
        first.MarkRead("crew");
        // This is the snapshot of read positions that the app would persist.
        var saved = first.ReadPositions().ToDictionary(k => k.Key, k => k.Value);   // SaveChatRead
        cts.Cancel(); await run;

        // Rows 2 (own) and 3 are added while no service is running.
        room.Post(1, "crew", "mine");
        room.Post(2, "crew", "two");
        var (second, cts2, run2) = Start(room, saved);
        // The restarted service loads all three rows and applies the saved positions to them.
        await Until(() => second.Conversation("crew").Count == 3);
        Assert.Equal(1, second.Unread("crew"));            // "two": "one" was read, "mine" is own
        cts2.Cancel(); await run2;
    }

    [Fact]
    public async Task TransientFailureIsRetried_RefusedKeyStops()
    {
        var room = new Room();
        // The first poll gets a transient 503 and the second a refused key.
        room.Fail.Enqueue(503);
        room.Fail.Enqueue(401);
        var log = new List<string>();
        var (chat, _, run) = Start(room, new(), log);
        PhpvmsApiException? stopped = null;
        chat.Stopped += e => stopped = e;
        // No one cancels here, so the loop must end on its own within five seconds.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));   // ended by itself
        Assert.Equal(ApiErrorKind.Auth, stopped?.Kind);
        // Exactly two requests are made: one retry after the 503 and none after the 401.
        Assert.Equal(2, room.Site.Requests);
        Assert.Contains(log, l => l.Contains("503"));
    }

    [Fact]
    public async Task NotificationJob_NewNotificationAndRankChangeRaiseOneNoticeEachAcrossRestart()
    {
        // The site's clock runs a minute per request, ahead of ours; items are "after since".
        var now = DateTime.UtcNow.AddHours(1);
        // Truncating to whole seconds makes the "Z" format round-trip exactly, so a time sent as
        // since compares equal to the same instant parsed back.
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        var items = new List<(DateTime At, string Json)>();
        var rank = """{"id":1,"name":"Cadet"}""";
        string Z(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var site = new Site(r =>
        {
            lock (items)
            {
                // Substring(7) drops "?since=". AdjustToUniversal keeps the parsed cursor in UTC
                // to match the item times.
                var since = DateTime.Parse(Uri.UnescapeDataString(r.RequestUri!.Query).Substring(7), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                // Each request moves the site clock on a minute and reports it as "now", the point
                // the next poll is expected to ask from.
                now = now.AddMinutes(1);
                // Only items strictly after since are returned, with the current rank in every
                // reply.
                return (200, $$"""{"data":[{{string.Join(",", items.Where(i => i.At > since).Select(i => i.Json))}}],"rank":{{rank}},"now":"{{Z(now)}}"}""");
            }
        });

        // AppSettings.NotificationsSince / LastRankId, saved by the Notified handler as StartChat does.
        DateTime? savedSince = null; int? savedRank = null;
        var notices = new List<string>();
        (NotificationService, CancellationTokenSource, Task) Start()
        {
            // The first start passes null for both values, and a restart passes whatever the
            // Notified handler last saved.
            var n = new NotificationService(site.Api, savedSince, savedRank) { Interval = Fast };
            // Position is saved after every notice, so a restart resumes after items it has
            // already shown.
            n.Notified += x => { notices.Add(x.Title); (savedSince, savedRank) = (n.Position.Since, n.Position.RankId); };
            var cts = new CancellationTokenSource();
            var culture = CultureInfo.CurrentCulture;
            // RunAsync starts under a Thai culture, whose default calendar counts years
            // differently. The since value sent to the site therefore has to be written
            // culture-independently, or the parse above would misread it. The finally block
            // restores the test thread's culture.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // a Buddhist-era calendar, kept by the loop
            try { return (n, cts, n.RunAsync(cts.Token)); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        var (_, cts, run) = Start();
        // Two polls with no items must produce no notice.
        await Until(() => site.Requests >= 2);
        Assert.Empty(notices);                             // first run only records the rank
        lock (items)
        {
            // The item is stamped 30 s after the last reply's "now" and before the next reply's,
            // so it falls after the cursor only if the service sends that "now" back as since.
            var at = now.AddSeconds(30);               // between the last poll's "now" and the next
            items.Add((at, $$"""{"id":"n1","type":"pirep_accepted","title":"PIREP accepted","at":"{{Z(at)}}"}"""));
            // A new rank id should raise exactly one rank notice.
            rank = """{"id":2,"name":"First Officer"}""";
        }
        await Until(() => notices.Count == 2);
        cts.Cancel(); await run;                           // closed without DisposeAsync's save

        // The restart reads the saved since and rank, so three further polls must add nothing and
        // the list stays at exactly two notices.
        var (_, cts2, run2) = Start();
        var polls = site.Requests;
        await Until(() => site.Requests >= polls + 3);
        cts2.Cancel(); await run2;
        Assert.Equal(new[] { "PIREP accepted", "New rank: First Officer" }, notices);
    }
}
