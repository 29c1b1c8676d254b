using TelvoMex.Core.Network.Capture;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Locates external tools and records, for each, why it was or was not found.
/// See <see cref="IExternalToolDetector"/> for the contract and §45 for the
/// rule behind telling the operator what was actually checked.
/// </summary>
public sealed class ExternalToolDetector : IExternalToolDetector
{
    private readonly ILogger<ExternalToolDetector> _logger;
    private readonly IInstalledProgramRegistry _installedPrograms;
    private readonly IToolSearchEnvironment _environment;

    /// The located path when the tool was found; null otherwise.
    private string? _nmapPath;

    private string? _nmapVersion;
    /// <summary>
    /// Why presence could not be decided. It is set only when nothing was found and the
    /// installed-programs search reported a failure.
    /// </summary>
    private string? _nmapUndetermined;

    public ExternalToolDetector(
        ILogger<ExternalToolDetector> logger,
        IInstalledProgramRegistry installedPrograms,
        IToolSearchEnvironment environment)
    {
        _logger = logger;
        _installedPrograms = installedPrograms;
        _environment = environment;
        // Detection runs once here so Describe has an answer straight away. Calling Detect again
        // refreshes it.
        Detect();
    }

    /// <summary>
    /// Arm order matters: a found path wins over an undetermined reason, which wins over absent.
    /// </summary>
    public ToolAvailability Describe(ExternalTool tool) => tool switch
    {
        ExternalTool.Nmap when _nmapPath is not null => new ToolAvailability.Present(tool, _nmapPath, _nmapVersion),
        ExternalTool.Nmap when _nmapUndetermined is not null => new ToolAvailability.Unknown(tool, _environment.Platform, _nmapUndetermined),
        ExternalTool.Nmap => new ToolAvailability.Absent(tool, _environment.Platform),
        _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, "not an external tool"),
    };

    public void Detect()
    {
        DetectNmap();

        _logger.LogInformation(
            "External tools: Nmap={Nmap}",
            Describe(ExternalTool.Nmap) switch
            {
                ToolAvailability.Present p => $"found ({p.ExecutablePath})",
                ToolAvailability.Unknown u => $"undetermined ({u.Reason})",
                _ => "not found",
            });
    }

    private void DetectNmap()
    {
        // All three are cleared so a repeated Detect cannot mix in results from an earlier run.
        _nmapPath = null;
        _nmapVersion = null;
        _nmapUndetermined = null;
        var platform = _environment.Platform;

        // Stage one: the OS search path. A single File.Exists per candidate,
        // so it costs next to nothing and stays on every platform.
        foreach (var candidate in NmapSearchPolicy.CandidatePathsFor(
                     platform, _environment.PathVariable))
        {
            // Each candidate is a full executable path. The first one that exists is recorded as
            // the tool's path.
            if (_environment.FileExists(candidate))
            {
                RecordNmap(candidate, "search");
                return;
            }
        }

        // Stage two: nothing on the OS search path. Ask the OS where
        // installers registered Nmap and look for the executable in each
        // install folder. Any failure here reports itself as a failure, not
        // as "not found" (see §45).
        if (!_installedPrograms.IsSupported)
        {
            // With no installed-programs list on this platform, a miss on the search path is
            // reported as absent, not undetermined.
            _logger.LogDebug("Nmap not found on {Platform}", platform);
            return;
        }

        var search = _installedPrograms.FindInstallLocations("Nmap");
        if (search.FailureReason is not null)
        {
            // A failed search does not stop here: Failed can still carry the locations read before
            // the failure, and those are checked below.
            _logger.LogDebug(
                "Registry search for Nmap failed: {Error}",
                search.FailureReason);
        }

        var fileName = NmapSearchPolicy.FileNameFor(platform);
        foreach (var location in search.InstallLocations)
        {
            var candidate = NmapSearchPolicy.Join(platform, location, fileName);
            if (_environment.FileExists(candidate))
            {
                RecordNmap(candidate, "registry");
                return;
            }
        }

        // This is reached only when no location held the executable. A search failure then makes
        // the answer unknown rather than absent.
        if (search.FailureReason is not null)
        {
            _nmapUndetermined =
                $"the installed-programs list could not be read ({search.FailureReason})";
            _logger.LogDebug(
                "Nmap presence undetermined on {Platform}: {Reason}",
                platform, _nmapUndetermined);
            return;
        }

        _logger.LogDebug("Nmap not found on {Platform}", platform);
    }

    private void RecordNmap(string path, string stage)
    {
        _nmapPath = path;
        _logger.LogDebug("Nmap found via {Stage}: {Path}", stage, path);
        // The tool stays recorded as present even when no version line can be read.
        TryGetNmapVersion(path);
    }

    private void TryGetNmapVersion(string path)
    {
        // The seam owns running the tool and reading the first line it
        // prints; null means no line could be read.
        _nmapVersion = _environment.TryReadFirstOutputLine(path, "--version");

        if (_nmapVersion is null)
        {
            _logger.LogDebug("Failed to get Nmap version from {Path}", path);
        }
        else
        {
            _logger.LogDebug("Nmap version: {Version}", _nmapVersion);
        }
    }
}
