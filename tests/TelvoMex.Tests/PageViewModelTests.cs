using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.App;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Settings;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.Tests;

/// <summary>
/// The iPerf and SNMP pages as the composition root builds them, driven through their commands
/// on loopback: the project's own iPerf server, a port already taken, and the snmpd that
/// .ci/servers starts (port from TELVOMEX_SNMPD_PORT, 16161 when unset; community "public").
/// </summary>
public sealed class PageViewModelTests : IDisposable
{
    private static readonly string SnmpPort = Environment.GetEnvironmentVariable("TELVOMEX_SNMPD_PORT") is { Length: > 0 } p ? p : "16161";

    private readonly ProgramServices _services = new(airgapped: false);

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Resolves a page off any synchronization context, the way the self-test builds pages: results
    /// from network threads are then applied at once instead of being posted to xunit's context.
    /// </summary>
    private Task<T> Page<T>() where T : notnull => Task.Run(() => _services.Get<T>());

    [Fact]
    public async Task IPerfPageClientRunsATestAgainstTheProjectsServer()
    {
        var server = new IPerfServer(NullLogger<IPerfServer>.Instance, UnsupportedTcpRetransmitReader.Instance);
        using var serverCts = new CancellationTokenSource();
        var (serving, port) = IPerfPortProof.StartServer(server, IPAddress.Loopback, serverCts.Token);

        var page = await Page<IPerfViewModel>();
        page.TargetHost = "127.0.0.1";
        page.Port = port.ToString();
        page.DurationSeconds = 1;
        await page.StartTestCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(40));
        serverCts.Cancel();
        await serving;

        Assert.False(page.IsRunning);
        Assert.StartsWith("Test complete", page.StatusText);
        Assert.NotEmpty(page.Intervals);
        Assert.True(page.LastSummary!.UploadBytes > 0);
    }

    [Fact]
    public async Task IPerfPageServerOnATakenPortSaysSoAndStops()
    {
        using var holder = new TcpListener(IPAddress.Any, 0);
        holder.Start();
        var port = ((IPEndPoint)holder.LocalEndpoint).Port;

        var page = await Page<IPerfViewModel>();
        page.IsServerMode = true;
        page.Port = port.ToString();
        await page.StartTestCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(page.IsRunning);
        Assert.StartsWith($"tcp-bind:refused: TCP port {port} could not be bound", page.StatusText);
        Assert.Contains("another socket already holds it", page.StatusText);
    }

    [Fact]
    public async Task SnmpPageListsTheSystemGroupOfTheLocalAgent()
    {
        var page = await Page<SnmpViewModel>();
        page.TargetHost = "127.0.0.1";
        page.Port = SnmpPort;
        page.SelectedVersion = "v2c";
        page.Community = "public";
        await page.StartCommand.ExecuteAsync(null);

        Assert.False(page.IsRunning);
        Assert.True(Assert.Single(page.DiscoveryResults).IsResponsive, page.StatusText);
        Assert.Contains(page.WalkResults, r => r.Name == "sysName.0" && !string.IsNullOrEmpty(r.Value));
        Assert.Contains(page.WalkResults, r => r.Name == "sysDescr.0");
        Assert.Contains("system group walked", page.StatusText);
    }

    [Fact]
    public async Task SnmpPageWithAWrongCommunityTimesOutWithAMessage()
    {
        var page = await Page<SnmpViewModel>();
        page.TargetHost = "127.0.0.1";
        page.Port = SnmpPort;
        page.Community = "not-public";
        page.TimeoutMs = 700;
        await page.StartCommand.ExecuteAsync(null);

        Assert.False(page.IsRunning);
        Assert.False(Assert.Single(page.DiscoveryResults).IsResponsive);
        Assert.Empty(page.WalkResults);
        Assert.Contains("no SNMP answer", page.StatusText);
    }

    [Fact]
    public async Task OuiPageKeepsItsAnswerWhenShownAgain()
    {
        var page = await Page<OuiLookupViewModel>();
        page.SearchText = "ZZ:12:xx";
        await page.SearchCommand.ExecuteAsync(null);
        await page.InitializeAsync();

        Assert.Contains("is not a valid MAC address", page.StatusText);
    }
}
