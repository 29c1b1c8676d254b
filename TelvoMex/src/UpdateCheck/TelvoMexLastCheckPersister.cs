using Microsoft.Extensions.Logging;
using NordeRix.Argus;
using TelvoMex.Core.Settings;

namespace TelvoMex.App.UpdateCheck;

/// <summary>
/// Keeps the time of the last completed update check in the settings document
/// (<see cref="UpdateCheckSettings.LastUpdateCheckUtc"/>), so the background cadence carries over
/// restarts.
/// </summary>
public sealed class TelvoMexLastCheckPersister : ILastCheckPersister
{
    private readonly ISettingsStore _store;
    private readonly ILogger<TelvoMexLastCheckPersister> _logger;

    public TelvoMexLastCheckPersister(ISettingsStore store, ILogger<TelvoMexLastCheckPersister> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public DateTimeOffset? LoadLastCheck() => _store.Current.UpdateCheck.LastUpdateCheckUtc;

    /// <summary>
    /// A failed save is logged with the settings path and not thrown, so the check's own result
    /// still reaches its caller.
    /// </summary>
    public void SaveLastCheck(DateTimeOffset checkedAtUtc)
    {
        var current = _store.Current;
        _store.TrySave(
            current with { UpdateCheck = current.UpdateCheck with { LastUpdateCheckUtc = checkedAtUtc } },
            out _,
            _logger);
    }
}
