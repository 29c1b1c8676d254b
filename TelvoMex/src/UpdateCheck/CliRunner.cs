using NordeRix.Argus;

namespace TelvoMex.App;

/// <summary>
/// The <c>--check-updates-now</c> verb: one check that bypasses the cadence gate but not the
/// policy (Settings → Updates, airgap), its result printed to the console.
/// </summary>
internal static class CliRunner
{
    /// <summary>Exit code when the release server answered (up to date or update available).</summary>
    public const int ExitRoundTrip = 0;

    /// <summary>Exit code when no answer was had: transport failure, unreadable answer, or the check disabled.</summary>
    public const int ExitNoRoundTrip = 1;

    /// <summary>
    /// Runs the check and prints one line: "up to date", "update available: &lt;version&gt;", that
    /// checking is disabled, or the failure (on stderr). Exit 0 on round-trip, 1 otherwise, as the
    /// flag's help text says; an available update is a round-trip, so it also exits 0.
    /// </summary>
    public static async Task<int> RunCheckUpdatesNowAsync(UpdateCheckService check, UpdateCheckConfig config)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(config);
        Console.WriteLine($"Checking {config.BaseUrl} for updates to {config.Product} {config.Version} ({config.Platform})...");
        var result = await check.CheckNowAsync();
        switch (result.Status)
        {
            case UpdateCheckStatus.UpToDate:
                Console.WriteLine($"up to date: {config.Product} {result.CurrentVersion} (latest published: {result.LatestVersion})");
                return ExitRoundTrip;
            case UpdateCheckStatus.UpdateAvailable:
                Console.WriteLine($"update available: {result.LatestVersion} (running {result.CurrentVersion})");
                if (!string.IsNullOrEmpty(result.DownloadUrl)) Console.WriteLine($"  download: {result.DownloadUrl}");
                if (!string.IsNullOrEmpty(result.Notes)) Console.WriteLine($"  notes: {result.Notes}");
                return ExitRoundTrip;
            case UpdateCheckStatus.Disabled:
                Console.WriteLine("update checking is disabled (Settings → Updates, or airgap mode); no request was made");
                return ExitNoRoundTrip;
            default:
                Console.Error.WriteLine($"update check failed: {result.Error}");
                return ExitNoRoundTrip;
        }
    }
}
