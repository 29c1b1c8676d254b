using System.Diagnostics;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.App;
using TelvoMex.App.CommandLine;
using TelvoMex.App.SingleInstance;
using TelvoMex.UI.Modes;
using TelvoMex.UI.ViewModels;
using TelvoMex.UI.Views;

namespace TelvoMex.Tests;

/// <summary>
/// The console verbs of Program.Main, run as the built program, and the GUI flags' hand-off and
/// application as the program joins them.
/// </summary>
public class CommandLineTests
{
    private static (int Code, string Out, string Err) RunProgram(params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "TelvoMex.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "TelvoMex did not exit");
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    [Fact]
    public void HelpListsEveryFlagButTheReservedOnesAndExitsZero()
    {
        var (code, stdout, _) = RunProgram("--help");
        Assert.Equal(0, code);
        foreach (var flag in CliFlagTable.All)
        {
            if (flag.Category == CliCategory.Reserved)
                Assert.DoesNotContain(flag.Primary + "\n", stdout.Replace("\r", ""));
            else
                Assert.Contains(flag.HelpSignature, stdout);
        }
    }

    [Fact]
    public void UnknownOptionAndMissingValueAreUsageErrorsWithExitTwo()
    {
        var unknown = RunProgram("--bogus");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("unknown option '--bogus'", unknown.Err);

        var missing = RunProgram("--monitor", "127.0.0.1", "--port");
        Assert.Equal(2, missing.Code);
        Assert.Contains("'--port' requires a value", missing.Err);
    }

    [Fact]
    public void ModeNamesParseAndPortNeedsAConsumer()
    {
        Assert.Equal(AppMode.IPerf, CliParser.Parse(["--mode", "iperf"]).RequestedMode);
        Assert.NotNull(CliParser.Parse(["--mode", "nosuchmode"]).UsageError);
        Assert.NotNull(CliParser.Parse(["127.0.0.1", "--port", "80"]).UsageError);
        Assert.Null(CliParser.Parse(["--mode", "iperf", "--port", "5201"]).UsageError);
    }

    [Theory]
    [InlineData(new[] { "--new-window", "127.0.0.3" }, false, false)]
    [InlineData(new string[0], true, false)]
    [InlineData(new[] { "127.0.0.3" }, true, true)]
    [InlineData(new string[0], false, true)]
    public void HandOffDecision(string[] args, bool bareLaunchOpensNewWindow, bool handsOff)
    {
        Assert.Equal(handsOff, Program.ShouldHandOff(CliParser.Parse(args), bareLaunchOpensNewWindow));
    }

    [Fact]
    public void ASecondLaunchHandsItsArgumentsToThePrimary()
    {
        Environment.SetEnvironmentVariable("TELVOMEX_INSTANCE_DIR",
            Directory.CreateTempSubdirectory("telvomex-instance").FullName);
        Assert.True(SingleInstanceCoordinator.TryBecomePrimary());
        var received = new TaskCompletionSource<string[]>();
        SingleInstanceCoordinator.StartServer(a => received.TrySetResult(a), (_, ex) => received.TrySetException(ex!));

        Assert.True(SingleInstanceCoordinator.TryHandOff(["127.0.0.3", "--no-start"], out var error), error);
        Assert.True(received.Task.Wait(5000));
        Assert.Equal(["127.0.0.3", "--no-start"], received.Task.Result);
    }

    [Fact]
    public async Task MonitorFlagsFillTheDashboardWithoutStarting()
    {
        var provider = AppCompositionRoot.Build();
        var vm = provider.GetRequiredService<MainWindowViewModel>();
        var options = CliParser.Parse(["--monitor", "127.0.0.1", "127.0.0.2", "--no-start"]);

        await StartupIntentApplier.ApplyAsync(vm, options, NullLogger.Instance);

        Assert.Equal(["127.0.0.1", "127.0.0.2"], vm.Dashboard.Targets.Select(t => t.Target));
        Assert.False(vm.Dashboard.IsProbing);
    }

    [Fact]
    public async Task MonitorTcpPortStaysInTheProbeBoxForTheNextAdd()
    {
        using var services = new ProgramServices();
        using var session = HeadlessUnitTestSession.StartNew(typeof(TelvoMex.App.App));
        await await session.Dispatch(async () =>
        {
            var vm = services.Get<MainWindowViewModel>();
            var dash = vm.Dashboard;
            var window = new Avalonia.Controls.Window { Content = new DashboardView { DataContext = dash } };
            window.Show();

            // Handed to the running window, whose probe box shows ICMP.
            await StartupIntentApplier.ApplyAsync(vm,
                CliParser.Parse(["--monitor", "127.0.0.1", "--probe", "tcp", "--port", "2222", "--no-start"]), NullLogger.Instance);
            Assert.Null(dash.AddTargetError);
            dash.NewTargetInput = "127.0.0.2";
            await dash.ConfirmAddTargetCommand.ExecuteAsync(null);

            Assert.Null(dash.AddTargetError);
            Assert.Equal(["TCP:2222", "TCP:2222"], dash.Targets.Select(t => t.ProbeMode));
            window.Close();
        }, CancellationToken.None);
    }
}
