// Stands in for the airline's phpVMS site (with its GalsaVan module): a small loopback HTTP server that
// does the work in memory from seed.json, for local runs and the tests. Not part of the shipped app.
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace GalsaVan.Stubs.Phpvms;

public sealed class PhpvmsStub : IDisposable
{
    private sealed record Reply(int Status, string Type, byte[] Body, string? Range = null);

    private readonly object _lock = new();
    private HttpListener? _listener;
    private JsonObject _db = null!;                      // the seed, changed in place (bids, pilots' airports)
    private readonly List<JsonObject> _pireps = new(), _chat = new(), _notes = new();
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _positions = new(), _logs = new();
    private readonly Dictionary<string, (byte[] Zip, JsonObject Item)> _zips = new();
    private readonly Dictionary<int, DateTime> _seen = new();

    /// <summary>The site's address, e.g. http://127.0.0.1:8090/ (what GALSAVAN_SITE_URL names).</summary>
    public string BaseUrl { get; private set; } = "";
    /// <summary>Gets one line per request when set.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Loads the seed and listens on 127.0.0.1:<paramref name="port"/>; 0 picks a free port.</summary>
    public PhpvmsStub Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        using (var s = typeof(PhpvmsStub).Assembly.GetManifestResourceStream("seed.json")!)
            _db = JsonNode.Parse(s, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        var now = DateTime.UtcNow;
        // A seeded notification turns up a little after start, so an app whose cursor starts at "now" has one to show.
        foreach (var n in Rows("notifications"))
        {
            var c = n.DeepClone().AsObject();
            c["at"] = Iso(now.AddSeconds((double?)n["delay_seconds"] ?? 0));
            _notes.Add(c);
        }
        foreach (var m in Rows("chat")) AddChat(Pilot((int)m["user_id"]!)!, S(m, "channel")!, S(m, "body")!, null);
        foreach (var l in Rows("liveries")) BuildLivery(l);
        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
        return this;
    }

    public void Stop() { try { _listener?.Close(); } catch (ObjectDisposedException) { } _listener = null; }
    public void Dispose() => Stop();

    // ---------- read-only views for tests ----------

    /// <summary>Copies of every PIREP held (state 0 in progress, 2 filed and accepted, 3 cancelled).</summary>
    public IReadOnlyList<JsonObject> Pireps { get { lock (_lock) return _pireps.Select(p => p.DeepClone().AsObject()).ToList(); } }
    public int PositionCount(string pirepId) { lock (_lock) return _positions.TryGetValue(pirepId, out var d) ? d.Count : 0; }
    public int LogCount(string pirepId) { lock (_lock) return _logs.TryGetValue(pirepId, out var d) ? d.Count : 0; }
    /// <summary>The flight ids the pilot has bid on.</summary>
    public IReadOnlyList<string> BidFlightIds(int userId) { lock (_lock) return Rows("bids").Where(b => (int)b["user_id"]! == userId).Select(b => S(b, "flight_id")!).ToList(); }
    public IReadOnlyList<JsonObject> ChatMessages { get { lock (_lock) return _chat.Select(m => m.DeepClone().AsObject()).ToList(); } }

    // ---------- HTTP ----------

    private async Task LoopAsync()
    {
        while (_listener is { IsListening: true } l)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var q = ctx.Request;
        Reply r;
        try
        {
            var text = q.HasEntityBody ? new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd() : "";
            JsonObject? body = null;
            try { body = text.Trim().Length > 0 ? JsonNode.Parse(text) as JsonObject : null; }
            catch (JsonException) { }
            lock (_lock) r = Route(q, body);
        }
        catch (Exception e) { r = Problem(500, "server-error", "Server error", e.Message); }
        Log?.Invoke($"{q.HttpMethod} {q.Url.PathAndQuery} -> {r.Status}");
        try
        {
            var resp = ctx.Response;
            resp.StatusCode = r.Status;
            resp.ContentType = r.Type;
            if (r.Range != null) resp.Headers["Content-Range"] = r.Range;
            resp.ContentLength64 = r.Body.Length;
            resp.OutputStream.Write(r.Body, 0, r.Body.Length);
            resp.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    private Reply Route(HttpListenerRequest q, JsonObject? body)
    {
        var s = q.Url.AbsolutePath.Trim('/').Split('/');
        var get = q.HttpMethod == "GET";
        var post = q.HttpMethod == "POST";
        // The zips are fetched by a plain client without the key, like files on a web server.
        if (get && s is ["liveries", var file]) return Zip(file, q.Headers["Range"]);
        if (post && s is ["api", "galsavan", "login"]) return Login(body);
        if (s is not ["api", ..]) return Problem(404, "not-found", "Not found", "No page at /" + string.Join("/", s));

        var key = q.Headers["X-API-Key"];
        var u = Rows("pilots").FirstOrDefault(p => key != null && S(p, "api_key") == key);
        if (u == null) return Problem(401, "unauthorized", "Unauthorized", "A valid X-API-Key is required.");
        var uid = (int)u["id"]!;
        _seen[uid] = DateTime.UtcNow;
        var query = q.QueryString;

        return s switch
        {
            ["api", "user"] when get => Data(UserJson(u)),
            ["api", "user", "bids"] when get => Data(A(Rows("bids").Where(b => (int)b["user_id"]! == uid).Select(b => BidJson(b, uid)))),
            ["api", "user", "bids"] when post => AddBid(S(body, "flight_id"), uid),
            ["api", "flights", "search"] when get => Data(A(Rows("flights")
                .Where(f => string.Equals(S(f, "dpt_airport_id"), query["dep_icao"], StringComparison.OrdinalIgnoreCase) || query["dep_icao"] == null)
                .Take(int.TryParse(query["limit"], out var lim) ? lim : 40).Select(f => FlightJson(f, uid)))),
            ["api", "flights", var id, "briefing"] when get => Briefing(id),
            ["api", "flights", var id] when get => Flight(id) is { } f ? Data(FlightJson(f, uid)) : Problem(404, "flight-not-found", "Not found", $"Flight {id} not found"),
            ["api", "airports", var icao] when get => Airport(icao) is { } a ? Data(AirportJson(a)) : Problem(404, "airport-not-found", "Not found", $"Airport {icao} not found"),
            ["api", "pireps", "prefile"] when post => Prefile(body, uid),
            ["api", "pireps", var id, ..] => Pirep(q.HttpMethod, id, string.Join("/", s.Skip(3)), body, uid),
            ["api", "galsavan", "rules"] when get => Data(A(Rows("rules").Select(r => { var c = r.DeepClone().AsObject(); c["enabled"] ??= true; return c; }))),
            ["api", "galsavan", "liveries"] when get => Ok(new JsonObject
            {
                ["data"] = A(_zips.Values.Select(z => z.Item.DeepClone())),
                ["fleets"] = A(Rows("liveries").GroupBy(l => S(l, "fleet")).Select(g => new JsonObject { ["key"] = g.Key, ["name"] = S(g.First(), "fleet_name") })),
            }),
            ["api", "galsavan", "notifications"] when get => Notifications(u, query["since"]),
            ["api", "galsavan", "chat"] when get => Chat(uid, long.TryParse(query["since"], out var since) ? since : 0),
            ["api", "galsavan", "chat"] when post => SendChat(u, body),
            ["api", "galsavan", "pilots"] when get => Data(A(Rows("pilots")
                .Where(p => (S(p, "ident") + " " + S(p, "name")).IndexOf(query["q"] ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(ChatUser))),
            _ => Problem(404, "not-found", "Not found", $"No {q.HttpMethod} /{string.Join("/", s)}"),
        };
    }

    // ---------- account, dispatch ----------

    private Reply Login(JsonObject? body)
    {
        string? login = S(body, "login")?.Trim(), password = S(body, "password");
        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
            return Problem(422, "validation", "Validation failed", "Enter your email or pilot ID and your password.");
        var u = Rows("pilots").FirstOrDefault(p => string.Equals(S(p, "email"), login, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(S(p, "ident"), login, StringComparison.OrdinalIgnoreCase));
        if (u == null || S(u, "password") != password)
            return Problem(401, "invalid-credentials", "Invalid credentials", "The email/pilot ID or password is incorrect.");
        return Data(new JsonObject
        {
            ["api_key"] = S(u, "api_key"),
            ["user"] = UserJson(u),
            ["config"] = new JsonObject
            {
                ["site_url"] = BaseUrl, ["source_name"] = "GALSAVAN", ["heartbeat_seconds"] = 15,
                ["position_batch_seconds"] = 45, ["min_client_version"] = "0.0.0",
            },
        });
    }

    private JsonObject UserJson(JsonObject u) => new()
    {
        ["id"] = (int)u["id"]!, ["pilot_id"] = (int)u["id"]!, ["ident"] = S(u, "ident"), ["name"] = S(u, "name"), ["email"] = S(u, "email"),
        ["airline_id"] = (int)_db["airline"]!["id"]!, ["airline"] = _db["airline"]!.DeepClone(),
        ["rank_id"] = (int)u["rank_id"]!, ["rank"] = Rank(u)?.DeepClone(),
        ["home_airport_id"] = S(u, "home_airport_id"), ["curr_airport_id"] = S(u, "curr_airport_id"),
    };

    private JsonObject BidJson(JsonObject b, int uid) => new()
    {
        ["id"] = (int)b["id"]!, ["user_id"] = uid, ["flight_id"] = S(b, "flight_id"), ["flight"] = FlightJson(Flight(S(b, "flight_id")!)!, uid),
    };

    private Reply AddBid(string? flightId, int uid)
    {
        if (flightId == null || Flight(flightId) == null) return Problem(404, "flight-not-found", "Not found", $"Flight {flightId} not found");
        if (Rows("bids").Any(b => (int)b["user_id"]! == uid && S(b, "flight_id") == flightId))
            return Problem(409, "bid-exists", "Bid exists", "You already have a bid on this flight.");
        var bid = new JsonObject { ["id"] = Rows("bids").Select(b => (int)b["id"]!).DefaultIfEmpty(0).Max() + 1, ["user_id"] = uid, ["flight_id"] = flightId };
        _db["bids"]!.AsArray().Add(bid);
        return Data(BidJson(bid, uid));
    }

    private JsonObject FlightJson(JsonObject f, int uid)
    {
        var o = f.DeepClone().AsObject();
        var subs = f["subfleets"]!.AsArray().Select(x => (int)x!).ToList();
        Place dep = Airport(S(f, "dpt_airport_id")!)!, arr = Airport(S(f, "arr_airport_id")!)!;
        var nm = Nm(dep.Lat, dep.Lon, arr.Lat, arr.Lon);
        o["airline_id"] = (int)_db["airline"]!["id"]!;
        o["ident"] = S(_db["airline"], "icao") + S(f, "flight_number");
        o["distance"] = new JsonObject { ["nmi"] = (decimal)Math.Round(nm, 1), ["km"] = (decimal)Math.Round(nm * 1.852, 1) };
        o["has_bid"] = Rows("bids").Any(b => (int)b["user_id"]! == uid && S(b, "flight_id") == S(f, "id"));
        o["subfleets"] = A(Rows("subfleets").Where(sf => subs.Contains((int)sf["id"]!)).Select(sf => sf.DeepClone()));
        if (Rows("simbrief").FirstOrDefault(b => (int)b["user_id"]! == uid && S(b, "flight_id") == S(f, "id")) is { } sb)
            o["simbrief"] = new JsonObject
            {
                ["id"] = S(sb, "id"), ["aircraft_id"] = (int)sb["aircraft_id"]!,
                ["url"] = $"{BaseUrl}api/flights/{S(sb, "id")}/briefing",
            };
        return o;
    }

    private JsonObject AirportJson(Place a)
    {
        var o = a.Row.DeepClone().AsObject();
        o["id"] = a.Icao;
        return o;
    }

    /// <summary>The stored SimBrief plan as SimBrief's XML, built from the flight, its airports and the plan's fixes.</summary>
    private Reply Briefing(string id)
    {
        if (Rows("simbrief").FirstOrDefault(b => S(b, "id") == id) is not { } sb)
            return Problem(404, "not-found", "Not found", $"No briefing for {id}");
        var f = Flight(S(sb, "flight_id")!)!;
        Place dep = Airport(S(f, "dpt_airport_id")!)!, arr = Airport(S(f, "arr_airport_id")!)!;
        var alt = S(f, "alt_airport_id") is { } altId ? Airport(altId) : null;
        var ac = Rows("subfleets").SelectMany(x => x["aircraft"]!.AsArray()).First(a => (int)a!["id"]! == (int)sb["aircraft_id"]!)!;
        var fixes = sb["fixes"]!.AsArray().Select(x => x!.AsObject()).ToList();
        double routeNm = 0, lat = dep.Lat, lon = dep.Lon;
        foreach (var x in fixes) { routeNm += Nm(lat, lon, (double)x["lat"]!, (double)x["lon"]!); (lat, lon) = ((double)x["lat"]!, (double)x["lon"]!); }
        var hhmm = S(f, "dpt_time") ?? "0000";
        var outAt = DateTime.UtcNow.Date.AddHours(int.Parse(hhmm[..2])).AddMinutes(int.Parse(hhmm[2..]));
        var block = (int)f["flight_time"]! * 60;
        var epoch = (long)(outAt - new DateTime(1970, 1, 1)).TotalSeconds;
        var fuel = sb["fuel"]!;
        double zfw = (double)sb["zfw"]!, takeoff = (double)fuel["takeoff"]!, landing = (double)fuel["landing"]!;
        XElement Apt(string tag, Place a, string? rwy) => new(tag,
            new XElement("icao_code", a.Icao), new XElement("name", a.Name),
            new XElement("pos_lat", a.Lat), new XElement("pos_long", a.Lon), rwy == null ? null : new XElement("plan_rwy", rwy));
        var xml = new XElement("OFP",
            new XElement("params", new XElement("request_id", id), new XElement("units", S(sb, "units"))),
            new XElement("general", new XElement("icao_airline", S(_db["airline"], "icao")), new XElement("flight_number", S(f, "flight_number")),
                new XElement("initial_altitude", (int)sb["cruise_ft"]!), new XElement("route", S(sb, "route")),
                new XElement("air_distance", Math.Round(Nm(dep.Lat, dep.Lon, arr.Lat, arr.Lon))), new XElement("route_distance", Math.Round(routeNm))),
            Apt("origin", dep, S(sb, "origin_rwy")), Apt("destination", arr, S(sb, "destination_rwy")),
            alt == null ? null : Apt("alternate", alt, null),
            new XElement("times", new XElement("sched_out", epoch), new XElement("sched_in", epoch + block), new XElement("est_block", block)),
            new XElement("fuel", new XElement("plan_ramp", (double)fuel["ramp"]!), new XElement("plan_takeoff", takeoff), new XElement("plan_landing", landing)),
            new XElement("weights", new XElement("est_zfw", zfw), new XElement("est_tow", zfw + takeoff), new XElement("est_ldw", zfw + landing)),
            new XElement("aircraft", new XElement("icaocode", S(ac, "icao")), new XElement("reg", S(ac, "registration"))),
            new XElement("navlog", fixes.Select(x => new XElement("fix",
                new XElement("ident", S(x, "ident")), new XElement("type", S(x, "type")),
                new XElement("pos_lat", (double)x["lat"]!), new XElement("pos_long", (double)x["lon"]!), new XElement("altitude_feet", (int)x["alt"]!)))));
        return new Reply(200, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(new XDocument(xml).ToString()));
    }

    // ---------- PIREPs ----------

    private Reply Prefile(JsonObject? body, int uid)
    {
        foreach (var k in new[] { "airline_id", "aircraft_id", "flight_number", "dpt_airport_id", "arr_airport_id" })
            if (body?[k] == null) return Problem(400, "validation", "Validation failed", $"The {k} field is required.");
        if (!Rows("subfleets").SelectMany(x => x["aircraft"]!.AsArray()).Any(a => (int)a!["id"]! == (int)body!["aircraft_id"]!))
            return Problem(400, "validation", "Validation failed", "The selected aircraft_id is invalid.");
        var p = body!.DeepClone().AsObject();
        var now = Iso(DateTime.UtcNow);
        p["id"] = Guid.NewGuid().ToString("N")[..12];
        p["user_id"] = uid;
        p["state"] = 0;
        p["status"] = "INI";
        p["created_at"] ??= now;
        p["updated_at"] = now;
        _pireps.Add(p);
        return Data(p.DeepClone());
    }

    private Reply Pirep(string method, string id, string action, JsonObject? body, int uid)
    {
        var p = _pireps.FirstOrDefault(x => S(x, "id") == id && (int)x["user_id"]! == uid);
        // A PIREP that is filed or cancelled is closed: every call on it answers "gone".
        if (p == null) return Problem(404, "pirep-not-found", "Not found", $"PIREP {id} not found");
        if ((int)p["state"]! == 3) return Problem(400, "pirep-cancelled", "PIREP cancelled", $"PIREP {id} was cancelled");
        if ((int)p["state"]! != 0) return Problem(404, "pirep-not-found", "Not found", $"PIREP {id} is filed and no longer in progress");
        var now = DateTime.UtcNow;
        switch (method, action)
        {
            case ("GET", ""):
                return Data(p.DeepClone());
            case ("POST", "update"):
                Merge(p, body);
                p["updated_at"] = Iso(now);
                return Data(p.DeepClone());
            case ("POST", "acars/positions"):
                return Store(_positions, id, body?["positions"], p, "position");
            case ("POST", "acars/logs"):
                return Store(_logs, id, body?["logs"], p, null);
            case ("POST", "fields"):
                var fields = p["fields"] as JsonObject ?? new JsonObject();
                foreach (var kv in body?["fields"] as JsonObject ?? new JsonObject()) fields[kv.Key] = kv.Value?.DeepClone();
                p["fields"] = fields;
                return Data(fields.DeepClone());
            case ("POST", "route"):
                var route = body?["route"] as JsonArray ?? new JsonArray();
                p["route_points"] = route.DeepClone();
                return Ok(new JsonObject { ["count"] = route.Count });
            case ("POST", "file"):
                Merge(p, body);
                p["state"] = 2; // accepted on filing
                // Real phpVMS leaves a filed PIREP pending (state 1) unless its settings approve
                // it automatically. Here every filing is accepted at once, so state 1 never
                // appears.
                p["status"] = "ARR";
                p["submitted_at"] = Iso(now);
                p["updated_at"] = Iso(now);
                // Filing ends the bid for that flight and leaves the pilot at the arrival airport.
                var bids = _db["bids"]!.AsArray();
                foreach (var b in bids.Where(b => (int)b!["user_id"]! == uid && S(b, "flight_id") == S(p, "flight_id")).ToList()) bids.Remove(b);
                Pilot(uid)!["curr_airport_id"] = S(p, "arr_airport_id");
                _notes.Add(new JsonObject
                {
                    ["id"] = "pirep-" + id, ["user_id"] = uid, ["type"] = "pirep", ["title"] = $"PIREP {S(_db["airline"], "icao")}{S(p, "flight_number")} accepted",
                    ["body"] = $"{S(p, "dpt_airport_id")} to {S(p, "arr_airport_id")} was accepted.", ["path"] = "pireps/" + id, ["at"] = Iso(now),
                });
                return Data(p.DeepClone());
            case ("DELETE", "cancel"):
                p["state"] = 3;
                p["updated_at"] = Iso(now);
                return Data(p.DeepClone());
        }
        return Problem(404, "not-found", "Not found", $"No {method} on PIREP {action}");
    }

    /// <summary>Keeps rows by their client id, so a retried batch updates rather than duplicates. Answers the batch's count.</summary>
    private Reply Store(Dictionary<string, Dictionary<string, JsonObject>> store, string id, JsonNode? rows, JsonObject p, string? last)
    {
        if (rows is not JsonArray list) return Problem(400, "validation", "Validation failed", "The batch is missing.");
        if (!store.TryGetValue(id, out var d)) store[id] = d = new();
        foreach (var r in list.OfType<JsonObject>())
        {
            var c = r.DeepClone().AsObject();
            d[S(c, "id") ?? Guid.NewGuid().ToString("N")] = c;
            if (last != null) p[last] = c.DeepClone();
        }
        return Ok(new JsonObject { ["count"] = list.Count });
    }

    private static void Merge(JsonObject p, JsonObject? body)
    {
        foreach (var kv in body ?? new JsonObject())
            if (kv.Key is not ("id" or "user_id" or "state")) p[kv.Key] = kv.Value?.DeepClone();
    }

    // ---------- network: notifications, chat ----------

    private Reply Notifications(JsonObject u, string? since)
    {
        var now = DateTime.UtcNow;
        var from = since != null && DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : now.AddDays(-30);
        // Times go out in the site's own zone, unlabelled, as the website does (here: this machine's zone).
        var items = _notes.Where(n => (int)n["user_id"]! == (int)u["id"]! && Utc(n["at"]) > from && Utc(n["at"]) <= now)
            .Select(n => new JsonObject
            {
                ["id"] = S(n, "id"), ["type"] = S(n, "type"), ["title"] = S(n, "title"), ["body"] = S(n, "body"), ["path"] = S(n, "path"),
                ["at"] = Local(Utc(n["at"])),
            });
        return Ok(new JsonObject { ["data"] = A(items), ["rank"] = Rank(u)?.DeepClone(), ["now"] = Local(now) });
    }

    private Reply Chat(int uid, long since)
    {
        var visible = _chat.Where(m => S(m, "channel") != "dm" || (int)m["from"]!["id"]! == uid || (int?)m["to_user_id"] == uid);
        var online = Rows("pilots").Where(p => _seen.TryGetValue((int)p["id"]!, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(2))
            .Select(p =>
            {
                var o = ChatUser(p);
                var fl = _pireps.LastOrDefault(x => (int)x["user_id"]! == (int)p["id"]! && (int)x["state"]! == 0);
                o["flight"] = fl == null ? null : new JsonObject
                {
                    ["ident"] = S(_db["airline"], "icao") + S(fl, "flight_number"), ["dep"] = S(fl, "dpt_airport_id"),
                    ["arr"] = S(fl, "arr_airport_id"), ["status"] = S(fl, "status"),
                };
                return o;
            });
        return Ok(new JsonObject
        {
            ["data"] = A(visible.Where(m => (long)m["id"]! > since).Select(m => m.DeepClone())),
            ["latest_id"] = Math.Max(since, _chat.Count == 0 ? 0 : _chat.Max(m => (long)m["id"]!)),
            ["deleted_ids"] = new JsonArray(), // nothing is ever deleted here
            ["online"] = A(online),
        });
    }

    private Reply SendChat(JsonObject u, JsonObject? body)
    {
        var text = S(body, "body")?.Trim();
        if (string.IsNullOrEmpty(text)) return Problem(422, "validation", "Validation failed", "The message is empty.");
        JsonObject? to = null;
        if (S(body, "to") is { Length: > 0 } t)
        {
            // To a pilot by id or by callsign.
            to = Rows("pilots").FirstOrDefault(p => ((int)p["id"]!).ToString() == t || string.Equals(S(p, "ident"), t, StringComparison.OrdinalIgnoreCase));
            if (to == null) return Problem(404, "user-not-found", "Not found", $"No pilot {t}");
        }
        return Data(AddChat(u, to != null ? "dm" : S(body, "channel") ?? "crew", text!, to).DeepClone());
    }

    private JsonObject AddChat(JsonObject from, string channel, string body, JsonObject? to)
    {
        var m = new JsonObject
        {
            ["id"] = (long)_chat.Count + 1, ["channel"] = channel, ["body"] = body, ["from"] = ChatUser(from),
            ["to_user_id"] = to == null ? null : (int)to["id"]!, ["created_at"] = Iso(DateTime.UtcNow),
        };
        _chat.Add(m);
        return m;
    }

    private static JsonObject ChatUser(JsonObject p) => new() { ["id"] = (int)p["id"]!, ["ident"] = S(p, "ident"), ["name"] = S(p, "name") };

    // ---------- liveries ----------

    /// <summary>Builds a livery's MSFS package zip in memory (manifest.json, layout.json, aircraft.cfg, texture.cfg)
    /// and its feed entry, so the feed's size and sha256 are those of the bytes served.</summary>
    private void BuildLivery(JsonObject l)
    {
        string pkg = S(l, "package")!, dir = "SimObjects/Airplanes/" + S(l, "aircraft_folder");
        var version = (int)l["version"]!;
        var stamp = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(version);
        var files = new Dictionary<string, string>
        {
            [dir + "/aircraft.cfg"] = $"[VERSION]\r\nmajor = 1\r\nminor = 0\r\n\r\n[VARIATION]\r\nbase_container = \"{S(l, "base_container")}\"\r\n\r\n" +
                $"[FLTSIM.0]\r\ntitle = \"{S(l, "title")}\"\r\ntexture = \"GVN\"\r\natc_id = \"{S(l, "registration")}\"\r\natc_airline = \"GALSAVAN\"\r\n" +
                $"ui_manufacturer = \"{S(l, "manufacturer")}\"\r\nui_type = \"{S(l, "fleet")}\"\r\nui_variation = \"{S(_db["airline"], "name")}\"\r\n",
            [dir + "/texture.GVN/texture.cfg"] = "[fltsim]\r\nfallback.1 = ..\\texture\r\n",
        };
        files["layout.json"] = new JsonObject
        {
            ["content"] = A(files.Select(kv => new JsonObject { ["path"] = kv.Key, ["size"] = Encoding.UTF8.GetByteCount(kv.Value), ["date"] = stamp.ToFileTimeUtc() })),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        files["manifest.json"] = new JsonObject
        {
            ["dependencies"] = new JsonArray(), ["content_type"] = "LIVERY", ["title"] = S(l, "title"), ["manufacturer"] = S(l, "manufacturer"),
            ["creator"] = S(_db["airline"], "name"), ["package_version"] = $"1.0.{version}", ["minimum_game_version"] = "1.37.19",
            ["release_notes"] = new JsonObject(),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var kv in files)
            {
                var e = zip.CreateEntry(pkg + "/" + kv.Key);
                e.LastWriteTime = stamp;
                using var w = e.Open();
                var bytes = Encoding.UTF8.GetBytes(kv.Value);
                w.Write(bytes, 0, bytes.Length);
            }
        var data = ms.ToArray();
        var name = $"{pkg}-v{version}.zip";
        using var sha = SHA256.Create();
        _zips[name] = (data, new JsonObject
        {
            ["id"] = (int)l["id"]!, ["title"] = S(l, "title"), ["fleet"] = S(l, "fleet"), ["fleet_name"] = S(l, "fleet_name"),
            ["sim"] = S(l, "sim"), ["version"] = version, ["size"] = data.Length,
            ["unpacked_size"] = files.Values.Sum(v => (long)Encoding.UTF8.GetByteCount(v)),
            ["sha256"] = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))),
            ["url"] = BaseUrl + "liveries/" + name,
            ["packages"] = new JsonArray(new JsonObject { ["name"] = pkg, ["path"] = pkg }),
        });
    }

    private Reply Zip(string name, string? range)
    {
        if (!_zips.TryGetValue(name, out var z)) return Problem(404, "not-found", "Not found", "No file " + name);
        // Resumed downloads ask for "bytes=N-".
        if (range is { } r && r.StartsWith("bytes=") && long.TryParse(r[6..].TrimEnd('-'), out var from))
            return from >= z.Zip.Length
                ? new Reply(416, "application/zip", [], $"bytes */{z.Zip.Length}")
                : new Reply(206, "application/zip", z.Zip.Skip((int)from).ToArray(), $"bytes {from}-{z.Zip.Length - 1}/{z.Zip.Length}");
        // HTTP also allows ranges such as bytes=0-99 or several ranges at once. This stub reads
        // only the open-ended bytes=N- form. Any other Range header fails the parse above and gets
        // the whole file with 200, not just the part asked for.
        return new Reply(200, "application/zip", z.Zip);
    }

    // ---------- seed lookups and JSON helpers ----------

    private sealed record Place(string Icao, string Name, double Lat, double Lon, JsonObject Row);

    private IEnumerable<JsonObject> Rows(string table) => _db[table]!.AsArray().Select(n => n!.AsObject());
    private JsonObject? Pilot(int id) => Rows("pilots").FirstOrDefault(p => (int)p["id"]! == id);
    private JsonObject? Flight(string id) => Rows("flights").FirstOrDefault(f => S(f, "id") == id);
    private JsonObject? Rank(JsonObject u) => Rows("ranks").FirstOrDefault(r => (int)r["id"]! == (int)u["rank_id"]!);
    private Place? Airport(string icao) => Rows("airports").FirstOrDefault(a => string.Equals(S(a, "icao"), icao, StringComparison.OrdinalIgnoreCase)) is { } a
        ? new Place(S(a, "icao")!, S(a, "name")!, (double)a["lat"]!, (double)a["lon"]!, a) : null;

    /// <summary>Great-circle distance in nautical miles.</summary>
    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * 3440.065 * Math.Asin(Math.Sqrt(h));
    }

    private static string? S(JsonNode? o, string k) => o?[k] is JsonValue v
        ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()
        : null;
    private static JsonArray A(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    private static string Local(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    private static DateTime Utc(JsonNode? n) => DateTime.Parse((string)n!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

    private static Reply Ok(JsonNode n, int status = 200) => new(status, "application/json", Encoding.UTF8.GetBytes(n.ToJsonString()));
    private static Reply Data(JsonNode n) => Ok(new JsonObject { ["data"] = n });
    /// <summary>phpVMS's Problem-Details error: the client classifies by the last segment of `type`.</summary>
    private Reply Problem(int status, string type, string title, string details) => new(status, "application/problem+json",
        Encoding.UTF8.GetBytes(new JsonObject { ["type"] = BaseUrl + "errors/" + type, ["title"] = title, ["status"] = status, ["details"] = details }.ToJsonString()));
}
