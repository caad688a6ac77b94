namespace GalsaVan.Core.Cabin;

/// <summary>What to do with the cabin music.</summary>
public enum MusicCommand
{
    /// <summary>
    /// Leave the music as it is.
    /// </summary>
    None,
    Start,
    Stop,
}
