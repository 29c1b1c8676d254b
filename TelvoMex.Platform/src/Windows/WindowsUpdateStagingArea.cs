using System.Security.AccessControl;
using System.Security.Principal;
using TelvoMex.Core.Updates;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// The update staging area on Windows: a fresh folder per attempt under
/// <c>%ProgramData%\TelvoMex\Updates</c>, created with <see cref="UpdateStagingPolicy.ProtectedStagingSddl"/>,
/// whose permissions — and those of every folder above it — are read back and judged by
/// <see cref="UpdateStagingPolicy"/> before the auto-elevated installer may be staged there.
/// </summary>
/// <remarks>
/// A folder that fails the policy is removed again and the attempt is refused with the policy's reason:
/// staging never falls back to a folder an unprivileged user could change.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsUpdateStagingArea : IUpdateStagingArea
{
    private readonly string _root;

    public WindowsUpdateStagingArea()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "TelvoMex", "Updates"))
    {
    }

    internal WindowsUpdateStagingArea(string root)
    {
        _root = root;
    }

    /// <inheritdoc />
    public UpdateStagingOutcome Create()
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(_root);

            // Every folder above the staging folder, from its parent up to the drive root.
            for (var ancestor = new DirectoryInfo(_root); ancestor is not null; ancestor = ancestor.Parent)
            {
                if (UpdateStagingPolicy.WhyAncestorIsUnsafe(ReadFacts(ancestor.FullName)) is { } ancestorProblem)
                {
                    return UpdateStagingOutcome.Refused(ancestorProblem);
                }
            }

            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(UpdateStagingPolicy.ProtectedStagingSddl);
            new DirectoryInfo(path).Create(security);

            if (UpdateStagingPolicy.WhyStagingDirectoryIsUnsafe(ReadFacts(path)) is { } problem)
            {
                new UpdateStagingDirectory(path, isProtected: false).Discard();
                return UpdateStagingOutcome.Refused(problem);
            }

            return UpdateStagingOutcome.Ready(new UpdateStagingDirectory(path, isProtected: true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                   or PrivilegeNotHeldException or ArgumentException)
        {
            new UpdateStagingDirectory(path, isProtected: false).Discard();
            return UpdateStagingOutcome.Refused($"the update staging folder {path} could not be created protected: {ex.Message}");
        }
    }

    /// <summary>The owner, protection and raw DACL entries of one folder, as the file system reports them.</summary>
    internal static StagingDirectoryFacts ReadFacts(string path)
    {
        var info = new DirectoryInfo(path);
        var security = info.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        var aces = new List<StagingDirectoryAce>();
        if (descriptor.DiscretionaryAcl is { } dacl)
        {
            foreach (var ace in dacl)
            {
                if (ace is KnownAce known && known.AceType is AceType.AccessAllowed or AceType.AccessDenied)
                {
                    aces.Add(new StagingDirectoryAce(
                        known.SecurityIdentifier.Value,
                        IsAllow: known.AceType == AceType.AccessAllowed,
                        IsInheritOnly: (known.AceFlags & AceFlags.InheritOnly) != 0,
                        AccessMask: known.AccessMask));
                }
                else if (ace is KnownAce other)
                {
                    // Callback and object entries are not expected on a folder; they are judged as allow
                    // entries so an unknown grant is never silently passed.
                    aces.Add(new StagingDirectoryAce(other.SecurityIdentifier.Value, IsAllow: true,
                        IsInheritOnly: (other.AceFlags & AceFlags.InheritOnly) != 0, AccessMask: other.AccessMask));
                }
            }
        }

        return new StagingDirectoryFacts(
            info.FullName,
            IsReparsePoint: info.Attributes.HasFlag(FileAttributes.ReparsePoint),
            OwnerSid: descriptor.Owner?.Value,
            IsDaclProtected: (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0,
            Aces: aces);
    }
}
