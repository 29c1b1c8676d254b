using System.Globalization;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Controls;

/// <summary>
/// Renders a trace's hop path to a PNG (the topology export): the same layout and colours as
/// <see cref="TopologyCanvasControl"/>, on a dark background, with a title and the source and
/// target named. Works without a UI (SkiaSharp only).
/// </summary>
public static class TopologyPngRenderer
{
    /// <summary>What the export includes and how big it is.</summary>
    /// <param name="ShowSparklines">Draw each hop's RTT history line.</param>
    /// <param name="ShowDeltaLatency">Label each link with the latency it adds.</param>
    /// <param name="ShowLoss">Print each hop's window loss.</param>
    /// <param name="ShowHostNames">Print reverse-DNS names under addresses.</param>
    /// <param name="Scale">Pixel density; 2 gives a sharp image on high-DPI screens.</param>
    /// <param name="Width">Width in layout units; 0 sizes to the hop count.</param>
    /// <param name="Height">Height in layout units; 0 uses the default.</param>
    /// <param name="Footer">A line printed at the bottom, or null for the time of export.</param>
    public sealed record Options(
        bool ShowSparklines,
        bool ShowDeltaLatency,
        bool ShowLoss,
        bool ShowHostNames,
        float Scale,
        int Width,
        int Height,
        string? Footer);

    private static readonly SKColor Background = new(24, 24, 24);

    public static byte[] Render(
        string target,
        string sourceHost,
        string sourceIp,
        IReadOnlyList<HopRowViewModel> hops,
        string title,
        Options options,
        ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(hops);
        ArgumentNullException.ThrowIfNull(options);

        var nodes = TopologyNode.FromHops(hops);
        var scale = options.Scale > 0 ? options.Scale : 1f;
        var width = options.Width > 0 ? options.Width : Math.Max(640, 150 * (nodes.Count + 1));
        var height = options.Height > 0 ? options.Height : 300;
        var pixelWidth = (int)Math.Ceiling(width * scale);
        var pixelHeight = (int)Math.Ceiling(height * scale);

        using var surface = SKSurface.Create(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException($"could not create a {pixelWidth}x{pixelHeight} drawing surface");
        var canvas = surface.Canvas;
        canvas.Scale(scale);
        canvas.Clear(Background);

        var typeface = SKTypeface.Default;
        using var titleFont = new SKFont(typeface, 18);
        using var font = new SKFont(typeface, 12);
        using var small = new SKFont(typeface, 10);
        using var text = new SKPaint { Color = new SKColor(224, 224, 224), IsAntialias = true };
        using var dim = new SKPaint { Color = new SKColor(158, 158, 158), IsAntialias = true };
        using var link = new SKPaint { Color = new SKColor(79, 195, 247), StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var silentLink = new SKPaint
        {
            Color = new SKColor(117, 117, 117), StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash([8, 6], 0),
        };
        using var spark = new SKPaint { Color = new SKColor(255, 193, 7), StrokeWidth = 1.5f, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };

        canvas.DrawText(title, 16, 30, SKTextAlign.Left, titleFont, text);
        var source = string.IsNullOrWhiteSpace(sourceIp) ? sourceHost : $"{sourceHost} ({sourceIp})";
        canvas.DrawText($"{source}  →  {target}   ·   {nodes.Count} hop(s)", 16, 50, SKTextAlign.Left, font, dim);

        const float radius = 12;
        var y = height * 0.45f;
        var xs = TopologyNode.LayoutX(nodes.Count, width, 60);

        for (var i = 0; i < nodes.Count; i++)
        {
            canvas.DrawLine((float)xs[i], y, (float)xs[i + 1], y, nodes[i].IsSilent ? silentLink : link);
            if (options.ShowDeltaLatency && nodes[i].DeltaLatencyMs is { } delta && !nodes[i].IsSilent)
                canvas.DrawText((delta >= 0 ? "+" : "") + delta.ToString("0.0", CultureInfo.InvariantCulture) + " ms",
                    (float)(xs[i] + xs[i + 1]) / 2, y - 18, SKTextAlign.Center, small, dim);
        }

        fill.Color = new SKColor(21, 101, 192);
        canvas.DrawCircle((float)xs[0], y, radius, fill);
        canvas.DrawText("Source", (float)xs[0], y + 30, SKTextAlign.Center, font, text);

        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            var x = (float)xs[i + 1];
            fill.Color = ColorFor(node.Health);
            canvas.DrawCircle(x, y, radius, fill);
            canvas.DrawText(node.Ttl.ToString(CultureInfo.InvariantCulture), x, y + 4, SKTextAlign.Center, small, dim);

            var line = y + 30;
            canvas.DrawText(node.IsSilent ? "*" : node.Address, x, line, SKTextAlign.Center, font, text);
            if (options.ShowHostNames && !string.IsNullOrWhiteSpace(node.HostName) && node.HostName != node.Address)
            {
                line += 14;
                canvas.DrawText(node.HostName, x, line, SKTextAlign.Center, small, dim);
            }
            line += 14;
            var rtt = node.LastRttMs is { } ms ? ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms" : "—";
            canvas.DrawText(rtt, x, line, SKTextAlign.Center, small, dim);
            if (options.ShowLoss && !node.IsSilent)
            {
                line += 14;
                canvas.DrawText(node.LossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "% loss", x, line, SKTextAlign.Center, small, dim);
            }
            if (options.ShowSparklines) DrawSparkline(canvas, node.Sparkline, new SKRect(x - 30, line + 8, x + 30, line + 30), spark);
        }

        var footer = options.Footer ?? "Exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        canvas.DrawText(footer, 16, height - 12, SKTextAlign.Left, small, dim);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = data.ToArray();
        logger?.LogDebug("Topology PNG rendered: {Hops} hops, {Width}x{Height} px, {Bytes} bytes",
            nodes.Count, pixelWidth, pixelHeight, bytes.Length);
        return bytes;
    }

    private static SKColor ColorFor(TopologyHealth health) => health switch
    {
        TopologyHealth.Good => new SKColor(76, 175, 80),
        TopologyHealth.Degraded => new SKColor(255, 193, 7),
        TopologyHealth.Bad => new SKColor(229, 57, 53),
        _ => new SKColor(117, 117, 117),
    };

    private static void DrawSparkline(SKCanvas canvas, IReadOnlyList<double?> values, SKRect area, SKPaint paint)
    {
        var points = values.Select((v, i) => (v, i)).Where(p => p.v is not null).ToArray();
        if (points.Length < 2) return;
        var max = points.Max(p => p.v!.Value);
        var min = points.Min(p => p.v!.Value);
        var span = Math.Max(max - min, 0.001);
        var step = area.Width / Math.Max(1, values.Count - 1);
        using var path = new SKPath();
        for (var k = 0; k < points.Length; k++)
        {
            var px = area.Left + points[k].i * step;
            var py = area.Bottom - (float)((points[k].v!.Value - min) / span) * area.Height;
            if (k == 0) path.MoveTo(px, py);
            else path.LineTo(px, py);
        }
        canvas.DrawPath(path, paint);
    }
}
