using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NordeRix.Argus;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Updates;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.Tests;

/// <summary>
/// The update check as the program builds it (the composition root, its policy and the base-URL
/// setting): the newer/same/older decision against a release server on 127.0.0.1, the airgap
/// refusal that must send nothing, and a stopped server reported as a failure; then the window's
/// offer of a found release (Update Now against the stand-in's download host, Dismiss, and
/// Settings → Updates).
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

    private static readonly string AssetKey = PlatformRid.Detect() + "-portable";

    /// <summary>The window's view model, offered what a check of <paramref name="standIn"/> found, after Update Now.</summary>
    private static async Task<string> OfferAndUpdateNow(StandIn standIn)
    {
        var previous = Environment.GetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL");
        Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", standIn.BaseUrl);
        try
        {
            using var services = new ProgramServices(airgapped: false);
            var vm = services.Get<MainWindowViewModel>();
            services.Get<UpdateCheckService>().CheckCompleted += (_, result) => vm.OfferUpdate(result);
            await services.Get<UpdateCheckService>().CheckNowAsync();
            Assert.True(vm.IsUpdateOffered);
            await vm.UpdateNowCommand.ExecuteAsync(null);
            return vm.UpdateStatusText;
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", previous);
        }
    }

    [Fact]
    public async Task UpdateNowDownloadsTheOfferedAssetAndSaysWhereTheVerifiedFileLies()
    {
        var asset = RandomNumberGenerator.GetBytes(300_000);
        using var standIn = new StandIn("99.1.0", asset, SHA256.HashData(asset));

        var status = await OfferAndUpdateNow(standIn);

        Assert.Contains("the verified download is at ", status);
        var path = status[(status.IndexOf(" is at ", StringComparison.Ordinal) + 7)..];
        Assert.Equal(asset, File.ReadAllBytes(path));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public async Task ADownloadWhoseDigestDoesNotMatchIsDeleted()
    {
        var before = Directory.GetDirectories(Path.GetTempPath(), "TelvoMex-update-*").Length;
        using var standIn = new StandIn("99.1.0", RandomNumberGenerator.GetBytes(1000), new byte[32]);

        var status = await OfferAndUpdateNow(standIn);

        Assert.Equal(1, standIn.Downloads);
        Assert.Contains("did not match the release's SHA-256 and was deleted", status);
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "TelvoMex-update-*").Length);
    }

    [Fact]
    public async Task UnderAirgapUpdateNowIsOffAndFetchesNothing()
    {
        using var standIn = new StandIn("99.1.0", [1, 2, 3], new byte[32]);
        using var services = new ProgramServices(airgapped: true);
        var vm = services.Get<MainWindowViewModel>();
        vm.OfferUpdate(new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, Running, "99.1.0",
            Downloads: new Dictionary<string, string> { [AssetKey] = standIn.AssetUrl }));

        await vm.UpdateNowCommand.ExecuteAsync(null);

        Assert.Contains("off in airgap mode", vm.UpdateStatusText);
        Assert.Equal(0, standIn.Downloads);
    }

    [Fact]
    public void DismissedVersionIsNotOfferedAgainButANewerOneIs()
    {
        using var services = new ProgramServices(airgapped: false);
        var vm = services.Get<MainWindowViewModel>();
        UpdateCheckResult Found(string version) => new(UpdateCheckStatus.UpdateAvailable, Running, version);

        vm.OfferUpdate(Found("99.1.0"));
        vm.DismissUpdateCommand.Execute(null);
        Assert.Equal("99.1.0", services.Get<ISettingsStore>().Current.UpdateCheck.DismissedUpdateVersion);
        vm.OfferUpdate(Found("99.1.0"));
        Assert.False(vm.IsUpdateOffered);
        vm.OfferUpdate(Found("99.2.0"));
        Assert.True(vm.IsUpdateOffered);
    }

    [Fact]
    public async Task SettingsUpdatesOffRefusesTheNextCheck()
    {
        using var server = new ReleaseServer("99.0.0");
        Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", server.BaseUrl);
        try
        {
            using var services = new ProgramServices(airgapped: false);
            var settings = services.Get<MainWindowViewModel>().Settings;
            settings.CheckForUpdatesEnabled = false;
            settings.SaveCommand.Execute(null);

            var result = await services.Get<UpdateCheckService>().CheckNowAsync();

            Assert.Equal(UpdateCheckStatus.Disabled, result.Status);
            Assert.Equal(0, server.Requests);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL", null);
        }
    }

    /// <summary>
    /// stubs/UpdateServer offering <paramref name="version"/> with one asset for this machine and the
    /// given published digest, its download host on 127.0.0.1:443 with the certificate .ci/servers
    /// makes for download.norrodex.example (which .ci/servers also maps to 127.0.0.1).
    /// </summary>
    private sealed class StandIn : IDisposable
    {
        private const string TlsDir = "/tmp/telvomex-servers/tls";
        private readonly string _dir = Directory.CreateTempSubdirectory("telvomex-release-").FullName;
        private readonly Process _process;
        private readonly List<string> _log = [];

        public StandIn(string version, byte[] asset, byte[] publishedSha256)
        {
            var name = $"TelvoMex-{version}-{PlatformRid.Detect()}.tar.gz";
            File.WriteAllBytes(Path.Combine(_dir, name), asset);
            AssetUrl = $"https://{ReleaseDownloadUrlPolicy.ReleaseHost}/telvomex/{version}/{name}";
            var release = Path.Combine(_dir, "release.json");
            File.WriteAllText(release, JsonSerializer.Serialize(new
            {
                product = "TelvoMex",
                version,
                downloads = new Dictionary<string, string> { [AssetKey] = AssetUrl },
                sha256 = new Dictionary<string, string> { [AssetKey] = Convert.ToHexStringLower(publishedSha256) },
            }));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";

            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "TelvoMex.UpdateServer.dll"), "--release", release,
                         "--port", port.ToString(), "--assets", _dir, "--tls-cert", TlsDir + "/cert.pem", "--tls-key", TlsDir + "/key.pem" })
                psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            _process.OutputDataReceived += (_, e) => { lock (_log) if (e.Data is not null) _log.Add(e.Data); };
            _process.BeginOutputReadLine();
            if (ProgramServices.WaitFor(() => { lock (_log) return _log.Any(l => l.Contains("listening on")); },
                    TimeSpan.FromSeconds(20)).Result) return;
            _process.Kill();
            Assert.Fail("the update stand-in did not start: " + _process.StandardError.ReadToEnd());
        }

        public string BaseUrl { get; }

        public string AssetUrl { get; }

        /// <summary>Download requests the stand-in's download host received.</summary>
        public int Downloads { get { lock (_log) return _log.Count(l => l.Contains(" download GET ")); } }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dir, recursive: true);
        }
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
