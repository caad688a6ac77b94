using System.Text.Json;
using GalsaVan.App;
using GalsaVan.Stubs.Phpvms;

namespace GalsaVan.Tests;

/// <summary>
/// AppController reads SiteUrl once per process: one stand-in site, kept listening at that address for every test
/// that drives the app (a test that started its own site there may have stopped it since).
/// </summary>
static class AppSite
{
    static PhpvmsStub? _site;

    /// <summary>Call before any method that touches AppController, so its SiteUrl is read after this is set.</summary>
    public static void Init()
    {
        Assert.StartsWith(Path.GetTempPath(), AppPaths.Data);   // the module initializer in AppTests points it at a temp folder
        lock (typeof(AppSite))
            if (_site == null)
            {
                _site = new PhpvmsStub().Start(0);
                Environment.SetEnvironmentVariable("GALSAVAN_SITE_URL", _site.BaseUrl);
                Velopack.VelopackApp.Build().Run();   // as Program.Main does first
            }
        Ensure();
    }

    static void Ensure()
    {
        lock (typeof(AppSite))
            if (_site!.BaseUrl != AppController.SiteUrl) _site = new PhpvmsStub().Start(new Uri(AppController.SiteUrl).Port);
    }
}

/// <summary>The app as MainForm starts it: commands go in as the page's JSON, State() is what the page is sent.</summary>
sealed class Pilot : IAsyncDisposable
{
    [ThreadStatic] static string? _published;   // Publish() hands the state over on the calling thread
    public readonly AppController App = new(s => _published = s, (_, _) => { }, () => { });

    public static async Task<Pilot> Start(bool signedIn = true)
    {
        if (!signedIn) File.Delete(AppPaths.Account);
        var p = new Pilot();
        await p.Do(new { cmd = "ready" });
        if (signedIn && p.State().Str("screen") == "signin") await p.Do(new { cmd = "signin", login = "anna@airline.example", password = "galsavan1" });
        return p;
    }

    public Task Do(object command) => App.HandleAsync(JsonSerializer.Serialize(command));
    public JsonElement State() { App.Publish(); return JsonDocument.Parse(_published!).RootElement; }
    public ValueTask DisposeAsync() => App.DisposeAsync();
}

static class JsonPath
{
    public static JsonElement At(this JsonElement e, string path) =>
        path.Split('.').Aggregate(e, (x, k) => int.TryParse(k, out var i) ? x[i] : x.GetProperty(k));
    public static string? Str(this JsonElement e, string path) => e.At(path).ValueKind == JsonValueKind.Null ? null : e.At(path).ToString();
    public static List<string?> All(this JsonElement e, string path, string field) => e.At(path).EnumerateArray().Select(x => x.Str(field)).ToList();
}

/// <summary>Issue 6's jobs through the real AppController against the phpVMS stand-in.</summary>
[Collection("App")]
public class DispatchJobTests
{
    public DispatchJobTests() => AppSite.Init();

    [Fact]
    public async Task SignIn_shows_the_wrong_password_message_then_signs_in_and_the_saved_key_survives_a_restart()
    {
        await using (var p = await Pilot.Start(signedIn: false))
        {
            await p.Do(new { cmd = "signin", login = "anna@airline.example", password = "wrong" });
            Assert.Equal(("signin", "Incorrect email/pilot ID or password."), (p.State().Str("screen"), p.State().Str("error")));
            await p.Do(new { cmd = "signin", login = " GVN0001 ", password = "galsavan1" });
            Assert.Equal(("dispatch", "Anna Berg", "EHAM"), (p.State().Str("screen"), p.State().Str("pilot.name"), p.State().Str("pilot.airport")));
        }
        await using (var p = new Pilot())
        {
            await p.Do(new { cmd = "ready" });   // a restart: the saved key signs in by itself
            Assert.Equal(("dispatch", "GVN0001"), (p.State().Str("screen"), p.State().Str("pilot.ident")));
            await p.Do(new { cmd = "signout" });
            Assert.Equal(("signin", null), (p.State().Str("screen"), p.State().Str("pilot")));
        }
        await using (var p = new Pilot())
        {
            await p.Do(new { cmd = "ready" });
            Assert.Equal("signin", p.State().Str("screen"));
        }
    }

    [Fact]
    public async Task Dispatch_lists_bids_and_nearby_flights_opens_the_first_bid_with_its_plan_and_selects_another()
    {
        await using var p = await Pilot.Start();
        var d = p.State().At("dispatch");
        Assert.Equal(("gvn101", "1", "True"), (d.Str("bids.0.flightId"), d.Str("bids.0.bidId"), d.Str("bids.0.selected")));
        Assert.Contains("gvn103", d.All("nearby", "flightId"));
        Assert.DoesNotContain("gvn101", d.All("nearby", "flightId"));   // a bid is listed once, as a bid
        var sel = d.At("selectedFlight");
        Assert.Equal(("6000", "GVN01 GVN02", "24", "24", "PH-GVA", "A320"),
            (sel.Str("ofp.level"), sel.Str("ofp.route"), sel.Str("ofp.originRunway"), sel.Str("ofp.destinationRunway"), sel.Str("ofp.registration"), sel.Str("ofp.aircraftIcao")));
        Assert.Equal(("Amsterdam Schiphol", "Rotterdam The Hague", "PH-GVA (A320)", null), (sel.Str("dep"), sel.Str("arr"), sel.Str("aircraft"), sel.Str("ofpError")));

        await p.Do(new { cmd = "select", flightId = "gvn105" });
        sel = p.State().At("dispatch.selectedFlight");
        Assert.Equal(("gvn105", null, "Brussels"), (sel.Str("flight.flightId"), sel.Str("ofp"), sel.Str("arr")));
    }

    [Fact]
    public async Task A_bid_on_a_nearby_flight_shows_among_the_bids_and_stays_after_a_refresh()
    {
        await using var p = await Pilot.Start();
        await p.Do(new { cmd = "bid", flightId = "gvn107" });
        await p.Do(new { cmd = "refresh" });
        var d = p.State().At("dispatch");
        Assert.Null(p.State().Str("error"));
        var bid = d.At("bids").EnumerateArray().Single(b => b.Str("flightId") == "gvn107");
        Assert.Equal(("True", "True"), (bid.Str("hasBid"), bid.Str("selected")));
        Assert.NotNull(bid.Str("bidId"));
        Assert.DoesNotContain("gvn107", d.All("nearby", "flightId"));
    }

    [Fact]
    public async Task Links_open_their_flight_also_after_sign_in_and_an_unknown_bid_says_so()
    {
        await using var p = await Pilot.Start(signedIn: false);
        await p.App.OpenLinkAsync("galsavan:flight/gvn103");   // clicked while signed out
        await p.Do(new { cmd = "signin", login = "anna@airline.example", password = "galsavan1" });
        Assert.Equal("gvn103", p.State().Str("dispatch.selectedFlight.flight.flightId"));

        await p.App.OpenLinkAsync("galsavan://bid/1/");
        Assert.Equal(("gvn101", "dispatch"), (p.State().Str("dispatch.selectedFlight.flight.flightId"), p.State().Str("screen")));
        await p.App.OpenLinkAsync("galsavan:bid/999");
        Assert.Equal("That bid isn't on your account any more.", p.State().Str("error"));
        Assert.Equal("gvn101", p.State().Str("dispatch.selectedFlight.flight.flightId"));
    }
}
