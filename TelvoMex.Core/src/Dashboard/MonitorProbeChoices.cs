using System.Globalization;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// The monitor-mode probe choices offered to an operator, and the parse of what they typed.
/// </summary>
/// <remarks>
/// These are pure — no console, no settings file, no I/O — so the Settings port field and the
/// probe-mode prompt share one spelling and one legality rule.
/// </remarks>
public static class MonitorProbeChoices
{
    /// <summary>Where the monitor-mode TCP ports are set — the settings key, spelled in words.</summary>
    public const string SettingPath = "Settings > Probe > Monitor-Mode Dashboard > Custom TCP ports";

    /// <summary>
    /// The prompt's choices: every offered probe mode, then the operator's custom TCP ports that
    /// are not already offered, in the order given.
    /// </summary>
    public static IReadOnlyList<string> Build(string? customTcpPortsSetting)
    {
        // Offered comes first so the stock modes keep their order. A custom 443 is not added
        // twice.
        var choices = MonitorProbeMode.Offered.Select(static m => m.Canonical).ToList();

        foreach (var port in ParseCustomTcpPorts(customTcpPortsSetting).Ports)
        {
            // This cannot throw, because ParseCustomTcpPorts keeps only ports in
            // MinTcpPort..MaxTcpPort.
            var tcp = MonitorProbeMode.Tcp(port).Canonical;
            if (!choices.Contains(tcp, StringComparer.Ordinal))
            {
                choices.Add(tcp);
            }
        }

        return choices;
    }

    /// <summary>
    /// Read the comma-separated list the operator typed into the settings file, keeping what
    /// was meant and naming what was not.
    /// </summary>
    /// <remarks>
    /// Tokens may be bare port numbers or carry a <c>TCP:</c> prefix. Tokens that are not a port
    /// between <see cref="MonitorProbeMode.MinTcpPort"/> and <see cref="MonitorProbeMode.MaxTcpPort"/>
    /// are returned as refused rather than dropped.
    /// </remarks>
    public static CustomTcpPorts ParseCustomTcpPorts(string? text)
    {
        var ports = new List<int>();
        var refused = new List<string>();

        // Commas, semicolons and whitespace all separate tokens. Null or empty text gives no ports
        // and no refusals.
        var tokens = (text ?? string.Empty).Split(
            [',', ';', ' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var token in tokens)
        {
            // The prefix match ignores case. Spaces also split tokens, so "tcp: 22" becomes "tcp:"
            // (refused, empty numeral) and "22" (kept).
            var numeral = token.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase)
                ? token[4..].Trim()
                : token;

            // NumberStyles.None rejects signs, decimals and separators, so "+80" and "-1" are
            // refused. "0" and "70000" fail the range check.
            if (int.TryParse(numeral, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                && port is >= MonitorProbeMode.MinTcpPort and <= MonitorProbeMode.MaxTcpPort)
            {
                // A repeated port is dropped silently rather than refused, and its first position
                // is kept.
                if (!ports.Contains(port))
                {
                    ports.Add(port);
                }
            }
            else
            {
                // The whole token, prefix included, is kept so the refusal shows what was typed.
                refused.Add(token);
            }
        }

        return new CustomTcpPorts(ports, refused);
    }

    /// <summary>The list as the operator typed it, for the Settings field.</summary>
    public static string Format(IEnumerable<int> ports) =>
        string.Join(", ", ports.Select(static p => p.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>What the settings file said as custom TCP ports, separated into what was meant and what could not be.</summary>
/// <param name="Ports">The ports that were meant, distinct, in the order given.</param>
/// <param name="Refused">The tokens that were <i>typed</i> as ports and could not be honoured, in order.</param>
public sealed record CustomTcpPorts(
    IReadOnlyList<int> Ports,
    IReadOnlyList<string> Refused)
{
    /// <summary>
    /// One plain sentence naming what was not honoured, or <c>null</c> when nothing was typed as
    /// a port that could not be.
    /// </summary>
    public string? Refusal => Refused.Count == 0
        ? null
        : $"Not a TCP port: {string.Join(", ", Refused.Select(static r => $"'{r}'"))}. "
          + $"Use numbers between {MonitorProbeMode.MinTcpPort} and {MonitorProbeMode.MaxTcpPort}, separated by commas.";
}
