using NordeRix.Argus;
using TelvoMex.Core.Settings;

namespace TelvoMex.App.UpdateCheck;

/// <summary>
/// Whether the update check may contact the release server: only while Settings → Updates has
/// checking on and airgap (saved, or forced by <c>--airgap</c> for this session) is off. Read on
/// every check, so a settings change applies to the next one.
/// </summary>
public sealed class TelvoMexUpdateCheckPolicy : IUpdateCheckPolicy
{
    private readonly ISettingsStore _store;
    private readonly IAirgapPolicy _airgap;

    public TelvoMexUpdateCheckPolicy(ISettingsStore store, IAirgapPolicy airgap)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _airgap = airgap ?? throw new ArgumentNullException(nameof(airgap));
    }

    /// <summary>Airgap suppresses the update check along with the other external enrichment.</summary>
    public bool IsEnabled() => _store.Current.UpdateCheck.CheckForUpdatesEnabled && _airgap.AllowExternalEnrichment;
}
