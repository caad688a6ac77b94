namespace GalsaVan.Core.Cabin;

/// <summary>
/// Runs the cabin for one flight: feeds snapshots to the <see cref="CabinTracker"/>, plays its
/// announcements once their delay has passed and follows its music command, all while
/// <see cref="Auto"/> is on. <see cref="Fire"/> plays one type at once, whatever Auto says.
/// </summary>
public sealed class CabinEngine
{
    private readonly ClipLibrary _clips;
    private readonly ICabinPlayer _player;
    private readonly Action<string>? _log;
    private readonly List<(double At, string Type)> _pending = new();
    private readonly List<string> _played = new();

    /// <summary>ICAO code the clips are chosen for.</summary>
    public string Aircraft { get; set; } = "";
    /// <summary>Whether the tracker's announcements and music play by themselves.</summary>
    public bool Auto { get; set; }
    /// <summary>Local hour in the sim (0..23), for the time-of-day tags; the PC's hour until the sim sends one.</summary>
    public int SimHour { get; set; } = DateTime.Now.Hour;
    public CabinTracker Tracker { get; }
    /// <summary>Labels of the clips played so far, oldest first.</summary>
    public IReadOnlyList<string> Played => _played;

    public CabinEngine(ClipLibrary clips, ICabinPlayer player, CabinSettings settings, Action<string>? log = null)
    {
        _clips = clips; _player = player; _log = log;
        Tracker = new CabinTracker(settings);
    }

    /// <summary>Announcement types the library has clips for.</summary>
    public IReadOnlyList<string> Types() => _clips.Types();

    public void Step(CabinSnapshot x)
    {
        var actions = Tracker.Update(x);
        // With Auto off the tracker still advances, but what it asks for is dropped, so turning
        // Auto on later never plays old announcements.
        if (!Auto) { _pending.Clear(); return; }
        foreach (var a in actions) _pending.Add((x.T + a.Delay, a.Type));
        if (Tracker.Music == MusicCommand.Start) Fire("BoardingMusic", x.T, "auto");
        else if (Tracker.Music == MusicCommand.Stop) _player.StopMusic();
        foreach (var due in _pending.Where(p => p.At <= x.T).OrderBy(p => p.At).ToList())
        {
            _pending.Remove(due);
            Fire(due.Type, x.T, "auto");
        }
    }

    /// <summary>Plays one announcement type now; BoardingMusic starts the music instead.</summary>
    public void Fire(string type, double t, string source)
    {
        var clip = _clips.Resolve(type, new CabinContext(Aircraft, Tracker.Phase, ClipLibrary.TimeOfDay(SimHour), Tracker.Settings.LongHaul));
        if (clip is null) { _log?.Invoke($"no clip for {type} ({source})"); return; }
        _log?.Invoke($"{clip.Label} ({source}, t={t:0})");
        if (type == "BoardingMusic") _player.StartMusic(clip);
        else _player.Say(clip, chime: true);
        _played.Add(clip.Label);
    }
}
