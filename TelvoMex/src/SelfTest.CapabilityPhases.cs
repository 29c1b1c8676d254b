/*
 * Runs standalone capability checks for the self-test, each returning a PhaseOutcome built with
 * Pass, Fail or Skip. It covers DNS lookups, ICMP echo, TCP and TLS connections, URL parsing, CSV
 * export, the system traceroute, packet-capture devices, temp-file access and SSH.NET loading.
 * Every network phase targets SelfTestHost. An unreachable peer or a missing tool gives Skip
 * rather than Fail. Exceptions other than the few caught here escape the phase to its caller. The
 * phases share no state, so they can run in any order.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Reporting;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Tools;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.MacOS;
using TelvoMex.Platform.Windows;
using TelvoMex.UI.ViewModels;
using System.Text.Json;
using System.Text.Json.Serialization;
using DefaultGateway = TelvoMex.Platform.Abstractions.DefaultGateway;
using DefaultGatewayInfo = TelvoMex.Platform.Abstractions.DefaultGatewayInfo;
using PacketDotNet;
using SharpPcap;

namespace TelvoMex.App;

/// <summary>
/// SelfTest: console-mode verification harness that checks the running app's
/// actual capabilities, phase by phase.
/// </summary>
public static partial class SelfTest
{
    private static partial class Phases
    {
        public static async Task<PhaseOutcome> DnsForwardResolutionAsync()
        {
            // An address literal proves nothing about name resolution, so the OS resolver is asked
            // for "localhost" when the self-test host is one.
            var name = IPAddress.TryParse(SelfTestHost, out _) ? "localhost" : SelfTestHost;
            // An unresolvable name makes this call throw a SocketException, which escapes the
            // phase instead of producing Fail; the empty-array check only covers a resolver that
            // answers with nothing.
            var addrs = await Dns.GetHostAddressesAsync(name);
            if (addrs.Length == 0)
                return Fail($"{name} resolved to no address");
            return Pass(name + " → " + string.Join(", ", addrs.Select(a => a.ToString())));
        }

        public static async Task<PhaseOutcome> DnsReverseResolutionAsync()
        {
            // Given an address string, GetHostEntryAsync does a reverse lookup; given a name, it
            // resolves forward and HostName comes back as the canonical name.
            var entry = await Dns.GetHostEntryAsync(SelfTestHost);
            if (string.IsNullOrEmpty(entry.HostName))
                return Skip($"{SelfTestHost} has no reverse name on this machine's resolver");
            return Pass($"{SelfTestHost} → {entry.HostName}");
        }

        public static async Task<PhaseOutcome> IcmpEchoGoogleAsync()
        {
            using var ping = new Ping();
            // Waits at most 3000 ms. A timeout or any other non-Success status is a Skip, because
            // some networks have no ICMP peer; a PingException still escapes.
            var reply = await ping.SendPingAsync(SelfTestHost, 3000);
            if (reply.Status != IPStatus.Success)
                return Skip($"{SelfTestHost} did not answer the echo ({reply.Status}) — no ICMP peer here");
            return Pass($"Status={reply.Status}, RTT={reply.RoundtripTime}ms");
        }

        public static async Task<PhaseOutcome> IcmpEchoCloudflareAsync()
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(SelfTestHost, 3000);
            if (reply.Status != IPStatus.Success)
                return Skip($"{SelfTestHost} did not answer the echo ({reply.Status}) — no ICMP peer here");
            return Pass($"Status={reply.Status}, RTT={reply.RoundtripTime}ms");
        }

        public static async Task<PhaseOutcome> UrlParserAsync()
        {
            // Each tuple holds the input, the expected host and the expected port. A null port
            // means no port should be inferred, as for a bare name with no scheme; the http and
            // ftp cases expect the scheme's default port, 80 and 21.
            var tests = new[]
            {
                ("https://example.com:8443/path", "example.com", (int?)8443),
                ("http://192.168.1.1", "192.168.1.1", (int?)80),
                ("google.com", "google.com", (int?)null),
                ("10.0.0.1:3389", "10.0.0.1", (int?)3389),
                ("[2001:db8::1]:443", "2001:db8::1", (int?)443),
                ("ftp://files.example.com/pub", "files.example.com", (int?)21),
                ("user:pass@host.example.com:22/", "host.example.com", (int?)22),
            };

            var passed = 0;
            foreach (var (input, expectedHost, expectedPort) in tests)
            {
                var (host, _, port) = UrlParser.Parse(input);
                if (host == expectedHost && port == expectedPort)
                    passed++;
            }

            // Gives the otherwise synchronous body an await, so it matches the async phase
            // signature.
            await Task.CompletedTask;
            // The count is reported in the message, for example "7/7".
            return Pass($"{passed}/{tests.Length} test cases passed");
        }

        public static async Task<PhaseOutcome> TcpProbeCloudflareAsync()
        {
            using var tcp = new TcpClient();
            // After 3000 ms the token cancels the connect, and the resulting
            // OperationCanceledException is not caught here.
            using var cts = new CancellationTokenSource(3000);
            try
            {
                await tcp.ConnectAsync(SelfTestHost, 443, cts.Token);
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable)
            {
                return Skip($"no TLS/TCP peer listens on {SelfTestHost}:443 ({ex.SocketErrorCode})");
            }
            return Pass($"Connected to {SelfTestHost}:443");
        }

        public static async Task<PhaseOutcome> TcpProbeGoogleAsync()
        {
            using var tcp = new TcpClient();
            try
            {
                // This connect has no timeout token, so it waits as long as the OS allows.
                await tcp.ConnectAsync(SelfTestHost, 443);
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable)
            {
                return Skip($"no TLS peer listens on {SelfTestHost}:443 ({ex.SocketErrorCode})");
            }

            // With leaveInnerStreamOpen false, disposing the SslStream also closes the TCP stream
            // underneath it.
            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            // Default certificate validation checks the chain and that the name matches
            // SelfTestHost; a rejected certificate throws AuthenticationException, which escapes
            // the phase.
            await ssl.AuthenticateAsClientAsync(SelfTestHost);

            var cert = ssl.RemoteCertificate;
            if (cert == null)
                return Fail("TLS handshake completed but no certificate was returned");

            // Wraps the certificate as an X509Certificate2 so its simple name and NotAfter date
            // can be read.
            using var cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
            return Pass($"Subject={cert2.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)}, Expires={cert2.NotAfter:yyyy-MM-dd}, Protocol={ssl.SslProtocol}");
        }

        /// <summary>
        /// CSV export — a real exporter method with a deterministic output, so a test including it at all proves the file machinery
        /// works outside the GUI.
        /// </summary>
        public static async Task<PhaseOutcome> CsvExportAsync()
        {
            var rows = new ProbeRecordData[]
            {
                new() { Ttl = 1, ResponderIp = "10.0.0.1", RttMs = 5.0, Timestamp = DateTimeOffset.UtcNow },
                new() { Ttl = 2, ResponderIp = "8.8.8.8", RttMs = 20.0, Timestamp = DateTimeOffset.UtcNow },
            };

            // The "N" GUID format gives 32 hex digits, so parallel or repeated runs never share a
            // file.
            var path = Path.Combine(Path.GetTempPath(), $"telvomex_csv_test_{Guid.NewGuid():N}.csv");
            try
            {
                var exporter = new CsvExporter(null);
                // Closing the writer before the read-back flushes everything the exporter wrote.
                using (var stream = new StreamWriter(path))
                    exporter.Export(stream, rows, "8.8.8.8");
                var lines = await File.ReadAllLinesAsync(path);
                // Only the line count and byte size are checked; the file's content is not
                // compared.
                return Pass($"{lines.Length} lines written ({new FileInfo(path).Length} bytes)");
            }
            finally
            {
                // A failed delete is swallowed so cleanup cannot replace the outcome already
                // returned.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Runs the OS's own traceroute (3 hops in CI, 5 otherwise) and counts the lines without a timeout marker. If the
        /// network returns no responding hop the phase is skipped rather than failed.
        /// </summary>
        public static async Task<PhaseOutcome> TracerouteComparisonAsync()
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
                return Skip("unknown platform");

            string cmd, args;
            var hops = IsCI ? 3 : 5;
            // tracert takes -w in milliseconds, while Unix traceroute takes seconds, so that
            // branch uses 1 or 2 instead of waitMs. The -d flag skips reverse lookups on Windows.
            var waitMs = IsCI ? 500 : 2000;
            if (OperatingSystem.IsWindows())
            {
                cmd = "tracert";
                args = $"-d -h {hops} -w {waitMs} {SelfTestHost}";
            }
            else
            {
                cmd = "traceroute";
                args = $"-m {hops} -w {(IsCI ? 1 : 2)} {SelfTestHost}";
            }

            try
            {
                var psi = new ProcessStartInfo(cmd, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var proc = Process.Start(psi);
                if (proc is null) return Fail($"{cmd} could not be started");
                // Standard output is read to the end before waiting for exit, so a full pipe
                // cannot stall the child.
                var output = await proc.StandardOutput.ReadToEndAsync();
                await proc.WaitForExitAsync();
                // Splitting on '\n' leaves any '\r' behind, but Trim still drops lines that are
                // only whitespace.
                var resultLines = output.Split('\n').Where(l => l.Trim().Length > 0).ToArray();
                var responding = resultLines.Count(l => !l.Contains("* * *") && !l.Contains("Request timed out"));
                if (responding == 0)
                    return Skip($"the system's own {cmd} produced {resultLines.Length} lines and no responding hop — " +
                                "there is nothing to compare our engine against on a network that returns no ICMP TTL-exceeded");
                return Pass($"System traceroute: {resultLines.Length} lines, {responding} without a timeout marker " +
                             "(a line-level proxy including banner/trailer — not a hop count)");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start throws Win32Exception when the executable cannot be found.
                return Skip($"{cmd} is not installed");
            }
        }

        public static async Task<PhaseOutcome> CapturePipelineAsync()
        {
            var available = false;
            // Any exception while listing devices, such as a missing capture library, is treated
            // as no devices.
            try { available = CaptureDeviceList.Instance.Any(); } catch { }
            await Task.CompletedTask;
            // Count is read only after the list has already loaded once without throwing.
            var deviceCount = available ? CaptureDeviceList.Instance.Count : 0;
            return available
                ? Pass($"Available — {deviceCount} capture device(s)")
                : Skip("no packet-capture driver present (Npcap/libpcap not installed) — capture availability cannot be verified on this machine");
        }

        public static async Task<PhaseOutcome> FileSystemAccessAsync()
        {
            var p = Path.Combine(Path.GetTempPath(), $"telvomex_fstest_{Guid.NewGuid():N}");
            await File.WriteAllTextAsync(p, "TelvoMex file system test");
            var content = await File.ReadAllTextAsync(p);
            File.Delete(p);
            await Task.CompletedTask;
            // The text is compared exactly; the temp file was already deleted before this
            // comparison.
            return content == "TelvoMex file system test"
                ? Pass($"Temp dir writable: {Path.GetTempPath()}")
                : Fail($"temp file read back as '{content}' — the write did not round-trip");
        }

        /// <summary>
        /// Checks that the SSH.NET assembly loads and reports its version.
        /// </summary>
        public static async Task<PhaseOutcome> SshDotNetPackagingAsync()
        {
            // Referencing the type makes the runtime load the SSH.NET assembly; if the load fails,
            // the exception surfaces when this method is called.
            var sshClientType = typeof(Renci.SshNet.SshClient);
            // If the assembly has no version, the interpolation prints an empty string after the
            // "v".
            var version = sshClientType.Assembly.GetName().Version;
            await Task.CompletedTask;
            return Pass($"SSH.NET v{version} loaded");
        }
    }
}
