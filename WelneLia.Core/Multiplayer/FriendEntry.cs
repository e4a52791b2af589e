namespace WelneLia.Core.Multiplayer;

/// <summary>One row of the friend list.</summary>
public sealed record FriendEntry(
    string RowId,
    string FriendId,
    string Name,
    string FriendCode,
    string Status,
    bool Incoming);
