using System.Net.Http.Json;
using System.Text.Json;
using GalsaVan.Core.Chat;
using GalsaVan.Core.Flight;
using GalsaVan.Core.Liveries;

namespace GalsaVan.Core.Phpvms;

/// <summary>Typed client for the phpVMS endpoints. Stateless apart from the configured HttpClient.</summary>
public sealed class PhpvmsClient
{
    private readonly HttpClient _http;

    public PhpvmsClient(HttpClient http, string apiKey, string userAgent = "GALSAVAN/0.1")
    {
        _http = http;
        // Remove before Add so constructing a second client on the same HttpClient replaces the
        // key instead of sending two X-API-Key values.
        _http.DefaultRequestHeaders.Remove("X-API-Key");
        _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        // Accept and User-Agent are appended, not replaced, so reusing one HttpClient across
        // clients accumulates duplicate entries.
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    // ---------- auth & bid ----------

    /// <summary>
    /// GET /api/user — the signed-in identity. Doubles as key validation: every read is Auth-gated, so a
    /// bad key 403s here before anything expensive runs.
    /// </summary>
    public async Task<UserInfo> GetUserAsync(CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, "api/user", null, ct);
        var d = root.GetProperty("data");
        // /api/user may serialize `airline` as a nested object (the column stays reachable as
        // `airline_id`). Accept either shape.
        int? airlineId = d.TryGetProperty("airline", out var al) && al.ValueKind == JsonValueKind.Object && al.TryGetProperty("id", out var aid) && aid.ValueKind == JsonValueKind.Number
            ? aid.GetInt32()
            : d.TryGetProperty("airline_id", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : null;
        return new UserInfo(
            d.GetProperty("id").GetInt32(),
            Str(d, "ident"),
            Str(d, "name"),
            Str(d, "curr_airport") ?? Str(d, "curr_airport_id"),
            airlineId);
    }

    /// <summary>GET /api/user/bids — the signed-in pilot's open schedule bids (flights to fly).</summary>
    public async Task<JsonElement> GetBidsAsync(CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, "api/user/bids", null, ct);
        return root.GetProperty("data");
    }

    // ---------- flow ----------

    public async Task<PirepInfo> GetPirepAsync(string pirepId, CancellationToken ct = default)
        => ParsePirep(await SendAsync(HttpMethod.Get, $"api/pireps/{pirepId}", null, ct));

    public async Task<PirepInfo> PrefileAsync(PrefileRequest req, CancellationToken ct = default)
        => ParsePirep(await SendAsync(HttpMethod.Post, "api/pireps/prefile", req, ct));

    public async Task<PirepInfo> UpdateAsync(string pirepId, PirepUpdate update, CancellationToken ct = default)
        => ParsePirep(await SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/update", update, ct));

    // Positions/logs batch endpoints return {"count": n}.

    /// <summary>POST positions in bulk. Returns the server's accepted count (0 on an empty response).</summary>
    public async Task<int> PostPositionsAsync(string pirepId, IReadOnlyList<PositionDto> positions, CancellationToken ct = default)
        => Count(await SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/acars/positions", new { positions }, ct));

    /// <summary>POST ACARS log lines in bulk. Returns the server's accepted count.</summary>
    public async Task<int> PostLogsAsync(string pirepId, IReadOnlyList<LogDto> logs, CancellationToken ct = default)
        => Count(await SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/acars/logs", new { logs }, ct));

    /// <summary>POST custom fields as a name→text map.</summary>
    public Task PostFieldsAsync(string pirepId, IReadOnlyDictionary<string, string> fields, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/fields", new { fields }, ct);

    /// <summary>POST route waypoints in bulk. Returns the server's accepted count.</summary>
    public async Task<int> PostRouteAsync(string pirepId, IReadOnlyList<RoutePointDto> route, CancellationToken ct = default)
        => Count(await SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/route", new { route }, ct));

    public async Task<PirepInfo> FileAsync(string pirepId, FileRequest req, CancellationToken ct = default)
        => ParsePirep(await SendAsync(HttpMethod.Post, $"api/pireps/{pirepId}/file", req, ct));

    public Task CancelAsync(string pirepId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"api/pireps/{pirepId}/cancel", null, ct);

    // ---------- booking & fleet ----------

    /// <summary>GET /api/flights/search — the bookable timetable from a departure airport.
    /// Returns the raw flight entries.</summary>
    public async Task<JsonElement> SearchFlightsAsync(string depIcao, int limit = 40, CancellationToken ct = default)
    {
        var root = await SendAsync(
            HttpMethod.Get,
            $"api/flights/search?dep_icao={Uri.EscapeDataString(depIcao)}&limit={limit}",
            null,
            ct);
        return root.GetProperty("data");
    }

    /// <summary>GET /api/flights/{id} — one bookable (or bid) flight.</summary>
    public async Task<JsonElement> GetFlightAsync(string flightId, CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, $"api/flights/{Uri.EscapeDataString(flightId)}", null, ct);
        return root.GetProperty("data");
    }

    /// <summary>POST /api/user/bids — put the scheduled flight on the bid list.</summary>
    public Task AddBidAsync(string flightId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/user/bids", new { flight_id = flightId }, ct);

    /// <summary>GET /api/airports/{icao} — airport details, including coordinates.</summary>
    public async Task<JsonElement> GetAirportAsync(string icao, CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, $"api/airports/{Uri.EscapeDataString(icao)}", null, ct);
        return root.GetProperty("data");
    }

    // ---------- server ruleset ----------

    /// <summary>GET /api/galsavan/rules — every rule on the server (the admin sets thresholds and what's enabled).</summary>
    public async Task<IReadOnlyList<RuleConfig>> GetRulesAsync(CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, "api/galsavan/rules", null, ct);
        // id, repeatable, delay, cooldown, points and enabled are required and throw if absent or
        // of the wrong type; only parameter may be missing or non-numeric, giving null.
        return root.GetProperty("data").EnumerateArray().Select(r => new RuleConfig(
            r.GetProperty("id").GetString()!,
            r.GetProperty("name").GetString() ?? "",
            r.TryGetProperty("parameter", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null,
            r.GetProperty("repeatable").GetBoolean(),
            r.GetProperty("delay").GetDouble(),
            r.GetProperty("cooldown").GetDouble(),
            r.GetProperty("points").GetInt32(),
            r.GetProperty("enabled").GetBoolean())).ToList();
    }

    /// <summary>GET /api/galsavan/liveries — the server's livery register.</summary>
    public async Task<LiveryFeed> GetLiveriesAsync(CancellationToken ct = default)
        => LiveryFeed.Parse(await SendAsync(HttpMethod.Get, "api/galsavan/liveries", null, ct));

    /// <summary>GET /api/flights/{simbrief_id}/briefing — a booked flight's stored OFP, reshaped for the briefing view. Throws on transport failure or an error status.</summary>
    public async Task<Ofp?> GetOfpAsync(string simbriefId, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        string text;
        try
        {
            // Uses the HttpClient directly rather than SendAsync because the response body is
            // handed to Ofp.Parse as raw text, not as a parsed JSON root.
            resp = await _http.GetAsync($"api/flights/{Uri.EscapeDataString(simbriefId)}/briefing", ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new PhpvmsApiException(ApiErrorKind.Transient, $"GET briefing: {e.Message}", inner: e);
        }
        using (resp)
        {
            text = await resp.Content.ReadAsStringAsync(ct);
            // The path passed to Classify leaves out the id and has no "/pireps/" segment, so a
            // 404 here classifies as Invalid, never FlightGone.
            if (!resp.IsSuccessStatusCode) throw Classify(HttpMethod.Get, "api/flights/briefing", resp.StatusCode, text);
            return Ofp.Parse(text);
        }
    }

    // ---------- network ----------

    /// <summary>GET /api/galsavan/notifications?since= — the announcements addressed to the signed-in pilot created after <paramref name="since"/>.</summary>
    public Task<JsonElement> GetNotificationsAsync(DateTime since, CancellationToken ct = default)
        // UTC, second precision, Z-suffixed, so the client's local zone doesn't shift the cut-off.
        => SendAsync(HttpMethod.Get, $"api/galsavan/notifications?since={Uri.EscapeDataString(since.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))}", null, ct);

    /// <summary>GET /api/galsavan/chat?since= — the signed-in pilot's chat feed since <paramref name="since"/>, with any deletions and a presence list.</summary>
    public async Task<ChatPage> GetChatAsync(long since, CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, $"api/galsavan/chat?since={since}", null, ct);
        var messages = JsonSerializer.Deserialize<List<ChatMessage>>(root.GetProperty("data"), PhpvmsJson.Options) ?? [];
        // When the server omits latest_id the cursor stays at since, so the next poll asks for the
        // same range again instead of skipping ahead.
        var latest = root.TryGetProperty("latest_id", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt64() : since;
        var deleted = root.TryGetProperty("deleted_ids", out var d)
            ? JsonSerializer.Deserialize<List<long>>(d) ?? []
            : [];
        // Online stays null, not empty, when the server sends no presence list, so callers can
        // tell "no data" from "nobody online".
        var online = root.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<OnlinePilot>>(o, PhpvmsJson.Options)
            : null;
        return new ChatPage(messages, latest, deleted) { Online = online };
    }

    /// <summary>POST /api/galsavan/chat — post a message to a channel (<paramref name="to"/> null) or to another pilot; returns the stored message.</summary>
    public async Task<ChatMessage?> SendChatAsync(string channel, string body, string? to = null, CancellationToken ct = default)
    {
        // The anonymous object serializes to is null as well; whether it is omitted or sent as
        // null depends on PhpvmsJson.Options.
        var root = await SendAsync(HttpMethod.Post, "api/galsavan/chat", new { channel, body, to }, ct);
        return JsonSerializer.Deserialize<ChatMessage>(root.GetProperty("data"), PhpvmsJson.Options);
    }

    /// <summary>GET /api/galsavan/pilots?q= — pilots matching <paramref name="query"/>, for starting a private chat.</summary>
    public async Task<IReadOnlyList<ChatUser>> SearchPilotsAsync(string query, CancellationToken ct = default)
    {
        var root = await SendAsync(HttpMethod.Get, $"api/galsavan/pilots?q={Uri.EscapeDataString(query)}", null, ct);
        return JsonSerializer.Deserialize<List<ChatUser>>(root.GetProperty("data"), PhpvmsJson.Options) ?? [];
    }

    // ---------- core ----------

    /// <summary>
    /// Sends one request and returns the parsed root, or an empty JsonElement when there is no body.
    /// Classifies every HTTP failure into <see cref="PhpvmsApiException"/> so callers branch on kind,
    /// not status/body strings.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(method, path);
        if (body is not null)
            msg.Content = JsonContent.Create(body, body.GetType(), options: PhpvmsJson.Options);

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(msg, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new PhpvmsApiException(ApiErrorKind.Transient, $"{method} {path}: {e.Message}", inner: e);
        }

        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                // A 2xx with no body (for example a cancel or fields post) returns a default
                // JsonElement whose ValueKind is Undefined, so callers that read "data" from it
                // would throw; Count checks for Object first and yields 0.
                if (string.IsNullOrWhiteSpace(text)) return default;
                try
                {
                    // Clone detaches the element from the JsonDocument so it stays usable after
                    // the method returns; the document itself is not disposed here.
                    return JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (JsonException e)
                {
                    // A 2xx whose body is not JSON is treated as Transient, keeping the first 500
                    // characters of the body for diagnosis.
                    throw new PhpvmsApiException(ApiErrorKind.Transient,
                        $"{method} {path}: non-JSON 2xx response", resp.StatusCode, null, Truncate(text), e);
                }
            }

            throw Classify(method, path, resp.StatusCode, text);
        }
    }

    /// <summary>
    /// Turns a failed response into a typed exception. Prefers phpVMS's Problem-Details error
    /// <c>type</c> slug when the body has one; falls back to the HTTP status.
    /// </summary>
    internal static PhpvmsApiException Classify(HttpMethod method, string path, System.Net.HttpStatusCode status, string? body)
    {
        string? type = null, details = null;
        try
        {
            // A null or empty body makes Parse throw, but only JsonException is caught; the
            // ArgumentNullException from a null body propagates out of Classify.
            using var doc = JsonDocument.Parse(body!);
            var root = doc.RootElement;
            if (root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                type = t.GetString()!.Split('/').Last(); // ".../pirep-cancelled" → "pirep-cancelled"
            // The first of details, title, message that is a string becomes the human-readable
            // part of the exception message.
            details = Str(root, "details") ?? Str(root, "title") ?? Str(root, "message");
        }
        catch (JsonException)
        {
            // non-JSON body (proxy HTML, empty) — classified by status alone below
        }

        var code = (int)status;
        // Order matters: a Problem-Details slug naming a cancelled or missing report wins over the
        // status, so a 403 or 422 carrying "pirep-cancelled" is still reported as FlightGone, not
        // Auth or Invalid.
        var kind = type switch
        {
            "pirep-cancelled" or "pirep-not-found" => ApiErrorKind.FlightGone,
            _ when code is 401 or 403 => ApiErrorKind.Auth,
            // A 404 is ambiguous, so it only counts as "gone" when the request was scoped to this flight.
            _ when code == 404 && path.Contains("/pireps/") => ApiErrorKind.FlightGone,
            _ when code is 408 or 429 || code >= 500 => ApiErrorKind.Transient,
            _ => ApiErrorKind.Invalid,
        };

        return new PhpvmsApiException(
            kind,
            $"{method} {path} -> {code}: {details ?? Truncate(body)}",
            status, type, Truncate(body), detail: details);
    }

    private static PirepInfo ParsePirep(JsonElement root)
    {
        var d = root.GetProperty("data");
        // id must be a string and state a number or this throws; status may be absent, giving
        // null.
        return new PirepInfo(d.GetProperty("id").GetString()!, d.GetProperty("state").GetInt32(), Str(d, "status"));
    }

    private static int Count(JsonElement root)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Example: a 1,200-character body becomes its first 500 characters plus "…", keeping exception
    /// messages bounded.
    /// </summary>
    private static string? Truncate(string? s) => s is null || s.Length <= 500 ? s : s[..500] + "…";
}
