using TelvoMex.Core.Network.Capture;

namespace TelvoMex.Core.Tools;

/// <summary>
/// A presentation model for an uninstalled tool: the text an action shows when it needs a tool that TelvoMex found missing, and the plain-text equivalent of
/// <see cref="Dialogs.MissingToolDialog"/> for callers that have no form to show (runplan lines, the Tool Check report).
/// </summary>
public sealed record MissingToolReport(
    /// Dialog title bar.
    string Title,
    /// Bold first line: the tool's name.
    string ToolName,
    /// Which window and install command apply.
    ToolPlatform Platform,
    /// "SSH sweep", "subnet scan", "the selected device", "this IP address" — whatever noun completes the sentence.
    string NeededFor,
    /// The title-size sentence: where, right now, the action stops.
    string Headline,
    /// Why the tool is wanted and what to do, in plain words.
    string Explanation,
    /// Exact command to run. Null when there is no single-line install on
    /// this platform.
    string? InstallCommand,
    /// Alternative ways to install on this platform, when there are any.
    string? InstallNote,
    /// Download page; null when nothing is downloaded.
    string? Homepage,
    /// One line for log lines and the Tool Check panel: "Nmap is not installed — the SSH sweep needs it; the dialog says how to install it on Windows".
    string StatusLine)
{
    /// True when there is an exact install command.
    public bool HasInstallCommand => InstallCommand is not null;

    /// True when there is an install URL
    public bool HasHomepage => Homepage is not null;
}


/// <summary>
/// Turns <see cref="ToolAvailability"/> into what the operator is told (see
/// §45). A tool that has not been found is not "absent from the machine" —
/// the application only looks in a handful of places — so the message names
/// where it looked and states what absence makes the operation do.
/// </summary>
public static class ExternalToolGuidance
{
    /// The tool's conventional name, for prose.
    public static string NameOf(ExternalTool tool) => tool switch
    {
        ExternalTool.Nmap => "Nmap",
        _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, "not an external tool"),
    };

    /// What the tool is used for, for sentences like "X needs Nmap."
    public static string PurposeOf(ExternalTool tool) => tool switch
    {
        ExternalTool.Nmap => "port and service scanning",
        _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, "not an external tool"),
    };

    /// <summary>
    /// The command the operator would run, or null when there is no
    /// single-line install on the platform (a download is the whole story).
    /// This reads only our own information — no registry entry, no variable on a target host, nothing executes.
    /// </summary>
    public static string? InstallCommandFor(ExternalTool tool, ToolPlatform platform) => tool switch
    {
        ExternalTool.Nmap => platform switch
        {
            ToolPlatform.MacOs => "brew install nmap",
            ToolPlatform.Linux => "sudo apt install nmap",
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Other ways to install the tool on the platform, for operators who do
    /// not use the package manager behind the suggested command.
    /// </summary>
    public static string? InstallNoteFor(ExternalTool tool, ToolPlatform platform) => tool switch
    {
        ExternalTool.Nmap => platform switch
        {
            ToolPlatform.MacOs => "MacPorts: sudo port install nmap",
            ToolPlatform.Linux => "Other distributions: sudo dnf install nmap · sudo pacman -S nmap",
            _ => null,
        },
        _ => null,
    };

    /// The page with installers, or null for a tool that is not downloaded.
    public static string? HomepageFor(ExternalTool tool, ToolPlatform platform) =>
        tool switch
        {
            ExternalTool.Nmap => platform == ToolPlatform.Windows
                ? "https://nmap.org/download.html"
                : "https://nmap.org",
            _ => null,
        };

    /// <summary>
    /// The sentence that follows "X is not installed" wherever the
    /// outcome is text rather than a form: the Tool Check panel and the log.
    /// The short <see cref="ShortStatusFor(ToolAvailability)"/> sentence does not
    /// carry this, so a line logged there has to carry it itself.
    /// </summary>
    public static string ExplanationFor(ExternalTool tool, ToolPlatform platform)
    {
        var name = NameOf(tool);
        var windowName = CaptureCapability.PlatformName(platform);

        // Keep this wording in step with InstallCommandFor. Platforms with a command (macOS,
        // Linux) get the command sentence. Every other platform, Windows included, gets the
        // download sentence.
        return InstallCommandFor(tool, platform) is not null
            ? $"TelvoMex does not bundle {name}. On {windowName}, install it with the command below, then restart TelvoMex."
            : $"TelvoMex does not bundle {name}. On {windowName}, download and run the installer from the page below, then restart TelvoMex.";
    }

    /// <param name="tool">The missing tool.</param>
    /// <param name="platform">Which install command applies.</param>
    /// <param name="neededFor">What the operator was trying to do, as it completes "X needs …".</param>
    public static MissingToolReport Describe(ExternalTool tool, ToolPlatform platform, string neededFor)
    {
        // neededFor opens the headline sentence, so a blank value would leave it without a
        // subject. Null throws ArgumentNullException; empty or whitespace throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(neededFor);

        var name = NameOf(tool);
        var windowName = CaptureCapability.PlatformName(platform);

        // For Nmap with neededFor "SSH sweep", the headline reads "SSH sweep needs Nmap for port
        // and service scanning, and Nmap is not installed on this machine."
        return new MissingToolReport(
            Title: $"{name} is required",
            ToolName: name,
            Platform: platform,
            NeededFor: neededFor,
            Headline: $"{neededFor} needs {name} for {PurposeOf(tool)}, and {name} is " +
                      "not installed on this machine.",
            Explanation: ExplanationFor(tool, platform),
            InstallCommand: InstallCommandFor(tool, platform),
            InstallNote: InstallNoteFor(tool, platform),
            Homepage: HomepageFor(tool, platform),
            StatusLine: $"{name} is not installed — {neededFor} needs it; the dialog says how to install it on {windowName}");
    }

    /// <summary>
    /// The non-installed case for packet capture: used when a packet-capture-dependent action is found not ready, rather than tool missing.
    /// </summary>
    /// <param name="availability">The capture state; must not be available.</param>
    /// <param name="platform">The platform the report is for.</param>
    /// <param name="neededFor">
    /// The action the operator asked for, as it completes "X needs …".
    /// </param>
    public static MissingToolReport DescribeCaptureBlocker(
        CaptureAvailability availability,
        ToolPlatform platform,
        string neededFor)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentException.ThrowIfNullOrWhiteSpace(neededFor);

        // Only a blocked state has anything to describe, so an available one is rejected as a
        // caller error.
        if (availability.IsAvailable)
        {
            throw new ArgumentException(
                "Packet capture is available; there is no missing tool to describe",
                nameof(availability));
        }

        // There are only two titles: the device is held by another capture in this process, or any
        // other blocker applies.
        var heldByCapture = availability.Blocker == CaptureBlocker.HeldByAnotherCapture;

        // Capture has nothing to install or download, so the install fields stay null. The
        // explanation is taken unchanged from the availability.
        return new MissingToolReport(
            Title: heldByCapture
                ? "Packet capture device in use"
                : "Packet capture is not available",
            ToolName: "Packet capture",
            Platform: platform,
            NeededFor: neededFor,
            Headline: heldByCapture
                ? $"{neededFor} needs packet capture on a device that another capture in " +
                  "this process is already using."
                : $"{neededFor} needs packet capture, which is not available on this " +
                  "machine right now.",
            Explanation: availability.Explanation,
            InstallCommand: null,
            InstallNote: null,
            Homepage: null,
            StatusLine: $"{neededFor}: {availability.Explanation}");
    }

    /// <summary>
    /// Describes a tool that was neither found nor proven absent. The reason is
    /// taken verbatim — it is what the detector queried and what it could not
    /// read — so the report does not assert the tool is missing.
    /// </summary>
    public static MissingToolReport DescribeUndetermined(
        ExternalTool tool,
        ToolPlatform platform,
        string reason,
        string neededFor)
    {
        // The reason is inserted verbatim into a sentence, so a blank one would leave "could not
        // finish: ." behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        ArgumentException.ThrowIfNullOrWhiteSpace(neededFor);

        var name = NameOf(tool);
        var windowName = CaptureCapability.PlatformName(platform);
        // This is the same choice ExplanationFor makes, so both report kinds point at the same
        // install route.
        var installMethod = InstallCommandFor(tool, platform) is not null
            ? "install it with the command below"
            : "download and run the installer from the page below";

        // Reason "the installed-programs list could not be read (access denied)" makes the
        // explanation begin "The search could not finish: the installed-programs list could not be
        // read (access denied). If Nmap is already installed…"
        return new MissingToolReport(
            Title: $"{name} could not be detected",
            ToolName: name,
            Platform: platform,
            NeededFor: neededFor,
            Headline: $"{neededFor} needs {name} for {PurposeOf(tool)}, and TelvoMex could not determine " +
                      $"whether {name} is installed on this machine.",
            Explanation: $"The search could not finish: {reason}. If {name} is already installed, " +
                         $"add it to PATH and restart TelvoMex; otherwise, on {windowName}, {installMethod}, then restart TelvoMex.",
            InstallCommand: InstallCommandFor(tool, platform),
            InstallNote: InstallNoteFor(tool, platform),
            Homepage: HomepageFor(tool, platform),
            StatusLine: $"{name} could not be detected — {neededFor} needs it; the dialog says what could not be read and how to install it on {windowName}");
    }

    /// <summary>
    /// The Tool Check panel's line for a tool, one of three ways: installed,
    /// not found, or could not be detected.
    /// </summary>
    public static string ShortStatusFor(ToolAvailability availability)
    {
        ArgumentNullException.ThrowIfNull(availability);

        // NameOf throws for an unknown tool before the switch runs. The last arm is only reached
        // by a ToolAvailability case not listed.
        var name = NameOf(availability.Tool);

        // Absent falls back to the homepage when there is no command. On Linux this reads "Nmap:
        // Not found (install with sudo apt install nmap for port and service scanning)"; on
        // Windows it names the download page instead.
        return availability switch
        {
            ToolAvailability.Present p => $"{name}: Installed (Tools → {name} Scan)",
            ToolAvailability.Absent a =>
                $"{name}: Not found (install with {InstallCommandFor(a.Tool, a.Platform) ?? HomepageFor(a.Tool, a.Platform)} for {PurposeOf(a.Tool)})",
            ToolAvailability.Unknown u => $"{name}: Could not be detected ({u.Reason})",
            _ => throw new ArgumentOutOfRangeException(nameof(availability), availability, "not a ToolAvailability case"),
        };
    }
}
