using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TelvoMex.UI.Diagnostics;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Controls;

/// <summary>
/// Draws the active trace's hop path: the source, then one node per hop left to right, joined
/// by links. Nodes are coloured by loss; each shows its address and last RTT, optionally the
/// latency added on the link before it (<see cref="ShowDeltaLatency"/>) and a small RTT history
/// line (<see cref="ShowSparklines"/>). With <see cref="ShowSwimLanes"/>, each discovered path
/// (<see cref="Paths"/>) is drawn as its own lane under the hop row; inactive paths only when
/// <see cref="ShowInactivePaths"/> is set. Redraws when the hop list, the paths or any hop changes.
/// </summary>
public sealed class TopologyCanvasControl : Control
{
    /// <summary>
    /// When set, each new layout (hop count or size change) is appended as one line to this
    /// file, for diagnosing drawing problems from a user's log folder.
    /// </summary>
    public static string? LayoutLogPath { get; set; }

    public static readonly StyledProperty<IEnumerable?> HopsProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, IEnumerable?>(nameof(Hops));

    public static readonly StyledProperty<string?> TargetProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, string?>(nameof(Target));

    public static readonly StyledProperty<bool> ShowDeltaLatencyProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, bool>(nameof(ShowDeltaLatency), true);

    public static readonly StyledProperty<bool> ShowSparklinesProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, bool>(nameof(ShowSparklines), true);

    public static readonly StyledProperty<IEnumerable?> PathsProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, IEnumerable?>(nameof(Paths));

    public static readonly StyledProperty<bool> ShowSwimLanesProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, bool>(nameof(ShowSwimLanes), true);

    public static readonly StyledProperty<bool> ShowInactivePathsProperty =
        AvaloniaProperty.Register<TopologyCanvasControl, bool>(nameof(ShowInactivePaths), true);

    static TopologyCanvasControl()
    {
        AffectsRender<TopologyCanvasControl>(TargetProperty, ShowDeltaLatencyProperty, ShowSparklinesProperty,
            ShowSwimLanesProperty, ShowInactivePathsProperty);
    }

    private static ILogger Log => UiLog.CreateLogger("TelvoMex.UI.Controls.TopologyCanvas");

    private readonly HashSet<INotifyPropertyChanged> _watchedHops = [];
    private INotifyCollectionChanged? _watchedCollection;
    private (int Count, int Width, int Height) _lastLayout = (-1, -1, -1);
    private bool _redrawQueued;

    /// <summary>The hop rows (<see cref="HopRowViewModel"/>) of the trace to draw.</summary>
    public IEnumerable? Hops
    {
        get => GetValue(HopsProperty);
        set => SetValue(HopsProperty, value);
    }

    /// <summary>The trace target, drawn as the caption.</summary>
    public string? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>The trace's discovered paths (<see cref="TracePathRow"/>), drawn as swim lanes.</summary>
    public IEnumerable? Paths
    {
        get => GetValue(PathsProperty);
        set => SetValue(PathsProperty, value);
    }

    public bool ShowSwimLanes
    {
        get => GetValue(ShowSwimLanesProperty);
        set => SetValue(ShowSwimLanesProperty, value);
    }

    public bool ShowInactivePaths
    {
        get => GetValue(ShowInactivePathsProperty);
        set => SetValue(ShowInactivePathsProperty, value);
    }

    public bool ShowDeltaLatency
    {
        get => GetValue(ShowDeltaLatencyProperty);
        set => SetValue(ShowDeltaLatencyProperty, value);
    }

    public bool ShowSparklines
    {
        get => GetValue(ShowSparklinesProperty);
        set => SetValue(ShowSparklinesProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == HopsProperty) Rewatch();
        else if (change.Property == PathsProperty)
        {
            if (change.OldValue is INotifyCollectionChanged oldPaths) oldPaths.CollectionChanged -= OnPathsCollectionChanged;
            if (change.NewValue is INotifyCollectionChanged newPaths) newPaths.CollectionChanged += OnPathsCollectionChanged;
            QueueRedraw();
        }
    }

    private void Rewatch()
    {
        if (_watchedCollection is not null) _watchedCollection.CollectionChanged -= OnHopsCollectionChanged;
        foreach (var hop in _watchedHops) hop.PropertyChanged -= OnHopPropertyChanged;
        _watchedHops.Clear();

        _watchedCollection = Hops as INotifyCollectionChanged;
        if (_watchedCollection is not null) _watchedCollection.CollectionChanged += OnHopsCollectionChanged;
        if (Hops is not null)
        {
            foreach (var hop in Hops.OfType<INotifyPropertyChanged>().ToArray())
                if (_watchedHops.Add(hop)) hop.PropertyChanged += OnHopPropertyChanged;
        }
        QueueRedraw();
    }

    private void OnHopsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(Rewatch);

    private void OnPathsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueRedraw();

    private void OnHopPropertyChanged(object? sender, PropertyChangedEventArgs e) => QueueRedraw();

    /// <summary>Coalesces bursts of hop updates into one redraw per dispatcher pass.</summary>
    private void QueueRedraw()
    {
        if (_redrawQueued) return;
        _redrawQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _redrawQueued = false;
            InvalidateVisual();
        }, DispatcherPriority.Background);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_watchedCollection is not null) _watchedCollection.CollectionChanged -= OnHopsCollectionChanged;
        foreach (var hop in _watchedHops) hop.PropertyChanged -= OnHopPropertyChanged;
        _watchedHops.Clear();
        _watchedCollection = null;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Rewatch();
    }

    private static readonly Typeface Face = new(FontFamily.Default);
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E));
    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18));
    private static readonly IPen LinkPen = new Pen(new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)), 2);
    private static readonly IPen SilentLinkPen = new Pen(new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)), 2, new DashStyle([3, 3], 0));
    private static readonly IPen SparkPen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)), 1.2);

    internal static IBrush BrushFor(TopologyHealth health) => health switch
    {
        TopologyHealth.Good => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
        TopologyHealth.Degraded => new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
        TopologyHealth.Bad => new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
        _ => new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)),
    };

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(BackgroundBrush, bounds);

        var nodes = TopologyNode.FromHops(Hops?.OfType<HopRowViewModel>());
        LogLayout(nodes.Count, bounds.Size);

        var caption = string.IsNullOrWhiteSpace(Target) ? "No trace" : "Path to " + Target;
        DrawText(context, caption, new Point(8, 6), 13, TextBrush, center: false);
        if (nodes.Count == 0)
        {
            DrawText(context, "Start a trace to see its hop path here.", new Point(bounds.Width / 2, bounds.Height / 2), 12, DimBrush, center: true);
            return;
        }

        const double radius = 9;
        var lanes = ShowSwimLanes
            ? (Paths?.OfType<TracePathRow>() ?? []).Where(p => p.IsActive || ShowInactivePaths).ToArray()
            : [];
        var y = lanes.Length > 0 ? 56 : Math.Max(60, bounds.Height * 0.42);
        var xs = TopologyNode.LayoutX(nodes.Count, bounds.Width, 48);
        DrawLanes(context, lanes, xs, y + (ShowSparklines ? 80 : 56));

        // Links first so nodes cover their ends.
        for (var i = 0; i < nodes.Count; i++)
        {
            var pen = nodes[i].IsSilent ? SilentLinkPen : LinkPen;
            context.DrawLine(pen, new Point(xs[i], y), new Point(xs[i + 1], y));
            if (ShowDeltaLatency && nodes[i].DeltaLatencyMs is { } delta && !nodes[i].IsSilent)
                DrawText(context, (delta >= 0 ? "+" : "") + delta.ToString("0.0", CultureInfo.InvariantCulture) + " ms",
                    new Point((xs[i] + xs[i + 1]) / 2, y - 22), 10, DimBrush, center: true);
        }

        context.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0)), null, new Point(xs[0], y), radius, radius);
        DrawText(context, "Source", new Point(xs[0], y + 14), 10, TextBrush, center: true);

        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            var x = xs[i + 1];
            context.DrawEllipse(BrushFor(node.Health), null, new Point(x, y), radius, radius);
            DrawText(context, node.Ttl.ToString(CultureInfo.InvariantCulture), new Point(x, y - 7), 9, Brushes.Black, center: true);
            DrawText(context, node.IsSilent ? "*" : node.Address, new Point(x, y + 14), 10, TextBrush, center: true);
            var rtt = node.LastRttMs is { } ms ? ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms" : "—";
            DrawText(context, rtt, new Point(x, y + 28), 10, DimBrush, center: true);

            if (ShowSparklines) DrawSparkline(context, node.Sparkline, new Rect(x - 24, y + 46, 48, 18));
        }
    }

    /// <summary>
    /// One lane per path: its hops as dots in route order on the same columns as the hop row,
    /// so a lane that leaves the main row shows where the path diverges.
    /// </summary>
    private static void DrawLanes(DrawingContext context, IReadOnlyList<TracePathRow> lanes, double[] xs, double top)
    {
        const double laneHeight = 24;
        for (var i = 0; i < lanes.Count; i++)
        {
            var lane = lanes[i];
            var y = top + i * laneHeight;
            var brush = lane.IsActive ? LinkPen.Brush! : DimBrush;
            var pen = lane.IsActive ? LinkPen : SilentLinkPen;
            DrawText(context, "#" + lane.PathId.ToString(CultureInfo.InvariantCulture), new Point(4, y - 7), 10, brush, center: false);
            var hops = lane.Route.Split(" → ", StringSplitOptions.None);
            var count = Math.Min(hops.Length, xs.Length - 1);
            for (var k = 0; k < count; k++)
            {
                context.DrawLine(pen, new Point(xs[k], y), new Point(xs[k + 1], y));
                var silent = hops[k].Trim() == "*";
                context.DrawEllipse(silent ? null : brush, silent ? pen : null, new Point(xs[k + 1], y), 4, 4);
            }
        }
    }

    private static void DrawSparkline(DrawingContext context, IReadOnlyList<double?> values, Rect area)
    {
        var points = values.Select((v, i) => (v, i)).Where(p => p.v is not null).ToArray();
        if (points.Length < 2) return;
        var max = points.Max(p => p.v!.Value);
        var min = points.Min(p => p.v!.Value);
        var span = Math.Max(max - min, 0.001);
        var step = area.Width / Math.Max(1, values.Count - 1);
        Point At((double? v, int i) p) => new(area.X + p.i * step, area.Bottom - (p.v!.Value - min) / span * area.Height);
        for (var k = 1; k < points.Length; k++)
            context.DrawLine(SparkPen, At(points[k - 1]), At(points[k]));
    }

    private static void DrawText(DrawingContext context, string text, Point at, double size, IBrush brush, bool center)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, size, brush);
        var origin = center ? new Point(at.X - formatted.Width / 2, at.Y) : at;
        context.DrawText(formatted, origin);
    }

    private void LogLayout(int count, Size size)
    {
        var layout = (count, (int)size.Width, (int)size.Height);
        if (layout == _lastLayout) return;
        _lastLayout = layout;
        var path = LayoutLogPath;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            File.AppendAllText(path,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} layout hops={count} size={layout.Item2}x{layout.Item3} target={Target}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.LogDebug(ex, "Could not append to canvas layout log {Path}", path);
        }
    }
}
