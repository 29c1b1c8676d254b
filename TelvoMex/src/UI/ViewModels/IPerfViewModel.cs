using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The iPerf3 page. In client mode <see cref="StartTestCommand"/> runs one
/// <see cref="IPerfClient"/> test against <see cref="TargetHost"/>:<see cref="Port"/>; in server
/// mode it runs an <see cref="IPerfServer"/> on <see cref="Port"/> that serves clients until the
/// command is cancelled (<c>StartTestCommand.Cancel()</c> is the page's Stop). Each interval
/// either side reports lands in <see cref="Intervals"/>.
/// </summary>
/// <remarks>
/// The input properties keep exactly what they are given (a port as typed, a zero duration);
/// the run clamps duration, streams and buffer with <see cref="IPerfParameterClamper"/> and
/// refuses a port that is not 1..65535 with a message.
/// </remarks>
public sealed partial class IPerfViewModel : ObservableObject
{
    /// <summary>Most interval rows kept; older rows are dropped first.</summary>
    private const int MaxIntervalRows = 2000;

    /// <summary>Slack allowed past the test duration before a client run is abandoned as wedged.</summary>
    private static readonly TimeSpan RunDeadlineSlack = TimeSpan.FromSeconds(30);

    private readonly ILogger<IPerfViewModel> _logger;
    private readonly ITcpRetransmitReader _retransmitReader;
    private readonly IDnsResolver _dns;
    private readonly UiContext _ui = new();

    public IPerfViewModel(ILogger<IPerfViewModel> logger, ITcpRetransmitReader retransmitReader, IDnsResolver dns)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retransmitReader = retransmitReader ?? throw new ArgumentNullException(nameof(retransmitReader));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
    }

    /// <summary>The protocol choices, as <see cref="SelectedProtocol"/> names them.</summary>
    public IReadOnlyList<string> ProtocolOptions { get; } = ["TCP", "UDP"];

    /// <summary>The direction choices, as <see cref="SelectedDirection"/> names them (seen from the client).</summary>
    public IReadOnlyList<string> DirectionOptions { get; } = ["Upload", "Download", "Bidirectional"];

    /// <summary>The server to test against (client mode).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
    private string _targetHost = "";

    /// <summary>The port as typed: the server's port in client mode, the listening port in server mode.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
    private string _port = "5201";

    /// <summary>Test length in seconds (client mode).</summary>
    [ObservableProperty] private int _durationSeconds = 10;

    /// <summary>Parallel streams (iperf3's <c>-P</c>).</summary>
    [ObservableProperty] private int _streams = 1;

    /// <summary>"TCP" or "UDP".</summary>
    [ObservableProperty] private string _selectedProtocol = "TCP";

    /// <summary>"Upload", "Download" (iperf3's <c>-R</c>) or "Bidirectional" (<c>--bidir</c>).</summary>
    [ObservableProperty] private string _selectedDirection = "Upload";

    /// <summary>UDP target rate in Mbit/s as typed; empty leaves iperf3's default rate.</summary>
    [ObservableProperty] private string _bandwidthMbpsText = "";

    /// <summary>Run as the client that connects to <see cref="TargetHost"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
    private bool _isClientMode = true;

    /// <summary>Run as a server that waits for iperf3 clients on <see cref="Port"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
    private bool _isServerMode;

    /// <summary>True from the start of a test (or server) until it has ended, however it ends.</summary>
    [ObservableProperty] private bool _isRunning;

    /// <summary>What the page is doing, or how the last run ended.</summary>
    [ObservableProperty] private string _statusText = "Ready";

    /// <summary>The last finished run's summary line, or empty.</summary>
    [ObservableProperty] private string _summaryText = "";

    /// <summary>The intervals reported by the running (or last) test, oldest first.</summary>
    public ObservableCollection<IPerfIntervalResult> Intervals { get; } = new();

    /// <summary>The last finished run's summary, or null.</summary>
    [ObservableProperty] private IPerfSummary? _lastSummary;

    partial void OnIsClientModeChanged(bool value)
    {
        if (value) IsServerMode = false;
    }

    partial void OnIsServerModeChanged(bool value)
    {
        if (value) IsClientMode = false;
    }

    private bool CanStartTest()
    {
        if (!TryParsePort(Port, out _)) return false;
        return IsServerMode || !string.IsNullOrWhiteSpace(TargetHost);
    }

    /// <summary>
    /// Runs one client test, or the server until cancelled. Cancelling the command stops either.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartTest), IncludeCancelCommand = true)]
    private async Task StartTestAsync(CancellationToken ct)
    {
        if (!TryParsePort(Port, out var port))
        {
            StatusText = $"'{Port}' is not a port: enter a whole number from 1 to 65535";
            return;
        }

        IsRunning = true;
        SummaryText = "";
        _ui.Post(Intervals.Clear);
        try
        {
            if (IsServerMode)
                await RunServerAsync(port, ct);
            else
                await RunClientAsync(port, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            StatusText = IsServerMode ? "Server stopped" : "Test stopped";
        }
        catch (IPerfPortRefusedException ex)
        {
            StatusText = ex.Message;
        }
        catch (IPerfPeerRefusedException ex)
        {
            StatusText = "The server refused the test: " + ex.Message;
        }
        catch (IPerfRunDeadlineExceededException ex)
        {
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "iPerf run failed");
            StatusText = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async Task RunClientAsync(int port, CancellationToken ct)
    {
        var protocol = string.Equals(SelectedProtocol, "UDP", StringComparison.OrdinalIgnoreCase)
            ? IPerfProtocol.Udp : IPerfProtocol.Tcp;
        var direction = SelectedDirection switch
        {
            "Download" => IPerfDirection.Download,
            "Bidirectional" => IPerfDirection.Bidirectional,
            _ => IPerfDirection.Upload,
        };
        var (duration, streams, bufferSize) = IPerfParameterClamper.Clamp(
            DurationSeconds, Streams, IPerfParameterClamper.DefaultBufferSize);
        long? bandwidth = double.TryParse(BandwidthMbpsText, NumberStyles.Float, CultureInfo.InvariantCulture, out var mbps) && mbps > 0
            ? (long)(mbps * 1_000_000)
            : null;
        var config = new IPerfConfig
        {
            Mode = IPerfMode.Client,
            Target = TargetHost.Trim(),
            Port = port,
            Protocol = protocol,
            Direction = direction,
            DurationSeconds = duration,
            Streams = streams,
            BufferSize = bufferSize,
            BandwidthBitsPerSec = bandwidth,
        };

        var client = new IPerfClient(CreateLogger<IPerfClient>(), _retransmitReader, _dns);
        client.IntervalReported += OnIntervalReported;
        StatusText = $"Testing {config.Target}:{port} ({SelectedProtocol}, {SelectedDirection}, {duration} s, {streams} stream(s))…";
        try
        {
            var summary = await client.RunAsync(config, ct, TimeSpan.FromSeconds(duration) + RunDeadlineSlack);
            LastSummary = summary;
            SummaryText = Describe(summary);
            StatusText = "Test complete: " + SummaryText;
            _logger.LogInformation("iPerf test to {Target}:{Port} complete: {Summary}", config.Target, port, SummaryText);
        }
        finally
        {
            client.IntervalReported -= OnIntervalReported;
        }
    }

    private async Task RunServerAsync(int port, CancellationToken ct)
    {
        var server = new IPerfServer(CreateLogger<IPerfServer>(), _retransmitReader);
        server.IntervalReported += OnIntervalReported;
        // The server raises these on its own threads.
        server.Listening += (_, ep) => _ui.Post(() => StatusText = $"Server listening on {ep} — waiting for iperf3 clients");
        server.ClientConnected += (_, who) => _ui.Post(() => StatusText = $"Serving {who}");
        server.ClientError += (_, message) => _ui.Post(() => StatusText = "Client error: " + message);
        server.Notice += (_, message) => _ui.Post(() => StatusText = message);
        server.TestCompleted += (_, summary) => _ui.Post(() =>
        {
            LastSummary = summary;
            SummaryText = Describe(summary);
            StatusText = "Test served: " + SummaryText + " — waiting for the next client";
        });
        StatusText = $"Starting server on port {port}…";
        await server.StartAsync(port, ct);
        // The server returns when cancelled; make the ending read the same either way.
        ct.ThrowIfCancellationRequested();
        StatusText = "Server stopped";
    }

    private void OnIntervalReported(object? sender, IPerfIntervalResult interval)
    {
        _ui.Post(() =>
        {
            Intervals.Add(interval);
            while (Intervals.Count > MaxIntervalRows) Intervals.RemoveAt(0);
        });
    }

    /// <summary>The client's and server's log lines go out through the page's own logger.</summary>
    private ILogger<T> CreateLogger<T>() => new ForwardingLogger<T>(_logger);

    /// <summary>An <see cref="ILogger{T}"/> that writes through another logger.</summary>
    private sealed class ForwardingLogger<T>(ILogger inner) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => inner.Log(logLevel, eventId, state, exception, formatter);
    }

    private static bool TryParsePort(string? text, out int port) =>
        int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is > 0 and <= 65535;

    /// <summary>One line for a finished run: average rate, bytes each way, and the TCP or UDP figures.</summary>
    internal static string Describe(IPerfSummary summary)
    {
        var text = $"{FormatRate(summary.AverageBitsPerSecond)} average over {summary.DurationSeconds:0.0} s " +
                   $"(upload {FormatBytes(summary.UploadBytes)}, download {FormatBytes(summary.DownloadBytes)})";
        if (summary.Protocol == IPerfProtocol.Udp)
        {
            if (summary.MeanJitterMs is { } jitter) text += $", jitter {jitter:0.000} ms";
            if (summary.TotalLostPackets is { } lost && summary.TotalPackets is { } total)
                text += $", lost {lost}/{total} ({summary.OverallLossPercent ?? 0:0.##}%)";
        }
        else if (summary.TotalRetransmits is { } retransmits)
        {
            text += $", {retransmits} retransmits";
        }
        return text;
    }

    internal static string FormatRate(double bitsPerSecond) => bitsPerSecond switch
    {
        >= 1e9 => $"{bitsPerSecond / 1e9:0.00} Gbit/s",
        >= 1e6 => $"{bitsPerSecond / 1e6:0.00} Mbit/s",
        >= 1e3 => $"{bitsPerSecond / 1e3:0.00} kbit/s",
        _ => $"{bitsPerSecond:0} bit/s",
    };

    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.00} GiB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.00} MiB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0.0} KiB",
        _ => $"{bytes} B",
    };
}
