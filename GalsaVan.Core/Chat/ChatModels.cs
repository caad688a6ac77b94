using System;

namespace GalsaVan.Core.Chat;

/// <summary>One chat row.</summary>
public sealed record ChatMessage
{
    public long Id { get; init; }
    /// <summary>"broadcast" or "crew".</summary>
    public string Channel { get; init; } = "crew";
    public string Body { get; init; } = "";
    /// <summary>Broadcast priority: 0 normal, above 0 important.</summary>
    public int? Priority { get; init; }
    public ChatUser? From { get; init; }
    public int? ToUserId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
    /// <summary>
    /// Only broadcast rows can be important; a crew row with a priority above 0 is not.
    /// </summary>
    public bool Important => Channel == "broadcast" && (Priority ?? 0) > 0;
}

public sealed record ChatUser(int Id, string Ident, string Name);

/// <summary>One row of the live map payload.</summary>
public sealed record OnlinePilot(
    int Id, string Ident, string Name, OnlineFlight? Flight);

/// <summary>An airborne pilot's current leg.</summary>
public sealed record OnlineFlight(string Ident, string Dep, string Arr, string Status);

/// <summary>One poll of the chat feed: new rows, the cursor to ask from next, deleted ids and, when sent, who is online.</summary>
public sealed record ChatPage(IReadOnlyList<ChatMessage> Messages, long LatestId, IReadOnlyList<long> DeletedIds)
{
    public IReadOnlyList<OnlinePilot>? Online { get; init; }
}
