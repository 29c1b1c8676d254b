namespace TelvoMex.Core.Settings;

/// <summary>
/// Airgap forced on for this process only (the <c>--airgap</c> switch): external enrichment is
/// refused whatever the saved settings say, while the saved settings themselves are left as
/// they are. In-app DNS follows the wrapped policy, since the switch suppresses enrichment, the
/// update check and Update Now, not name resolution.
/// </summary>
public sealed class SessionAirgapPolicy : IAirgapPolicy
{
    private readonly IAirgapPolicy _inner;

    public SessionAirgapPolicy(IAirgapPolicy inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // The wrapped policy's changes are re-raised with this policy as sender, so listeners
        // re-read both permissions through the session override.
        _inner.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Always false: the session's airgap cannot be lifted by a settings change.</summary>
    public bool AllowExternalEnrichment => false;

    public bool AllowInAppDns => _inner.AllowInAppDns;

    public event EventHandler? Changed;
}
