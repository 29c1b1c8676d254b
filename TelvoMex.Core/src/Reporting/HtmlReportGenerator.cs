using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Reporting;

/// <summary>
/// Renders trace and fleet reports as self-contained HTML documents (inline style, no external
/// resources), every value HTML-encoded.
/// </summary>
public sealed class HtmlReportGenerator
{
    private const string Style =
        "body{font-family:Segoe UI,Helvetica,Arial,sans-serif;margin:24px;color:#222}" +
        "h1{font-size:20px}table{border-collapse:collapse;margin:12px 0}" +
        "th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}th{background:#f0f0f0}" +
        "td.num{text-align:right}.meta td{border:none;padding:2px 12px 2px 0}";

    private readonly ILogger<HtmlReportGenerator> _logger;

    public HtmlReportGenerator(ILogger<HtmlReportGenerator> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>The single-target report: summary lines and the hop table.</summary>
    public string GenerateTraceReport(TraceReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var html = new StringBuilder();
        Open(html, $"TelvoMex Trace Report — {data.Target}");

        html.Append("<table class=\"meta\">");
        Meta(html, "Target", data.Target);
        Meta(html, "Resolved IP", data.ResolvedIp ?? "—");
        Meta(html, "Duration", data.Duration);
        Meta(html, "Health score", Format(data.HealthScore, "0") + "/100");
        Meta(html, "Generated", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        html.Append("</table>");

        html.Append("<table><tr><th>TTL</th><th>IP address</th><th>Host name</th><th>ASN</th>")
            .Append("<th>Avg RTT (ms)</th><th>Δ latency (ms)</th><th>Jitter (ms)</th>")
            .Append("<th>Node loss (%)</th><th>Link loss (%)</th><th>Window loss (%)</th></tr>");
        foreach (var hop in data.Hops)
        {
            html.Append("<tr><td class=\"num\">").Append(hop.Ttl.ToString(CultureInfo.InvariantCulture)).Append("</td>");
            Cell(html, hop.IpAddress ?? "*");
            Cell(html, hop.HostName ?? "");
            Cell(html, hop.AsnDisplay ?? "");
            Num(html, hop.AvgRttMs, "0.0");
            Num(html, hop.DeltaLatencyMs, "0.0");
            Num(html, hop.JitterMs, "0.0");
            Num(html, hop.NodeLossPercent, "0.#");
            Num(html, hop.LinkLossPercent, "0.#");
            Num(html, hop.WindowLossPercent, "0.#");
            html.Append("</tr>");
        }
        html.Append("</table>");

        Close(html);
        _logger.LogDebug("Trace report for {Target}: {Hops} hops, {Length} chars", data.Target, data.Hops.Count, html.Length);
        return html.ToString();
    }

    /// <summary>The fleet report: the preset, the status counts and one row per endpoint.</summary>
    public string GenerateFleetReport(FleetReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var html = new StringBuilder();
        Open(html, $"TelvoMex Fleet Report — {data.PresetName}");

        html.Append("<table class=\"meta\">");
        Meta(html, "Preset", data.PresetName);
        Meta(html, "Targets", data.TotalTargets.ToString(CultureInfo.InvariantCulture));
        Meta(html, "Healthy", data.HealthyCount.ToString(CultureInfo.InvariantCulture));
        Meta(html, "Warning", data.WarningCount.ToString(CultureInfo.InvariantCulture));
        Meta(html, "Critical", data.CriticalCount.ToString(CultureInfo.InvariantCulture));
        Meta(html, "Down", data.DownCount.ToString(CultureInfo.InvariantCulture));
        Meta(html, "Generated", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        html.Append("</table>");

        html.Append("<table><tr><th>Status</th><th>Target</th><th>Label</th><th>Mode</th>")
            .Append("<th>RTT (ms)</th><th>Loss (%)</th><th>Worst hop</th></tr>");
        foreach (var endpoint in data.Endpoints.OrderByDescending(e => e.Severity))
        {
            html.Append("<tr>");
            Cell(html, endpoint.StatusIcon);
            Cell(html, endpoint.Target);
            Cell(html, endpoint.Label);
            Cell(html, endpoint.Mode);
            Num(html, endpoint.RttMs, "0.0");
            Num(html, endpoint.LossPercent, "0.#");
            Cell(html, endpoint.WorstHop);
            html.Append("</tr>");
        }
        html.Append("</table>");

        Close(html);
        _logger.LogDebug("Fleet report for {Preset}: {Endpoints} endpoints", data.PresetName, data.Endpoints.Count);
        return html.ToString();
    }

    private static void Open(StringBuilder html, string title)
    {
        var encoded = WebUtility.HtmlEncode(title);
        html.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>")
            .Append(encoded).Append("</title><style>").Append(Style).Append("</style></head><body><h1>")
            .Append(encoded).Append("</h1>");
    }

    private static void Close(StringBuilder html) => html.Append("</body></html>");

    private static void Meta(StringBuilder html, string name, string value) =>
        html.Append("<tr><td>").Append(WebUtility.HtmlEncode(name)).Append("</td><td>")
            .Append(WebUtility.HtmlEncode(value)).Append("</td></tr>");

    private static void Cell(StringBuilder html, string value) =>
        html.Append("<td>").Append(WebUtility.HtmlEncode(value)).Append("</td>");

    private static void Num(StringBuilder html, double? value, string format) =>
        html.Append("<td class=\"num\">").Append(value is { } v ? Format(v, format) : "—").Append("</td>");

    private static string Format(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
}
