using GalsaVan.Core.Phpvms;

namespace GalsaVan.Core.Chat;

/// <summary>
/// Polls the website's chat feed and keeps the pilot's conversations: the crew room, staff
/// broadcasts and one direct conversation per other pilot, with what the pilot has read.
/// </summary>
public sealed class ChatService
{
    private readonly PhpvmsClient _api;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    private readonly object _lock = new();

    /// <summary>Every message still on the server, by id, so oldest first.</summary>
    private readonly SortedDictionary<long, ChatMessage> _messages = new();

    /// <summary>Last message id read, per conversation key. The caller saves it across restarts.</summary>
    private readonly Dictionary<string, long> _read;

    /// <summary>Feed cursor: the server's latest_id from the last poll.</summary>
    private long _since;

    /// <summary>The first poll loads the history, which is not news.</summary>
    private bool _loaded;

    /// <summary>How long to wait between polls.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(5);

    public ChatService(PhpvmsClient api, int myUserId, IReadOnlyDictionary<string, long>? readPositions,
        TimeProvider? time = null, Action<string>? log = null)
    {
        _api = api;
        MyUserId = myUserId;
        _read = readPositions?.ToDictionary(k => k.Key, k => k.Value) ?? new();
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
    }

    /// <summary>The signed-in pilot; their own messages are never unread.</summary>
    public int MyUserId { get; }

    /// <summary>Who is online, as the server last sent it.</summary>
    public IReadOnlyList<OnlinePilot> Online { get; private set; } = [];

    /// <summary>Raised with the messages a poll brought that weren't known yet (not for the first load).</summary>
    public event Action<IReadOnlyList<ChatMessage>>? Received;

    /// <summary>Raised for each new important broadcast still in force.</summary>
    public event Action<ChatMessage>? ImportantBroadcast;

    /// <summary>Raised once when the server refuses the key; polling has ended.</summary>
    public event Action<PhpvmsApiException>? Stopped;

    /// <summary>Polls every <see cref="Interval"/> until cancelled or the key is refused.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (PhpvmsApiException ex) when (ex.Kind == ApiErrorKind.Auth)
            {
                // 401/403: signed out or revoked. Only signing in again starts a new service.
                _log("chat: stopped (" + ex.Message + ")");
                Stopped?.Invoke(ex);
                break;
            }
            catch (PhpvmsApiException ex)
            {
                _log("chat: " + ex.Message);
            }
            try { await Task.Delay(Interval, _time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var page = await _api.GetChatAsync(_since, ct);
        var fresh = new List<ChatMessage>();
        lock (_lock)
        {
            foreach (var m in page.Messages)
                // A message already known (one this pilot just sent) is not news.
                if (!_messages.ContainsKey(m.Id)) { _messages[m.Id] = m; fresh.Add(m); }
            foreach (var id in page.DeletedIds) _messages.Remove(id);
            fresh.RemoveAll(m => page.DeletedIds.Contains(m.Id));
            if (page.Online != null) Online = page.Online;
            _since = page.LatestId;
        }
        if (!_loaded) { _loaded = true; return; }
        if (fresh.Count > 0) Received?.Invoke(fresh);
        foreach (var m in fresh)
            if (m.Important && !Expired(m)) ImportantBroadcast?.Invoke(m);
    }

    /// <summary>Keys of the conversations that have a visible message, in order of their first one.</summary>
    public IEnumerable<string> Conversations()
    {
        lock (_lock) return Visible().Select(Key).Distinct().ToList();
    }

    /// <summary>One conversation, oldest first, without expired broadcasts.</summary>
    public IReadOnlyList<ChatMessage> Conversation(string key)
    {
        lock (_lock) return Visible().Where(m => Key(m) == key).ToList();
    }

    /// <summary>Marks everything in the conversation read up to its newest message.</summary>
    public void MarkRead(string key)
    {
        var last = Conversation(key).LastOrDefault();
        lock (_lock)
            if (last != null && last.Id > _read.GetValueOrDefault(key)) _read[key] = last.Id;
    }

    /// <summary>Others' messages newer than the saved read position.</summary>
    public int Unread(string key)
    {
        long read;
        lock (_lock) read = _read.GetValueOrDefault(key);
        return Conversation(key).Count(m => m.Id > read && m.From?.Id != MyUserId);
    }

    public int UnreadTotal() => Conversations().Sum(Unread);

    /// <summary>A copy of the read positions, for the caller to save.</summary>
    public IReadOnlyDictionary<string, long> ReadPositions()
    {
        lock (_lock) return new Dictionary<string, long>(_read);
    }

    public async Task<ChatMessage> SendToCrewAsync(string body, CancellationToken ct = default)
        => Add(await _api.SendChatAsync(ChatChannel.Crew, body, null, ct));

    /// <summary>
    /// A private message. <paramref name="to"/> is a user id, or a callsign as the pilot typed it,
    /// looked up on the server.
    /// </summary>
    public async Task<ChatMessage> SendDirectAsync(string? to, string body, CancellationToken ct = default)
    {
        if (!int.TryParse(to, out var id))
        {
            var found = await _api.SearchPilotsAsync(to?.Trim() ?? "", ct);
            var pilot = found.FirstOrDefault(p => string.Equals(p.Ident, to?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? (found.Count == 1 ? found[0] : null)
                ?? throw new PhpvmsApiException(ApiErrorKind.Invalid, $"No pilot {to}.", detail: $"No pilot {to}.");
            id = pilot.Id;
        }
        return Add(await _api.SendChatAsync(ChatChannel.Direct, body, id.ToString(), ct));
    }

    /// <summary>Shows a sent message at once; the next poll brings it again and finds it known.</summary>
    private ChatMessage Add(ChatMessage? m)
    {
        if (m == null) throw new PhpvmsApiException(ApiErrorKind.Invalid, "chat: the server returned no message", detail: "chat: the server returned no message");
        lock (_lock) _messages[m.Id] = m;
        return m;
    }

    private IEnumerable<ChatMessage> Visible() => _messages.Values.Where(m => !Expired(m));

    private bool Expired(ChatMessage m)
        => m.Channel == ChatChannel.Broadcast && m.ExpiresAt <= _time.GetUtcNow().UtcDateTime;

    /// <summary>crew, broadcast, or dm:{the other pilot's id}.</summary>
    private string Key(ChatMessage m)
        => m.Channel == ChatChannel.Broadcast ? ChatChannel.Broadcast
            : m.ToUserId is int to ? $"{ChatChannel.Direct}:{(m.From?.Id == MyUserId ? to : m.From?.Id)}"
            : ChatChannel.Crew;
}
