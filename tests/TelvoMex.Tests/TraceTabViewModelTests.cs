using Microsoft.Extensions.DependencyInjection;
using TelvoMex.App;
using TelvoMex.Core.Settings;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.Tests;

/// <summary>
/// A trace tab as the program builds it (the composition root's registrations), driven on
/// loopback: validation, start, hop rows with RTT and loss, pause/resume, stop — or, where this
/// host refuses the probe mode, the refusal shown instead of a start.
/// </summary>
public sealed class TraceTabViewModelTests : IDisposable
{
    private readonly ProgramServices _services = new();

    public void Dispose() => _services.Dispose();

    private static Task<bool> WaitFor(Func<bool> condition, TimeSpan limit) => ProgramServices.WaitFor(condition, limit);

    [Fact]
    public async Task EmptyOrMalformedTargetShowsValidationErrorAndDoesNotStart()
    {
        var tab = _services.Get<TraceTabViewModel>();

        Assert.False(tab.CanStart);
        await tab.StartCommand.ExecuteAsync(null);
        Assert.False(tab.IsRunning);
        Assert.False(string.IsNullOrEmpty(tab.ValidationError));

        tab.TargetInput = "999.999.999.999";
        Assert.False(tab.CanStart);
        Assert.False(string.IsNullOrEmpty(tab.ValidationError));
        await tab.StartCommand.ExecuteAsync(null);
        Assert.False(tab.IsRunning);
        Assert.Empty(tab.Hops);
    }

    [Fact]
    public async Task LoopbackTraceShowsTheHopPausesResumesAndStops()
    {
        var tab = _services.Get<TraceTabViewModel>();
        tab.TargetInput = "127.0.0.1";
        tab.SelectedInterval = "0.5s";
        Assert.True(tab.CanStart);

        await tab.StartCommand.ExecuteAsync(null);
        if (!tab.ProbeAvailability.Available)
        {
            // Refused, and said so: nothing runs and the reason is on the page.
            Assert.False(tab.IsRunning);
            Assert.Equal(TelvoMex.Core.Probing.ProbeModeReadiness.Refused, tab.ProbeAvailability.Readiness);
            Assert.Equal(tab.ProbeAvailability.Disclosure, tab.ValidationError);
            Assert.Contains("127.0.0.1", tab.ValidationError);
            return;
        }

        try
        {
            Assert.True(tab.IsRunning, tab.ValidationError);
            Assert.True(await WaitFor(() => tab.Hops.Any(h => h.TotalReceived >= 2) && tab.HealthScore is not null, TimeSpan.FromSeconds(15)),
                $"no answered hop row: {tab.StatusText}");
            var hop = tab.Hops[0];
            Assert.Equal(1, hop.Ttl);
            Assert.Equal("127.0.0.1", hop.IpAddress);
            Assert.True(hop.AvgRttMs > 0);
            Assert.Equal(0, hop.WindowLossPercent);
            Assert.InRange(tab.HealthScore!.Value, 90, 100);

            tab.SelectedHop = hop;
            Assert.Contains("127.0.0.1", tab.HopDetail);

            await tab.PauseCommand.ExecuteAsync(null);
            Assert.True(tab.IsPaused);
            await Task.Delay(700);
            var sentWhilePaused = hop.TotalSent;
            await Task.Delay(2000);
            Assert.Equal(sentWhilePaused, hop.TotalSent);

            await tab.PauseCommand.ExecuteAsync(null);
            Assert.False(tab.IsPaused);
            Assert.True(await WaitFor(() => hop.TotalSent > sentWhilePaused, TimeSpan.FromSeconds(10)), "no probe after resume");
        }
        finally
        {
            await tab.StopCommand.ExecuteAsync(null);
        }
        Assert.False(tab.IsRunning);
        var sentAtStop = tab.Hops[0].TotalSent;
        await Task.Delay(1500);
        Assert.Equal(sentAtStop, tab.Hops[0].TotalSent);
    }
}
