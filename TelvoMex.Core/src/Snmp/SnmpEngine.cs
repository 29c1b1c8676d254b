using System.Net;
using System.Net.Sockets;
using System.Text;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dns;

namespace TelvoMex.Core.Snmp;

using Discovery = Lextm.SharpSnmpLib.Messaging.Discovery;

/// <summary>
/// SNMP polling engine: probes one host for its system group, walks a subtree, and sweeps a subnet.
/// v1 walks with GetNext, v2c and v3 with GetBulk; v3 discovers the agent's engine first and signs
/// and encrypts as the credentials ask. Timeouts and refusals are results, never exceptions; only
/// cancellation throws.
/// </summary>
public sealed class SnmpEngine
{
    private const string SysDescr = "1.3.6.1.2.1.1.1.0", SysObjectId = "1.3.6.1.2.1.1.2.0", SysUpTime = "1.3.6.1.2.1.1.3.0",
        SysContact = "1.3.6.1.2.1.1.4.0", SysName = "1.3.6.1.2.1.1.5.0", SysLocation = "1.3.6.1.2.1.1.6.0";
    private static readonly string[] IdentityOids = [SysDescr, SysObjectId, SysUpTime, SysContact, SysName, SysLocation];
    private static readonly ObjectIdentifier UsmStats = new("1.3.6.1.6.3.15.1.1");
    private const int MaxMessageSize = 65507;
    private const int DiscoveryParallelism = 32;
    /// <summary>A sweep covers at most a /16, so a typo such as /8 cannot start sixteen million probes.</summary>
    private const int SmallestSweepPrefix = 16;

    private static readonly Dictionary<uint, string> Vendors = new()
    {
        [9] = "Cisco", [11] = "HP", [311] = "Microsoft", [674] = "Dell", [1916] = "Extreme", [1991] = "Brocade",
        [2011] = "Huawei", [2021] = "Net-SNMP", [2636] = "Juniper", [3375] = "F5", [4526] = "Netgear", [6527] = "Nokia",
        [6876] = "VMware", [8072] = "Net-SNMP", [11863] = "TP-Link", [12356] = "Fortinet", [14988] = "MikroTik",
        [25461] = "Palo Alto", [25506] = "H3C", [30065] = "Arista", [41112] = "Ubiquiti",
    };

    private readonly ILogger<SnmpEngine> _logger;
    private readonly MibDictionary _mibs;
    private readonly ISnmpTransport _transport;
    private readonly IDnsResolver _dns;
    private int _nextId = Random.Shared.Next(1, int.MaxValue / 2);

    public SnmpEngine(ILogger<SnmpEngine> logger, MibDictionary mibs, ISnmpTransport transport, IDnsResolver dns)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mibs = mibs ?? throw new ArgumentNullException(nameof(mibs));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
    }

    /// <summary>
    /// GETs the system group scalars from one host. A host that does not answer in time, refuses the
    /// credentials or fails the exchange comes back with IsResponsive false and Error saying why.
    /// </summary>
    public async Task<SnmpDiscoveryResult> ProbeHostAsync(IPAddress address, SnmpCredentials credentials, int port = 161,
        int timeoutMs = 2000, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(credentials);
        var result = new SnmpDiscoveryResult { IpAddress = address.ToString() };
        try
        {
            var session = new Session(credentials, this);
            var reply = await session.RequestAsync(new IPEndPoint(address, port), SnmpType.GetRequestPdu,
                IdentityOids.Select(o => new Variable(new ObjectIdentifier(o))).ToList(), 0, timeoutMs, ct).ConfigureAwait(false);
            result.IsResponsive = true;
            if (reply.ErrorStatus != ErrorCode.NoError)
                result.Error = $"the agent answered with error {reply.ErrorStatus} (index {reply.ErrorIndex})";
            foreach (var v in reply.Variables.Where(v => v.Data.TypeCode is not (SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView or SnmpType.Null)))
            {
                switch (v.Id.ToString())
                {
                    case SysDescr: result.SysDescr = v.Data.ToString(); break;
                    case SysObjectId: result.SysObjectId = v.Data.ToString(); break;
                    case SysUpTime when v.Data is TimeTicks ticks: result.Uptime = ticks.ToTimeSpan(); break;
                    case SysContact: result.SysContact = v.Data.ToString(); break;
                    case SysName: result.SysName = v.Data.ToString(); break;
                    case SysLocation: result.SysLocation = v.Data.ToString(); break;
                }
            }
            result.Community = credentials.Version == SnmpVersion.V3 ? null : credentials.Community;
            result.Vendor = VendorOf(result.SysObjectId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TimeoutException)
        {
            result.Error = $"no SNMP answer from {address}:{port} within {timeoutMs} ms (no agent, a filtered port, " +
                           "or a community/credential the agent ignores)";
        }
        catch (SnmpRefusedException refused)
        {
            result.Error = refused.Message;
            result.UsmRefusal = refused.UsmRefusal;
        }
        catch (Exception ex)
        {
            result.Error = $"{ex.GetType().Name}: {ex.Message}";
        }
        _logger.LogDebug("SNMP probe {Host}:{Port} {Credentials}: responsive={Responsive} {Error}",
            address, port, credentials, result.IsResponsive, result.Error);
        return result;
    }

    /// <summary>
    /// Walks the subtree under <paramref name="rootOid"/> (GetNext for v1, GetBulk with
    /// <paramref name="maxRepetitions"/> otherwise). Each row is also reported to <paramref name="rowProgress"/>
    /// as it arrives. Rows received before a timeout, refusal or failure stay in the outcome.
    /// </summary>
    public async Task<SnmpWalkOutcome> WalkAsync(string host, string rootOid, SnmpCredentials credentials, int port = 161,
        int timeoutMs = 3000, int maxRepetitions = 25, IProgress<SnmpWalkResult>? rowProgress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var rows = new List<SnmpWalkResult>();
        try
        {
            var root = new ObjectIdentifier(rootOid);
            var endpoint = new IPEndPoint(await ResolveAsync(host, ct).ConfigureAwait(false), port);
            var session = new Session(credentials, this);
            var pdu = credentials.Version == SnmpVersion.V1 ? SnmpType.GetNextRequestPdu : SnmpType.GetBulkRequestPdu;
            var current = root;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var reply = await session.RequestAsync(endpoint, pdu, [new Variable(current)], Math.Max(1, maxRepetitions), timeoutMs, ct)
                    .ConfigureAwait(false);
                // v1 ends a walk past the last object with noSuchName.
                if (reply.ErrorStatus == ErrorCode.NoSuchName && credentials.Version == SnmpVersion.V1)
                    return SnmpWalkOutcome.Succeeded(rows);
                if (reply.ErrorStatus is ErrorCode.AuthorizationError or ErrorCode.NoAccess)
                    return SnmpWalkOutcome.Refused($"the agent refused the walk: {reply.ErrorStatus}", rows);
                if (reply.ErrorStatus != ErrorCode.NoError)
                    return SnmpWalkOutcome.Failed(new InvalidOperationException(
                        $"the agent answered the walk of {rootOid} with error {reply.ErrorStatus} (index {reply.ErrorIndex})"), rows);
                if (reply.Variables.Count == 0)
                    return SnmpWalkOutcome.Succeeded(rows);
                foreach (var v in reply.Variables)
                {
                    if (v.Data.TypeCode == SnmpType.EndOfMibView || !v.Id.IsBelow(root))
                        return SnmpWalkOutcome.Succeeded(rows);
                    if (v.Id.CompareTo(current) <= 0)
                        return SnmpWalkOutcome.Failed(new InvalidOperationException(
                            $"the agent returned {v.Id} after {current}: OIDs must increase, so the walk stops here"), rows);
                    var row = ToRow(v);
                    rows.Add(row);
                    rowProgress?.Report(row);
                    current = v.Id;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TimeoutException)
        {
            return SnmpWalkOutcome.TimedOut(TimeSpan.FromMilliseconds(timeoutMs), rows);
        }
        catch (SnmpRefusedException refused)
        {
            return SnmpWalkOutcome.Refused(refused.Message, rows);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SNMP walk of {Root} on {Host}:{Port} failed", rootOid, host, port);
            return SnmpWalkOutcome.Failed(ex, rows);
        }
    }

    /// <summary>
    /// Probes every usable address of an IPv4 <paramref name="cidr"/> (a bare address is a /32). Progress
    /// gets one opening report (0 of Total, no host) and then one per host with Completed counting up
    /// 1..Total. Results come back in address order; cancelling stops the sweep with an
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<List<SnmpDiscoveryResult>> DiscoverAsync(string cidr, SnmpCredentials credentials, int port = 161,
        int timeoutMs = 2000, IProgress<SnmpDiscoveryProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var hosts = UsableHosts(cidr);
        progress?.Report(new SnmpDiscoveryProgress(0, hosts.Count, ""));
        var results = new SnmpDiscoveryResult[hosts.Count];
        var completed = 0;
        var gate = new object();
        var options = new ParallelOptions { MaxDegreeOfParallelism = DiscoveryParallelism, CancellationToken = ct };
        await Parallel.ForEachAsync(Enumerable.Range(0, hosts.Count), options, async (i, token) =>
        {
            results[i] = await ProbeHostAsync(hosts[i], credentials, port, timeoutMs, token).ConfigureAwait(false);
            // Reported under the lock so Completed reaches the caller in order.
            lock (gate) progress?.Report(new SnmpDiscoveryProgress(++completed, hosts.Count, hosts[i].ToString()));
        }).ConfigureAwait(false);
        _logger.LogInformation("SNMP discovery of {Cidr}: {Responsive}/{Total} hosts answered",
            cidr, results.Count(r => r.IsResponsive), results.Length);
        return [.. results];
    }

    private static List<IPAddress> UsableHosts(string cidr)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cidr);
        var parts = cidr.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"'{cidr}' is not an IPv4 address or CIDR block.", nameof(cidr));
        var prefix = 32;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix is < 0 or > 32))
            throw new ArgumentException($"'{cidr}' has an invalid prefix length.", nameof(cidr));
        if (prefix < SmallestSweepPrefix)
            throw new ArgumentException($"'{cidr}' is larger than a /{SmallestSweepPrefix}; sweep a smaller range.", nameof(cidr));
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var network = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) & mask;
        var broadcast = network | ~mask;
        // /31 and /32 have no network or broadcast address to leave out (RFC 3021).
        var (first, last) = prefix >= 31 ? (network, broadcast) : (network + 1, broadcast - 1);
        var hosts = new List<IPAddress>();
        for (var a = (ulong)first; a <= last; a++)
        {
            var bytes = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)a);
            hosts.Add(new IPAddress(bytes));
        }
        return hosts;
    }

    /// <summary>Resolves a host through the program's DNS resolver, so the airgap's DNS block holds.</summary>
    internal async Task<IPAddress> ResolveAsync(string host, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (IPAddress.TryParse(host.Trim(), out var literal)) return literal;
        var entry = await _dns.ResolveAddressesAsync(host.Trim(), AddressFamily.Unspecified, ct).ConfigureAwait(false);
        if (!entry.HasAddresses) throw new InvalidOperationException(entry.DescribeFailure());
        return entry.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? entry.Addresses[0];
    }

    private SnmpWalkResult ToRow(Variable v)
    {
        var oid = v.Id.ToString();
        return new SnmpWalkResult
        {
            Oid = oid,
            Name = _mibs.Resolve(oid),
            TypeName = v.Data.TypeCode switch
            {
                SnmpType.Integer32 => "INTEGER",
                SnmpType.OctetString => "OCTET STRING",
                SnmpType.ObjectIdentifier => "OBJECT IDENTIFIER",
                SnmpType.IPAddress => "IpAddress",
                var other => other.ToString(),
            },
            Value = v.Data switch
            {
                OctetString s => IsPrintable(s.GetRaw()) ? s.ToString() : s.ToHexString(),
                TimeTicks t => $"{t.ToUInt32()} ({t.ToTimeSpan():d\\.hh\\:mm\\:ss})",
                var data => data.ToString() ?? "",
            },
            RawData = v.Data,
        };
    }

    private static bool IsPrintable(byte[] raw)
    {
        try
        {
            var text = new UTF8Encoding(false, true).GetString(raw);
            return text.All(c => !char.IsControl(c) || c is '\r' or '\n' or '\t');
        }
        catch (DecoderFallbackException) { return false; }
    }

    private static string VendorOf(string? sysObjectId)
    {
        const string Enterprises = "1.3.6.1.4.1.";
        if (sysObjectId is null || !sysObjectId.TrimStart('.').StartsWith(Enterprises, StringComparison.Ordinal)) return "Unknown";
        var number = sysObjectId.TrimStart('.')[Enterprises.Length..].Split('.')[0];
        return uint.TryParse(number, out var n) && Vendors.TryGetValue(n, out var vendor) ? vendor : "Unknown";
    }

    private int NextId() => Interlocked.Increment(ref _nextId) & int.MaxValue;

    /// <summary>One operation's credentials: the USM providers are built once, and v3 engine discovery
    /// happens once per endpoint and is redone only when the agent says our clock is out of its window.</summary>
    private sealed class Session(SnmpCredentials credentials, SnmpEngine engine)
    {
        private IPrivacyProvider? _privacy;
        private ReportMessage? _engineReport;

        public async Task<ISnmpMessage> RequestAsync(IPEndPoint endpoint, SnmpType pdu, IList<Variable> variables,
            int maxRepetitions, int timeoutMs, CancellationToken ct)
        {
            if (credentials.Version != SnmpVersion.V3)
            {
                var version = credentials.Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;
                var community = new OctetString(credentials.Community);
                var id = engine.NextId();
                ISnmpMessage request = pdu switch
                {
                    SnmpType.GetRequestPdu => new GetRequestMessage(id, version, community, variables),
                    SnmpType.GetNextRequestPdu => new GetNextRequestMessage(id, version, community, variables),
                    _ => new GetBulkRequestMessage(id, version, community, 0, maxRepetitions, variables),
                };
                return await engine._transport.GetResponseAsync(request, endpoint, timeoutMs, ct).WaitAsync(ct).ConfigureAwait(false);
            }

            _privacy ??= BuildPrivacy();
            _engineReport ??= await engine._transport.DiscoverAsync(new Discovery(engine.NextId(), engine.NextId(), MaxMessageSize),
                endpoint, timeoutMs, ct).WaitAsync(ct).ConfigureAwait(false);
            for (var attempt = 0; ; attempt++)
            {
                var user = new OctetString(credentials.UserName ?? "");
                var context = new OctetString(credentials.ContextName ?? "");
                var (messageId, requestId) = (engine.NextId(), engine.NextId());
                ISnmpMessage request = pdu switch
                {
                    SnmpType.GetRequestPdu => new GetRequestMessage(VersionCode.V3, messageId, requestId, user, context, variables, _privacy, MaxMessageSize, _engineReport),
                    SnmpType.GetNextRequestPdu => new GetNextRequestMessage(VersionCode.V3, messageId, requestId, user, context, variables, _privacy, MaxMessageSize, _engineReport),
                    _ => new GetBulkRequestMessage(VersionCode.V3, messageId, requestId, user, context, 0, maxRepetitions, variables, _privacy, MaxMessageSize, _engineReport),
                };
                var reply = await engine._transport.GetResponseAsync(request, endpoint, timeoutMs, ct).WaitAsync(ct).ConfigureAwait(false);
                if (reply is not ReportMessage report) return reply;
                var refusal = Classify(report, out var counter);
                // A notInTimeWindow report carries the agent's current boots and time: resend once with them.
                if (refusal == SnmpUsmRefusal.NotInTimeWindow && attempt == 0)
                {
                    _engineReport = report;
                    continue;
                }
                throw new SnmpRefusedException($"the agent refused the SNMPv3 request for user '{credentials.UserName}': {Describe(refusal)} ({counter})", refusal);
            }
        }

        private IPrivacyProvider BuildPrivacy()
        {
            if (credentials.AuthProtocol == SnmpAuthProtocol.None)
                return new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            var auth = SnmpProviderFactory.CreateAuthenticationProvider(credentials.AuthProtocol, new OctetString(credentials.AuthPassword ?? ""), engine._logger);
            return credentials.SecurityLevel == SnmpSecurityLevel.AuthPriv
                ? SnmpProviderFactory.CreatePrivacyProvider(credentials.PrivProtocol, new OctetString(credentials.PrivPassword ?? ""), auth, engine._logger)
                : new DefaultPrivacyProvider(auth);
        }

        private static SnmpUsmRefusal Classify(ReportMessage report, out string counter)
        {
            var first = report.Variables.FirstOrDefault();
            counter = first?.Id.ToString() ?? "empty report";
            // usmStats.N.0 with N = 1..6 lines up with SnmpUsmRefusal's values.
            return first is not null && first.Id.IsBelow(UsmStats) && first.Id.ToNumerical() is { Length: 11 } ids && ids[9] is >= 1 and <= 6
                ? (SnmpUsmRefusal)ids[9]
                : SnmpUsmRefusal.Unrecognised;
        }

        private static string Describe(SnmpUsmRefusal refusal) => refusal switch
        {
            SnmpUsmRefusal.UnsupportedSecurityLevel => "unsupported security level",
            SnmpUsmRefusal.NotInTimeWindow => "not in time window",
            SnmpUsmRefusal.UnknownUserName => "unknown user name",
            SnmpUsmRefusal.UnknownEngineId => "unknown engine ID",
            SnmpUsmRefusal.WrongDigest => "wrong digest (authentication password or protocol)",
            SnmpUsmRefusal.DecryptionError => "decryption error (privacy password or protocol)",
            _ => "unrecognised report",
        };
    }
}
