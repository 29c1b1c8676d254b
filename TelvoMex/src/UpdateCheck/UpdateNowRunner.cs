using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NordeRix.Argus;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Updates;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.App.UpdateCheck;

/// <summary>
/// Update Now for an offered release: this machine's asset (<see cref="UpdateAssetSelector"/>),
/// staged or handed off as its <see cref="UpdateAssetHandling"/> says, fetched by the
/// <see cref="IUpdateDownloader"/> (which admits the link through <see cref="ReleaseDownloadUrlPolicy"/>),
/// then verified against the release's SHA-256 and launched or handed off by the
/// <see cref="IInstallerService"/>. Every outcome comes back as one line for the window, not as an
/// exception; under airgap nothing is fetched.
/// </summary>
public sealed class UpdateNowRunner
{
    private readonly IAirgapPolicy _airgap;
    private readonly UpdateCheckConfig _config;
    private readonly IUpdateStagingArea _staging;
    private readonly IUpdateDownloader _downloader;
    private readonly IInstallerService _installer;
    private readonly ILogger<UpdateNowRunner> _logger;

    public UpdateNowRunner(IAirgapPolicy airgap, UpdateCheckConfig config, IUpdateStagingArea staging,
        IUpdateDownloader downloader, IInstallerService installer, ILogger<UpdateNowRunner> logger)
    {
        _airgap = airgap ?? throw new ArgumentNullException(nameof(airgap));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _staging = staging ?? throw new ArgumentNullException(nameof(staging));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Downloads and verifies <paramref name="offer"/>'s asset; returns what happened.</summary>
    public async Task<string> RunAsync(UpdateCheckResult offer, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (!_airgap.AllowExternalEnrichment)
            return "Update Now is off in airgap mode; nothing was downloaded";

        var choice = offer.Downloads is { } downloads
            ? UpdateAssetSelector.Choose(downloads, _config.Platform, RuntimeInformation.OSArchitecture, _installer.DetectInstallEdition())
            : null;
        if (choice is null)
            return $"TelvoMex {offer.LatestVersion} offers no download for {_config.Platform}";

        var staging = _staging.Create();
        if (staging.Directory is not { } directory)
            return "Update not downloaded: " + staging.Refusal;
        var destination = choice.Handling == UpdateAssetHandling.RunInstaller
            ? UpdateDownloadDestination.Staged(directory)
            : UpdateDownloadDestination.HandOff(directory.Path);

        var download = await _downloader.DownloadAsync(choice.Url, destination, progress!, cancellationToken).ConfigureAwait(false);
        if (!download.Success)
        {
            directory.Discard();
            return $"Download of TelvoMex {offer.LatestVersion} failed ({download.Failure}): {download.Detail}";
        }

        InstallerLaunchResult launch;
        try
        {
            launch = await _installer.VerifyAndLaunchAsync(download.FilePath!, DigestOf(offer, choice.Key)!, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Verifying the update at {Path} failed", download.FilePath);
            return $"The download at {download.FilePath} could not be verified: {ex.Message}";
        }
        _logger.LogInformation("Update Now {Version}: {Outcome} {Detail}", offer.LatestVersion, launch.Outcome, launch.Detail);
        switch (launch.Outcome)
        {
            case InstallerLaunchOutcome.Launched:
                return $"The installer of TelvoMex {offer.LatestVersion} was started";
            case InstallerLaunchOutcome.DigestMismatch:
                directory.Discard();
                return $"The download of TelvoMex {offer.LatestVersion} did not match the release's SHA-256 and was deleted";
            case InstallerLaunchOutcome.NotSupported:
                return launch.Detail ?? $"The verified download is at {download.FilePath}";
            default:
                return $"TelvoMex {offer.LatestVersion} was not installed ({launch.Outcome}): {launch.Detail}";
        }
    }

    /// <summary>The release's published digest of the asset <paramref name="key"/>, or null when it has none that reads.</summary>
    private static Sha256Digest? DigestOf(UpdateCheckResult offer, string key)
    {
        if (offer.Sha256 is null || !offer.Sha256.TryGetValue(key, out var hex)) return null;
        try
        {
            return Sha256Digest.FromHash(Convert.FromHexString(hex));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }
}
