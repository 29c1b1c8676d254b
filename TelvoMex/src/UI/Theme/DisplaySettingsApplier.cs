using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Settings;

namespace TelvoMex.UI.Theme;

/// <summary>
/// Applies the display settings (theme) to the running application: once at start-up, again
/// whenever the settings store saves, and while a <see cref="DisplayPreview"/> is active.
/// Without a running Avalonia application (self-test) it only tracks what it would apply.
/// </summary>
public sealed class DisplaySettingsApplier : IDisposable
{
    private readonly ISettingsStore _store;
    private readonly DisplayPreview _preview;
    private readonly ILogger? _logger;
    private bool _disposed;

    /// <summary>The theme variant most recently applied (or due to be applied).</summary>
    public ThemeVariant AppliedVariant { get; private set; } = ThemeVariant.Default;

    public DisplaySettingsApplier(ISettingsStore store, DisplayPreview preview, ILogger<DisplaySettingsApplier>? logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(preview);
        _store = store;
        _preview = preview;
        _logger = logger;
        _store.Changed += OnStoreChanged;
        _preview.Changed += OnPreviewChanged;
        Apply();
    }

    /// <summary>Builds an applier on the container's settings store and display preview.</summary>
    public static DisplaySettingsApplier FromServices(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new DisplaySettingsApplier(
            services.GetRequiredService<ISettingsStore>(),
            services.GetRequiredService<DisplayPreview>(),
            services.GetService<ILogger<DisplaySettingsApplier>>());
    }

    /// <summary>
    /// Maps a stored theme name to a variant: "Dark" and "Light" (any case) to their variants,
    /// anything else ("System", empty, unknown) to <see cref="ThemeVariant.Default"/>, which
    /// follows the operating system.
    /// </summary>
    public static ThemeVariant ToVariant(string? theme) => theme?.Trim().ToLowerInvariant() switch
    {
        "dark" => ThemeVariant.Dark,
        "light" => ThemeVariant.Light,
        _ => ThemeVariant.Default,
    };

    /// <summary>The settings in force: the preview when one is active, else the stored ones.</summary>
    public DisplaySettings Effective => _preview.Pending ?? _store.Current.Display;

    private void OnStoreChanged(object? sender, TelvoMexSettings e) => Apply();

    private void OnPreviewChanged(object? sender, EventArgs e) => Apply();

    private void Apply()
    {
        if (_disposed) return;
        var display = Effective;
        var variant = ToVariant(display.Theme);
        AppliedVariant = variant;

        var app = Avalonia.Application.Current;
        if (app is null) return;

        void SetVariant()
        {
            if (_disposed) return;
            app.RequestedThemeVariant = variant;
            _logger?.LogDebug("Display settings applied: theme={Theme} ({Variant})", display.Theme, variant);
        }

        // The store raises Changed on whichever thread saved; the theme is a UI property.
        if (Dispatcher.UIThread.CheckAccess()) SetVariant();
        else Dispatcher.UIThread.Post(SetVariant);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _store.Changed -= OnStoreChanged;
        _preview.Changed -= OnPreviewChanged;
    }
}
