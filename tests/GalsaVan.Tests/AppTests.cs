using System.Runtime.CompilerServices;
using System.Text.Json;
using GalsaVan.App;
using GalsaVan.Stubs.Phpvms;

namespace GalsaVan.Tests;

/// <summary>
/// AppPaths and AppController.SiteUrl are static, so the App's data folder is pointed at a temp folder when this
/// assembly loads (Mono reads XDG_DATA_HOME); the tests that use it share this collection, so they never run at the
/// same time, and the folder goes when the collection is done.
/// </summary>
[CollectionDefinition("App")]
public sealed class AppData : ICollectionFixture<AppData>, IDisposable
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "gv-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);

    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>The App's start as MainForm makes it, and the rules its page relies on.</summary>
[Collection("App")]
public class AppTests
{
    static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>The start job: a first start, then the page's commands come back in the published state and in settings.json.</summary>
    [Fact]
    public async Task StartJob_PageCommandsComeBackInStateAndSettingsFile()
    {
        using var site = new PhpvmsStub().Start(0);
        Environment.SetEnvironmentVariable("GALSAVAN_SITE_URL", site.BaseUrl);
        Directory.CreateDirectory(AppPaths.Data);
        File.Delete(AppPaths.Settings); File.Delete(AppPaths.Account);   // a first start
        Velopack.VelopackApp.Build().Run();   // Program.Main runs it before anything else
        string? last = null;
        var app = new AppController(s => last = s, (_, _) => { }, () => { }, _ => Task.FromResult<string?>(null));
        JsonElement State() => Json(last!);
        try
        {
            await app.HandleAsync("""{"cmd":"ready"}""");
            Assert.Equal("signin", State().GetProperty("screen").GetString());
            Assert.False(State().GetProperty("dark").GetBoolean());

            await app.HandleAsync("""{"cmd":"theme","dark":true}""");
            Assert.True(State().GetProperty("dark").GetBoolean());
            await app.HandleAsync("""{"cmd":"compact","on":true}""");
            Assert.True(State().GetProperty("compact").GetBoolean());
            await app.HandleAsync("""{"cmd":"settings","musicVolume":0.25,"notifications":false,"messageSound":false}""");
            var settings = State().GetProperty("settings");
            Assert.Equal(0.25, settings.GetProperty("musicVolume").GetDouble());
            Assert.False(settings.GetProperty("notifications").GetBoolean());
            Assert.True(State().GetProperty("liveries").GetProperty("canPick").GetBoolean());

            // A failed sign-in shows its error; the next command (dismiss) clears it and the notice.
            await app.HandleAsync("""{"cmd":"signin","login":"anna@airline.example","password":"wrong"}""");
            Assert.Equal("signin", State().GetProperty("screen").GetString());
            Assert.NotNull(State().GetProperty("error").GetString());
            await app.HandleAsync("""{"cmd":"dismiss"}""");
            Assert.Equal(JsonValueKind.Null, State().GetProperty("error").ValueKind);
            Assert.Equal(JsonValueKind.Null, State().GetProperty("notice").ValueKind);
        }
        finally { await app.DisposeAsync(); }

        // What the next start reads.
        var saved = AppSettings.Load();
        Assert.True(saved.Dark);
        Assert.True(saved.Compact);
        Assert.Equal(0.25, saved.MusicVolume);
        Assert.False(saved.DesktopNotifications);
        Assert.False(saved.MessageSound);
        Assert.Equal(0.9, saved.AnnouncementVolume);
    }

    [Fact]
    public void FlightOption_BidOffersOnlyAircraftInState0()
    {
        var f = FlightOption.Parse(Json("""
            {"id":"f101","ident":"GVN101","flight_number":"101","airline_id":1,"dpt_airport_id":"EHAM","arr_airport_id":"EHRD",
             "distance":{"nmi":24.1,"km":44.6},"flight_time":35,"level":60,"simbrief":{"id":"910101","aircraft_id":1},
             "subfleets":[{"type":"A320-200","aircraft":[
               {"id":1,"registration":"PH-GVA","icao":"A320","airport_id":"EHAM","state":0},
               {"id":2,"registration":"PH-GVB","icao":"A320","state":1},
               {"id":3,"registration":"PH-GVC"},
               {"id":4,"registration":"PH-GVD","state":0}]},
              {"type":"E190","aircraft":[{"registration":"PH-GVE","icao":"E190","state":0}]},
              {"type":"B738"}]}
            """), bidId: 7);
        Assert.Equal(24.1, f.DistanceNm);
        Assert.Equal(7, f.BidId);
        Assert.Equal(new[] { "PH-GVA", "PH-GVD" }, f.Aircraft.Select(a => a.Registration));
        Assert.Equal("A320-200", f.Aircraft[1].Icao);   // no icao: the subfleet's type
        Assert.Equal(new[] { "A320", "A320-200" }, f.Types);
        Assert.Equal("910101", f.SimbriefId);
        Assert.Equal(1, f.SimbriefAircraftId);
    }

    [Theory]
    [InlineData("56", 56.0)]
    [InlineData("\"56\"", null)]
    [InlineData("{\"km\":104}", null)]
    public void FlightOption_SearchDistanceAsNumberOrObject(string distance, double? nm)
    {
        var f = FlightOption.Parse(Json($$"""{"id":"f103","ident":"GVN103","dpt_airport_id":"EHAM","arr_airport_id":"EHEH","distance":{{distance}}}"""));
        Assert.Equal(nm, f.DistanceNm);
        Assert.Empty(f.Aircraft);
        Assert.False(f.HasBid);
        Assert.Equal(1, f.AirlineId);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"Dark\": tru")]
    [InlineData("null")]
    [InlineData("{\"MusicVolume\":\"loud\"}")]
    public void AppSettings_MissingOrBrokenFileFallsBackToDefaults(string? file)
    {
        Directory.CreateDirectory(AppPaths.Data);
        if (file == null) File.Delete(AppPaths.Settings); else File.WriteAllText(AppPaths.Settings, file);
        var s = AppSettings.Load();
        Assert.Equal((-1, 0.6, false, true), (s.AudioDevice, s.MusicVolume, s.Dark, s.LiveriesAuto));
    }
}
