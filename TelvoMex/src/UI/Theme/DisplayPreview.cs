using TelvoMex.Core.Settings;

namespace TelvoMex.UI.Theme;

/// <summary>
/// Display settings shown before they are saved: while the operator tries a theme in the
/// Settings page, <see cref="Pending"/> holds the tried values and
/// <see cref="DisplaySettingsApplier"/> applies them instead of the stored ones. Clearing
/// the preview returns the window to the stored settings.
/// </summary>
public sealed class DisplayPreview
{
    /// <summary>The previewed settings, or null when nothing is being previewed.</summary>
    public DisplaySettings? Pending { get; private set; }

    /// <summary>Raised after <see cref="Pending"/> changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Previews <paramref name="settings"/> without saving them.</summary>
    public void Show(DisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (Equals(Pending, settings)) return;
        Pending = settings;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ends the preview; the stored settings apply again.</summary>
    public void Clear()
    {
        if (Pending is null) return;
        Pending = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
