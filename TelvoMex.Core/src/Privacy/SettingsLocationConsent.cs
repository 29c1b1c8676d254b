using TelvoMex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Privacy;

/// <summary>
/// The <see cref="ILocationConsent"/> backed by the settings store: the Wi-Fi network name
/// choice saved in the settings file, or an answer given for the rest of this session.
/// </summary>
/// <remarks>
/// <para>
/// A session answer holds only while the file keeps the value it had when the answer was
/// first evaluated; once the file changes, the saved choice decides again.
/// </para>
/// <para>
/// When the settings file cannot be read, the name is not read unless this session allowed
/// it after seeing the file, and the state is <see cref="LocationConsentState.Unconfirmed"/>.
/// </para>
/// <para>
/// <see cref="Changed"/> fires only when <see cref="State"/> actually changes.
/// </para>
/// </remarks>
public sealed class SettingsLocationConsent : ILocationConsent
{
    /// <summary>
    /// One lock guards the session answer, the reported state and the last persisted choice, so a
    /// read of the file and the decision made from it are never interleaved with another caller's.
    /// </summary>
    private readonly object _lock = new();
    private readonly IPersistedPrivacyChoice _file;
    private readonly ILogger? _logger;

    /// <summary>
    /// Null when no answer was given this session or when the file has changed since the answer was
    /// pinned to it.
    /// </summary>
    private SessionAnswer? _session;
    /// <summary>
    /// The state last reported; Changed compares against it, so it must be updated on every
    /// evaluation, including the first in the constructor.
    /// </summary>
    private LocationConsentState _reported;
    private WifiNetworkNameChoice _lastPersisted;

    /// <summary>
    /// Answers whether the user may be asked, and persists the Wi-Fi network name choice.
    /// </summary>
    /// <param name="logger">Optional; receives the choice and save errors, never the network's
    /// name or address.</param>
    public SettingsLocationConsent(ISettingsStore store, ILogger<SettingsLocationConsent>? logger = null)
        : this(store, logger, PersistedPrivacyChoice.For(
            store ?? throw new ArgumentNullException(nameof(store)), logger))
    {
    }

    internal SettingsLocationConsent(ISettingsStore store, ILogger? logger, IPersistedPrivacyChoice file)
    {
        ArgumentNullException.ThrowIfNull(store);
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _logger = logger;
        // Seeded from the store snapshot so PersistedChoice has a value even if the first file
        // read fails.
        _lastPersisted = PersistedPrivacyChoice.Normalise(store.Current.Privacy.WifiNetworkName);

        lock (_lock)
        {
            // The first decision is recorded without raising Changed, because no subscriber can be
            // attached yet.
            _reported = Decide(_file.Read());
        }

        // Subscribed last, so a store change cannot reach Evaluate before the fields above are
        // set.
        store.Changed += OnStoreChanged;
    }

    public event EventHandler? Changed;

    public LocationConsentState State => Evaluate();

    /// <summary>
    /// The choice as last read from disk, which can differ from <see cref="State"/> while a
    /// session answer holds. The file is evaluated before the value is returned.
    /// </summary>
    public WifiNetworkNameChoice PersistedChoice
    {
        get
        {
            // Evaluating first refreshes _lastPersisted from the file, so the value returned is
            // not stale.
            Evaluate();
            lock (_lock) return _lastPersisted;
        }
    }

    /// <returns>
    /// <see langword="false"/> only when the answer was to be remembered and could not be
    /// saved; it then holds for this session only.
    /// </returns>
    public bool Record(bool allow, bool remember)
    {
        var answer = allow ? LocationConsentState.Allowed : LocationConsentState.Declined;

        if (remember)
        {
            var choice = allow ? WifiNetworkNameChoice.Allow : WifiNetworkNameChoice.Deny;
            // A successful write makes the saved choice decide, so any session answer is dropped
            // rather than left pinned to the old file value.
            if (_file.TryWrite(choice, out var error))
            {
                Evaluate(_ => _session = null);
                _logger?.LogInformation(
                    "Wi-Fi network name: the user chose {Choice} and asked not to be asked again", answer);
                return true;
            }

            _logger?.LogWarning(
                "Wi-Fi network name: the answer {Choice} could not be saved ({Error}); it holds for this session only",
                answer, error);
        }

        // Reached when remember is false or the save failed; the answer is pinned to the file
        // value seen now, so a later change to the file overrides it.
        Evaluate(onDisk => _session = new SessionAnswer(answer, onDisk));
        _logger?.LogInformation("Wi-Fi network name: the user chose {Choice} for this session", answer);
        // True when no save was wanted, false when a save was wanted and failed.
        return !remember;
    }

    /// <summary>
    /// Saves the choice made on the Settings page. A changed choice is written and ends any
    /// session answer; an unchanged "Never read it" ends a session's allowance without writing.
    /// </summary>
    public bool SaveSettingsChoice(
        WifiNetworkNameChoice loaded, WifiNetworkNameChoice chosen, out string? error)
    {
        // Checked before anything is written, so an undefined value never reaches the file.
        if (!Enum.IsDefined(chosen))
        {
            throw new ArgumentOutOfRangeException(nameof(chosen), chosen,
                "not a Wi-Fi network name choice");
        }

        if (chosen != loaded)
        {
            // On failure the session answer and the reported state are left as they were.
            if (!_file.TryWrite(chosen, out error))
            {
                _logger?.LogWarning(
                    "Wi-Fi network name: the Settings choice {Choice} could not be saved ({Error})", chosen, error);
                return false;
            }

            Evaluate(_ => _session = null);
            _logger?.LogInformation("Wi-Fi network name: Settings saved {Choice}", chosen);
            return true;
        }

        error = null;
        // The choice is unchanged, so nothing is written; saving "Never read it" still ends
        // an allowance given for this session.
        if (chosen == WifiNetworkNameChoice.Deny)
        {
            // Only an allowance is ended; a session decline already agrees with "Never read it"
            // and stays.
            Evaluate(_ => { if (_session?.Answer is LocationConsentState.Allowed) _session = null; });
        }
        return true;
    }

    private void OnStoreChanged(object? sender, TelvoMexSettings settings)
    {
        // The store's copy may differ from the file, so the file is read again rather than
        // trusting the snapshot.
        Evaluate(null);
    }

    private LocationConsentState Evaluate(Action<WifiNetworkNameChoice?>? beforeDeciding = null)
    {
        LocationConsentState previous, after;
        lock (_lock)
        {
            previous = _reported;
            var onDisk = _file.Read();
            // Runs under the lock after the read, so a change to the session answer and the
            // decision taken from it see the same file value.
            beforeDeciding?.Invoke(onDisk);
            after = _reported = Decide(onDisk);
        }
        // Raised outside the lock, so a handler that reads State cannot deadlock on it.
        if (after != previous) Changed?.Invoke(this, EventArgs.Empty);
        return after;
    }

    private LocationConsentState Decide(WifiNetworkNameChoice? onDisk)
    {
        if (onDisk is { } choice)
        {
            _lastPersisted = choice;
            // The first evaluation after an answer records the file value it applies over.
            if (_session is { } held && held.ObservedOnDisk is null)
            {
                _session = held with { ObservedOnDisk = choice };
            }
            else if (_session is { } pinned && pinned.ObservedOnDisk != choice)
            {
                // The file no longer holds the value the answer was given against, so the saved
                // choice decides again.
                _session = null;
            }

            return _session is { } session
                ? session.Answer
                : choice switch
                {
                    WifiNetworkNameChoice.Allow => LocationConsentState.Allowed,
                    WifiNetworkNameChoice.Deny => LocationConsentState.Declined,
                    _ => LocationConsentState.Undecided,
                };
        }

        _logger?.LogWarning(
            "Wi-Fi network name: the settings file could not be read, so the name is not read this time");
        // With the file unreadable, a decline still holds, but an allowance holds only if it was
        // pinned to a file value that was actually seen; otherwise nothing is read.
        return _session switch
        {
            { Answer: LocationConsentState.Allowed, ObservedOnDisk: not null } => LocationConsentState.Allowed,
            { Answer: LocationConsentState.Declined } => LocationConsentState.Declined,
            _ => LocationConsentState.Unconfirmed,
        };
    }

    /// <param name="ObservedOnDisk">
    /// The value the file held when this answer's decision was first evaluated, or <see langword="null"/>
    /// when no evaluation has seen the file since the answer was recorded; a later difference
    /// means a save produced a choice no question preceded, and the answer is not applied again
    /// over it.
    /// </param>
    private readonly record struct SessionAnswer(LocationConsentState Answer, WifiNetworkNameChoice? ObservedOnDisk);
}
