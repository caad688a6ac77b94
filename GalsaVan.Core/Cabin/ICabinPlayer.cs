namespace GalsaVan.Core.Cabin;

/// <summary>Thin abstraction so the engine is testable without audio output.</summary>
public interface ICabinPlayer
{
    /// <summary>One announcement, over everything else.</summary>
    void Say(Clip clip, bool chime);
    /// <summary>
    /// Starts background music under announcements.
    /// </summary>
    void StartMusic(Clip clip);
    /// <summary>Passing 0 stops at once.</summary>
    void StopMusic(int fadeMs = 6000);
    /// <summary>
    /// Interrupts whatever is playing now.
    /// </summary>
    void Skip();
}
