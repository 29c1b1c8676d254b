namespace TelvoMex.Core.Network;

/// <summary>
/// What became of a Don't Fragment request on the sender sockets. <see cref="DontFragmentOption.Apply"/>
/// throws unless the bit reads back set, so a result exists only once it was applied; a run that
/// did not ask for Don't Fragment carries no result (null).
/// </summary>
public enum DontFragmentApplyResult
{
    /// <summary>Set on every sender socket and read back set.</summary>
    Applied,
}
