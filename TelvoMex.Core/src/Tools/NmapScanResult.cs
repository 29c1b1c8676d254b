namespace TelvoMex.Core.Tools;

/// <summary>What one <see cref="NmapEngine.ScanAsync"/> run produced.</summary>
/// <param name="ExitCode">Nmap's exit code (0 for a finished scan).</param>
/// <param name="Hosts">The hosts of the XML report, in report order.</param>
/// <param name="Scanner">The report's <c>scanner</c> attribute (<c>nmap</c>); null when no report was read.</param>
/// <param name="NmapVersion">The report's <c>version</c>, else the detector's version line.</param>
/// <param name="CommandLine">The arguments Nmap was run with, for the log and the page.</param>
/// <param name="Summary">Nmap's own closing line (<c>1 IP address (1 host up) scanned in …</c>); null when absent.</param>
/// <param name="ErrorOutput">What Nmap wrote to standard error.</param>
public sealed record NmapScanResult(
    int ExitCode,
    IReadOnlyList<NmapHost> Hosts,
    string? Scanner,
    string? NmapVersion,
    string CommandLine,
    string? Summary,
    string ErrorOutput)
{
    public bool Succeeded => ExitCode == 0 && Scanner is not null;
}
