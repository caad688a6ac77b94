/*
 * Stores user preferences as JSON at the settings path. Load reads them back and Save writes them
 * indented. Keys missing from the file keep the defaults set here, and any failure to read gives a
 * fresh default instance.
 */
using System.IO;
using System.Text.Json;

namespace GalsaVan.App;

public sealed class AppSettings
{
    /// <summary>
    /// -1 picks the primary output; other values are passed through as set.
    /// </summary>
    public int AudioDevice { get; set; } = -1;           // -1 = primary Windows output
    public double AnnouncementVolume { get; set; } = 0.9;
    public double MusicVolume { get; set; } = 0.6;
    public Dictionary<string, bool> Announcements { get; set; } = new();

    public bool Dark { get; set; }
    public bool Compact { get; set; }

    public bool DesktopNotifications { get; set; } = true;
    public bool MessageSound { get; set; } = true;
    public Dictionary<string, long> ChatRead { get; set; } = new();

    public bool LiveriesAuto { get; set; } = true;
    public HashSet<string> LiveryFleetsOff { get; set; } = new();

    public DateTime? NotificationsSince { get; set; }
    public int? LastRankId { get; set; }

    /// Community folders picked by the user, keyed by name
    public Dictionary<string, string> CommunityFolders { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            // The ?? covers a file whose whole content is JSON null. A missing file or malformed
            // JSON throws, and the catch turns that into defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.Settings)) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        // The folder is created first so the first save on a new machine can write its file.
        Directory.CreateDirectory(AppPaths.Data);
        File.WriteAllText(AppPaths.Settings, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
