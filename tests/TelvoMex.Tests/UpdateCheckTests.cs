using System.Net;
using System.Net.Sockets;
using System.Text;
using NordeRix.Argus;

namespace TelvoMex.Tests;

/// <summary>
/// The update check as the program builds it (the composition root, its policy and the base-URL
/// setting): the newer/same/older decision against a release server on 127.0.0.1, the airgap
/// refusal that must send nothing, and a stopped server reported as a failure.
/// </summary>
public sealed class UpdateCheckTests
{
    private static readonly string Running = TelvoMex.App.BuildInfo.SemVer;

    private static async Task<UpdateCheckResult> CheckThroughTheProgram(string baseUrl, bool airgapped = false)
    {
        var previous = Environment.GetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL");
        Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", baseUrl);
        try
        {
            using var services = new ProgramServices(airgapped: airgapped);
            return await services.Get<UpdateCheckService>().CheckNowAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", previous);
        }
    }

    [Theory]
    [InlineData(1, UpdateCheckStatus.UpdateAvailable)]
    [InlineData(0, UpdateCheckStatus.UpToDate)]
    [InlineData(-1, UpdateCheckStatus.UpToDate)]
    public async Task ServerVersionDecidesTheResult(int minorStep, UpdateCheckStatus expected)
    {
        var running = Version.Parse(Running);
        var offered = minorStep >= 0
            ? $"{running.Major}.{running.Minor + minorStep}.{running.Build}"
            : $"{running.Major - 1}.9.0";
        using var server = new ReleaseServer(offered);

        var result = await CheckThroughTheProgram(server.BaseUrl);

        Assert.Equal(expected, result.Status);
        Assert.Equal(offered, result.LatestVersion);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task AirgapRefusesTheCheckWithoutARequest()
    {
        using var server = new ReleaseServer("99.0.0");

        var result = await CheckThroughTheProgram(server.BaseUrl, airgapped: true);

        Assert.Equal(UpdateCheckStatus.Disabled, result.Status);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task StoppedServerIsAFailureNotAnAnswer()
    {
        string baseUrl;
        using (var server = new ReleaseServer("99.0.0")) baseUrl = server.BaseUrl;

        var result = await CheckThroughTheProgram(baseUrl);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.False(result.IsRoundTrip);
        Assert.NotNull(result.Error);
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
            var body = Encoding.UTF8.GetBytes($$"""{"product":"TelvoMex","version":"{{version}}"}""");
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
