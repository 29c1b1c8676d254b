using System;

namespace TelvoMex.Platform;

/// <summary>
/// States the rule for the folder an update is built in, and judges reported permission facts
/// against it without itself deciding what those facts are.
/// </summary>
/// <remarks>
/// The dangerous right is a grant to "Owner rights", which any user carries onto whatever they create,
/// so such a grant is only tolerated while it allows no writing.
/// </remarks>
public static class UpdateStagingPolicy
{
    /// <summary>The Local System account.</summary>
    public const string SystemSid = "S-1-5-18";

    /// <summary>The administrators group.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>The account a component installer runs under.</summary>
    public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>Whoever owns the object, representing it whoever that is.</summary>
    public const string OwnerRightsSid = "S-1-3-4";

    /// <summary>
    /// Windows access-mask bits, tested against each ACE mask with a bitwise AND.
    /// </summary>
    private const int Delete = 0x00010000;
    private const int WriteDac = 0x00040000;
    private const int WriteOwner = 0x00080000;
    private const int FileDeleteChild = 0x00000040;
    private const int GenericAll = 0x10000000;
    private const int GenericWrite = 0x40000000;
    private const int FileWriteData = 0x00000002;
    private const int FileAppendData = 0x00000004;
    private const int FileWriteEa = 0x00000010;
    private const int FileWriteAttributes = 0x00000100;

    /// <summary>Rights to delete an object or what it holds, take it, or change who holds it.</summary>
    public const int TakeOverRights = WriteOwner | Delete | WriteDac | FileDeleteChild | GenericAll;

    /// <summary>Every right that lets a holder put something in place of what is there.</summary>
    public const int AnyWriteRights = FileDeleteChild | FileWriteData | FileAppendData | FileWriteEa
        | FileWriteAttributes | GenericWrite | GenericAll | TakeOverRights;

    /// <summary>A protected descriptor, so the object takes no permissions from its parent.</summary>
    public const string ProtectedStagingSddl =
        "O:BA" +
        "D:P" +
        "(A;OICI;FA;;;BA)" +
        "(A;OICI;FA;;;SY)" +
        "(A;OICI;0x120089;;;OW)";

    /// <summary>Whether a principal is the system account, the administrators group or the component installer.</summary>
    public static bool IsPrivileged(string sid)
        => sid == SystemSid || sid == AdministratorsSid || sid == TrustedInstallerSid;

    /// <summary>
    /// Whether the object at <paramref name="facts"/> alone would let the directory in it be taken over.
    /// </summary>
    /// <returns>Why, or <c>null</c> when nothing there puts the folder inside it at risk.</returns>
    public static string? WhyAncestorIsUnsafe(StagingDirectoryFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Checked before owner and ACEs, since no owner or grant can make a link acceptable.
        if (facts.IsReparsePoint)
        {
            return facts.Path + " is a junction or link, so its path does not name one fixed folder";
        }

        // Owning a folder lets its holder set its permissions whatever they are, which controls
        // everything beneath it.
        if (facts.OwnerSid is null || !IsPrivileged(facts.OwnerSid))
        {
            return facts.Path + " is owned by "
                + (facts.OwnerSid ?? "an owner that could not be read") + ", who can change its permissions";
        }

        foreach (var ace in facts.Aces)
        {
            // Inherit-only entries are skipped because they grant nothing on this object itself,
            // and the staging directory must be protected, so it never takes them. Deny entries
            // only remove rights.
            if (!ace.IsAllow || ace.IsInheritOnly || IsPrivileged(ace.Sid))
            {
                continue;
            }

            // Only take-over rights fail an ancestor; other write bits are not checked at this
            // level.
            if ((ace.AccessMask & TakeOverRights) != 0)
            {
                return facts.Path + " lets " + ace.Sid + " delete, rename or re-permission what it holds";
            }
        }

        // Null clears this one object only; each folder above the staging directory needs its own
        // call.
        return null;
    }

    /// <summary>
    /// Whether a newly created directory is locked down enough for the auto-elevated updater to copy into it.
    /// </summary>
    /// <returns>Why, or <c>null</c> when only a privileged principal can write there.</returns>
    public static string? WhyStagingDirectoryIsUnsafe(StagingDirectoryFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        if (facts.IsReparsePoint)
        {
            return facts.Path + " is a junction or link";
        }

        // Protection is required so later changes to the parent's inheritable entries cannot reach
        // this folder.
        if (!facts.IsDaclProtected)
        {
            return facts.Path + " inherits permissions from its parent";
        }

        // An owner that could not be read fails rather than passes.
        if (facts.OwnerSid is null || !IsPrivileged(facts.OwnerSid))
        {
            return facts.Path + " is owned by " + (facts.OwnerSid ?? "an owner that could not be read");
        }

        foreach (var ace in facts.Aces)
        {
            // Unlike the ancestor check, inherit-only entries count here, because what is copied
            // in would take them.
            if (!ace.IsAllow || IsPrivileged(ace.Sid))
            {
                continue;
            }

            // Owner rights is exempt only while it grants no right to write.
            if (ace.Sid == OwnerRightsSid && (ace.AccessMask & AnyWriteRights) == 0)
            {
                continue;
            }

            // Any other allow entry fails, whatever its mask, even a read-only one.
            return facts.Path + " grants " + ace.Sid + " access";
        }

        return null;
    }
}
