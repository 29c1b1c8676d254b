namespace TelvoMex.Core.Lifecycle;

/// <summary>What became of one remote artefact at settlement.</summary>
public enum RemoteStateStatus
{
    /// <summary>The owner confirmed the artefact was removed from the host.</summary>
    Removed,

    /// <summary>The artefact could not be removed; the operator has manual cleanup to do.</summary>
    LeftBehind,

    /// <summary>No outcome was reported, so the host is not known to be clean.</summary>
    Unconfirmed,
}
