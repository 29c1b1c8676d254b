using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Settings;

namespace TelvoMex.Tests;

/// <summary>
/// IPerfClient against the project's own IPerfServer on 127.0.0.1, over iperf3's protocol:
/// a short bidirectional TCP test, and the server refusing a test longer than its maximum.
/// </summary>
public sealed class IPerfClientServerTests
{
    private static IPerfClient Client() => new(
        NullLogger<IPerfClient>.Instance,
        UnsupportedTcpRetransmitReader.Instance,
        new DnsResolver(NullLogger<DnsResolver>.Instance, new DnsAllowed()));

    private static IPerfServer Server() => new(NullLogger<IPerfServer>.Instance, UnsupportedTcpRetransmitReader.Instance);

    [Fact]
    public async Task Bidirectional_tcp_test_moves_bytes_both_ways_and_both_sides_agree()
    {
        IPerfServer server = Server();
        var serverSummary = new TaskCompletionSource<IPerfSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.TestCompleted += (_, s) => serverSummary.TrySetResult(s);
        using var serverCts = new CancellationTokenSource();
        var (serving, port) = IPerfPortProof.StartServer(server, IPAddress.Loopback, serverCts.Token);

        IPerfClient client = Client();
        var intervals = new List<IPerfIntervalResult>();
        client.IntervalReported += (_, r) => { lock (intervals) intervals.Add(r); };
        var config = new IPerfConfig
        {
            Target = "127.0.0.1", Port = port,
            Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Bidirectional,
            DurationSeconds = 1, Streams = 1,
        };

        using var guard = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        IPerfSummary summary = await client.RunAsync(config, guard.Token);
        IPerfSummary seen = await serverSummary.Task.WaitAsync(TimeSpan.FromSeconds(10));
        serverCts.Cancel();
        await serving;

        Assert.True(summary.UploadBytes > 0, "client sent nothing");
        Assert.True(summary.DownloadBytes > 0, "client received nothing");
        Assert.Equal(IPerfDirection.Bidirectional, seen.Direction);
        // Neither side may have read more than the other wrote, but for the one write that
        // TEST_END cancels in flight: part of it may reach the peer without being counted.
        const long OneWrite = 128 * 1024;
        Assert.InRange(seen.UploadBytes, summary.UploadBytes / 2, summary.UploadBytes + OneWrite);
        Assert.InRange(summary.DownloadBytes, seen.DownloadBytes / 2, seen.DownloadBytes + OneWrite);
        lock (intervals)
        {
            Assert.Equal(summary.UploadBytes, intervals.Sum(i => i.UploadBytes));
            Assert.Equal(summary.DownloadBytes, intervals.Sum(i => i.DownloadBytes));
        }
    }

    [Fact]
    public async Task Test_longer_than_the_server_maximum_is_refused_with_iperf3_errno()
    {
        IPerfServer server = Server();
        var serverError = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.ClientError += (_, e) => serverError.TrySetResult(e);
        using var serverCts = new CancellationTokenSource();
        var (serving, port) = IPerfPortProof.StartServer(server, IPAddress.Loopback, serverCts.Token);

        var config = new IPerfConfig
        {
            Target = "127.0.0.1", Port = port,
            DurationSeconds = IPerfParameterClamper.MaxDurationSeconds + 100,
        };
        using var guard = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var refused = await Assert.ThrowsAsync<IPerfPeerRefusedException>(() => Client().RunAsync(config, guard.Token));
        string logged = await serverError.Task.WaitAsync(TimeSpan.FromSeconds(10));
        serverCts.Cancel();
        await serving;

        Assert.False(refused.Busy);
        Assert.Equal(IPerfControlChannel.IperfErrnoMaxServerTestDurationExceeded, refused.IErrno);
        Assert.Contains(IPerfTestRefusedException.Token, logged);
    }

    private sealed class DnsAllowed : IAirgapPolicy
    {
        public bool AllowExternalEnrichment => false;
        public bool AllowInAppDns => true;
        public event EventHandler? Changed { add { } remove { } }
    }
}
