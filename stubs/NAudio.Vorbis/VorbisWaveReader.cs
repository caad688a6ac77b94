// Stands in for the NAudio.Vorbis package (not served): VorbisWaveReader on the served NVorbis
// decoder, with only the members the App's CabinAudio uses. Position and Length count bytes of
// 32-bit float samples, as a WaveStream would.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : ISampleProvider, IDisposable
{
    private readonly VorbisReader _reader;

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public WaveFormat WaveFormat { get; }

    public long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = value / WaveFormat.BlockAlign;
    }

    /// <summary>Interleaved float samples; 0 at the end of the stream.</summary>
    public int Read(float[] buffer, int offset, int count) =>
        _reader.ReadSamples(buffer, offset, count - count % WaveFormat.Channels);

    public void Dispose() => _reader.Dispose();
}
