// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// hosts the scheduled check for the lifetime of the app.
namespace NordeRix.Argus;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Starts <see cref="UpdateCheckService.RunAsync"/> in the background and stops it again.
/// Start while running and Stop while stopped do nothing.
/// </summary>
public sealed class UpdateCheckRunner
{
    private readonly UpdateCheckService _service;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public UpdateCheckRunner(UpdateCheckService service, ILogger<UpdateCheckRunner>? logger = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_loop is { IsCompleted: false }) return;
            var cts = new CancellationTokenSource();
            _cts = cts;
            _loop = Task.Run(async () =>
            {
                try
                {
                    await _service.RunAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Scheduled update check stopped");
                }
            });
        }
    }

    /// <summary>Cancels the schedule and waits up to two seconds for a check in flight.</summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? loop;
        lock (_gate)
        {
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
        }
        if (cts is null) return;
        cts.Cancel();
        loop?.Wait(TimeSpan.FromSeconds(2));
        cts.Dispose();
    }
}
