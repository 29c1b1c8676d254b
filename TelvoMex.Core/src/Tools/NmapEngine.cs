using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Runs the Nmap the <see cref="IExternalToolDetector"/> found against one target and reads its
/// XML report (<c>-oX -</c>) into <see cref="NmapScanResult"/>.
/// </summary>
/// <remarks>
/// <para>
/// A host name is resolved through <see cref="IDnsResolver"/> first and Nmap is given the address,
/// so name resolution follows the airgap policy like every other lookup; while in-app DNS is off,
/// Nmap is also run with <c>-n</c> so it sends no reverse lookups of its own.
/// </para>
/// <para>
/// The operator's arguments are passed as separate tokens (never through a shell); output options
/// (<c>-o…</c>) are refused because the engine owns the report on standard output.
/// </para>
/// </remarks>
public sealed class NmapEngine
{
    private readonly ILogger<NmapEngine> _logger;
    private readonly IExternalToolDetector _detector;
    private readonly IDnsResolver _dns;
    private readonly IAirgapPolicy _airgap;

    public NmapEngine(ILogger<NmapEngine> logger, IExternalToolDetector detector, IDnsResolver dns, IAirgapPolicy airgap)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
        _airgap = airgap ?? throw new ArgumentNullException(nameof(airgap));
    }

    /// <summary>
    /// Scans <paramref name="target"/> (an address, a CIDR block or a host name) with
    /// <paramref name="arguments"/> (e.g. <c>-sn -n</c>, <c>-p 22,80</c>). Each line Nmap writes to
    /// standard error is passed to <paramref name="progress"/>. Cancelling kills Nmap.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nmap is not available, or the name does not resolve.</exception>
    /// <exception cref="ArgumentException">The target or the arguments are not acceptable.</exception>
    public async Task<NmapScanResult> ScanAsync(string target, string? arguments, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        target = target.Trim();
        if (target.StartsWith('-') || target.Any(char.IsWhiteSpace))
            throw new ArgumentException($"'{target}' is not a scan target (one address, block or name).", nameof(target));

        var executable = _detector.Describe(ExternalTool.Nmap) switch
        {
            ToolAvailability.Present present => present,
            ToolAvailability.Unavailable missing => throw new InvalidOperationException(missing.Report("the Nmap scan").Headline),
            _ => throw new InvalidOperationException("Nmap availability is unknown."),
        };

        var tokens = Tokenize(arguments ?? string.Empty);
        if (tokens.FirstOrDefault(t => t.StartsWith("-o", StringComparison.Ordinal)) is { } output)
            throw new ArgumentException($"'{output}': output options are not accepted; the scan report is read from Nmap's output.", nameof(arguments));

        if (!_airgap.AllowInAppDns && !tokens.Contains("-n"))
            tokens.Add("-n");

        var scanTarget = await ResolveTargetAsync(target, ct).ConfigureAwait(false);
        if (scanTarget.AddressFamily == AddressFamily.InterNetworkV6 && !tokens.Contains("-6"))
            tokens.Add("-6");

        var startInfo = new ProcessStartInfo
        {
            FileName = executable.ExecutablePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var token in tokens)
            startInfo.ArgumentList.Add(token);
        startInfo.ArgumentList.Add("-oX");
        startInfo.ArgumentList.Add("-");
        startInfo.ArgumentList.Add(scanTarget.Text);
        var commandLine = string.Join(' ', startInfo.ArgumentList);

        _logger.LogInformation("Nmap scan: {Path} {Arguments}", executable.ExecutablePath, commandLine);
        progress?.Report($"nmap {commandLine}");

        using var process = OwnedChildProcess.Start(startInfo, ct);
        var errors = new StringBuilder();
        var errorTask = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                errors.AppendLine(line);
                progress?.Report(line);
            }
        }, ct);
        var xml = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await errorTask.ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);

        var result = ParseReport(xml, process.ExitCode, commandLine, errors.ToString(), executable.Version);
        _logger.LogInformation("Nmap scan of {Target} finished: exit {ExitCode}, {Hosts} host(s)",
            target, result.ExitCode, result.Hosts.Count);
        return result;
    }

    /// <summary>An address or block as it stands; a name through the resolver (which honours the airgap).</summary>
    private async Task<(string Text, AddressFamily AddressFamily)> ResolveTargetAsync(string target, CancellationToken ct)
    {
        var addressPart = target.Split('/')[0];
        if (IPAddress.TryParse(addressPart, out var literal))
            return (target, literal.AddressFamily);

        var entry = await _dns.ResolveAddressesAsync(target, AddressFamily.Unspecified, ct).ConfigureAwait(false);
        if (!entry.HasAddresses)
            throw new InvalidOperationException(entry.DescribeFailure() ?? $"No address for {target}.");

        // IPv4 first when the name has both, as the rest of the application does.
        var address = entry.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? entry.Addresses[0];
        _logger.LogDebug("Nmap target {Target} resolved to {Address}", target, address);
        return (address.ToString(), address.AddressFamily);
    }

    /// <summary>Reads Nmap's XML report; an empty or cut-off report leaves the host list empty.</summary>
    internal static NmapScanResult ParseReport(string xml, int exitCode, string commandLine, string errorOutput, string? detectedVersion)
    {
        XElement? run = null;
        if (!string.IsNullOrWhiteSpace(xml))
        {
            try
            {
                using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
                run = XDocument.Load(reader).Root;
            }
            catch (XmlException)
            {
                // A report cut short (Nmap killed or failed mid-run) has no usable structure.
            }
        }

        var hosts = run?.Elements("host").Select(ReadHost).ToList() ?? [];
        return new NmapScanResult(
            exitCode,
            hosts,
            (string?)run?.Attribute("scanner"),
            (string?)run?.Attribute("version") ?? detectedVersion,
            commandLine,
            (string?)run?.Element("runstats")?.Element("finished")?.Attribute("summary"),
            errorOutput);
    }

    private static NmapHost ReadHost(XElement host)
    {
        var addresses = host.Elements("address").ToList();
        var ip = addresses.FirstOrDefault(a => (string?)a.Attribute("addrtype") is "ipv4" or "ipv6");
        var mac = addresses.FirstOrDefault(a => (string?)a.Attribute("addrtype") == "mac");
        var names = host.Element("hostnames")?.Elements("hostname")
            .Select(h => (string?)h.Attribute("name"))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
        var ports = host.Element("ports")?.Elements("port")
            .Select(p => new NmapPort(
                (string?)p.Attribute("protocol") ?? "tcp",
                (int?)p.Attribute("portid") ?? 0,
                (string?)p.Element("state")?.Attribute("state") ?? "unknown",
                (string?)p.Element("service")?.Attribute("name")))
            .ToList() ?? [];

        return new NmapHost(
            (string?)ip?.Attribute("addr") ?? string.Empty,
            (string?)host.Element("status")?.Attribute("state") ?? "unknown",
            names,
            (string?)mac?.Attribute("addr"),
            ports);
    }

    /// <summary>Splits an argument line on white space; double quotes keep a token together.</summary>
    private static List<string> Tokenize(string arguments)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var any = false;
        foreach (var c in arguments)
        {
            if (c == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any)
                    tokens.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else
            {
                current.Append(c);
                any = true;
            }
        }

        if (quoted)
            throw new ArgumentException("Unbalanced quote in the Nmap arguments.", nameof(arguments));
        if (any)
            tokens.Add(current.ToString());
        return tokens;
    }
}
