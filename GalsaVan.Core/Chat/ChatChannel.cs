namespace GalsaVan.Core.Chat;

/// <summary>Chat channel ids.</summary>
public static class ChatChannel
{
    /// <summary>Crew room: every pilot sees it.</summary>
    public const string Crew = "crew";

    /// <summary>Direct message.</summary>
    public const string Direct = "dm";

    /// <summary>Staff broadcast to crew.</summary>
    public const string Broadcast = "broadcast";
}
