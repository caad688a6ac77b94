/*
 * Drives CabinEngine the way the app would, with timed telemetry samples, and checks the exact
 * order of what it plays. The engine plays into a Recorder, which turns each player call into a
 * string. Feed builds one Telemetry sample from a few flight values, sets SimHour, then steps the
 * engine with the mapped snapshot. ClimbOut strings Feed calls along a 5 s grid from the gate to
 * cruise. The theories check clip choice by aircraft and hour, and which aircraft get
 * announcements on by default.
 */
using System.Runtime.CompilerServices;
using GalsaVan.Core.Cabin;
using GalsaVan.Core.Sim;

namespace GalsaVan.Tests;

/// <summary>Cabin announcements: CabinEngine fed with telemetry as AppController does, playing into a recorder.</summary>
public class CabinTests
{
    /// <summary>
    /// Keeps only the call kind and the clip label. The chime flag and the fade time are dropped,
    /// so the tests check which calls happen and in what order, not how they sound.
    /// </summary>
    sealed class Recorder : ICabinPlayer
    {
        public readonly List<string> Calls = new();
        public void Say(Clip clip, bool chime) => Calls.Add("say " + clip.Label);
        public void StartMusic(Clip clip) => Calls.Add("music " + clip.Label);
        public void StopMusic(int fadeMs = 6000) => Calls.Add("stop");
        public void Skip() => Calls.Add("skip");
    }

    /// <summary>The library the App ships (GalsaVan.App/audio/library).</summary>
    static string ShippedLibrary([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "GalsaVan.App", "audio", "library");

    /// <summary>As SetupCabin builds it for a short domestic flight.</summary>
    static CabinEngine Engine(Recorder player, ClipLibrary? clips = null, bool auto = true) =>
        new(clips ?? ClipLibrary.FromFolders(new[] { ShippedLibrary() }), player, new CabinSettings { FlightTimeMin = 45, International = false },
            log: _ => { }) { Aircraft = "A320", Auto = auto };

    /// <summary>As OnTelemetry steps the cabin: sim hour, then the mapped snapshot.</summary>
    static void Feed(CabinEngine e, double t, double alt = 0, double vs = 0, double gs = 0, bool engines = false,
        bool? door = false, bool lights = false, int hour = 14)
    {
        // OnGround is derived from alt being 0. ParkingBrake is set only when stopped with the
        // engines off. Both engines always share one state. Position, AGL equal to MSL, and a
        // G-force of 1 are fixed, so only the arguments vary between samples.
        var tm = new Telemetry
        {
            CapturedAt = DateTime.UtcNow, Lat = 52.3093, Lon = 4.7633, AltitudeMslFt = alt, AltitudeAglFt = alt,
            GroundSpeedKt = gs, VsFpm = vs, OnGround = alt == 0, ParkingBrake = gs == 0 && !engines,
            EnginesRunning = new[] { engines, engines }, DoorOpen = door, LightLanding = lights, GForce = 1, LocalHour = hour,
        };
        // The hour is applied before Step so that a clip chosen on this very sample already sees
        // it.
        if (tm.LocalHour is { } h) e.SimHour = h;
        e.Step(CabinSnapshotMapper.From(tm, t));
    }

    /// <summary>Boarding, taxi, take-off and a climb to a 12000 ft cruise, one sample every 5 s.</summary>
    static void ClimbOut(CabinEngine e, double from, double until)
    {
        for (double t = from; t <= until; t += 5)
        {
            // With from 0 and until 240, the samples run 0, 5, … 240. A second call starting at
            // 245 carries on the same grid with no gap or repeat.
            if (t < 30) Feed(e, t, door: true);                           // boarding at the gate
            else if (t < 60) Feed(e, t);                                  // door closed
            else if (t < 80) Feed(e, t, engines: true);                   // engines started
            else if (t < 300) Feed(e, t, gs: 15, engines: true);          // taxi
            else if (t < 325) Feed(e, t, gs: t < 310 ? 5 : 150, engines: true, lights: true);
            else
            {
                // Climbs at 2000 fpm from 320 s. At 325 s the altitude is 5·2000/60 ≈ 167 ft. It
                // reaches 12000 ft at 320 + 360 = 680 s, after which vs is 0 and the flight is
                // level at cruise.
                var alt = Math.Min(12000, (t - 320) * 2000 / 60);
                Feed(e, t, alt, alt < 12000 ? 2000 : 0, 250, true, lights: true);
            }
        }
    }

    [Fact]
    public void ClimbOutAndCruisePlayTheAnnouncementsInOrder()
    {
        var player = new Recorder();
        var cabin = Engine(player);
        ClimbOut(cabin, 0, 240);
        Assert.Equal("say CabinSecured", player.Calls[^1]);   // CabinDim is held until 165 s after taxi (80 s)
        ClimbOut(cabin, 245, 900);

        Assert.Equal(new[]
        {
            "music BoardingMusic", "say BoardingWelcome", "stop", "say BoardingComplete", "say CaptainWelcome", "say ArmDoors",
            "say PreSafetyBriefing", "say SafetyBriefing", "say CabinSecured", "say CabinDim", "say CrewTakeSeats",
            "say AfterTakeoff", "say CaptainCruise", "say CabinService",
        }, player.Calls);
        // Played holds bare clip names and has no entry for music stops, so it must equal the
        // recorded calls with "stop" removed and the verb stripped.
        Assert.Equal(player.Calls.Where(c => c != "stop").Select(c => c.Split(' ')[1]), cabin.Played);
        Assert.Equal("Cruise", cabin.Tracker.Phase);
    }

    [Fact]
    public void NothingPlaysByItselfWhileAutoIsOffButFireStillPlays()
    {
        var player = new Recorder();
        var cabin = Engine(player, auto: false);
        // The door is open for the first 30 s, then closed. With Auto off, none of this may
        // produce a call.
        for (double t = 0; t <= 60; t += 5) Feed(cabin, t, door: t < 30);   // board, welcome, doors closed
        Assert.Empty(player.Calls);

        cabin.Fire("CaptainWelcome", 61, "manual");
        cabin.Fire("BoardingMusic", 62, "manual");
        Assert.Equal(new[] { "say CaptainWelcome", "music BoardingMusic" }, player.Calls);
        Assert.Equal(new[] { "CaptainWelcome", "BoardingMusic" }, cabin.Played);

        // Switched off while announcements are waiting (CaptainWelcome at 38, ArmDoors at 70):
        // they are dropped, not played late once it is back on.
        var other = new Recorder();
        var again = Engine(other);
        for (double t = 0; t <= 30; t += 5) Feed(again, t, door: t < 30);
        again.Auto = false;
        Feed(again, 35);
        again.Auto = true;
        for (double t = 40; t <= 80; t += 5) Feed(again, t);
        Assert.Equal("say BoardingComplete", other.Calls[^1]);
    }

    [Fact]
    public void MusicStartsAtBoardingAndStopsWhenTheDoorsClose()
    {
        var player = new Recorder();
        var cabin = Engine(player);
        for (double t = 0; t < 30; t += 5) Feed(cabin, t, door: true);
        Assert.Equal(1, player.Calls.Count(c => c == "music BoardingMusic"));
        Assert.DoesNotContain("stop", player.Calls);
        Feed(cabin, 30);
        Assert.Equal("stop", player.Calls[player.Calls.IndexOf("say BoardingWelcome") + 1]);

        // Without door data the engines starting stands in for the doors closing.
        var noDoor = new Recorder();
        var other = Engine(noDoor);
        // A door of null means the sample carries no door data at all, as opposed to a closed
        // door.
        Feed(other, 0, door: null);
        Feed(other, 5, door: null, engines: true);
        Assert.Equal(new[] { "music BoardingMusic", "stop", "say BoardingComplete" }, noDoor.Calls);
    }

    [Theory]
    [InlineData("A320", 19, "BoardingWelcome[A320][Evening]")]
    [InlineData("A320", 8, "BoardingWelcome[A320]")]
    [InlineData("B738", 8, "BoardingWelcome[Morning]")]
    [InlineData("B738", 14, "BoardingWelcome")]
    public void TheBestScoringClipIsChosenForTheAircraftAndTimeOfDay(string icao, int hour, string expected)
    {
        // Only file names are given, under a made-up folder. The rows expect the following: an
        // A320 at 19 gets the [A320][Evening] clip. At 8 it falls back to [A320], because no
        // [A320][Morning] clip exists. A B738 at 8 gets [Morning], because its only own clip is an
        // evening one. At 14 the B738 gets the plain clip.
        var clips = new ClipLibrary(new[] { "BoardingWelcome.ogg", "BoardingWelcome[A320].ogg", "BoardingWelcome[A320][Evening].ogg",
            "BoardingWelcome[B738][Evening].ogg", "BoardingWelcome[Morning].ogg" }.Select(n => Path.Combine("lib", n)));
        var player = new Recorder();
        var cabin = Engine(player, clips);
        cabin.Aircraft = icao;
        cabin.SimHour = hour;
        cabin.Fire("BoardingWelcome", 0, "manual");
        Assert.Equal(new[] { "say " + expected }, player.Calls);
    }

    /// <summary>
    /// The rows expect EnabledByDefault to be true for an A320 titled as the Asobo model or with no
    /// title. It is false for the Fenix A320 title, the iFly 737 title and a Cessna 172.
    /// </summary>
    [Theory]
    [InlineData("A320", "Airbus A320 Neo Asobo", true)]
    [InlineData("A320", null, true)]
    [InlineData("A320", "FenixA320 - Fenix A320 IAE", false)]
    [InlineData("B38M", "iFly 737-MAX8", false)]
    [InlineData("C172", "Cessna Skyhawk", false)]
    public void AnnouncementsStartOnForKnownAirlinersWithoutTheirOwnCabin(string icao, string? title, bool on) =>
        Assert.Equal(on, CabinPolicy.EnabledByDefault(icao, title));
}
