using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;

namespace TelvoMex.Tests;

/// <summary>
/// SnmpEngine against the real net-snmp agent that .ci/servers starts on loopback
/// (port from TELVOMEX_SNMPD_PORT, 16161 when unset; community "public"; v3 user "telvomex",
/// SHA-1 / AES-128), and the SNMP encoding against a byte layout worked out from RFC 1157 / X.690.
/// </summary>
public sealed class SnmpTests
{
    private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("TELVOMEX_SNMPD_PORT"), out var p) ? p : 16161;
    private static readonly SnmpCredentials V2c = new() { Version = SnmpVersion.V2c, Community = "public" };
    private static readonly SnmpCredentials V3 = new()
    {
        Version = SnmpVersion.V3, UserName = "telvomex",
        AuthProtocol = SnmpAuthProtocol.Sha1, AuthPassword = "testauth123",
        PrivProtocol = SnmpPrivProtocol.Aes128, PrivPassword = "testpriv123",
    };

    private static SnmpEngine Engine() => new(NullLogger<SnmpEngine>.Instance, new MibDictionary(), new SharpSnmpTransport(),
        new DnsResolver(NullLogger<DnsResolver>.Instance, new DnsAllowed()));

    [Fact]
    public async Task V2cProbeReadsTheSystemGroupAndWalksTheInterfaceTable()
    {
        var engine = Engine();
        var probe = await engine.ProbeHostAsync(IPAddress.Loopback, V2c, Port, 2000);
        Assert.True(probe.IsResponsive, $"snmpd on 127.0.0.1:{Port} did not answer v2c: {probe.Error}");
        Assert.False(string.IsNullOrEmpty(probe.SysName));
        Assert.NotNull(probe.Uptime);
        Assert.Equal("Net-SNMP", probe.Vendor);

        var walk = await engine.WalkAsync("localhost", "1.3.6.1.2.1.2.2.1.2", V2c, Port, 2000);
        Assert.Equal(SnmpWalkStatus.Succeeded, walk.Status);
        Assert.NotEmpty(walk.Results);
        Assert.All(walk.Results, r => Assert.StartsWith("ifDescr.", r.Name));
        Assert.Contains(walk.Results, r => r.Value == "lo");
    }

    [Fact]
    public async Task V3AuthPrivProbeAndWalkAnswerWithTheSameSystemGroup()
    {
        var engine = Engine();
        var probe = await engine.ProbeHostAsync(IPAddress.Loopback, V3, Port, 3000);
        Assert.True(probe.IsResponsive, $"v3 SHA-1/AES-128 probe failed: {probe.Error} ({probe.UsmRefusal})");
        Assert.Null(probe.Community);

        var walk = await engine.WalkAsync("127.0.0.1", "1.3.6.1.2.1.1", V3, Port, 3000, 10);
        Assert.True(walk.IsComplete, $"{walk.Status}: {walk.Reason}");
        Assert.Contains(walk.Results, r => r.Name == "sysName.0" && r.Value == probe.SysName);
        Assert.Contains(walk.Results, r => r.Name == "sysDescr.0");
    }

    [Fact]
    public async Task WrongCommunityTimesOutAndWrongPasswordIsRefused()
    {
        var engine = Engine();
        var silent = await engine.ProbeHostAsync(IPAddress.Loopback, V2c with { Community = "not-public" }, Port, 700);
        Assert.False(silent.IsResponsive);
        Assert.Contains("no SNMP answer", silent.Error);

        var walk = await engine.WalkAsync("127.0.0.1", "1.3.6.1.2.1.1", V2c with { Community = "not-public" }, Port, 700);
        Assert.Equal(SnmpWalkStatus.TimedOut, walk.Status);
        Assert.Equal(TimeSpan.FromMilliseconds(700), walk.TimedOutAfter);

        var refused = await engine.ProbeHostAsync(IPAddress.Loopback, V3 with { AuthPassword = "wrong-password" }, Port, 2000);
        Assert.False(refused.IsResponsive);
        Assert.Equal(SnmpUsmRefusal.WrongDigest, refused.UsmRefusal);
    }

    [Fact]
    public void GetRequestEncodesToTheClassicV2cLayout()
    {
        var request = new GetRequestMessage(1, VersionCode.V2, new OctetString("public"),
            [new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.5.0"))]);
        byte[] expected =
        [
            0x30, 0x26, 0x02, 0x01, 0x01, 0x04, 0x06, (byte)'p', (byte)'u', (byte)'b', (byte)'l', (byte)'i', (byte)'c',
            0xA0, 0x19, 0x02, 0x01, 0x01, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00,
            0x30, 0x0E, 0x30, 0x0C, 0x06, 0x08, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x01, 0x05, 0x00, 0x05, 0x00,
        ];
        Assert.Equal(expected, request.ToBytes());

        // Sign and width edges: two's complement needs a 0x00 / 0xFF lead byte, unsigned types a 0x00
        // when the top bit is set, and sub-identifiers above 127 take base-128 continuation bytes.
        Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, new Integer32(128).ToBytes());
        Assert.Equal(new byte[] { 0x02, 0x02, 0xFF, 0x7F }, new Integer32(-129).ToBytes());
        Assert.Equal(new byte[] { 0x41, 0x05, 0x00, 0xFF, 0xFF, 0xFF, 0xFF }, new Counter32(uint.MaxValue).ToBytes());
        Assert.Equal(new byte[] { 0x06, 0x07, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x94, 0x4C }, new ObjectIdentifier("1.3.6.1.4.1.2636").ToBytes());
    }

    private sealed class DnsAllowed : IAirgapPolicy
    {
        public bool AllowExternalEnrichment => false;
        public bool AllowInAppDns => true;
        public event EventHandler? Changed { add { } remove { } }
    }
}
