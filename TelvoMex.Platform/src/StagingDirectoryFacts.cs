namespace TelvoMex.Platform;

/// <summary>
/// The permission facts of one folder, as read from the file system, for <see cref="UpdateStagingPolicy"/> to judge.
/// </summary>
/// <param name="Path">The folder's full path.</param>
/// <param name="IsReparsePoint">Whether the folder is a junction, symbolic link or other reparse point.</param>
/// <param name="OwnerSid">The owner's SID in string form; null when it could not be read.</param>
/// <param name="IsDaclProtected">Whether the folder's DACL takes no entries from its parent.</param>
/// <param name="Aces">The DACL's entries, in order.</param>
public sealed record StagingDirectoryFacts(
    string Path,
    bool IsReparsePoint,
    string? OwnerSid,
    bool IsDaclProtected,
    IReadOnlyList<StagingDirectoryAce> Aces);

/// <summary>One access-control entry of a folder's DACL.</summary>
/// <param name="Sid">The principal the entry names, in string form.</param>
/// <param name="IsAllow">True for an allow entry, false for a deny entry.</param>
/// <param name="IsInheritOnly">Whether the entry only passes to children and grants nothing on the folder itself.</param>
/// <param name="AccessMask">The entry's raw access mask.</param>
public sealed record StagingDirectoryAce(string Sid, bool IsAllow, bool IsInheritOnly, int AccessMask);
