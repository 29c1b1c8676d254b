using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Settings;
using TelvoMex.UI.Theme;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The Settings page: the probe defaults a new trace starts with, the theme, and whether the
/// update check runs (Settings → Updates). Values are
/// edited here and only reach the settings file on <see cref="SaveCommand"/>; a theme choice
/// is previewed live through <see cref="DisplayPreview"/> until then. Built without a store
/// (self-test) it holds and resets values in memory only.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private static readonly ProbeDefaultsSettings Defaults = new();
    private static readonly DisplaySettings DisplayDefaults = new();
    private static readonly UpdateCheckSettings UpdateDefaults = new();

    private readonly ISettingsStore? _store;
    private readonly DisplayPreview? _preview;
    private readonly ILogger? _logger;

    /// <summary>The theme names the settings file understands.</summary>
    public IReadOnlyList<string> ThemeOptions { get; } = ["System", "Light", "Dark"];

    [ObservableProperty] private double _intervalSeconds = Defaults.IntervalSeconds;
    [ObservableProperty] private double _timeoutSeconds = Defaults.TimeoutSeconds;
    [ObservableProperty] private int _maxHops = Defaults.MaxHops;
    [ObservableProperty] private int _payloadSize = Defaults.PayloadSize;
    [ObservableProperty] private string _theme = DisplayDefaults.Theme;
    [ObservableProperty] private bool _checkForUpdatesEnabled = UpdateDefaults.CheckForUpdatesEnabled;

    /// <summary>The outcome of the last save, or empty.</summary>
    [ObservableProperty] private string _statusText = "";

    public SettingsViewModel(ISettingsStore? store = null, DisplayPreview? preview = null, ILogger<SettingsViewModel>? logger = null)
    {
        _store = store;
        _preview = preview;
        _logger = logger;
        if (store is not null) Load(store.Current);
    }

    private void Load(TelvoMexSettings settings)
    {
        IntervalSeconds = settings.ProbeDefaults.IntervalSeconds;
        TimeoutSeconds = settings.ProbeDefaults.TimeoutSeconds;
        MaxHops = settings.ProbeDefaults.MaxHops;
        PayloadSize = settings.ProbeDefaults.PayloadSize;
        Theme = settings.Display.Theme;
        CheckForUpdatesEnabled = settings.UpdateCheck.CheckForUpdatesEnabled;
        // Loading is not a choice by the operator: nothing to preview.
        _preview?.Clear();
    }

    partial void OnThemeChanged(string value)
    {
        if (_store is null || _preview is null) return;
        _preview.Show(_store.Current.Display with { Theme = value });
    }

    /// <summary>Puts every value back to the built-in defaults (not saved until Save).</summary>
    [RelayCommand]
    private void ResetDefaults()
    {
        IntervalSeconds = Defaults.IntervalSeconds;
        TimeoutSeconds = Defaults.TimeoutSeconds;
        MaxHops = Defaults.MaxHops;
        PayloadSize = Defaults.PayloadSize;
        Theme = DisplayDefaults.Theme;
        CheckForUpdatesEnabled = UpdateDefaults.CheckForUpdatesEnabled;
        StatusText = "Defaults restored — Save to keep them";
    }

    /// <summary>Writes the probe defaults, theme and update switch in one save; a failure is shown, not swallowed.</summary>
    [RelayCommand]
    private void Save()
    {
        if (_store is null)
        {
            StatusText = "No settings file in this session";
            return;
        }

        var ok = _store.TryUpdateDisplay(
            d => d with { Theme = Theme },
            out var error,
            _logger,
            s => s with
            {
                ProbeDefaults = s.ProbeDefaults with
                {
                    IntervalSeconds = IntervalSeconds,
                    TimeoutSeconds = TimeoutSeconds,
                    MaxHops = MaxHops,
                    PayloadSize = PayloadSize,
                },
                UpdateCheck = s.UpdateCheck with { CheckForUpdatesEnabled = CheckForUpdatesEnabled },
            });
        if (ok)
        {
            _preview?.Clear();
            StatusText = "Saved to " + _store.ActiveFilePath;
        }
        else
        {
            StatusText = "Save failed: " + error;
        }
    }

    /// <summary>Discards unsaved edits: reloads the stored values and ends any theme preview.</summary>
    [RelayCommand]
    private void Revert()
    {
        if (_store is null) return;
        Load(_store.Current);
        StatusText = "";
    }
}
