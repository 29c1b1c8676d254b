/*
 * Renders a BurstResult as a fixed-width text table: a title naming the target, a duration and
 * size line, a header and rule, then one row per hop with average RTT, sent and received counts,
 * node and link loss, and address, in result order, with numbers in the current culture.
 */
using System.Globalization;
using System.Text;

namespace TelvoMex.Core.LossDifferentiation;

public static class BurstResultTextFormatter
{
    private const int LossColumnWidth = 7;

    public static string ToPlainText(BurstResult result, string target)
    {
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();
        sb.AppendLine($"Burst Probe Results — {target}");
        sb.AppendLine($"Duration: {result.Duration.TotalSeconds:F1}s, Size: {result.Size} ({(int)result.Size} probes)\n");
        sb.AppendLine($"{"Hop",-4} {"RTT",8} {"Sent",6} {"Recv",6} {"Node%",LossColumnWidth} {"Link%",LossColumnWidth} {"Address"}");
        // The rule is 46 characters plus both loss columns, so 60 at a loss width of 7.
        sb.AppendLine(new string('─', 46 + LossColumnWidth * 2));

        foreach (var hop in result.Hops)
        {
            // A hop with no RTT sample prints an asterisk instead of a time.
            var rtt = hop.AvgRttMs.HasValue ? $"{hop.AvgRttMs.Value.ToString("F1", CultureInfo.CurrentCulture)}ms" : "    *";
            var nodeLoss = FormatLoss(hop.NodeLossPercent);
            var linkLoss = FormatLoss(hop.LinkLossPercent);
            sb.AppendLine($"{hop.Ttl,-4} {rtt,8} {hop.Sent,6} {hop.Received,6} {nodeLoss} {linkLoss} {hop.IpAddress ?? "*"}");
        }
        return sb.ToString();
    }

    /* An absent loss component prints the shared "unknown" marker, padded to
     * the loss column's width. */
    private static string FormatLoss(double? value) => value.HasValue
        ? string.Format(CultureInfo.CurrentCulture, "{0,6:F1}%", value.Value)
        : HopLossAttribution.UnknownDisplay.PadLeft(LossColumnWidth);
}
