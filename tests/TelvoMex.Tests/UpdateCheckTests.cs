using System.Net;
using System.Net.Sockets;
using System.Text;
using NordeRix.Argus;

namespace TelvoMex.Tests;

/// <summary>
/// The update check's newer/same/older decision against a release server on 127.0.0.1, and the
/// policy refusal (airgap) that must send nothing.
/// </summary>
public sealed class UpdateCheckTests
{
    [Theory]
    [InlineData("1.3.0", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("1.2.0", UpdateCheckStatus.UpToDate)]
    [InlineData("1.1.9", UpdateCheckStatus.UpToDate)]
    [InlineData("1.2.0-rc.1", UpdateCheckStatus.UpToDate)]
    public async Task ServerVersionDecidesTheResult(string offered, UpdateCheckStatus expected)
    {
        using var server = new ReleaseServer(offered);
        var client = NewClient(server.BaseUrl, new Policy(true));

        var result = await client.CheckAsync("1.2.0");

        Assert.Equal(expected, result.Status);
        Assert.Equal(offered, result.LatestVersion);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task RefusedByPolicySendsNoRequest()
    {
        using var server = new ReleaseServer("9.9.9");
        var client = NewClient(server.BaseUrl, new Policy(false));

        var result = await client.CheckAsync("1.2.0");

        Assert.Equal(UpdateCheckStatus.Disabled, result.Status);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task StoppedServerIsAFailureNotAnAnswer()
    {
        string baseUrl;
        using (var server = new ReleaseServer("9.9.9")) baseUrl = server.BaseUrl;
        var client = NewClient(baseUrl, new Policy(true));

        var result = await client.CheckAsync("1.2.0");

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.False(result.IsRoundTrip);
        Assert.NotNull(result.Error);
    }

    private static UpdateCheckClient NewClient(string baseUrl, IUpdateCheckPolicy policy) =>
        new(new HttpClient { Timeout = TimeSpan.FromSeconds(5) },
            new UpdateCheckConfig("TelvoMex", "1.2.0", "linux-x64", baseUrl),
            policy);

    private sealed class Policy(bool enabled) : IUpdateCheckPolicy
    {
        public bool IsEnabled() => enabled;
    }

    /// <summary>Answers every GET with one release document and counts the requests.</summary>
    private sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private int _requests;

        public ReleaseServer(string version)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            var body = Encoding.UTF8.GetBytes($$"""{"product":"TelvoMex","platform":"linux-x64","version":"{{version}}"}""");
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Interlocked.Increment(ref _requests);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public int Requests => Volatile.Read(ref _requests);

        public void Dispose() => _listener.Close();
    }
}
