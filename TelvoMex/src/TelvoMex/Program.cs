using System.Diagnostics;
using Avalonia;
using Avalonia.Logging;
using TelvoMex.App;
using TelvoMex.App.CommandLine;
using TelvoMex.App.SingleInstance;
using TelvoMex.Core.Network.Capture;
using TelvoMex.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using RedEye.Argus;
using System.Security.Principal;
using System.Text;

namespace TelvoMex;

// Application bootstrap is written straight here rather than pulled
// from the Avalonia.Desktop template's `AppBuilder.BuildAvaloniaApp()`
// extension because we want to own the structure going forward — the
// template's boilerplate is small enough that this is simpler than
// fighting the abstraction.
internal static class Program
{
    public static bool IsVerbose { get; private set; }

    public static string? LogFolder { get; private set; }

    /// <summary>Path to the log file for this session, or null if no log folder was given.</summary>
    public static string? LogFilePath { get; private set; }

    /// <summary>Parsed command-line options, accessible early in startup.</summary>
    public static CliOptions Options { get; private set; }

    /// <summary>
    /// True when this process won the single-instance claim.
    /// Mutable so a CLI-handoff or <c>--new-window</c> process can be
    /// promoted to primary when the original primary exits.
    /// </summary>
    public static bool IsPrimaryInstance { get; private set; } = true;

    /// <summary>
    /// This is the only path that sets the flag back to true after a secondary launch. It is called
    /// when the original primary exits.
    /// </summary>
    internal static void MarkPromotedToPrimary() => IsPrimaryInstance = true;

    /// <summary>
    /// Whether a secondary process should try to hand its arguments to the
    /// primary (CLI handoff) or launch its own window (<c>--new-window</c>).
    /// This is the single decision point — keeping the execution path out of
    /// <see cref="Main"/> in one place avoids divergent branches drifting apart.
    ///
    /// Precedence:
    ///   1. <c>--new-window</c> always wins.
    ///   2. A launch without GUI intent opens its own window when
    ///      <c>OpenNewWindowOnBareLaunch</c> is set.
    ///   3. Otherwise the process hands off to the primary.
    /// </summary>
    internal static bool ShouldHandOff(CliOptions options, bool bareLaunchOpensNewWindow)
    {
        // --new-window is checked first, so it overrides the bare-launch setting and any GUI
        // intent in the arguments.
        if (options.NewWindow)
        {
            return false;
        }

        // A launch with GUI intent always hands off, whatever the setting says. Only a launch
        // without GUI intent can open a window of its own here.
        if (bareLaunchOpensNewWindow && !options.HasGuiIntent)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads settings to determine the bare-launch window policy. Falls back
    /// to the default application settings value if settings are unavailable —
    /// the bare-launch decision must not crash the secondary process.
    /// </summary>
    internal static bool ReadBareLaunchOpensNewWindow()
    {
        try
        {
            var settings = CreateStartupSettingsStore();
            return settings.Current.Application.OpenNewWindowOnBareLaunch;
        }
        catch
        {
            // The fallback is the default value of ApplicationSettings, so a missing or unreadable
            // settings file behaves the same as a fresh install.
            return new Core.Settings.ApplicationSettings().OpenNewWindowOnBareLaunch;
        }
    }

    internal static Core.Settings.ISettingsStore CreateStartupSettingsStore() =>
        new Core.Settings.JsonSettingsStore();

    /// <summary>
    /// Builds the verbose-log file name for a given process. Each process owns
    /// its own file so that concurrent processes don't truncate each other's
    /// log. Exposed for testing.
    /// </summary>
    internal static string BuildLogFileName(DateTime now, int processId) =>
        $"TelvoMex_{now:yyyyMMdd_HHmmss}_p{processId}.log";

    [STAThread]
    public static void Main(string[] args)
    {
        var options = CliParser.Parse(args);
        Options = options;

        // --help / --version / --about are pure console verbs: print and exit
        // without ever showing a GUI. EnsureAttached() bridges to the launching
        // console.
        if (options.ShowHelp)
        {
            ConsoleAttach.EnsureAttached();
            CliBanner.PrintHelp(ExeName(), Console.Out);
            ConsoleAttach.FlushAndNewline();
            // Environment.Exit ends the process here, and the return after it is never reached. An
            // Avalonia window is never created on these paths.
            Environment.Exit(0);
            return;
        }

        if (options.ShowVersion)
        {
            ConsoleAttach.EnsureAttached();
            CliBanner.PrintVersion(Console.Out);
            ConsoleAttach.FlushAndNewline();
            Environment.Exit(0);
            return;
        }

        if (options.ShowAbout)
        {
            ConsoleAttach.EnsureAttached();
            CliBanner.PrintAbout(Console.Out);
            ConsoleAttach.FlushAndNewline();
            Environment.Exit(0);
            return;
        }

        // An unknown option must fail loud rather than being silently ignored.
        var unknownFlag = options.UnknownFlag;
        if (unknownFlag is not null)
        {
            ConsoleAttach.EnsureAttached();
            CliBanner.PrintUnknownOption(unknownFlag, ExeName(), Console.Error);
            ConsoleAttach.FlushAndNewline();
            // Exit code 2 marks a usage error and keeps it apart from help or version (0) and from
            // update-check or self-test results.
            Environment.Exit(2);
            return;
        }

        // Recognized but incomplete flags (e.g. -l with no value) are usage
        // errors too and exit non-zero.
        var usageError = options.UsageError;
        if (usageError is not null)
        {
            ConsoleAttach.EnsureAttached();
            CliBanner.PrintUsageError(usageError, ExeName(), Console.Error);
            ConsoleAttach.FlushAndNewline();
            Environment.Exit(2);
            return;
        }

        // --check-updates-now is also a pure console verb: it runs an update
        // check synchronously and exits with its result code without ever
        // showing a GUI.
        if (options.CheckUpdatesNow)
        {
            ConsoleAttach.EnsureAttached();
            // The call blocks on the async check because Main is synchronous, and [STAThread]
            // prevents an async Main.
            var updateExitCode = RunUpdateCheckNowAsync().GetAwaiter().GetResult();
            ConsoleAttach.FlushAndNewline();
            Environment.Exit(updateExitCode);
            return;
        }

        // --self-test is also a console-only verb: it runs the self-test,
        // prints its report, and exits with its result code without ever
        // building the Avalonia app. Must run before any GUI scaffolding so it
        // can never show a window even transiently.
        if (options.SelfTest)
        {
            ConsoleAttach.EnsureAttached();
            // The self-test receives the log folder directly, because LogFolder and the log file
            // are only set later in Main.
            var selfTestExitCode = SelfTest.RunAsync(options.LogFolder).GetAwaiter().GetResult();
            ConsoleAttach.FlushAndNewline();
            Environment.Exit(selfTestExitCode);
            return;
        }

        // --iperf-server is a standalone process mode: it runs a persistent
        // iPerf3 server, prints "READY" for parent processes, and exits only
        // when the parent process closes stdin or kills the process.
        if (options.IPerfServer)
        {
            ConsoleAttach.EnsureAttached();
            RunIperfServer(options.IPerfServerPort);
            return;
        }

        IsVerbose = options.Verbose;
        LogFolder = options.LogFolder;
        // This claim runs only after every console verb above, so help, version, update check,
        // self-test and server runs never take the single-instance slot.
        IsPrimaryInstance = SingleInstanceCoordinator.TryBecomePrimary();

        // A second GUI launch hands off to the primary instead of opening a
        // duplicate window. --new-window launches its own window; launches
        // without GUI intent honor OpenNewWindowOnBareLaunch. Exit silently
        // when handoff completes.
        if (!IsPrimaryInstance && ShouldHandOff(options, ReadBareLaunchOpensNewWindow())
            && SingleInstanceCoordinator.TryHandOff(args, out _))
        {
            Environment.Exit(0);
            return;
        }

        // Per-process filename so the log files of concurrent processes
        // survive each other.
        if (!string.IsNullOrEmpty(LogFolder))
        {
            // CreateDirectory does nothing if the folder already exists. A path that is invalid or
            // access-denied throws here, before the unhandled-exception handler is registered.
            Directory.CreateDirectory(LogFolder);
            // For example, 2:30:05 PM on 3 Jan 2025 with pid 4120 gives
            // TelvoMex_20250103_143005_p4120.log. Local time is used.
            LogFilePath = Path.Combine(LogFolder, BuildLogFileName(DateTime.Now, Environment.ProcessId));
            // Giving a log folder turns verbose logging on. The session header below records this
            // value, not options.Verbose.
            IsVerbose = true;
        }

        // Catch any unhandled exception and log it before dying.
        // Console.Error may be invalid (the release build has no console), so
        // also append it to the log file when there is one.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            var msg = $"[FATAL] Unhandled exception: {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}";
            Console.Error.WriteLine(msg);
            if (LogFilePath is not null)
            {
                try
                {
                    // Each write appends to the per-process file, so a crash entry follows that
                    // session's header and never truncates the log of another process.
                    File.AppendAllText(LogFilePath, $"\n{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}\n");
                }
                catch
                {
                    // Ignore if file is locked or inaccessible.
                }
            }
        };

        // Session header — always written regardless of verbose mode.
        // Build identity is always the first content line: field logs say which binary
        // they came from, and "TelvoMex 1.12.2+3bce0e4bc5ef (file version 1.12.2)" is
        // the value an issue should carry.
        var sb = new StringBuilder();
        sb.AppendLine($"TelvoMex {BuildInfo.BuildId} (file version {BuildInfo.FileVersion})");
        sb.AppendLine($"  Informational: {BuildInfo.Version}");
        sb.AppendLine($"  OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
        sb.AppendLine($"  Machine: {Environment.MachineName}");
        var isAdmin = false;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { /* ignore if identity cannot be determined */ }
        }
        else
        {
            // POSIX: uid 0 (root). No P/Invoke needed — falls back to "root" username.
            isAdmin = Environment.UserName == "root"
                || Environment.GetEnvironmentVariable("EUID") == "0";
        }
        sb.AppendLine($"  User: {Environment.UserName} (admin: {isAdmin})");
        sb.AppendLine($"  CLR: {Environment.Version} ({System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription})");
        sb.AppendLine($"  Processors: {Environment.ProcessorCount}");
        // Integer division truncates, so 1,572,864,000 bytes is shown as 1500 MB.
        sb.AppendLine($"  Working set: {Environment.WorkingSet / 1024 / 1024} MB");
        // Arguments — always record the raw argv so "what did we launch with?"
        // is answered from evidence, not reconstruction.
        if (args.Length == 0)
        {
            sb.AppendLine("  Args: (none — launched without command-line parameters)");
        }
        else
        {
            sb.AppendLine($"  Args: {args.Length} parameter(s)");
            for (var i = 0; i < args.Length; i++)
            {
                sb.AppendLine($"    argv[{i}] = {args[i]}");
            }
        }

        sb.AppendLine($"  Verbose: {IsVerbose}, LogFolder: {LogFolder ?? "(none)"}");
        sb.AppendLine(
            $"  CLI intent: mode={options.EffectiveMode}, trace=[{string.Join(" ", options.TraceTargets)}], monitor=[{string.Join(" ", options.MonitorTargets)}]"
            + $", probe={options.ProbeMode ?? "(default)"}, noStart={options.NoStart}, airgap={options.Airgap}");
        sb.AppendLine($"  Single instance: primary={IsPrimaryInstance}, newWindow={options.NewWindow}, supported={SingleInstanceCoordinator.IsSupported}");
        try
        {
            // Each probe here has its own catch so that a failure only marks that line of the
            // header and never stops startup.
            var capabilityPreflight = CaptureCapability.Preflight();
            sb.AppendLine(
                $"  Packet capture: {(capabilityPreflight.IsAvailable ? "available (preflight)" : capabilityPreflight.Blocker + " — " + capabilityPreflight.Explanation)}");
        }
        catch
        {
            sb.AppendLine("  Packet capture: check failed");
        }

        try
        {
            var searchEnv = HostToolSearchEnvironment.Instance;
            // The first candidate path that exists on disk wins, so the order of CandidatePathsFor
            // decides which nmap is reported.
            var nmapPath = NmapSearchPolicy.CandidatePathsFor(searchEnv.Platform, searchEnv.PathVariable)
                .FirstOrDefault(searchEnv.FileExists);
            sb.AppendLine(nmapPath is not null
                ? $"  Nmap: found at {nmapPath}"
                : "  Nmap: not found (searched PATH and the platform's install directories)");
        }
        catch
        {
            sb.AppendLine("  Nmap: check failed");
        }

        // TrimEnd removes the final newline from AppendLine, so the header goes into the log as
        // one block between the rule lines.
        var hostSummary = sb.ToString().TrimEnd();
        Console.WriteLine(hostSummary);

        // Also log it to file so it survives restarts.
        if (LogFilePath is not null)
        {
            try
            {
                // The ruler is 80 '=' characters. It marks session boundaries, because one file
                // can also get later fatal entries appended to it.
                File.AppendAllText(LogFilePath, $"{"".PadRight(80, '=')}\n{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INFO] {hostSummary}\n{"".PadRight(80, '=')}\n");
            }
            catch
            {
                // Ignore if file is locked or inaccessible.
            }
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// The executable's base name for usage messages — diagnostics must not
    /// hardcode one casing.
    /// </summary>
    private static string ExeName() => Process.GetCurrentProcess().ProcessName;

    /// <summary>First unrecognized option in <paramref name="args"/>, or null when all are known. Exposed for testing.</summary>
    internal static string? FindUnknownFlag(string[] args) => CliParser.Parse(args).UnknownFlag;

    /// <summary>
    /// Runs a single update check and prints its result to the console.
    /// Builds the DI graph without the tray icon.
    /// </summary>
    private static async Task<int> RunUpdateCheckNowAsync()
    {
        // No tray icon: App creates it, and this path exits without starting the GUI.
        var services = AppCompositionRoot.Build();
        var check = services.GetRequiredService<UpdateCheckService>();
        var config = services.GetRequiredService<UpdateCheckConfig>();
        return await CliRunner.RunCheckUpdatesNowAsync(check, config);
    }

    /// <summary>
    /// Runs the iPerf3 server in standalone mode (no GUI). Starts the server,
    /// prints "READY" for parent process synchronization, and blocks until
    /// stdin closes or the process is terminated. Called when <c>--iperf-server</c>
    /// is passed on the command line.
    /// </summary>
    private static void RunIperfServer(int port)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the runtime from killing the process on Ctrl+C, so the stdin
            // loop can end and shutdown can proceed in order.
            e.Cancel = true;
            cts.Cancel();
        };

        using var loggerFactory = LoggerFactory.Create(builder =>
            builder.AddConsole().SetMinimumLevel(LogLevel.Warning));

        var server = new Core.IPerf.IPerfServer(loggerFactory.CreateLogger<Core.IPerf.IPerfServer>(),
            Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform);
        server.ClientConnected += (_, ep) => Console.Error.WriteLine($"Client connected: {ep}");
        server.ClientDisconnected += (_, ep) => Console.Error.WriteLine($"Client disconnected: {ep}");
        server.ClientError += (_, err) => Console.Error.WriteLine($"Client error: {err}");

        // StartAsync is not awaited here: only a start that has already faulted by this point
        // counts as a startup failure. A failure that happens later surfaces only in the final
        // wait and is swallowed there, so the process still exits with code 0.
        var startTask = server.StartAsync(port, cts.Token);

        // Only a start that has already failed (port in use, permission
        // denied) is reported as a failure and exits 1.
        if (startTask.IsFaulted)
        {
            // A faulted task wraps the real error in an AggregateException. The inner exception
            // carries the useful message, and the outer one is used only if there is no inner one.
            var ex = startTask.Exception?.InnerException ?? startTask.Exception;
            Console.Error.WriteLine($"iPerf server failed to start on port {port}: {ex!.Message}");
            Console.Error.Flush();
            // ExitCode is set and the method returns without calling Environment.Exit, so the
            // using blocks still dispose the logger factory and the token source.
            Environment.ExitCode = 1;
            return;
        }

        // Signal the parent process that the server is ready
        Console.WriteLine("READY");
        // The flush sends READY to a piped parent at once instead of leaving it in a buffer. The
        // parent waits for this line before it connects.
        Console.Out.Flush();

        // Block until the parent process closes stdin (parent exited) or
        // cancellation is requested.
        try
        {
            // ReadLine returns null once stdin reaches end of file, which happens when the parent
            // closes its end of the pipe. Any line read is discarded. Ctrl+C sets the token, but
            // the loop only sees it after the current ReadLine returns.
            while (!cts.IsCancellationRequested && Console.In.ReadLine() != null)
            {
            }
        }
        catch
        {
            // Best-effort handling of broken stdin pipe
        }

        // The token is cancelled here as well as on Ctrl+C, because stdin closing does not set it.
        // The server only stops after this call, before the wait on startTask below.
        cts.Cancel();

        // Wait for the server to settle after cancellation. A clean
        // OperationCanceledException is the normal successful path.
        try
        {
            startTask.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Clean shutdown — do not treat as failure
        }
        catch
        {
            // Best-effort handling of server exit during shutdown
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
