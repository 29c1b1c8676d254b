using System.Globalization;
using System.Text;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Decodes IEEE 802.3 Slow Protocols frames, EtherType 0x8809, sent to 01:80:C2:00:00:02.
/// </summary>
/// <remarks>
/// <para>
/// The first body byte is the subtype (IEEE 802.3 Annex 57A): 1 LACP, 2 Marker, 3 OAM,
/// 10 OSSP (ITU-T G.8264 ESMC); 0 is reserved. LACPDUs (IEEE 802.1AX §6.4.2, formerly 802.3ad
/// clause 43.4.2.2) are decoded in full; the other subtypes are named and left undecoded.
/// </para>
/// <para>
/// A LACPDU is version(1) then TLVs of type(1), length(1) — the length counts both header
/// bytes — and value: Actor Information (1) and Partner Information (2), 20 bytes each:
/// system priority(2), system(6), key(2), port priority(2), port(2), state(1), reserved(3);
/// Collector Information (3), 16 bytes: collector max delay(2), reserved(12); Terminator (0), length 0.
/// </para>
/// </remarks>
public static class SlowProtocolsDecoder
{
    /// <summary>EtherType of Slow Protocols frames.</summary>
    public const ushort EtherType = 0x8809;

    /// <summary>The Slow Protocols multicast address.</summary>
    public const string SlowProtocolsAddress = "01:80:C2:00:00:02";

    public const byte SubtypeLacp = 0x01;
    public const byte SubtypeMarker = 0x02;
    public const byte SubtypeOam = 0x03;
    public const byte SubtypeOssp = 0x0A;

    public const byte LacpTlvTerminator = 0x00;
    public const byte LacpTlvActor = 0x01;
    public const byte LacpTlvPartner = 0x02;
    public const byte LacpTlvCollector = 0x03;

    /// <summary>Length of the Actor and Partner Information TLVs, header included.</summary>
    public const int LacpInfoTlvLength = 20;

    /// <summary>Length of the Collector Information TLV, header included.</summary>
    public const int LacpCollectorTlvLength = 16;

    // Actor/partner state bits (IEEE 802.1AX §6.4.2.3).
    public const byte StateActivity = 0x01;
    public const byte StateTimeout = 0x02;
    public const byte StateAggregation = 0x04;
    public const byte StateSynchronization = 0x08;
    public const byte StateCollecting = 0x10;
    public const byte StateDistributing = 0x20;
    public const byte StateDefaulted = 0x40;
    public const byte StateExpired = 0x80;

    /// <summary>Decodes the body of an EtherType 0x8809 frame, starting at its subtype byte.</summary>
    public static L2Frame Decode(L2DecodeContext ctx)
    {
        var p = ctx.Payload;
        if (p.Length < 1)
            return ctx.NotDecoded("body is empty; a Slow Protocols frame begins with a subtype byte");

        byte subtype = p[0];
        return subtype switch
        {
            SubtypeLacp => DecodeLacp(ctx, p),
            SubtypeMarker => ctx.NotDecoded($"Marker PDU (subtype 0x{subtype:X2}, IEEE 802.1AX Marker protocol) — its body is not decoded by this build"),
            SubtypeOam => ctx.NotDecoded($"OAMPDU (subtype 0x{subtype:X2}, IEEE 802.3 clause 57 Ethernet OAM) — its body is not decoded by this build"),
            SubtypeOssp => ctx.NotDecoded($"OSSP (subtype 0x{subtype:X2}, ITU-T G.8264 ESMC) — its body is not decoded by this build"),
            0x00 => ctx.NotDecoded("subtype 0x00 is reserved (IEEE 802.3 Annex 57A); no protocol uses it"),
            _ => ctx.NotDecoded($"subtype 0x{subtype:X2} is not assigned to a Slow Protocol this build knows (1 LACP, 2 Marker, 3 OAM, 10 OSSP)"),
        };
    }

    private static L2Frame DecodeLacp(L2DecodeContext ctx, byte[] p)
    {
        if (p.Length < 2)
            return ctx.NotDecoded("LACPDU ends before its version byte");

        byte version = p[1];
        LacpPort? actor = null, partner = null;
        int? collectorMaxDelay = null;
        bool terminated = false;
        var unknown = new List<string>();

        int at = 2;
        while (at + 2 <= p.Length)
        {
            byte type = p[at];
            byte length = p[at + 1];
            if (type == LacpTlvTerminator)
            {
                terminated = true;
                break;
            }
            // The length counts the type and length bytes; shorter would stall the walk.
            if (length < 2 || at + length > p.Length)
                break;

            switch (type)
            {
                case LacpTlvActor when length >= LacpInfoTlvLength:
                    actor = ReadPort(p, at + 2);
                    break;
                case LacpTlvPartner when length >= LacpInfoTlvLength:
                    partner = ReadPort(p, at + 2);
                    break;
                case LacpTlvCollector when length >= 4:
                    collectorMaxDelay = (p[at + 2] << 8) | p[at + 3];
                    break;
                default:
                    unknown.Add($"  TLV 0x{type:X2}:        {Convert.ToHexString(p, at + 2, length - 2)}");
                    break;
            }
            at += length;
        }

        if (actor is null || partner is null)
        {
            return ctx.NotDecoded(actor is null
                ? "LACPDU carries no 20-byte Actor Information TLV"
                : "LACPDU carries no 20-byte Partner Information TLV");
        }

        var sb = new StringBuilder();
        sb.AppendLine($"LACPDU (IEEE 802.1AX Link Aggregation Control Protocol) from {ctx.SourceMac}");
        sb.AppendLine($"  Version:       {version}");
        AppendPort(sb, "Actor", actor.Value);
        AppendPort(sb, "Partner", partner.Value);
        if (collectorMaxDelay is int delay)
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Collector max delay: {0} (tens of microseconds)", delay));
        foreach (var line in unknown)
            sb.AppendLine(line);
        if (!terminated)
            sb.AppendLine("  Terminator TLV: missing — the TLV walk ended before it");
        sb.AppendLine(string.Equals(ctx.DestMac, SlowProtocolsAddress, StringComparison.OrdinalIgnoreCase)
            ? $"  Destination:   {ctx.DestMac} (the Slow Protocols address)"
            : $"  Destination:   {ctx.DestMac} — Slow Protocols frames are expected at {SlowProtocolsAddress}");

        string summary =
            $"LACP: actor {actor.Value.System} key {actor.Value.Key} port {actor.Value.Port} [{string.Join(", ", StateNames(actor.Value.State))}]" +
            $" — partner {(partner.Value.System == "00:00:00:00:00:00" ? "(none)" : partner.Value.System)} key {partner.Value.Key} port {partner.Value.Port}" +
            $" [{string.Join(", ", StateNames(partner.Value.State))}]";

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = L2FrameType.LACP,
            ProtocolLabel = "LACP",
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = summary,
            DecodedDetail = sb.ToString(),
        };
    }

    /// <summary>The state bits named, low bit first; bits 0 and 1 are always named either way.</summary>
    public static IReadOnlyList<string> StateNames(byte state)
    {
        var names = new List<string>
        {
            (state & StateActivity) != 0 ? "Active" : "Passive",
            (state & StateTimeout) != 0 ? "Short timeout" : "Long timeout",
        };
        if ((state & StateAggregation) != 0) names.Add("Aggregatable");
        else names.Add("Individual");
        if ((state & StateSynchronization) != 0) names.Add("In sync");
        if ((state & StateCollecting) != 0) names.Add("Collecting");
        if ((state & StateDistributing) != 0) names.Add("Distributing");
        if ((state & StateDefaulted) != 0) names.Add("Defaulted");
        if ((state & StateExpired) != 0) names.Add("Expired");
        return names;
    }

    private static LacpPort ReadPort(byte[] p, int at) => new(
        (p[at] << 8) | p[at + 1],
        $"{p[at + 2]:X2}:{p[at + 3]:X2}:{p[at + 4]:X2}:{p[at + 5]:X2}:{p[at + 6]:X2}:{p[at + 7]:X2}",
        (p[at + 8] << 8) | p[at + 9],
        (p[at + 10] << 8) | p[at + 11],
        (p[at + 12] << 8) | p[at + 13],
        p[at + 14]);

    private static void AppendPort(StringBuilder sb, string side, LacpPort port)
    {
        sb.AppendLine($"  {side + " system:",-22}{port.SystemPriority} / {port.System}");
        sb.AppendLine($"  {side + " key:",-22}{port.Key}");
        sb.AppendLine($"  {side + " port:",-22}{port.PortPriority} / {port.Port}");
        sb.AppendLine($"  {side + " state:",-22}0x{port.State:X2} ({string.Join(", ", StateNames(port.State))})");
    }

    /// <summary>One Actor or Partner Information TLV's fields.</summary>
    private readonly record struct LacpPort(int SystemPriority, string System, int Key, int PortPriority, int Port, byte State);
}
