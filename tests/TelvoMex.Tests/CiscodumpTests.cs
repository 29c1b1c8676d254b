using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Capture;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Lifecycle;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;

namespace TelvoMex.Tests;

/// <summary>
/// CiscodumpEngine, registered as AppCompositionRoot registers it, against the IOS-XE stand-in that
/// .ci/servers starts: OpenSSH on 127.0.0.1 (port from TELVOMEX_SSHD_PORT, 2222 when unset), user
/// "tmxios" / "tmx-ios-test", whose login shell is stubs/IosShell/ios-shell. The device is inspected
/// afterwards over its own CLI, the way an operator would check it.
/// </summary>
public sealed class CiscodumpTests
{
    private const string Host = "127.0.0.1";
    private const string User = "tmxios";
    private const string Password = "tmx-ios-test";
    private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("TELVOMEX_SSHD_PORT"), out var p) ? p : 2222;

    private static ServiceProvider Services()
    {
        // The Cisco registrations of AppCompositionRoot, with the DNS gate open.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IAirgapPolicy, DnsAllowed>();
        services.AddSingleton<IDnsResolver, DnsResolver>();
        services.AddSingleton<IRemoteStateLedger, RemoteStateLedger>();
        services.AddSingleton<ICiscoFileTransfer, SshNetScpFileTransfer>();
        services.AddSingleton<CiscodumpEngine>();
        return services.BuildServiceProvider();
    }

    private static CiscodumpConfig Config(string iface, string output, bool scp = true) => new()
    {
        Host = Host, Port = Port, Username = User, Password = Password,
        Interface = iface, DurationSeconds = 3, PollIntervalMs = 1000,
        OutputDirectory = output, UseScpWhenAvailable = scp,
    };

    /// <summary>Over SCP (export to flash:, pull, verify, delete), and by the buffer's hex dump over the session.</summary>
    [Theory]
    [InlineData(true, RetrievalMethod.DeviceExportScp)]
    [InlineData(false, RetrievalMethod.BufferDump)]
    public async Task CaptureIsCopiedAndTheDeviceIsLeftClean(bool scp, RetrievalMethod method)
    {
        await RequireDeviceAsync();
        using var sp = Services();
        var ledger = sp.GetRequiredService<IRemoteStateLedger>();
        var progress = new LedgerWatch(ledger);
        var output = Directory.CreateTempSubdirectory("tmx-ciscodump-").FullName;

        var result = await sp.GetRequiredService<CiscodumpEngine>()
            .CaptureAsync(Config("GigabitEthernet1", output, scp), progress, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

        Assert.True(result.Success, $"{result.Error} / {result.Retrieval.Detail}\n{string.Join("\n", result.Log)}");
        Assert.Equal(CiscoDeviceType.IosXe, result.DeviceType);
        Assert.Equal(method, result.Retrieval.Method);
        Assert.True(result.PacketsReportedByDevice > 0);
        var pcap = await File.ReadAllBytesAsync(result.Retrieval.FilePath!);
        Assert.Equal(result.PacketsReportedByDevice, PcapRecordCounter.Count(pcap).Count);
        Assert.Equal(result.PacketsReportedByDevice, result.Retrieval.PacketsWritten);

        // Nothing left behind: the ledger entry settled as Removed and drains empty, the capture
        // point and the exported file are gone from the device.
        Assert.True(result.TeardownSucceeded);
        Assert.False(result.CaptureLeftOnDevice);
        Assert.Null(result.ExportedFlashPath);
        Assert.DoesNotContain(result.ManualCleanupCommands, c => c.StartsWith("delete", StringComparison.Ordinal));
        Assert.NotNull(progress.Entry);
        Assert.Equal(RemoteStateStatus.Removed, (await progress.Entry!.Completion).Status);
        Assert.False(ledger.HasOpenEntries);
        Assert.Empty((await ledger.DrainAsync(null, CancellationToken.None)).Outcomes);
        await AssertDeviceCleanAsync();
        Directory.Delete(output, true);
    }

    [Fact]
    public async Task AnInterfaceTheDeviceLacksIsNotConfirmedAndTheCaptureIsStillRemoved()
    {
        await RequireDeviceAsync();
        using var sp = Services();
        var ledger = sp.GetRequiredService<IRemoteStateLedger>();
        var progress = new LedgerWatch(ledger);
        var output = Directory.CreateTempSubdirectory("tmx-ciscodump-").FullName;

        var result = await sp.GetRequiredService<CiscodumpEngine>()
            .CaptureAsync(Config("GigabitEthernet9", output), progress, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

        Assert.False(result.Success);
        Assert.Contains("did not confirm the capture started", result.Error);
        Assert.False(result.CaptureStarted);
        Assert.Equal(RetrievalOutcome.NotAttempted, result.Retrieval.Outcome);
        Assert.Empty(Directory.GetFiles(output));
        Assert.True(result.TeardownSucceeded, string.Join("\n", result.Log));
        Assert.Equal(RemoteStateStatus.Removed, (await progress.Entry!.Completion).Status);
        Assert.False(ledger.HasOpenEntries);
        await AssertDeviceCleanAsync();

        // Once the ledger drains, no new capture may begin, and nothing is sent.
        await ledger.DrainAsync(null, CancellationToken.None);
        var refused = await sp.GetRequiredService<CiscodumpEngine>()
            .CaptureAsync(Config("GigabitEthernet1", output), null, CancellationToken.None);
        Assert.Equal("Cancelled", refused.Error);
        Assert.DoesNotContain(refused.Log, l => l.StartsWith(">>> ", StringComparison.Ordinal));
        Directory.Delete(output, true);
    }

    private static async Task RequireDeviceAsync()
    {
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(Host, Port).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            Assert.Fail($"The IOS stand-in (sshd on {Host}:{Port}) is not running: {ex.Message}. Start it with `bash .ci/servers start`.");
        }
    }

    private static async Task AssertDeviceCleanAsync()
    {
        var status = await DeviceAsync("show monitor capture TelvoMex_cap");
        Assert.Contains("does not exist", status);
        var flash = await DeviceAsync("dir flash:");
        Assert.Contains("bytes free", flash);
        Assert.DoesNotContain("TelvoMex_cap", flash.Replace("dir flash:", ""));
    }

    /// <summary>One command on the device's CLI, the reply up to the next prompt.</summary>
    private static async Task<string> DeviceAsync(string command)
    {
        using var session = await new SshNetCiscoSessionFactory()
            .ConnectAsync(Host, Port, User, Password, TimeSpan.FromSeconds(10), CancellationToken.None);
        using var shell = session.CreateShell("TelvoMex-test");
        var reader = new CiscoPromptReader();
        reader.Learn(await reader.ReadUntilPromptAsync(shell, 5000, CancellationToken.None));
        shell.WriteLine(command);
        return await reader.ReadUntilPromptAsync(shell, 10000, CancellationToken.None);
    }

    /// <summary>Reports synchronously, and keeps the ledger entry the run opened.</summary>
    private sealed class LedgerWatch(IRemoteStateLedger ledger) : IProgress<string>
    {
        public RemoteStateEntry? Entry { get; private set; }

        public void Report(string value) => Entry ??= ledger.Snapshot().FirstOrDefault();
    }

    private sealed class DnsAllowed : IAirgapPolicy
    {
        public bool AllowExternalEnrichment => false;
        public bool AllowInAppDns => true;
        public event EventHandler? Changed { add { } remove { } }
    }
}
