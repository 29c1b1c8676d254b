using TelvoMex.Core.Tools;

namespace TelvoMex.Core.Network.Capture;

/// <summary>
/// Why packet capture cannot run, and what to tell the person.
/// </summary>
public sealed record CaptureAvailability(
    CaptureBlocker Blocker,
    string Explanation,
    string? Detail = null)
{
    /// <summary>
    /// ExplanationFor(None, …) returns this instance's Explanation, so the text is defined once.
    /// </summary>
    public static CaptureAvailability Available { get; } =
        new(CaptureBlocker.None, "Packet capture is available");

    /// <summary>
    /// Only the blocker decides availability; the Explanation text is never consulted.
    /// </summary>
    public bool IsAvailable => Blocker == CaptureBlocker.None;
}

/// <summary>
/// Thrown when capture is not available. Carries the verdict, so no caller has to re-derive an explanation from an exception type.
/// </summary>
public sealed class CaptureUnavailableException(CaptureAvailability availability, Exception? inner = null)
    : Exception(availability.Explanation, inner)
{
    /// <summary>
    /// The exception message is always the verdict's Explanation.
    /// </summary>
    public CaptureAvailability Availability { get; } = availability;
}

/// <summary>
/// Packet-capture capability checks and the messages that explain them, per OS.
/// </summary>
public static class CaptureCapability
{
    /// <summary>Where the Npcap library is looked for on Windows.</summary>
    public static IReadOnlyList<string> WindowsNpcapProbePaths { get; } =
    [
        @"C:\Windows\System32\Npcap\wpcap.dll",
        @"C:\Windows\SysWOW64\Npcap\wpcap.dll",
    ];

    public static ToolPlatform CurrentPlatform => HostToolSearchEnvironment.Instance.Platform;

    /// <summary>
    /// The capability check made before capture is trusted.
    /// </summary>
    public static CaptureAvailability Preflight() =>
        Preflight(CurrentPlatform, HostToolSearchEnvironment.Instance.FileExists);

    /// <summary>The checked form: dependencies are parameters so the per-OS paths are testable off-host.</summary>
    internal static CaptureAvailability Preflight(ToolPlatform platform, Func<string, bool> fileExists)
    {
        // Non-Windows hosts always pass preflight. Missing libpcap and missing permissions show up
        // only when a capture starts, through Classify, and ShortStatusFor words the status to
        // match.
        if (platform != ToolPlatform.Windows)
            return CaptureAvailability.Available;

        // Only the fixed paths are probed, and a library found on PATH does not count. Either the
        // System32 or the SysWOW64 copy is enough.
        if (FindWindowsNpcapLibrary(fileExists) is null)
        {
            return new CaptureAvailability(
                CaptureBlocker.DriverNotInstalled,
                ExplanationFor(CaptureBlocker.DriverNotInstalled, platform));
        }
        return CaptureAvailability.Available;
    }

    /// <summary>The full path of the Windows Npcap library if it exists; deliberately ignorant of PATH.</summary>
    internal static string? FindWindowsNpcapLibrary(Func<string, bool> fileExists) =>
        WindowsNpcapProbePaths.FirstOrDefault(fileExists);

    /// <summary>
    /// Maps libpcap's error codes to a blocker.
    /// </summary>
    public static CaptureBlocker ClassifyPcapError(SharpPcap.PcapError error) => error switch
    {
        SharpPcap.PcapError.PromiscuousPermissionDenied or SharpPcap.PcapError.PermissionDenied
            => CaptureBlocker.PermissionDenied,
        SharpPcap.PcapError.NoSuchDevice => CaptureBlocker.NoCaptureDevices,
        _ => CaptureBlocker.OpenFailed,
    };

    /// <summary>Reduce an exception that escaped while opening or capturing to a verdict the person can act on.</summary>
    public static CaptureAvailability Classify(Exception ex, ToolPlatform platform)
    {
        // This check runs before the PcapException search. A DllNotFoundException wrapped in
        // TypeInitializationException therefore reports DriverNotInstalled, not OpenFailed.
        if (IsMissingNativeLibrary(ex))
            return new CaptureAvailability(CaptureBlocker.DriverNotInstalled,
                ExplanationFor(CaptureBlocker.DriverNotInstalled, platform), FirstLine(ex));

        if (FindPcapException(ex) is { } pcap)
        {
            // Both permission errors map to PermissionDenied and NoSuchDevice maps to
            // NoCaptureDevices. Every other libpcap error becomes OpenFailed.
            CaptureBlocker blocker = ClassifyPcapError(pcap.Error);
            // The detail carries the libpcap error name, e.g. "<first line> (libpcap:
            // PermissionDenied)". ExplanationFor uses it only in the OpenFailed arm.
            string detail = $"{FirstLine(pcap)} (libpcap: {pcap.Error})";
            return new CaptureAvailability(blocker, ExplanationFor(blocker, platform, detail), detail);
        }

        // Any other exception becomes OpenFailed, with its own first line as the reason.
        string fallback = FirstLine(ex);
        return new CaptureAvailability(CaptureBlocker.OpenFailed,
            ExplanationFor(CaptureBlocker.OpenFailed, platform, fallback), fallback);
    }

    /// <summary>
    /// The plain statement for a blocker: states the effect and names the fix.
    /// </summary>
    public static string ExplanationFor(CaptureBlocker blocker, ToolPlatform platform, string? detail = null) => (blocker, platform) switch
    {
        (CaptureBlocker.DriverNotInstalled, ToolPlatform.Windows) =>
            "Npcap is not installed — TelvoMex does not bundle it; install it from https://npcap.com and restart TelvoMex",
        (CaptureBlocker.DriverNotInstalled, ToolPlatform.MacOs) =>
            "libpcap could not be loaded — it ships with macOS, so this installation is damaged or a security policy blocks it",
        (CaptureBlocker.DriverNotInstalled, _) =>
            "libpcap is not installed — install your distribution's libpcap package (e.g. sudo apt install libpcap0.8) and restart TelvoMex",

        (CaptureBlocker.PermissionDenied, ToolPlatform.MacOs) =>
            "Packet capture needs access to /dev/bpf* on macOS — use Restart with Elevated Privileges (or install Wireshark's ChmodBPF helper) and try again",
        (CaptureBlocker.PermissionDenied, ToolPlatform.Linux) =>
            "Packet capture needs CAP_NET_RAW on Linux — run elevated, or grant it once with sudo setcap cap_net_raw+eip <path to TelvoMex>",
        (CaptureBlocker.PermissionDenied, _) =>
            "Packet capture was refused by the driver — Npcap may be installed in Administrator-only mode; use Restart with Elevated Privileges",

        (CaptureBlocker.None, _) => CaptureAvailability.Available.Explanation,
        (CaptureBlocker.NoCaptureDevices, _) => "The capture driver reports no capture devices on this machine",
        (CaptureBlocker.OpenFailed, _) => "The capture device could not be opened: " + (string.IsNullOrWhiteSpace(detail) ? "no reason was given" : detail),
        (CaptureBlocker.HeldByAnotherCapture, _) => "The capture device is held by another capture in this process" + (string.IsNullOrWhiteSpace(detail) ? "" : $" ({detail})") + " — stop that capture first",
        _ => $"Packet capture is blocked ({blocker})",
    };

    /// <summary>The display name of a platform.</summary>
    public static string PlatformName(ToolPlatform platform) => platform switch
    {
        ToolPlatform.Windows => "Windows",
        ToolPlatform.MacOs => "macOS",
        _ => "Linux",
    };

    /// <summary>
    /// The status line, worded per OS.
    /// </summary>
    public static string ShortStatusFor(CaptureAvailability availability, ToolPlatform platform)
    {
        if (availability.IsAvailable)
        {
            return platform switch
            {
                ToolPlatform.Windows => "Npcap: Installed (L2 Inspector, Multicast capture active)",
                ToolPlatform.MacOs => "Packet capture: libpcap (ships with macOS) — BPF device access is checked when a capture starts",
                _ => "Packet capture: libpcap — the library and CAP_NET_RAW are checked when a capture starts",
            };
        }

        // E.g. "Packet capture (macOS): " followed by the explanation. PlatformName turns every
        // non-Windows, non-macOS platform into "Linux".
        if (platform != ToolPlatform.Windows)
            return "Packet capture (" + PlatformName(platform) + "): " + availability.Explanation;

        // A missing driver on Windows gets a fixed line instead of the Npcap download explanation.
        // Other blockers reuse the explanation.
        return availability.Blocker == CaptureBlocker.DriverNotInstalled
            ? "Npcap: Not found (install from https://npcap.com for L2 Inspector and all-multicast capture)"
            : "Npcap: " + availability.Explanation;
    }

    /// <summary>The PCAP Export dialog's platform sentence.</summary>
    public static string PcapExportRequirement(ToolPlatform platform) => platform == ToolPlatform.Windows
        ? "PCAP export records probe packets only while TelvoMex runs elevated (Tools > Restart with Elevated Privileges) — run a trace first, then export"
        : "File > Export PCAP records trace probe packets and is not available on " + PlatformName(platform)
            + " in this version. The L2 Inspector and Multicast Services PCAP exports are a separate path and do work here.";

    // ── PCAP export status texts.

    public static string PcapExportNothingRecorded =>
        "No probe packets have been recorded yet. Recording starts with the first ICMP or UDP trace this TelvoMex window runs; " +
        "from then on every ICMP and UDP probe it sends and every reply it receives is kept in the ring buffer. " +
        "TCP SYN probes are not recorded: the SYN is built by the operating system's TCP stack, not by TelvoMex, so there are no probe bytes to record. " +
        "Run an ICMP or UDP trace, then export.";

    /// <summary>
    /// The same minute count is used both for the eviction age and for the export deadline it
    /// suggests.
    /// </summary>
    public static string PcapExportRingEmpty(int bufferDepthMinutes) =>
        "The ring buffer is empty: no ICMP or UDP probe has been recorded since recording started, or every packet recorded " +
        $"is older than the {bufferDepthMinutes}-minute buffer depth and has been evicted. " +
        "TCP SYN probes are not recorded: the SYN is built by the operating system's TCP stack, not by TelvoMex. " +
        $"Run an ICMP or UDP trace, then export within {bufferDepthMinutes} minutes.";

    // ── Exception classification.

    /// <summary>
    /// True for a missing native library, also when it is wrapped in type-initialization failures.
    /// </summary>
    static bool IsMissingNativeLibrary(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is DllNotFoundException) return true;
            // The walk goes through TypeInitializationException wrappers only.
            // TypeInitializationException → DllNotFoundException returns true, while
            // InvalidOperationException → DllNotFoundException returns false.
            if (current is not TypeInitializationException) break;
        }
        return false;
    }

    static SharpPcap.PcapException? FindPcapException(Exception ex)
    {
        // Unlike the walk above, this one passes through any wrapper type, and the outermost
        // PcapException wins.
        for (Exception? current = ex; current is not null; current = current.InnerException)
            if (current is SharpPcap.PcapException pcap) return pcap;
        return null;
    }

    /// <summary>
    /// Keeps the first line only. Trim also drops a trailing \r, so "a\r\nb" gives "a", and an
    /// empty message gives "".
    /// </summary>
    static string FirstLine(Exception ex) => ex.Message.Split('\n')[0].Trim();
}
