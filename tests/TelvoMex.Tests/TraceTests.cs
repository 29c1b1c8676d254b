using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Health;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Reporting;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Net;

namespace TelvoMex.Tests;

/// <summary>
/// The trace page's Core pieces: the executor factory on loopback and on a host that refuses raw
/// sockets, the trace health score, the alert engine's consecutive-breach rule, and the report's
/// encoding.
/// </summary>
public sealed class TraceTests
{
    private sealed class NoRecording : IPacketRecorderSource
    {
        public IPacketRecorder? BeginRecording() => null;
    }

    /// <summary>A host where every raw socket is refused, as for a process without CAP_NET_RAW.</summary>
    private sealed class RawRefusingSocketFactory : IRawSocketFactory
    {
        public IRawSocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) =>
            socketType == SocketType.Raw
                ? throw new SocketException((int)SocketError.AccessDenied)
                : SystemRawSocketFactory.Instance.Create(addressFamily, socketType, protocolType);
    }

    private static ProbeExecutorFactory Factory(IRawSocketFactory? sockets = null) =>
        new(NullLoggerFactory.Instance, new NoRecording(), PlatformIcmpEchoApi.ForCurrentPlatform, sockets);

    [Fact]
    public async Task IcmpOnLoopbackAnswersAtTtlOneOrIsRefusedAsAvailabilitySays()
    {
        var factory = Factory();
        var availability = factory.DescribeAvailability(ProbeMode.Icmp);
        IProbeExecutor executor;
        try
        {
            executor = await factory.CreateAsync(ProbeMode.Icmp, "127.0.0.1");
        }
        catch (ProbeExecutorUnavailableException ex)
        {
            // A refusal must be the one the page already shows, never a surprise at Start.
            Assert.False(availability.Available, ex.Message);
            return;
        }

        Assert.True(availability.Available);
        var config = new ProbeSessionConfig { Target = "127.0.0.1", ResolvedIp = "127.0.0.1", Timeout = TimeSpan.FromSeconds(2) };
        var result = await executor.SendProbeAsync("127.0.0.1", 1, config);

        Assert.False(result.IsTimeout, $"{executor.GetType().Name} got no answer from loopback");
        Assert.Equal("127.0.0.1", result.ResponderIp);
        Assert.NotNull(result.RttMs);
    }

    [Fact]
    public async Task RawModesAreRefusedWhereNoRawSocketOpens()
    {
        var factory = Factory(new RawRefusingSocketFactory());

        var raw = await Assert.ThrowsAsync<ProbeExecutorUnavailableException>(() => factory.CreateAsync(ProbeMode.RawSocket, "127.0.0.1"));
        Assert.Equal(ProbeMode.RawSocket, raw.Mode);
        Assert.False(factory.DescribeAvailability(ProbeMode.RawSocket).Available);

        await Assert.ThrowsAsync<ProbeExecutorUnavailableException>(() => factory.CreateAsync(ProbeMode.TcpSyn, "127.0.0.1"));
        Assert.False(factory.DescribeAvailability(ProbeMode.TcpSyn).Available);
        Assert.Equal(DscpWireSupport.ProbeModeUnavailable, factory.DescribeDscpSupport(ProbeMode.TcpSyn, 46));
    }

    /// <summary>A probe that is never answered and ends only when its token is cancelled.</summary>
    private sealed class UnansweredExecutor : IProbeExecutor
    {
        public ProbeMode Mode => ProbeMode.Icmp;
        public bool RequiresElevation => false;
        public bool HonorsDscp => false;

        public async Task<ProbeResult> SendProbeAsync(string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct = default)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return new ProbeResult();
        }
    }

    [Fact]
    public async Task StoppingAParallelTraceCancelsItInsteadOfReturningEmptyHops()
    {
        var config = new ProbeSessionConfig { Target = "10.83.5.1", ResolvedIp = "10.83.5.1", MaxHops = 3, Timeout = TimeSpan.FromSeconds(5) };
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new TracerouteEngine(NullLogger<TracerouteEngine>.Instance).RunParallelAsync(config, new UnansweredExecutor(), stop.Token));
    }

    [Fact]
    public void TimeExceededIsCreditedOnlyToTheProbeWhoseIdentifierItQuotes()
    {
        // Router 10.83.1.1 answers an echo request to 10.83.3.2 (identifier 0x1111, sequence 7)
        // with Time Exceeded, which quotes that request's IPv4 header and first 8 bytes.
        byte[] outer = [0x45, 0, 0, 56, 0, 0, 0, 0, 64, 1, 0, 0, 10, 83, 1, 1, 10, 83, 1, 2];
        byte[] quotedIp = [0x45, 0, 0, 28, 0, 0, 0, 0, 1, 1, 0, 0, 10, 83, 1, 2, 10, 83, 3, 2];
        byte[] datagram = [.. outer, 11, 0, 0, 0, 0, 0, 0, 0, .. quotedIp, 8, 0, 0, 0, 0x11, 0x11, 0, 7];
        var router = IPAddress.Parse("10.83.1.1");
        var target = IPAddress.Parse("10.83.3.2");

        Assert.Equal(IcmpReplyVerdict.BelongsToThisProbe, IcmpReplyMatcher.Classify(datagram, datagram.Length, router,
            new ProbeIdentity { Destination = target, Identifier = 0x1111, Sequence = 7 }));
        Assert.Equal(IcmpReplyVerdict.BelongsToAnotherProbe, IcmpReplyMatcher.Classify(datagram, datagram.Length, router,
            new ProbeIdentity { Destination = target, Identifier = 0x2222, Sequence = 7 }));
    }

    [Fact]
    public void HealthScoreFollowsTheDestinationHopNotAnIntermediateRateLimit()
    {
        var calculator = new HealthScoreCalculator();
        var hops = new[]
        {
            new HopMetricsSnapshot { Ttl = 1, AvgRttMs = 1, JitterMs = 0, WindowLossPercent = 60 },
            new HopMetricsSnapshot { Ttl = 2, AvgRttMs = 15, JitterMs = 5, WindowLossPercent = 2 },
        };

        // 100 - 40*15/200 - 40*2/10 - 20*5/50 = 87; the 60 % at TTL 1 does not carry on, so it is not scored.
        Assert.Equal(87, calculator.ComputeTraceScore(hops, targetTtl: 2, reachedDestination: true), 3);
        Assert.Equal(0, calculator.ComputeTraceScore([new HopMetricsSnapshot { Ttl = 1, WindowLossPercent = 100 }], 1, false));
    }

    [Fact]
    public void LinkLossAlertsOnceAfterConsecutiveBreachesAndAgainAfterRecovery()
    {
        var engine = new AlertEngine(new AlertThresholds { LinkLossPercent = 50, LinkLossConsecutive = 3 }, NullLogger.Instance);
        var alerts = new List<AlertEvent>();
        engine.AlertRaised += (_, e) => alerts.Add(e);
        var subject = AlertSubject.ForTarget("10.81.3.2");
        var breach = new HopMetricsSnapshot { Ttl = 1, LinkLossPercent = 75 };

        engine.Evaluate(subject, breach);
        engine.Evaluate(subject, breach);
        Assert.Empty(alerts);
        engine.Evaluate(subject, breach);
        engine.Evaluate(subject, breach);
        Assert.Single(alerts);
        Assert.Equal("link-loss", alerts[0].RuleKey);

        engine.Evaluate(subject, new HopMetricsSnapshot { Ttl = 1, LinkLossPercent = 10 });
        for (var i = 0; i < 3; i++) engine.Evaluate(subject, breach);
        Assert.Equal(2, alerts.Count);
    }

    [Fact]
    public void TraceReportEncodesWhatItIsHanded()
    {
        var html = new HtmlReportGenerator(NullLogger<HtmlReportGenerator>.Instance).GenerateTraceReport(new TraceReportData
        {
            Target = "<script>x</script>",
            HealthScore = 87,
            Hops = [new HopReportData { Ttl = 1, IpAddress = "127.0.0.1", AvgRttMs = 0.5 }],
        });

        Assert.DoesNotContain("<script>", html);
        Assert.Contains("&lt;script&gt;", html);
        Assert.Contains("<td>127.0.0.1</td>", html);
    }
}
