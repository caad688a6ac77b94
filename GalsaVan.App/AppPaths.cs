/*
 * Defines where the app keeps its files: per-user data (settings, the protected account key, the
 * outbox database, cached liveries, logs) in a GALSAVAN folder under local application data, and
 * read-only assets (web UI, audio) beside the executable. Every path is computed once, when the
 * class is first used.
 */
namespace GalsaVan.App;

public sealed record AirportInfo(string Icao, string Name, string Country, double Lat, double Lon);

public static class AppPaths
{
    public static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALSAVAN");
    public static readonly string Logs = Path.Combine(Data, "logs");
    public static readonly string Settings = Path.Combine(Data, "settings.json");
    public static readonly string Account = Path.Combine(Data, "account.bin");
    public static readonly string Outbox = Path.Combine(Data, "outbox.db");
    /// Cached liveries list
    public static readonly string Liveries = Path.Combine(Data, "liveries.json");

    /// <summary>
    /// The base directory of the running app, so the UI and audio paths follow the folder the app
    /// runs from.
    /// </summary>
    public static readonly string App = AppContext.BaseDirectory;
    /// The web UI shipped next to the executable, served as https://app.elvivex
    public static readonly string Ui = Path.Combine(App, "ui");
    public static readonly string AudioLibrary = Path.Combine(App, "audio", "library");
    public static readonly string Chime = Path.Combine(App, "audio", "chime.ogg");
    public static readonly string MessageTone = Path.Combine(App, "audio", "message.wav");
}
