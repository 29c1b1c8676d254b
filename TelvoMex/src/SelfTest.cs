using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Probing;

namespace TelvoMex.App;

public static partial class SelfTest
{

    /// <summary>
    /// Against the 0.25 floor, one accept out of these 3 probes (about 0.33) is already enough to
    /// treat TCP connects as fabricated.
    /// </summary>
    internal const int FabricationProbeCount = 3;
    // When at least this fraction of random TCP targets accept a connection, the environment is
    // fabricating connects and the TCP reachability results cannot be trusted — skip rather than report
    // a bogus model breakdown.
    internal const double FabricationFloorFraction = 0.25;
    // SNMPv3 credentials the suite configures programmatically on both the device (SELFTEST) and the polling config, so the discovery/
    // polling proof needs no operator-typed values and runs identically on every platform and CI. SHA-1 + AES-128 is the matched
    // auth/priv pairing both ends pick; the passwords are synthetic and shared by nothing.
    internal const string SnmpV3UserName = "telvomex";
    internal const string SnmpV3AuthPassword = "testauth123";
    internal const string SnmpV3PrivPassword = "testpriv123";
    internal const Core.Snmp.SnmpAuthProtocol SnmpV3AuthProtocol = Core.Snmp.SnmpAuthProtocol.Sha1;
    internal const Core.Snmp.SnmpPrivProtocol SnmpV3PrivProtocol = Core.Snmp.SnmpPrivProtocol.Aes128;
    private static int? _registeredPhaseCount;

    /// <summary>
    /// The one peer every phase that would name a public host (8.8.8.8, 1.1.1.1, Google, Cloudflare,
    /// whois servers, the update server) talks to instead, so no self-test traffic leaves this
    /// machine. Read once from <c>TELVOMEX_SELFTEST_HOST</c>; loopback when unset. A phase whose
    /// peer does not answer there skips with that reason.
    /// </summary>
    internal static readonly string SelfTestHost =
        Environment.GetEnvironmentVariable("TELVOMEX_SELFTEST_HOST") is { Length: > 0 } host ? host.Trim() : "127.0.0.1";

    /// <summary>
    /// An address on this machine that never answers (e.g. the blackholed host of <c>.ci/netns</c>), used by
    /// the phases that need a probe to go unanswered instead of the TEST-NET addresses they name. Read once
    /// from <c>TELVOMEX_SELFTEST_SILENT_HOST</c>; null when unset, and those phases then skip.
    /// </summary>
    internal static readonly string? SelfTestSilentHost =
        Environment.GetEnvironmentVariable("TELVOMEX_SELFTEST_SILENT_HOST") is { Length: > 0 } silent ? silent.Trim() : null;

    private const string SilentHostUnsetReason =
        "no silent peer: TELVOMEX_SELFTEST_SILENT_HOST is unset (an address on this machine that never answers)";

    // Run state shared by the phase bodies (the PhaseContext/PhaseScope/ci classes and the
    // diagnostics read these by name); RunAllPhasesAsync sets them before the phases that use them.
    private static IServiceProvider provider = null!;
    private static Core.Dns.IDnsResolver productDns = null!;
    private static Core.Settings.IAirgapPolicy productAirgap = null!;
    private static Platform.Abstractions.IPlatformElevation elevation = null!;
    private static SelfInvocation selfInvocation;
    private static TimeSpan flapBudget;
    private static int flapMaxHops;
    private static TimeSpan flapTimeout;
    private static int flapCycles;

    private static PhaseOutcome Pass(string detail) { return PhaseOutcome.Pass(detail); }
    private static PhaseOutcome Fail(string reason) { return PhaseOutcome.Fail(reason); }
    private static PhaseOutcome Skip(string reason) { return PhaseOutcome.Skip(reason); }

    /// <summary>
    /// Creates an ICMP executor for <paramref name="targetIp"/>. Any <see cref="ProbeExecutorUnavailableException"/>
    /// means ICMP cannot run on this host — classified as <b>Skip</b>, because a phase cannot pass what it refused
    /// to do.
    /// </summary>
    private static async Task<(IProbeExecutor? Executor, PhaseOutcome Skip)> TryCreateIcmpExecutorAsync(
        IProbeExecutorFactory factory, string targetIp)
    {
        try
        {
            var executor = await factory.CreateAsync(ProbeMode.Icmp, targetIp, default);
            // The Skip slot is left as default whenever an executor was created, so callers must
            // test Executor before they read Skip.
            return (executor, default!);
        }
        catch (ProbeExecutorUnavailableException ex)
        {
            // Only ProbeExecutorUnavailableException becomes a skip; any other failure from
            // CreateAsync propagates to the caller.
            return (null, Skip($"ICMP probing refused on this host — {ex.Message}"));
        }
    }

    /// <summary>
    /// Why raw ICMP is NOT in use, as shown by detail lines. Sourced from
    /// <see cref="IProbeExecutorFactory.RawTracerouteVerdict"/> — the SAME decision the factory routes
    /// fallback to.
    /// </summary>
    private static string DescribeWhyNotRaw(IProbeExecutorFactory factory)
    {
        // The verdict is read from the factory itself, so the detail line matches the decision the
        // factory used for its fallback.
        var verdict = factory.RawTracerouteVerdict;

        // Only an available outcome means the raw executor was passed over rather than denied.
        return verdict.Outcome != RawIcmpTracerouteOutcome.Available
            ? $"no raw socket access — run elevated or set CAP_NET_RAW ({verdict.Summary})"
            : $"the raw executor was not selected — {verdict.Summary}";
    }

    /// <summary>True only if a raw ICMP socket can actually be created.</summary>
    private static bool RawIcmpSocketOpens()
    {
        try
        {
            // Creating the raw socket is the step that needs elevated rights or CAP_NET_RAW;
            // exceptions other than SocketException are not caught here.
            using var s = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.Icmp);
            s.Close();
            return true;
        }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>
    /// True when <paramref name="ex"/> is the OS failing to find a launcher executable at all — as
    /// opposed to the executable existing but failing. Only this case may be classified as a skip.
    /// </summary>
    internal static bool IsMissingExecutable(Exception ex)
    {
        return ex is System.ComponentModel.Win32Exception { NativeErrorCode: 2 /* ERROR_FILE_NOT_FOUND */ };
    }

    /// <summary>
    /// Draws a port usable for both TCP and UDP on the iperf server's default bind address.
    /// </summary>
    internal static int DrawProvenIperfPort()
    {
        return Core.IPerf.IPerfPortProof.DrawDualProtocolPort(IPerfServer.DefaultBindAddress, 200);
    }

    internal static (Task BindFault, int BoundPort) StartIperfServerOnProvenPort(IPerfServer server, CancellationToken ct)
    {
        return Core.IPerf.IPerfPortProof.StartServer(server, IPerfServer.DefaultBindAddress, ct, 3);
    }

    /// <summary>
    /// Worst-case wall-clock budget for a sequential ECMP pass. Every cycle walks the forward path once and the
    /// return path once over the full hop range, so a cycle costs <c>2 × maxHops × probeTimeout</c>; a 5 s
    /// cooldown is added on top.
    /// </summary>
    internal static TimeSpan SequentialProbeBudget(int cycles, int maxHops, TimeSpan perProbeTimeout)
    {
        // Example: 10 cycles, 15 hops and a 3 s timeout give 2 × 10 × 15 × 3 s = 900 s, plus the 5
        // s cooldown, for 905 s in all.
        return (2 * cycles * maxHops * perProbeTimeout) + TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Path-diagnostic settings: the tight CI values on CI, 15 hops / 3 s / 10 cycles elsewhere.
    /// </summary>
    internal static (int MaxHops, TimeSpan ProbeTimeout, int StabilityCycles) FlapDiagnosticSettings(bool isCi)
    {
        return isCi
            ? (CIMaxHops, CIProbeTimeout, CIPathStabilityCycles)
            : (15, TimeSpan.FromSeconds(3), 10);
    }

    /// <summary>
    /// ECMP enumeration: a pass needs at least one router to actually answer on some path; a
    /// non-answering network is an environment limit and is skipped.
    /// </summary>
    internal static PhaseOutcome ClassifyEcmpResult(TelvoMex.Core.Scheduling.EcmpResult result)
    {
        // A hop that is null or empty counts as silent, so a path made only of silent hops does
        // not count as observed.
        var observed = result.DiscoveredPaths.Any(p => p.HopSequence.Any(h => !string.IsNullOrEmpty(h)));
        if (observed)
        {
            return Pass($"cycles={result.CyclesRun}, uniquePaths={result.UniquePathsFound}, " +
                $"paths=[{string.Join("; ", result.DiscoveredPaths.Select(p => string.Join("→", p.HopSequence.Select(h => h ?? "*"))))}]");
        }

        return Skip(
            $"enumerator completed {result.CyclesRun} cycles but no router answered any UDP probe — " +
            "ECMP enumeration cannot be verified on a network that returns no ICMP TTL-exceeded (guaranteed on GitHub-hosted runners, whose egress filtering blocks it)");
    }

    /// <summary>
    /// True when the host process is the <c>dotnet</c> CLI driver rather than a self-contained apphost.
    /// </summary>
    internal static bool IsDotnetHost(string processPath)
    {
        // The extension is stripped and the match ignores case, so "dotnet", "dotnet.exe" and
        // "DOTNET.EXE" all count as the CLI host.
        return string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The command used to relaunch this application. A self-contained apphost is executed directly;
    /// when the process is the <c>dotnet</c> CLI driver, the entry assembly's dll beside the application
    /// is passed to it. The detail string explains why no invocation could be resolved.
    /// </summary>
    private static (SelfInvocation? invocation, string detail) ResolveSelfInvocation()
    {
        var processPath = Environment.ProcessPath;

        // A missing process path and a path to a missing file are both reported the same way.
        if (string.IsNullOrEmpty(processPath) || !File.Exists(processPath))
        {
            return (null, "cannot determine executable path");
        }

        // Self-contained apphost: ProcessPath IS the application.
        if (!IsDotnetHost(processPath))
        {
            // A null second argument means the apphost is started with no assembly path.
            return (new SelfInvocation(processPath, null), string.Empty);
        }

        // Hosted by the dotnet CLI: relaunch the sibling managed assembly through the same host.
        var entryName = Assembly.GetEntryAssembly()?.GetName().Name;

        if (string.IsNullOrEmpty(entryName))
        {
            return (null, "hosted by the dotnet CLI and the entry assembly is unknown");
        }

        // The dll is looked up in the application base directory, not in the folder of the dotnet
        // host.
        var dllPath = Path.Combine(AppContext.BaseDirectory, entryName + ".dll");

        if (!File.Exists(dllPath))
        {
            return (null, $"hosted by the dotnet CLI but {dllPath} does not exist");
        }

        // The dotnet host is relaunched with the resolved dll path as its argument.
        return (new SelfInvocation(processPath, dllPath), string.Empty);
    }

    /// <summary>
    /// Resolves the default artifact directory for SELFTEST when no explicit <c>&lt;logFolder&gt;</c> is given.
    /// Each OS uses its own user-state convention rather than the current directory.
    /// </summary>
    internal static string ResolveDefaultArtifactDir()
    {
        // Windows: %TEMP%/TelvoMex, falling back to Path.GetTempPath() when TEMP is unset.
        if (OperatingSystem.IsWindows())
        {
            var temp = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();

            return Path.Combine(temp, "TelvoMex");
        }

        // macOS: ~/Library/Application Support/TelvoMex/selftest, the user's Library tree rather than
        // an XDG-style cache folder.
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "TelvoMex", "selftest");
        }

        // Linux + anything else: XDG_CACHE_HOME/TelvoMex (per the XDG Base Directory Specification) with
        // a conventional ~/.cache fallback when XDG_CACHE_HOME is unset.
        var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");

        // An empty XDG_CACHE_HOME is treated the same as an unset one.
        if (!string.IsNullOrEmpty(xdg))
        {
            return Path.Combine(xdg, "TelvoMex", "selftest");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".cache", "TelvoMex", "selftest");
    }

    public static async Task<int> RunAsync(string? logFolder)
    {
        // A caller that passes nothing still gets a known place to look — see
        // ResolveDefaultArtifactDir() for the per-OS fallback.
        var folder = logFolder ?? ResolveDefaultArtifactDir();
        // Millisecond precision keeps runs started within the same second from overwriting each
        // other's artifacts. The stamp uses local time.
        var ts = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        var resultFile = Path.Combine(folder, $"selftest_{ts}.json");

        // Tee Console.Out to a .log file beside the JSON artifact. Never fatal: any I/O error opening the
        // log just falls back to plain console-only output, and the JSON artifact is unaffected.
        var originalOut = Console.Out;
        TeeTextWriter? tee = null;

        try
        {
            // Creating the folder sits inside the guarded block, so a failure here also falls back
            // to console-only output.
            Directory.CreateDirectory(folder);
            var logWriter = new StreamWriter(
                Path.Combine(folder, $"selftest_{ts}.log"),
                append: false,
                encoding: new System.Text.UTF8Encoding(false))
            {
                AutoFlush = true
            };
            tee = new TeeTextWriter(originalOut, logWriter);
            // Console output is redirected only after the log writer has opened, so a failed setup
            // leaves the original writer in place.
            Console.SetOut(tee);
        }
        catch
        {
            // Log-file setup is purely diagnostic; never let a tee failure abort the run.
        }

        try
        {
            // The folder and the tee are set up before any phase runs, so output from every phase
            // reaches the log.
            return await RunAllPhasesAsync(resultFile);
        }
        finally
        {
            // The original writer is restored before the tee is disposed, so nothing written after
            // the run can reach a disposed writer.
            Console.SetOut(originalOut);
            tee?.Dispose();
        }
    }
}
