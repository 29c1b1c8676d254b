// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): SNMP messages — v1/v2c community
// messages (RFC 1157, RFC 3416) and SNMPv3 messages with the User-based Security Model (RFC 3412,
// RFC 3414), engine discovery, and the UDP request/response exchange.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>One SNMP message: a PDU plus its version's wrapping.</summary>
public interface ISnmpMessage
{
    VersionCode Version { get; }
    SnmpType TypeCode { get; }
    int MessageId { get; }
    int RequestId { get; }
    ErrorCode ErrorStatus { get; }
    int ErrorIndex { get; }
    IList<Variable> Variables { get; }
    byte[] ToBytes();
}

/// <summary>Common encoding and decoding of every message kind.</summary>
public abstract class SnmpMessage : ISnmpMessage
{
    private const byte FlagAuth = 0x01, FlagPriv = 0x02, FlagReportable = 0x04;
    private const int UsmSecurityModel = 3;

    public VersionCode Version { get; internal set; }
    public SnmpType TypeCode { get; internal set; }
    public int MessageId { get; internal set; }
    public int RequestId { get; internal set; }
    /// <summary>error-status, or non-repeaters in a GetBulk PDU.</summary>
    internal int Field1 { get; set; }
    /// <summary>error-index, or max-repetitions in a GetBulk PDU.</summary>
    internal int Field2 { get; set; }
    public ErrorCode ErrorStatus => (ErrorCode)Field1;
    public int ErrorIndex => Field2;
    public IList<Variable> Variables { get; internal set; } = new List<Variable>();
    public OctetString Community { get; internal set; } = OctetString.Empty;
    public OctetString UserName { get; internal set; } = OctetString.Empty;
    public OctetString ContextName { get; internal set; } = OctetString.Empty;
    public OctetString EngineId { get; internal set; } = OctetString.Empty;
    public int EngineBoots { get; internal set; }
    public int EngineTime { get; internal set; }
    internal int MaxMessageSize { get; set; } = 65507;
    internal bool Reportable { get; set; }
    internal IPrivacyProvider? Privacy { get; set; }
    /// <summary>When this message arrived (decoded messages only); engine time advances from here.</summary>
    internal long ReceivedAtTicks { get; set; } = Environment.TickCount64;

    /// <summary>The id a reply carries back: msgID for v3, request-id otherwise.</summary>
    internal int MatchId => Version == VersionCode.V3 ? MessageId : RequestId;

    internal void InitCommunity(SnmpType type, int requestId, VersionCode version, OctetString community, IList<Variable> variables, int f1 = 0, int f2 = 0)
    {
        if (version == VersionCode.V3) throw new ArgumentException("Use the SNMPv3 constructor for v3 messages.", nameof(version));
        (TypeCode, RequestId, MessageId, Version, Community, Variables, Field1, Field2) =
            (type, requestId, requestId, version, community ?? throw new ArgumentNullException(nameof(community)), variables, f1, f2);
    }

    internal void InitV3(SnmpType type, VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ReportMessage report, int f1 = 0, int f2 = 0)
    {
        if (version != VersionCode.V3) throw new ArgumentException("This constructor builds SNMPv3 messages.", nameof(version));
        ArgumentNullException.ThrowIfNull(report);
        (TypeCode, Version, MessageId, RequestId, UserName, ContextName, Variables, Privacy, MaxMessageSize, Field1, Field2) =
            (type, version, messageId, requestId, userName, contextName ?? OctetString.Empty, variables, privacy ?? throw new ArgumentNullException(nameof(privacy)), maxMessageSize, f1, f2);
        EngineId = report.EngineId;
        EngineBoots = report.EngineBoots;
        // The agent's clock has moved on since its report arrived (RFC 3414 2.3).
        EngineTime = report.EngineTime + (int)((Environment.TickCount64 - report.ReceivedAtTicks) / 1000);
        Reportable = true;
    }

    private byte[] PduBytes() => Ber.Sequence((byte)TypeCode, Ber.Integer(RequestId), Ber.Integer(Field1), Ber.Integer(Field2),
        Ber.Sequence((byte)SnmpType.Sequence, Variables.Select(v => v.ToBytes()).ToArray()));

    public byte[] ToBytes()
    {
        if (Version != VersionCode.V3)
            return Ber.Sequence((byte)SnmpType.Sequence, Ber.Integer((int)Version), Community.ToBytes(), PduBytes());

        var privacy = Privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
        var auth = privacy.AuthenticationProvider;
        var engineId = EngineId.GetRaw();
        var flags = (byte)((auth is DefaultAuthenticationProvider ? 0 : FlagAuth) | (privacy is DefaultPrivacyProvider ? 0 : FlagPriv) | (Reportable ? FlagReportable : 0));
        var scoped = Ber.Sequence((byte)SnmpType.Sequence, EngineId.ToBytes(), ContextName.ToBytes(), PduBytes());
        var privParams = Array.Empty<byte>();
        var msgData = (flags & FlagPriv) != 0 ? Ber.OctetString(privacy.Encrypt(scoped, engineId, EngineBoots, EngineTime, out privParams)) : scoped;

        // USM parameters with a zeroed digest whose absolute offset is tracked so it can be filled in after hashing.
        var beforeAuth = Ber.Concat(EngineId.ToBytes(), Ber.Integer(EngineBoots), Ber.Integer(EngineTime), UserName.ToBytes());
        var authTlv = Ber.OctetString(new byte[auth.DigestLength]);
        var usmInner = Ber.Concat(beforeAuth, authTlv, Ber.OctetString(privParams));
        var usm = Ber.Tlv((byte)SnmpType.Sequence, usmInner);
        var security = Ber.OctetString(usm);
        var header = Ber.Concat(Ber.Integer(3), Ber.Sequence((byte)SnmpType.Sequence, Ber.Integer(MessageId), Ber.Integer(MaxMessageSize),
            Ber.OctetString([flags]), Ber.Integer(UsmSecurityModel)));
        var inner = Ber.Concat(header, security, msgData);
        var whole = Ber.Tlv((byte)SnmpType.Sequence, inner);
        if ((flags & FlagAuth) != 0)
        {
            var offset = (whole.Length - inner.Length) + header.Length + (security.Length - usm.Length) + (usm.Length - usmInner.Length)
                         + beforeAuth.Length + (authTlv.Length - auth.DigestLength);
            auth.ComputeHash(whole, engineId).CopyTo(whole, offset);
        }
        return whole;
    }

    /// <summary>Decodes a message; v3 replies are checked and decrypted with the request's privacy provider.</summary>
    internal static SnmpMessage Parse(byte[] bytes, IPrivacyProvider? privacy)
    {
        var message = new BerReader(bytes).ReadConstructed((byte)SnmpType.Sequence);
        var version = (VersionCode)message.ReadInteger();
        if (version != VersionCode.V3)
        {
            var community = new OctetString(message.ReadOctets());
            var decoded = ParsePdu(message);
            (decoded.Version, decoded.Community, decoded.MessageId) = (version, community, decoded.RequestId);
            return decoded;
        }

        var global = message.ReadConstructed((byte)SnmpType.Sequence);
        var messageId = (int)global.ReadInteger();
        var maxSize = (int)global.ReadInteger();
        var flags = global.ReadOctets() is [var f, ..] ? f : throw new FormatException("Empty msgFlags.");
        if (global.ReadInteger() != UsmSecurityModel) throw new FormatException("Only the User-based Security Model is supported.");
        var securityParameters = message.ReadOctets(out var usmOffset);
        var usm = new BerReader(bytes, usmOffset, securityParameters.Length).ReadConstructed((byte)SnmpType.Sequence);
        var engineId = usm.ReadOctets();
        var boots = (int)usm.ReadInteger();
        var time = (int)usm.ReadInteger();
        var user = usm.ReadOctets();
        var digest = usm.ReadOctets(out var digestOffset);
        var privParams = usm.ReadOctets();

        if ((flags & FlagAuth) != 0)
        {
            var auth = privacy?.AuthenticationProvider ?? throw new CryptographicException("An authenticated reply arrived for an unauthenticated request.");
            var copy = (byte[])bytes.Clone();
            Array.Clear(copy, digestOffset, digest.Length);
            if (digest.Length != auth.DigestLength || !CryptographicOperations.FixedTimeEquals(auth.ComputeHash(copy, engineId), digest))
                throw new CryptographicException("The reply's authentication digest does not match: wrong authentication password or protocol.");
        }

        BerReader scoped;
        if ((flags & FlagPriv) != 0)
        {
            var plain = (privacy ?? throw new CryptographicException("An encrypted reply arrived for an unencrypted request."))
                .Decrypt(message.ReadOctets(), engineId, boots, time, privParams);
            scoped = new BerReader(plain).ReadConstructed((byte)SnmpType.Sequence);
        }
        else scoped = message.ReadConstructed((byte)SnmpType.Sequence);
        scoped.ReadOctets();
        var contextName = new OctetString(scoped.ReadOctets());
        var result = ParsePdu(scoped);
        (result.Version, result.MessageId, result.MaxMessageSize, result.EngineId, result.EngineBoots, result.EngineTime, result.UserName, result.ContextName) =
            (version, messageId, maxSize, new OctetString(engineId), boots, time, new OctetString(user), contextName);
        return result;
    }

    private static SnmpMessage ParsePdu(BerReader reader)
    {
        var (tag, offset, length) = reader.Read();
        var pdu = new BerReader(reader.Buffer, offset, length);
        SnmpMessage result = (SnmpType)tag switch
        {
            SnmpType.ResponsePdu => new ResponseMessage(),
            SnmpType.ReportPdu => new ReportMessage(),
            _ => throw new FormatException($"Unexpected PDU type 0x{tag:X2} in a reply."),
        };
        result.TypeCode = (SnmpType)tag;
        result.RequestId = (int)pdu.ReadInteger();
        result.Field1 = (int)pdu.ReadInteger();
        result.Field2 = (int)pdu.ReadInteger();
        var bindings = pdu.ReadConstructed((byte)SnmpType.Sequence);
        var variables = new List<Variable>();
        while (bindings.HasMore)
        {
            var vb = bindings.ReadConstructed((byte)SnmpType.Sequence);
            var id = vb.ReadData() as ObjectIdentifier ?? throw new FormatException("A variable binding must start with an OID.");
            variables.Add(new Variable(id, vb.ReadData()));
        }
        result.Variables = variables;
        return result;
    }
}

public sealed class GetRequestMessage : SnmpMessage
{
    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables) =>
        InitCommunity(SnmpType.GetRequestPdu, requestId, version, community, variables);

    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ReportMessage report) =>
        InitV3(SnmpType.GetRequestPdu, version, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report);
}

public sealed class GetNextRequestMessage : SnmpMessage
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables) =>
        InitCommunity(SnmpType.GetNextRequestPdu, requestId, version, community, variables);

    public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ReportMessage report) =>
        InitV3(SnmpType.GetNextRequestPdu, version, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report);
}

/// <summary>GetBulk (v2c/v3 only): non-repeaters and max-repetitions take the error fields' places.</summary>
public sealed class GetBulkRequestMessage : SnmpMessage
{
    public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
    {
        if (version == VersionCode.V1) throw new ArgumentException("GetBulk does not exist in SNMPv1.", nameof(version));
        InitCommunity(SnmpType.GetBulkRequestPdu, requestId, version, community, variables, nonRepeaters, maxRepetitions);
    }

    public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ReportMessage report) =>
        InitV3(SnmpType.GetBulkRequestPdu, version, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report, nonRepeaters, maxRepetitions);

    public int NonRepeaters => Field1;
    public int MaxRepetitions => Field2;
}

/// <summary>A Response-PDU from an agent.</summary>
public sealed class ResponseMessage : SnmpMessage
{
    internal ResponseMessage() { }
}

/// <summary>A Report-PDU: carries the agent's engine ID, boots and time, and usmStats counters when it refuses.</summary>
public sealed class ReportMessage : SnmpMessage
{
    internal ReportMessage() { }
}

/// <summary>SNMPv3 engine discovery (RFC 3414 4): an empty, reportable, unauthenticated request.</summary>
public sealed class Discovery
{
    private readonly GetRequestMessage _request;

    public Discovery(int messageId, int requestId, int maxMessageSize)
    {
        var empty = new ReportMessage { ReceivedAtTicks = Environment.TickCount64 };
        _request = new GetRequestMessage(VersionCode.V3, messageId, requestId, OctetString.Empty, OctetString.Empty,
            new List<Variable>(), new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance), maxMessageSize, empty);
    }

    public byte[] ToBytes() => _request.ToBytes();

    /// <summary>Sends the discovery request and returns the agent's report.</summary>
    public ReportMessage GetResponse(int timeout, IPEndPoint receiver) =>
        _request.GetResponse(timeout, receiver) as ReportMessage
        ?? throw new InvalidOperationException("The agent answered engine discovery without a Report-PDU.");
}

public static class SnmpMessageExtension
{
    /// <summary>
    /// Sends <paramref name="request"/> over UDP and waits up to <paramref name="timeout"/> ms for the reply
    /// carrying the same id from <paramref name="receiver"/>; throws <see cref="TimeoutException"/> when none comes.
    /// </summary>
    public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        var message = request as SnmpMessage ?? throw new ArgumentException("Unsupported message type.", nameof(request));
        using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        var any = receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        socket.Bind(new IPEndPoint(any, 0));
        socket.SendTo(message.ToBytes(), receiver);
        var deadline = Environment.TickCount64 + timeout;
        var buffer = new byte[65535];
        while (true)
        {
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0) throw new TimeoutException($"No response from {receiver} within {timeout} ms.");
            socket.ReceiveTimeout = (int)Math.Max(1, remaining);
            EndPoint from = new IPEndPoint(any, 0);
            int length;
            try { length = socket.ReceiveFrom(buffer, ref from); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.TimedOut or SocketError.WouldBlock or SocketError.ConnectionReset) { continue; }
            if (!from.Equals(receiver)) continue;
            var reply = SnmpMessage.Parse(buffer[..length], message.Privacy);
            if (reply.MatchId == message.MatchId) { reply.ReceivedAtTicks = Environment.TickCount64; return reply; }
        }
    }
}
