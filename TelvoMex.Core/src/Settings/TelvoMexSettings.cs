namespace TelvoMex.Core.Settings;

/// <summary>
/// The single, versioned settings document owned by the settings layer.
/// </summary>
public sealed record TelvoMexSettings
{
    /// <summary>Version of this document's shape.</summary>
    public int SchemaVersion { get; init; } = SettingsMigrations.CurrentSchemaVersion;

    /// <summary>
    /// Every section starts as new(), so a document built in code carries each section's starting
    /// values instead of null. IPerfSchedule and Privacy are the v2 sections, matching
    /// SchemaVersion 2.
    /// </summary>
    public AirgapSettings Airgap { get; init; } = new();
    public ProbeDefaultsSettings ProbeDefaults { get; init; } = new();
    public AlertThresholdsSettings AlertThresholds { get; init; } = new();
    public DashboardSettings Dashboard { get; init; } = new();
    public DisplaySettings Display { get; init; } = new();
    public SessionSettings Session { get; init; } = new();
    public UpdateCheckSettings UpdateCheck { get; init; } = new();
    public ApplicationSettings Application { get; init; } = new();

    /// <summary>The scheduled iPerf3 session's saved configuration (v2); see <see cref="IPerfScheduleSettings"/>.</summary>
    public IPerfScheduleSettings IPerfSchedule { get; init; } = new();

    /// <summary>Local display privacy options (v2).</summary>
    public PrivacySettings Privacy { get; init; } = new();
}
