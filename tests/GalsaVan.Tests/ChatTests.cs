using System.Net;
using System.Text.Json;
using GalsaVan.Core.Chat;
using GalsaVan.Core.Notifications;
using GalsaVan.Core.Phpvms;

namespace GalsaVan.Tests;

/// <summary>Crew chat and notifications against a test-local site (an HttpMessageHandler).</summary>
public class ChatTests
{
    static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(10);

    /// <summary>The website as seen through HTTP: every request goes to <paramref name="respond"/>.</summary>
    sealed class Site(Func<HttpRequestMessage, string, (int Code, string Json)> respond) : HttpMessageHandler
    {
        public int Requests;
        public PhpvmsClient Api => new(new HttpClient(this) { BaseAddress = new Uri("http://127.0.0.1/") }, "key-1");
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            var body = r.Content == null ? "" : await r.Content.ReadAsStringAsync();
            Interlocked.Increment(ref Requests);
            var (code, json) = respond(r, body);
            return new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(json) };
        }
    }

    /// <summary>The chat feed: rows by id, a cursor, deletions; posts come from pilot 1 (the key's owner).</summary>
    sealed class Room
    {
        readonly List<(long Id, string Json)> _rows = new();
        public readonly List<long> Deleted = new();
        public readonly Queue<int> Fail = new();
        public string? LastTo;
        public readonly Site Site;
        public Room() => Site = new Site(Respond);

        public long Post(int from, string channel, string body, int? to = null, string? expires = null)
        {
            lock (_rows)
            {
                var id = _rows.Count + 1L;
                var user = from == 0 ? "null" : $$"""{"id":{{from}},"ident":"GVN000{{from}}","name":"Pilot {{from}}"}""";
                _rows.Add((id, $$"""{"id":{{id}},"channel":"{{channel}}","body":"{{body}}","priority":1,"from":{{user}},"to_user_id":{{to?.ToString() ?? "null"}},"created_at":"2025-05-01T10:00:00Z","expires_at":{{(expires == null ? "null" : $"\"{expires}\"")}}}"""));
                return id;
            }
        }

        (int, string) Respond(HttpRequestMessage r, string body)
        {
            lock (_rows)
            {
                if (Fail.Count > 0) return (Fail.Dequeue(), "{}");
                var q = Uri.UnescapeDataString(r.RequestUri!.Query);
                if (r.RequestUri.AbsolutePath == "/api/galsavan/pilots")
                    return (200, "GVN0002".IndexOf(q.Substring(3), StringComparison.OrdinalIgnoreCase) >= 0
                        ? """{"data":[{"id":2,"ident":"GVN0002","name":"Piet de Vries"}]}""" : """{"data":[]}""");
                if (r.Method == HttpMethod.Post)
                {
                    var p = JsonDocument.Parse(body).RootElement;
                    LastTo = p.TryGetProperty("to", out var t) ? t.GetString() : null;
                    var id = Post(1, p.GetProperty("channel").GetString()!, p.GetProperty("body").GetString()!, LastTo == null ? null : int.Parse(LastTo));
                    return (201, $$"""{"data":{{_rows[(int)id - 1].Json}}}""");
                }
                var since = long.Parse(q.Substring("?since=".Length));
                return (200, $$"""{"data":[{{string.Join(",", _rows.Where(x => x.Id > since).Select(x => x.Json))}}],"latest_id":{{_rows.Count}},"deleted_ids":[{{string.Join(",", Deleted)}}],"online":[{"id":2,"ident":"GVN0002","name":"Piet de Vries","flight":null}]}""");
            }
        }
    }

    static async Task Until(Func<bool> ok)
    {
        for (var i = 0; i < 500 && !ok(); i++) await Task.Delay(10);
        Assert.True(ok());
    }

    /// <summary>Started the way AppController.StartChat starts it, from the saved read positions.</summary>
    static (ChatService Chat, CancellationTokenSource Cts, Task Run) Start(Room room, Dictionary<string, long> saved, List<string>? log = null)
    {
        var chat = new ChatService(room.Site.Api, 1, saved, log: m => log?.Add(m)) { Interval = Fast };
        var cts = new CancellationTokenSource();
        return (chat, cts, chat.RunAsync(cts.Token));
    }

    [Fact]
    public async Task ChatJob_ServerMessagesReachConversationsAndSendsShowAtOnce()
    {
        var room = new Room();
        room.Post(2, "crew", "Morning all");
        room.Post(1, "crew", "Morning Piet");
        var (chat, cts, run) = Start(room, new());
        var received = new List<ChatMessage>();
        chat.Received += received.AddRange;

        await Until(() => chat.Conversation("crew").Count == 2);
        Assert.Equal(1, chat.UnreadTotal());               // Piet's; Anna's own is never unread
        Assert.Empty(received);                            // the history is not news
        Assert.Equal("GVN0002", chat.Online.Single().Ident);

        room.Post(2, "dm", "Fancy the E190?", to: 1);
        await Until(() => received.Count == 1);
        Assert.Equal(new[] { "crew", "dm:2" }, chat.Conversations());
        Assert.Equal(1, chat.Unread("dm:2"));
        Assert.Equal(2, chat.UnreadTotal());

        var crew = await chat.SendToCrewAsync("Taking GVN101");
        Assert.Equal(crew.Id, chat.Conversation("crew").Last().Id);
        var dm = await chat.SendDirectAsync("gvn0002", "Yes please");   // a typed callsign
        Assert.Equal("2", room.LastTo);
        Assert.Equal(2, dm.ToUserId);
        Assert.Equal(new[] { "Fancy the E190?", "Yes please" }, chat.Conversation("dm:2").Select(m => m.Body));
        var polls = room.Site.Requests;
        await Until(() => room.Site.Requests > polls + 2);
        Assert.Equal(3, chat.Conversation("crew").Count);   // the poll brings them back, not twice
        chat.MarkRead("dm:2");
        Assert.Equal(1, chat.UnreadTotal());
        await Assert.ThrowsAsync<PhpvmsApiException>(() => chat.SendDirectAsync("GVN0999", "anyone?"));
        cts.Cancel(); await run;
    }

    [Fact]
    public async Task DeletedIdsAndExpiredBroadcastsAreLeftOut()
    {
        var room = new Room();
        room.Post(2, "crew", "typo");
        room.Post(0, "broadcast", "Server down tonight", expires: "2000-01-01T00:00:00Z");
        room.Post(2, "crew", "fixed");
        var (chat, cts, run) = Start(room, new());
        await Until(() => chat.Conversation("crew").Count == 2);
        Assert.DoesNotContain("broadcast", chat.Conversations());

        room.Deleted.Add(1);
        await Until(() => chat.Conversation("crew").Count == 1);
        Assert.Equal("fixed", chat.Conversation("crew").Single().Body);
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
        var saved = first.ReadPositions().ToDictionary(k => k.Key, k => k.Value);   // SaveChatRead
        cts.Cancel(); await run;

        room.Post(1, "crew", "mine");
        room.Post(2, "crew", "two");
        var (second, cts2, run2) = Start(room, saved);
        await Until(() => second.Conversation("crew").Count == 3);
        Assert.Equal(1, second.Unread("crew"));            // "two": "one" was read, "mine" is own
        cts2.Cancel(); await run2;
    }

    [Fact]
    public async Task TransientFailureIsRetried_RefusedKeyStops()
    {
        var room = new Room();
        room.Fail.Enqueue(503);
        room.Fail.Enqueue(401);
        var log = new List<string>();
        var (chat, _, run) = Start(room, new(), log);
        PhpvmsApiException? stopped = null;
        chat.Stopped += e => stopped = e;
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));   // ended by itself
        Assert.Equal(ApiErrorKind.Auth, stopped?.Kind);
        Assert.Equal(2, room.Site.Requests);
        Assert.Contains(log, l => l.Contains("503"));
    }

    [Fact]
    public async Task NotificationJob_NewNotificationAndRankChangeRaiseOneNoticeEachAcrossRestart()
    {
        // The site's clock runs a minute per request, ahead of ours; items are "after since".
        var now = DateTime.UtcNow.AddHours(1);
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        var items = new List<(DateTime At, string Json)>();
        var rank = """{"id":1,"name":"Cadet"}""";
        string Z(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        var site = new Site((r, _) =>
        {
            lock (items)
            {
                var since = DateTime.Parse(Uri.UnescapeDataString(r.RequestUri!.Query).Substring(7), null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                now = now.AddMinutes(1);
                return (200, $$"""{"data":[{{string.Join(",", items.Where(i => i.At > since).Select(i => i.Json))}}],"rank":{{rank}},"now":"{{Z(now)}}"}""");
            }
        });

        // AppSettings.NotificationsSince / LastRankId, saved by the Notified handler as StartChat does.
        DateTime? savedSince = null; int? savedRank = null;
        var notices = new List<string>();
        (NotificationService, CancellationTokenSource, Task) Start()
        {
            var n = new NotificationService(site.Api, savedSince, savedRank) { Interval = Fast };
            n.Notified += x => { notices.Add(x.Title); (savedSince, savedRank) = (n.Position.Since, n.Position.RankId); };
            var cts = new CancellationTokenSource();
            return (n, cts, n.RunAsync(cts.Token));
        }

        var (_, cts, run) = Start();
        await Until(() => site.Requests >= 2);
        Assert.Empty(notices);                             // first run only records the rank
        lock (items)
        {
            var at = now.AddSeconds(30);               // between the last poll's "now" and the next
            items.Add((at, $$"""{"id":"n1","type":"pirep_accepted","title":"PIREP accepted","at":"{{Z(at)}}"}"""));
            rank = """{"id":2,"name":"First Officer"}""";
        }
        await Until(() => notices.Count == 2);
        cts.Cancel(); await run;                           // closed without DisposeAsync's save

        var (_, cts2, run2) = Start();
        var polls = site.Requests;
        await Until(() => site.Requests >= polls + 3);
        cts2.Cancel(); await run2;
        Assert.Equal(new[] { "PIREP accepted", "New rank: First Officer" }, notices);
    }
}
