/*
 * Plays queued announcement clips one at a time on a dedicated background thread, while looping
 * music plays on its own WaveOut output and is turned down whenever that thread is announcing. Say
 * queues an optional chime ahead of each clip, and Skip empties the queue and signals the loop to
 * cut the clip now playing. StartMusic and the StopMusic fade timer change the shared music fields
 * under the _music lock, and ApplyMusicVolume combines the music level with the ducking factor.
 * Tones skip the queue entirely and each plays on its own short-lived thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using GalsaVan.Core.Cabin;
using Timer = System.Threading.Timer;

namespace GalsaVan.App;

/// <summary>Plays cabin announcements / chimes / music on the flight-deck
/// output through WaveOutEvent. One background thread owns the player; callers
/// just queue clips.</summary>
public sealed class CabinAudio : ICabinPlayer, IDisposable
{
    public int DeviceNumber { get; set; } = -1; // WaveOut device, -1 = default
    public float AnnouncementVolume { get; set; } = 0.9f;
    public float MusicVolume { get; set; } = 0.6f;
    public float Duck { get; set; } = 0.2f;  // announcements knock the music to 20 %
    public string? NowPlaying { get; private set; }
    /// <summary>
    /// Reads false during a fade-out even though the music is still audible.
    /// </summary>
    public bool MusicPlaying => _musicVol != null && _fade == null;
    public Action<string>? Log { get; set; }

    private readonly Thread _thread;
    private readonly BlockingCollection<(string Kind, string? Path)> _queue = new();
    private readonly string _chime;
    private volatile bool _skip;

    private WaveOutEvent? _musicOut;
    private VorbisWaveReader? _musicFile;
    private VolumeSampleProvider? _musicVol;
    private float _musicLevel;
    private volatile bool _announcing;
    private Timer? _fade;
    /// <summary>Held by StartMusic and by the fade's ticks, which run on a pool thread.</summary>
    private readonly object _music = new();

    /// <summary>Output device names.</summary>
    public static IReadOnlyList<string> OutputDevices()
    {
        var n = WaveOut.DeviceCount;
        var list = new List<string>();
        for (int i = 0; i < n; i++) list.Add(WaveOut.GetCapabilities(i).ProductName);
        return list;
    }

    public CabinAudio(string chimePath)
    {
        _chime = chimePath;
        _thread = new Thread(Run) { IsBackground = true, Name = "CabinAudio" };
        _thread.Start();
    }

    public void Say(Clip clip, bool chime)
    {
        // The chime is queued before the clip so it plays first, and it is left out silently when
        // its file is missing.
        if (chime && File.Exists(_chime)) _queue.Add(("chime", _chime));
        _queue.Add((clip.Label, clip.Path));
    }

    public void PlayTone(string path)
    {
        // A call within two seconds of the last accepted tone is dropped, whatever its path, and
        // only accepted calls move _lastTone.
        if (!File.Exists(path) || (DateTime.UtcNow - _lastTone).TotalSeconds < 2) return;
        _lastTone = DateTime.UtcNow;
        // The device is read now, so changing DeviceNumber later does not move a tone already
        // started.
        int dev = DeviceNumber;
        // Own thread so a tone can't wait behind an announcement in _queue.
        new Thread(() =>
        {
            try
            {
                using var afr = new AudioFileReader(path) { Volume = 0.8f };
                using var wo = new WaveOutEvent { DeviceNumber = dev };
                wo.Init(afr);
                wo.Play();
                while (wo.PlaybackState == PlaybackState.Playing) Thread.Sleep(30);
            }
            catch (Exception ex) { Log?.Invoke("tone: " + ex.Message); }
        }) { IsBackground = true, Name = "Tone" }.Start();
    }
    private DateTime _lastTone = DateTime.MinValue;

    /// <summary>Skip the current clip and drop the queue.</summary>
    public void Skip()
    {
        while (_queue.TryTake(out _)) { }
        // The playback loop clears this flag at the start of every item, so it only cuts the clip
        // currently playing.
        _skip = true;
    }

    public void StartMusic(Clip clip)
    {
        lock (_music)
        try
        {
            _fade?.Dispose();
            _fade = null;
            StopMusicNow();
            // The looping wrapper keeps the music from ever ending on its own; volume starts at
            // zero until ApplyMusicVolume sets the real, possibly ducked, level.
            var file = new LoopingProvider(_musicFile = new VorbisWaveReader(clip.Path));
            _musicVol = new VolumeSampleProvider(file) { Volume = 0f };
            _musicOut = new WaveOutEvent { DeviceNumber = DeviceNumber };
            _musicOut.Init(_musicVol);
            _musicOut.Play();
            // _musicLevel holds the level before ducking; the Duck factor is applied on top of it.
            _musicLevel = MusicVolume;
            ApplyMusicVolume();
        }
        catch (Exception e) { Log?.Invoke("cabin: music failed: " + e.Message); }
    }

    public void StopMusic(int fadeMs = 6000)
    {
        if (_musicVol == null) return;
        var startLevel = _musicLevel;
        // Ticks come every 100 ms, so the default 6000 ms gives 60 steps, and any fadeMs under 200
        // gives one step that stops the music at the first tick.
        int steps = Math.Max(1, fadeMs / 100);
        int n = 0;
        Timer? fade = null;
        lock (_music)
        {
            _fade?.Dispose();
            _fade = fade = new Timer(_ =>
            {
                lock (_music)
                {
                    // A tick still pending after StartMusic or another StopMusic replaced this fade
                    // leaves the newer music alone.
                    if (_fade != fade) return;
                    // The level falls linearly: with startLevel 0.6 and 60 steps, tick 30 sets 0.6
                    // × (1 − 30/60) = 0.3.
                    _musicLevel = startLevel * (1f - (float)++n / steps);
                    ApplyMusicVolume();
                    if (n >= steps) { fade.Dispose(); _fade = null; StopMusicNow(); }
                }
            }, null, 100, 100);
        }
    }

    private void StopMusicNow()
    {
        _musicOut?.Stop(); _musicOut?.Dispose(); _musicFile?.Dispose();
        _musicOut = null; _musicFile = null; _musicVol = null;
    }

    private void ApplyMusicVolume()
    {
        // For example, level 0.6 with Duck 0.2 during an announcement gives 0.12.
        if (_musicVol is { } music) music.Volume = Math.Max(0, _musicLevel * (_announcing ? Duck : 1f));
    }

    private void Run()
    {
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            try
            {
                _skip = false;
                // Music is ducked before the clip starts rather than after.
                _announcing = true;
                ApplyMusicVolume();
                // A chime keeps the label of whatever was already showing.
                NowPlaying = item.Kind == "chime" ? NowPlaying : item.Kind;
                // Every queued item, the chime included, is decoded as Ogg Vorbis.
                using var afr = new VorbisWaveReader(item.Path!);
                using var wo = new WaveOutEvent { DeviceNumber = DeviceNumber };
                wo.Init(new VolumeSampleProvider(afr) { Volume = AnnouncementVolume });
                wo.Play();
                while (wo.PlaybackState == PlaybackState.Playing && !_skip) Thread.Sleep(50);
                wo.Stop();
            }
            catch (Exception e) { Log?.Invoke("cabin: couldn't play " + item.Kind + ": " + e.Message); }
            finally
            {
                // Only an empty queue restores the music, so back-to-back clips such as chime plus
                // announcement keep it ducked in between.
                if (_queue.Count == 0) { _announcing = false; NowPlaying = null; ApplyMusicVolume(); }
            }
        }
    }

    public void Dispose()
    {
        // The consuming loop still plays the items already queued, then ends.
        _queue.CompleteAdding();
        _fade?.Dispose();
        StopMusicNow();
    }

    /// <summary>Loops a sample provider by rewinding at end.</summary>
    private sealed class LoopingProvider : ISampleProvider
    {
        VorbisWaveReader _reader;
        public LoopingProvider(VorbisWaveReader reader) => _reader = reader;
        public WaveFormat WaveFormat => _reader.WaveFormat;
        /// <summary>
        /// Rewinds at end of stream until count samples are filled; an empty stream breaks out so
        /// the loop can't spin forever.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = _reader.Read(buffer, offset + total, count - total);
                if (n == 0)
                {
                    _reader.Position = 0;
                    if (_reader.Length == 0) { break; }
                    continue;
                }
                total += n;
            }
            return total;
        }
    }
}
