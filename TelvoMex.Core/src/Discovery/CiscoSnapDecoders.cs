using System.Net;
using System.Text;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Inspectors of Cisco frames carried as SNAP: <see cref="L2FrameType.DTP"/> and <see cref="L2FrameType.VTP"/> both
/// ride SNAP org 00-00-0C; PAgP/UDLD ride SNAP org 00-00-0C too, but their group addresses already route them to
/// their own types before the org is read.
/// Every literal tag value and field offset below is in Cisco's published DTP, VTP v1/v2, UDLD and PAgP format, and
/// a claim this build has not checked against a capture says so where it is made — see <see cref="TryReadEchoPairs"/>.
/// </summary>
internal static class CiscoSnapDecoders
{
    /// <summary>Cisco SSTP address, 01-00-0C-CC-CC-CD: PVST+ BPDUs travel here as well as in the IEEE range.</summary>
    private const string CiscoSstpAddress = "01:00:0C:CC:CC:CD";

    #region DTP — SNAP 00-00-0C / PID 0x2004

    /// <summary>DTP's protocol id under SNAP 00-00-0C.</summary>
    internal const ushort DtpProtocolIdentifier = 0x2004;

    internal const ushort DtpDomainTlv = 0x0001;     // VTP domain name, printable
    internal const ushort DtpStatusTlv = 0x0002;     // operating trunk status
    internal const ushort DtpTypeTlv = 0x0003;       // operating encapsulation
    internal const ushort DtpSenderIdTlv = 0x0004;   // six-byte sender id

    /// <summary>
    /// The TOS bit and TAS bits share the status byte; the TOT and TAT bits share the type byte.
    /// </summary>
    private const byte DtpTosMask = 0x80;            // TOS: 1 = trunk
    private const byte DtpTasMask = 0x07;            // trunk administrative status
    private const byte DtpTotMask = 0xE0;            // trunk operating encapsulation
    private const int DtpTotShift = 5;
    private const byte DtpTatMask = 0x07;            // administrative encapsulation

    #endregion

    #region VTP — SNAP 00-00-0C / PID 0x2003

    /// <summary>VTP's protocol id under SNAP 00-00-0C.</summary>
    internal const ushort VtpProtocolIdentifier = 0x2003;

    internal const byte VtpSummaryAdvertisement = 1;
    internal const byte VtpSubsetAdvertisement = 2;
    internal const byte VtpAdvertisementRequest = 3;
    internal const byte VtpJoin = 4;                 // pre-standard VTPv3, PDU_TYPE 4

    /// <summary>The domain-name field, NUL-padded, is this many bytes in every VTP message that carries one.</summary>
    internal const int VtpDomainFieldLength = 32;

    /// <summary>Version(1), message type(1), followers(1), domain length(1), domain(32), then revision(4), updater(4),
    /// timestamp(12) and the MD5 digest(16): 72 bytes.</summary>
    internal const int VtpSummaryLength = 1 + 1 + 1 + 1 + VtpDomainFieldLength + 4 + 4 + 12 + 16;

    /// <summary>Version(1), message type(1), sequence(1), domain length(1), domain(32) and revision(4).
    /// A summary ends at 72; a subset's prefix ends at 40, before the VLAN records.</summary>
    internal const int VtpSubsetPrefixLength = 1 + 1 + 1 + 1 + VtpDomainFieldLength + 4;

    /// <summary>Version(1), message type(1), reserved(1), domain length(1), domain(32), then the start value a requester
    /// continues a sequence of advertisements from.</summary>
    internal const int VtpRequestLength = 1 + 1 + 1 + 1 + VtpDomainFieldLength + 2;

    #endregion

    #region UDLD — SNAP 00-00-0C / PID 0x0111

    /// <summary>UDLD's protocol id under SNAP 00-00-0C.</summary>
    internal const ushort UdldProtocolIdentifier = 0x0111;

    /// <summary>
    /// The version and opcode share the first byte of the UDLD header.
    /// </summary>
    private const byte UdldVersionMask = 0xE0;       // top three bits of the first byte
    private const int UdldVersionShift = 5;
    private const byte UdldOpcodeMask = 0x1F;        // bottom five bits of the first byte
    private const byte UdldFlagRt = 0x01;            // request extra probes while determining the far end
    private const byte UdldFlagRsy = 0x02;           // signal the far end to resynchronise its cache

    internal const ushort UdldDeviceIdTlv = 0x0001;
    internal const ushort UdldPortIdTlv = 0x0002;
    internal const ushort UdldEchoTlv = 0x0003;
    internal const ushort UdldMessageIntervalTlv = 0x0004;
    internal const ushort UdldTimeoutIntervalTlv = 0x0005;
    internal const ushort UdldDeviceNameTlv = 0x0006;
    internal const ushort UdldSequenceNumberTlv = 0x0007;

    #endregion

    #region PAgP — SNAP 00-00-0C / PID 0x0104

    /// <summary>PAgP's protocol id under SNAP 00-00-0C.</summary>
    internal const ushort PagpProtocolIdentifier = 0x0104;

    internal const byte PagpInfoPdu = 1;
    internal const byte PagpFlushPdu = 2;

    /// <summary>Version(1), flags(1), local block(20), partner block(20), partner count(2), TLV count(2).</summary>
    internal const int PagpInfoLength = 1 + 1 + 20 + 20 + 2 + 2;

    /// <summary>Version(1), flags(1), local MAC(6), partner MAC(6), transaction id(4).</summary>
    internal const int PagpFlushLength = 1 + 1 + 6 + 6 + 4;

    private const byte PagpFlagSlowHello = 0x01;
    private const byte PagpFlagAutoMode = 0x02;       // clear = desirable mode
    private const byte PagpFlagConsistentState = 0x04;

    internal const ushort PagpDeviceNameTlv = 0x0001;
    internal const ushort PagpPortNameTlv = 0x0002;
    internal const ushort PagpAgportMacTlv = 0x0003;

    #endregion

    #region PVST+ — SNAP 00-00-0C / PID 0x010B

    /// <summary>PVST+ (SSTP)'s protocol id under SNAP 00-00-0C.</summary>
    internal const ushort PvstProtocolIdentifier = 0x010B;

    /// <summary>The PVST+ per-VLAN TLV sits after the standard 802.1D BPDU: 35 bytes of fours, twos and one eight,
    /// then one more byte.</summary>
    internal const int PvstTlvOffset = 35 + 1;

    /// <summary>PvstTlv is TLV type 0; its two-byte value is this frame's VLAN.</summary>
    internal const ushort PvstOriginatingVlanTlv = 0;

    #endregion

    /// <summary>
    /// Decodes a DTP body: a version byte, then TLVs whose length includes their header. It refuses
    /// an empty body or one with no status or type TLV.
    /// </summary>
    internal static L2Frame DecodeDtp(L2DecodeContext ctx)
    {
        byte[] payload = ctx.Payload;
        if (payload.Length < 1)
        {
            return ctx.NotDecoded("body is empty; DTP begins with a version byte");
        }

        byte version = payload[0];
        string? domain = null;
        byte? status = null;
        byte? encapsulation = null;
        string? senderId = null;
        // Unknown TLVs are collected in arrival order and written after the known fields.
        List<string> unknown = [];
        foreach (CiscoTlvReader.Tlv tlv in CiscoTlvReader.Read(payload, 1, CiscoTlvLength.IncludesHeader))
        {
            ReadOnlySpan<byte> value = tlv.Value.Span;
            switch (tlv.Type)
            {
                case DtpDomainTlv:
                    // Trailing NUL padding is trimmed, so a domain that is all NULs becomes empty
                    // and is shown as "(none)".
                    domain = Encoding.ASCII.GetString(value).TrimEnd('\0');
                    break;
                case DtpStatusTlv:
                    // Status and type are one-byte values; anything else under those tags is not the layout.
                    if (value.Length >= 1)
                    {
                        status = value[0];
                    }
                    break;
                case DtpTypeTlv:
                    if (value.Length >= 1)
                    {
                        encapsulation = value[0];
                    }
                    break;
                case DtpSenderIdTlv:
                    // Only an exactly six-byte value is shown as a MAC; any other length is shown
                    // as hex rather than truncated or padded.
                    senderId = value.Length == 6 ? FormatMac(value) : Convert.ToHexString(value);
                    break;
                default:
                    unknown.Add($"  TLV 0x{tlv.Type:X4}:   {Convert.ToHexString(value)}");
                    break;
            }
        }

        // A body with neither a status nor a type TLV is refused, even if it carried a domain or
        // sender id, because nothing here would say what the port does.
        if (status is null && encapsulation is null)
        {
            return ctx.NotDecoded("no DTP status/type TLV in the body");
        }

        StringBuilder sb = new();
        sb.AppendLine($"DTP from {ctx.SourceMac}");
        sb.AppendLine($"  Version:                      {version}");
        sb.AppendLine($"  Domain:                       {(string.IsNullOrEmpty(domain) ? "(none)" : domain)}");
        StringBuilder info = new($"DTP: domain {(string.IsNullOrEmpty(domain) ? "(none)" : domain)}");
        if (status is byte statusByte)
        {
            // Bit 7 gives the operating state and the low three bits give the administrative
            // status. For example, 0x84 reads as Trunk and Auto, and 0x02 reads as Access and Off.
            bool operatingTrunk = (statusByte & DtpTosMask) != 0;
            string operating = operatingTrunk ? "Trunk" : "Access";
            int administrative = statusByte & DtpTasMask;
            string statusName = administrative switch
            {
                1 => "On",
                2 => "Off",
                3 => "Desirable",
                4 => "Auto",
                _ => $"TAS 0x{administrative:X} (unassigned)",
            };
            sb.AppendLine($"  Operating status:             {operating}");
            sb.AppendLine($"  Administrative status:        {statusName}");
            info.Append($" — {statusName}/{operating}");
        }

        if (encapsulation is byte encapsulationByte)
        {
            // The top three bits hold the operating encapsulation and the low three hold the
            // administrative one. For example, 0xA5 gives (0xA5 & 0xE0) >> 5 = 5, which is 802.1Q,
            // and 0xA5 & 0x07 = 5, which is also 802.1Q.
            int operatingEncapsulation = (encapsulationByte & DtpTotMask) >> DtpTotShift;
            int administrativeEncapsulation = encapsulationByte & DtpTatMask;
            string operating = operatingEncapsulation switch
            {
                0x01 => "Native",
                0x02 => "ISL",
                0x05 => "802.1Q",
                _ => $"TOT 0x{operatingEncapsulation:X} (unassigned)",
            };
            string administrative = administrativeEncapsulation switch
            {
                0 => "Negotiated",
                0x01 => "Native",
                0x02 => "ISL",
                0x05 => "802.1Q",
                _ => $"TAT 0x{administrativeEncapsulation:X} (unassigned)",
            };
            sb.AppendLine($"  Operating encapsulation:      {operating}");
            sb.AppendLine($"  Administrative encapsulation: {administrative}");
            // The separator depends on whether the status part was already written. This gives
            // "DTP: domain X — Auto/Access, 802.1Q" with a status and "DTP: domain X — 802.1Q"
            // without one.
            info.Append(status is null ? " — " : ", ").Append(operating);
        }

        if (senderId != null)
        {
            sb.AppendLine($"  Sender ID:                    {senderId}");
        }

        foreach (string line in unknown)
        {
            sb.AppendLine(line);
        }

        // The administrative reading goes last so it follows the raw fields it explains.
        foreach (string point in DescribeTrunkingState(status))
        {
            sb.AppendLine($"  {point}");
        }

        return Decoded(ctx, L2FrameType.DTP, info.ToString(), sb.ToString());
    }

    /// <summary>
    /// What port behaviour an administrative DTP status byte says about this frame's sender, stated plainly: whether
    /// DTP negotiates on this port, which of the other end's statuses it forms a trunk with, and that the operating
    /// side is whatever this end currently is. Nothing here derives a port state these frames do not carry.
    /// </summary>
    internal static IEnumerable<string> DescribeTrunkingState(byte? status)
    {
        // This line comes first for every DTP frame, including one with no status TLV.
        yield return "DTP is running on this port; a port configured to send no DTP would have produced no frame.";
        if (status is null)
        {
            yield return "The frame carries no status TLV, so whether this port can become a trunk is not stated.";
            yield break;
        }

        int administrative = status.Value & DtpTasMask;
        switch (administrative)
        {
            case 0x01:
                yield return "Administrative status On: this end is a trunk whatever is attached, and its DTP frames let a Desirable or Auto neighbour trunk with it.";
                break;
            case 0x02:
                yield return "Administrative status Off: this port is an access port and cannot form a trunk with whatever is attached, although DTP still runs on it.";
                // Off and unassigned values end here, so the closing operating-status line appears
                // only for On, Desirable and Auto.
                yield break;
            case 0x03:
                yield return "Administrative status Desirable: this port negotiates a trunk with whatever is attached, and forms one with an On, Desirable or Auto neighbour.";
                break;
            case 0x04:
                yield return "Administrative status Auto: this port negotiates a trunk with whatever is attached, and forms one with an On or Desirable neighbour but not with another Auto port.";
                break;
            default:
                yield return $"Administrative status TAS 0x{administrative:X} is unassigned, so whether this port can become a trunk is not stated.";
                yield break;
        }

        yield return "The operating status above is this end's current state; whether the far end agrees is in its own frame, not this one.";
    }

    /// <summary>
    /// Decodes VTP v1 and v2 summary, subset and request messages. It refuses an unknown code or
    /// version, a v3 or Join message, a short body, or a domain length over 32.
    /// </summary>
    internal static L2Frame DecodeVtp(L2DecodeContext ctx)
    {
        byte[] payload = ctx.Payload;
        if (payload.Length < 2)
        {
            return ctx.NotDecoded($"body is {payload.Length} byte(s); VTP begins with a version byte and a message code");
        }

        byte version = payload[0];
        byte code = payload[1];
        string? kind = code switch
        {
            VtpSummaryAdvertisement => "Summary Advertisement",
            VtpSubsetAdvertisement => "Subset Advertisement",
            VtpAdvertisementRequest => "Advertisement Request",
            VtpJoin => "Join",
            _ => null,
        };
        if (kind is null)
        {
            return ctx.NotDecoded($"code 0x{code:X2} is not a VTP message type this build knows (1 summary, 2 subset, 3 request, 4 join)");
        }

        // VTPv3 and Join are recognised by type but their body layout is not decoded by this build: say that
        // outright rather than mis-reading version-2 fields at version 3. (Join is pre-standard v3, PDU_TYPE 4.)
        if (version == 3 || code == VtpJoin)
        {
            return ctx.NotDecoded($"VTP v{version} {kind} (code 0x{code:X2}) — the version 3 body layout is not decoded by this build");
        }
        if (version != 1 && version != 2)
        {
            return ctx.NotDecoded($"version {version} is not a VTP version this build knows (1 and 2 are decoded; 3 is named, not decoded)");
        }

        // Only Request can reach the default arm, because Join was refused above.
        int minimum = code switch
        {
            VtpSummaryAdvertisement => VtpSummaryLength,
            VtpSubsetAdvertisement => VtpSubsetPrefixLength,
            _ => VtpRequestLength,
        };
        if (payload.Length < minimum)
        {
            return ctx.NotDecoded($"a v{version} {kind.ToLowerInvariant()} is {minimum} bytes{(code == VtpSubsetAdvertisement ? " before its VLAN records" : "")}; body is {payload.Length}");
        }

        // Byte 3 holds the declared domain length. Refusing anything above 32 keeps the read from
        // bytes 4 to 4 + length inside the 36 bytes that every minimum already covers.
        int domainLength = payload[3];
        if (domainLength > VtpDomainFieldLength)
        {
            return ctx.NotDecoded($"domain length {domainLength} exceeds the {VtpDomainFieldLength}-byte domain field");
        }
        // A declared length of zero and a domain of only NULs both end as "(none)".
        string domain = domainLength == 0 ? "(none)" : Encoding.ASCII.GetString(payload, 4, domainLength).TrimEnd('\0');
        if (domain.Length == 0)
        {
            domain = "(none)";
        }

        StringBuilder sb = new();
        sb.AppendLine($"VTP v{version} {kind} from {ctx.SourceMac}");
        sb.AppendLine($"  Version:      {version}");
        sb.AppendLine($"  Code:         {code} ({kind})");
        switch (code)
        {
            case VtpSummaryAdvertisement:
            {
                byte followers = payload[2];
                // The offsets follow the fixed layout: revision at 36 (4 + 32), updater at 40,
                // timestamp at 44 and digest at 56. The digest ends at 72, which is
                // VtpSummaryLength, so the length check above covers every read.
                uint revision = ReadUInt32(payload, 36);
                IPAddress updater = new(payload.AsSpan(40, 4));
                string timestamp = PrintableOrHex(payload.AsSpan(44, 12));
                string digest = Convert.ToHexString(payload, 56, 16);
                sb.AppendLine($"  Followers:    {followers}");
                sb.AppendLine($"  Domain:       {domain}");
                sb.AppendLine($"  Revision:     {revision}");
                sb.AppendLine($"  Updater:      {updater}");
                sb.AppendLine($"  Timestamp:    {timestamp}");
                sb.AppendLine($"  MD5 digest:   {digest}");
                sb.AppendLine($"  Mode:         unknown (not carried in VTP summary advertisements)");
                return Decoded(ctx, L2FrameType.VTP,
                    $"VTP v{version} Summary Advertisement: domain {domain}, revision {revision}, updater {updater}", sb.ToString());
            }

            case VtpSubsetAdvertisement:
            {
                byte sequence = payload[2];
                uint revision = ReadUInt32(payload, 36);
                // This is never negative, because a subset passed the 40-byte prefix check.
                int vlanBytes = payload.Length - VtpSubsetPrefixLength;
                sb.AppendLine($"  Sequence:     {sequence}");
                sb.AppendLine($"  Domain:       {domain}");
                sb.AppendLine($"  Revision:     {revision}");
                sb.AppendLine($"  VLAN records: {vlanBytes} bytes (not decoded)");
                sb.AppendLine($"  Mode:         unknown (not carried in VTP subset advertisements)");
                return Decoded(ctx, L2FrameType.VTP,
                    $"VTP v{version} Subset Advertisement: domain {domain}, revision {revision}, sequence {sequence}", sb.ToString());
            }

            default:
            {
                // The start value is big-endian at 36 and 37, inside the 38-byte request minimum.
                int startValue = (payload[36] << 8) | payload[37];
                sb.AppendLine($"  Domain:       {domain}");
                sb.AppendLine($"  Start value:  {startValue}");
                sb.AppendLine($"  Mode:         unknown (not carried in VTP advertisement requests)");
                return Decoded(ctx, L2FrameType.VTP,
                    $"VTP v{version} Advertisement Request: domain {domain}, start value {startValue}", sb.ToString());
            }
        }
    }

    /// <summary>
    /// Decodes a UDLD body: a four-byte header, then TLVs from byte 4. It refuses a short header or
    /// a body with no known TLV.
    /// </summary>
    internal static L2Frame DecodeUdld(L2DecodeContext ctx)
    {
        byte[] body = ctx.Payload;
        if (body.Length < 4)
        {
            return ctx.NotDecoded($"the UDLD header is 4 bytes; body is {body.Length}");
        }

        // The version is in the top three bits and the opcode in the low five. For example, 0x21
        // gives version 1 and opcode 1, a Probe.
        int version = (body[0] & UdldVersionMask) >> UdldVersionShift;
        int opcode = body[0] & UdldOpcodeMask;
        byte flags = body[1];
        // The checksum is shown as read; it is not recomputed here.
        int checksum = (body[2] << 8) | body[3];
        string opcodeName = opcode switch
        {
            1 => "Probe",
            2 => "Echo",
            3 => "Flush",
            _ => $"opcode 0x{opcode:X2}",
        };

        // TLVs run from byte 4 to the end; unknown types are kept as hex, not dropped.
        string? deviceId = null, portId = null, deviceName = null;
        ReadOnlyMemory<byte>? echoTlv = null;
        int? messageInterval = null, timeoutInterval = null;
        uint? sequence = null;
        List<string> unknown = [];
        int tlvCount = 0;
        foreach (CiscoTlvReader.Tlv tlv in CiscoTlvReader.Read(body, 4, CiscoTlvLength.IncludesHeader))
        {
            ReadOnlySpan<byte> value = tlv.Value.Span;
            // Counted before the switch so every known type adds one; the default branch takes its
            // one back.
            tlvCount++;
            switch (tlv.Type)
            {
                case UdldDeviceIdTlv: deviceId = Ascii(value); break;
                case UdldPortIdTlv: portId = Ascii(value); break;
                case UdldEchoTlv: echoTlv = tlv.Value; break;
                // Both intervals are taken from the first byte only and shown as seconds. An empty
                // value leaves the field absent.
                case UdldMessageIntervalTlv: if (value.Length >= 1) messageInterval = value[0]; break;
                case UdldTimeoutIntervalTlv: if (value.Length >= 1) timeoutInterval = value[0]; break;
                case UdldDeviceNameTlv: deviceName = Ascii(value); break;
                // A sequence value shorter than four bytes is ignored rather than read past its
                // end.
                case UdldSequenceNumberTlv: if (value.Length >= 4) sequence = ReadUInt32(value, 0); break;
                default:
                    // An unknown type is undone from the count, so a body holding only unknown
                    // TLVs still reaches the refusal below rather than decoding as UDLD with no
                    // known field.
                    tlvCount--;
                    unknown.Add($"  TLV 0x{tlv.Type:X4}:       {Convert.ToHexString(value)}");
                    break;
            }
        }

        // Only TLVs of the seven known types count, so hex-only bodies are refused here.
        if (tlvCount == 0)
        {
            return ctx.NotDecoded("no UDLD TLV in the body (device id, port id, echo, message or timeout interval, device name, sequence number)");
        }

        List<string> flagNames = [];
        if ((flags & UdldFlagRt) != 0) flagNames.Add("RT");
        if ((flags & UdldFlagRsy) != 0) flagNames.Add("RSY");

        StringBuilder sb = new();
        sb.AppendLine($"UDLD {opcodeName} from {ctx.SourceMac}");
        sb.AppendLine($"  Version:          {version}");
        sb.AppendLine($"  Opcode:           {opcode} ({opcodeName})");
        sb.AppendLine($"  Flags:            0x{flags:X2} ({(flagNames.Count > 0 ? string.Join(", ", flagNames) : "none")})");
        sb.AppendLine($"  Checksum:         0x{checksum:X4}");
        if (deviceId != null) sb.AppendLine($"  Device ID:        {deviceId}");
        if (portId != null) sb.AppendLine($"  Port ID:          {portId}");

        string? echoSummary = null;
        if (echoTlv is { } echo)
        {
            // When the pair reading refuses, the echo is reported only by its length, and no
            // neighbour count enters the summary.
            if (TryReadEchoPairs(echo.Span, out List<(string Device, string Port)> pairs))
            {
                sb.AppendLine($"  Echo:             {pairs.Count} neighbour(s){(pairs.Count > 0 ? ": " + string.Join(", ", pairs.Select(pr => pr.Device + " " + pr.Port)) : "")}");
                echoSummary = $"echo {pairs.Count} neighbour(s)";
            }
            else
            {
                sb.AppendLine($"  Echo:             {echo.Length} bytes (pair encoding not validated; hex in pane)");
            }
        }

        if (messageInterval is int mi) sb.AppendLine($"  Message Interval: {mi}s");
        if (timeoutInterval is int ti) sb.AppendLine($"  Timeout Interval: {ti}s");
        if (deviceName != null) sb.AppendLine($"  Device Name:      {deviceName}");
        if (sequence is uint seq) sb.AppendLine($"  Sequence Number:  {seq}");
        foreach (string line in unknown) sb.AppendLine(line);

        StringBuilder info = new($"UDLD {opcodeName}");
        // Null or empty ids are left out, so the summary never shows stray spaces.
        string label = string.Join(" ", new[] { deviceId, portId }.Where(s => !string.IsNullOrEmpty(s)));
        if (label.Length > 0) info.Append(": ").Append(label);
        if (messageInterval is int im) info.Append($" — interval {im}s");
        if (echoSummary != null) info.Append(" — ").Append(echoSummary);
        return Decoded(ctx, L2FrameType.UDLD, info.ToString(), sb.ToString());
    }

    /// <summary>
    /// Reads a UDLD echo TLV as its pairs, when the length says that is what the layout is. Cisco's UDLD packet
    /// format defines the echo TLV as a four-byte count followed by that many length-prefixed device-name/port-id
    /// pairs — but this is this build's reading of that published layout, NOT an assertion against a capture: it
    /// has not been verified byte-for-byte over a live UDLD session yet, and a Cisco platform or release that encodes
    /// the echo TLV differently will land in <see cref="TryReadEchoPairs"/>'s refusal branch below and be shown as
    /// raw hex in the detail pane exactly as before, so the failure mode is bounded to "no pair list shown", not to
    /// a mangled or misleading one. Do not let a future reading of the inspector silently accept a mis-encoded echo
    /// here — preserve the existing refusal.
    /// </summary>
    internal static bool TryReadEchoPairs(ReadOnlySpan<byte> body, out List<(string Device, string Port)> pairs)
    {
        pairs = [];
        if (body.Length < 4)
        {
            return false;
        }
        // The count is read big-endian from the first four bytes. Each pair needs at least two
        // two-byte length prefixes, so a 12-byte body allows at most (12 - 4) / 4 = 2 pairs; a
        // larger claim is refused before any pair is read.
        uint count = ReadUInt32(body, 0);
        // Each pair is at least two two-byte length prefixes, so the count caps the size and a larger claim refuses.
        if (count > (body.Length - 4) / 4)
        {
            return false;
        }
        int p = 4;
        for (uint i = 0; i < count; i++)
        {
            if (!TryReadLengthPrefixed(body, ref p, out string device))
            {
                return false;
            }
            if (!TryReadLengthPrefixed(body, ref p, out string port))
            {
                return false;
            }
            pairs.Add((device, port));
        }
        // Bytes after the last pair belong to nothing this build knows, so the TLV is not this layout.
        return p == body.Length;
    }

    private static bool TryReadLengthPrefixed(ReadOnlySpan<byte> body, ref int pos, out string text)
    {
        text = "";
        // The check comes before the prefix is read so a truncated prefix refuses instead of
        // indexing past the span.
        if (pos + 2 > body.Length)
        {
            return false;
        }
        // The length prefix is big-endian. A length that runs past the end refuses, and pos is
        // then left after the prefix, but the caller gives up at that point.
        int length = (body[pos] << 8) | body[pos + 1];
        pos += 2;
        if (pos + length > body.Length)
        {
            return false;
        }
        text = Ascii(body.Slice(pos, length));
        pos += length;
        return true;
    }

    /// <summary>
    /// Dispatches PAgP on its first byte, refusing an empty body, a short Info or Flush, or an
    /// unknown type.
    /// </summary>
    internal static L2Frame DecodePagp(L2DecodeContext ctx)
    {
        byte[] p = ctx.Payload;
        if (p.Length < 1)
        {
            return ctx.NotDecoded("body is empty; PAgP begins with a version byte");
        }

        // The first byte selects the PDU. Each type's length guard lives in the when clause so a
        // short body gets its own refusal text.
        byte pduType = p[0];
        return pduType switch
        {
            PagpInfoPdu when p.Length >= PagpInfoLength => DecodePagpInfo(ctx, p),
            PagpInfoPdu => ctx.NotDecoded($"an Info PDU is {PagpInfoLength} bytes before its TLVs; body is {p.Length}"),
            PagpFlushPdu when p.Length >= PagpFlushLength => DecodePagpFlush(ctx, p),
            PagpFlushPdu => ctx.NotDecoded($"a Flush PDU is {PagpFlushLength} bytes; body is {p.Length}"),
            _ => ctx.NotDecoded($"version {pduType} is not a PAgP PDU this build knows (1 Info, 2 Flush)"),
        };
    }

    private static L2Frame DecodePagpInfo(L2DecodeContext ctx, byte[] p)
    {
        byte flags = p[1];
        // Blocks sit at 2 and 22, 20 bytes each, with partner count at 42 and TLV count at 44.
        // These end at 46, which is PagpInfoLength, so the guard in DecodePagp covers every read.
        PagpBlock local = ReadPagpBlock(p, 2);
        PagpBlock partner = ReadPagpBlock(p, 22);
        int partnerCount = (p[42] << 8) | p[43];
        int tlvCount = (p[44] << 8) | p[45];

        List<string> flagNames = [];
        if ((flags & PagpFlagSlowHello) != 0) flagNames.Add("Slow Hello");
        if ((flags & PagpFlagAutoMode) != 0) flagNames.Add("Auto Mode");
        if ((flags & PagpFlagConsistentState) != 0) flagNames.Add("Consistent State");

        bool autoMode = (flags & PagpFlagAutoMode) != 0;
        string mode = autoMode ? "Auto" : "Desirable";

        // TLVs follow the fixed block; unknown ones are kept as hex, not dropped.
        string? deviceName = null, portName = null, agportMac = null;
        List<string> unknown = [];
        // No more TLVs than the declared count are read, even when bytes remain after them.
        foreach (CiscoTlvReader.Tlv tlv in CiscoTlvReader.Read(p, PagpInfoLength, CiscoTlvLength.IncludesHeader).Take(tlvCount))
        {
            ReadOnlySpan<byte> value = tlv.Value.Span;
            switch (tlv.Type)
            {
                case PagpDeviceNameTlv: deviceName = Ascii(value); break;
                case PagpPortNameTlv: portName = Ascii(value); break;
                case PagpAgportMacTlv: agportMac = value.Length == 6 ? FormatMac(value) : Convert.ToHexString(value); break;
                default: unknown.Add($"  TLV {tlv.Type}:            {Convert.ToHexString(value)}"); break;
            }
        }

        // A partner device id of all zeros is taken to mean no partner has been heard, so its
        // block is not listed.
        bool partnerKnown = partner.DeviceId != "00:00:00:00:00:00";

        StringBuilder sb = new();
        sb.AppendLine($"PAgP Info PDU from {ctx.SourceMac}");
        sb.AppendLine($"  Flags:                    0x{flags:X2} ({(flagNames.Count > 0 ? string.Join(", ", flagNames) : "none")})");
        sb.AppendLine($"  Mode:                     {mode} (Auto Mode flag {(autoMode ? "set" : "clear")}; PAgP negotiates in auto or desirable)");
        AppendPagpBlock(sb, "Local", local);
        if (partnerKnown)
        {
            AppendPagpBlock(sb, "Partner", partner);
        }
        else
        {
            sb.AppendLine($"  Partner:                  (none heard — partner device id is all zeros)");
        }

        sb.AppendLine($"  Partner count:            {partnerCount}");
        sb.AppendLine($"  TLVs:                     {tlvCount}");
        if (deviceName != null) sb.AppendLine($"  Device Name:              {deviceName}");
        if (portName != null) sb.AppendLine($"  Physical Port Name:       {portName}");
        if (agportMac != null) sb.AppendLine($"  Agport MAC:               {agportMac}");
        foreach (string line in unknown) sb.AppendLine(line);

        string label = string.Join(" ", new[] { deviceName, portName }.Where(s => !string.IsNullOrEmpty(s)));
        // With no device or port name TLV, the summary falls back to the local device id.
        if (label.Length == 0) label = local.DeviceId;
        string info = $"PAgP Info: {label} ({mode}) — partner {(partnerKnown ? partner.DeviceId : "(none heard)")}";

        return Decoded(ctx, L2FrameType.PAgP, info, sb.ToString());
    }

    private static L2Frame DecodePagpFlush(L2DecodeContext ctx, byte[] p)
    {
        string localDevice = FormatMac(p.AsSpan(2, 6));
        string partnerDevice = FormatMac(p.AsSpan(8, 6));
        // The transaction id is big-endian at 14 to 17, ending at 18, which is PagpFlushLength.
        uint transactionId = ReadUInt32(p, 14);

        StringBuilder sb = new();
        sb.AppendLine($"PAgP Flush PDU from {ctx.SourceMac}");
        sb.AppendLine($"  Local device ID:          {localDevice}");
        sb.AppendLine($"  Partner device ID:        {partnerDevice}");
        sb.AppendLine($"  Transaction ID:           {transactionId}");

        return Decoded(ctx, L2FrameType.PAgP, $"PAgP Flush: {localDevice} → partner {partnerDevice}, transaction {transactionId}", sb.ToString());
    }

    /// <summary>
    /// Block layout: a six-byte MAC, a learn capability byte, a priority byte, then three
    /// big-endian 32-bit values, 20 bytes in all.
    /// </summary>
    private static PagpBlock ReadPagpBlock(byte[] p, int at) => new(
        FormatMac(p.AsSpan(at, 6)),
        p[at + 6],
        p[at + 7],
        ReadUInt32(p, at + 8),
        ReadUInt32(p, at + 12),
        ReadUInt32(p, at + 16));

    private static void AppendPagpBlock(StringBuilder sb, string side, PagpBlock b)
    {
        string learn = b.LearnCapability switch
        {
            1 => "Source-based distribution",
            2 => "Arbitrary distribution",
            _ => $"0x{b.LearnCapability:X2} (unassigned)",
        };
        // The label is padded to 26 characters so Local and Partner values line up with the other
        // fields.
        sb.AppendLine($"  {side + " device ID:",-26}{b.DeviceId}");
        sb.AppendLine($"  {side + " learn capability:",-26}{learn}");
        sb.AppendLine($"  {side + " port priority:",-26}{b.PortPriority}");
        sb.AppendLine($"  {side + " sent port ifindex:",-26}{b.SentPortIfIndex}");
        sb.AppendLine($"  {side + " group capability:",-26}{b.GroupCapability}");
        sb.AppendLine($"  {side + " group ifindex:",-26}{b.GroupIfIndex}");
    }

    /// <summary>
    /// Decodes a PVST+ BPDU: the shared BPDU body, then Cisco TLVs from offset 36, comparing the
    /// PVID with the bridge's sys-id-ext.
    /// </summary>
    internal static L2Frame DecodePvst(L2DecodeContext ctx)
    {
        byte[] p = ctx.Payload;

        // Protocol ID 0 is the whole header: a BPDU is at least protocol-id(2), version(1), type(1).
        if (p.Length < 4)
        {
            return ctx.NotDecoded($"a BPDU is at least 4 bytes; body is {p.Length}");
        }

        // The protocol id is big-endian; only 0 goes on to the BPDU body.
        int protocolId = (p[0] << 8) | p[1];
        if (protocolId != 0)
        {
            return ctx.NotDecoded(L2InspectorCapture.BpduProtocolIdRefusal(protocolId));
        }

        // The BPDU body first — shared with the published 0x0026 entry, however it arrives — then whatever follows:
        // a Cisco PVST BPDU carries a type 0 TLV whose two-byte value is this frame's VLAN at body offset 36. Bytes
        // past the VLAN that this build knows nothing of stay hex, just as the TLVs of every other frame do.
        StringBuilder sb = new();
        sb.AppendLine($"PVST+ (Cisco per-VLAN spanning tree) from {ctx.SourceMac}");
        L2InspectorCapture.BpduBodyReading bpdu = L2InspectorCapture.AppendBpduBody(p, sb);
        int? originatingVlan = null;
        List<string> unknown = [];
        // The TLVs here start at offset 36, and their length counts the value only, unlike the
        // DTP, UDLD and PAgP readers.
        foreach (CiscoTlvReader.Tlv tlv in CiscoTlvReader.Read(p, PvstTlvOffset, CiscoTlvLength.ValueOnly))
        {
            ReadOnlySpan<byte> value = tlv.Value.Span;
            // Only a type 0 TLV with exactly two bytes is taken as the VLAN; any other size of
            // type 0 is kept as hex.
            if (tlv.Type == PvstOriginatingVlanTlv && value.Length == 2)
            {
                originatingVlan = (value[0] << 8) | value[1];
            }
            else
            {
                unknown.Add($"  TLV {tlv.Type}:         {Convert.ToHexString(value)}");
            }
        }

        // When both the PVID and the bridge ID's sys-id-ext are present they are compared — a disagreement is
        // reported as-is, never reconciled or silently chosen.
        List<string> info = ["PVST+", bpdu.Variant];
        if (originatingVlan is int vlan)
        {
            sb.AppendLine($"  Originating VLAN (PVID): {vlan}");
            // The two values are compared only when both exist; when they agree, only the PVID is
            // named.
            if (bpdu.BridgeSysIdExt is int sysIdExt && sysIdExt != vlan)
            {
                sb.AppendLine($"  PVID {vlan} disagrees with the sending bridge's sys-id-ext {sysIdExt}; both are reported, neither is chosen");
                info.Add($"PVID {vlan} disagrees with sys-id-ext {sysIdExt}");
            }
            else
            {
                if (bpdu.BridgeSysIdExt is null)
                {
                    sb.AppendLine("  (this BPDU carries no bridge id, so there is no sys-id-ext to compare the PVID against)");
                }
                info.Add($"PVID {vlan}");
            }
        }
        else if (bpdu.BridgeSysIdExt is int sysIdExt)
        {
            sb.AppendLine($"  PVID:          not present (sys-id-ext {sysIdExt})");
            info.Add($"no PVID TLV (sys-id-ext {sysIdExt})");
        }
        else
        {
            sb.AppendLine("  PVID:          not present (and this BPDU carries no bridge id)");
            info.Add("no PVID TLV");
        }

        foreach (string line in unknown)
        {
            sb.AppendLine(line);
        }

        // Say where this frame went either way: a Cisco bridge sends its SSTP BPDUs to 01-00-0C-CC-CC-CD.
        sb.AppendLine(string.Equals(ctx.DestMac, CiscoSstpAddress, StringComparison.OrdinalIgnoreCase)
            ? $"  Destination:   {ctx.DestMac} (the Cisco SSTP address)"
            : $"  Destination:   {ctx.DestMac} — SSTP BPDUs are expected at {CiscoSstpAddress}");

        // Root and the MAC last, so the list reads top to bottom and matches the fields in the pane.
        if (bpdu.IsRoot)
        {
            info.Add("Root Bridge");
        }
        info.Add($"from {ctx.SourceMac}");

        return Decoded(ctx, L2FrameType.PVST, string.Join(" — ", info), sb.ToString());
    }

    /// <summary>
    /// Length is the whole raw frame, not the payload the decoder read.
    /// </summary>
    private static L2Frame Decoded(L2DecodeContext ctx, L2FrameType type, string summary, string detail) => new()
    {
        Timestamp = ctx.Timestamp,
        SourceMac = ctx.SourceMac,
        DestMac = ctx.DestMac,
        FrameType = type,
        ProtocolLabel = ctx.Entry.Identity,
        RawData = ctx.RawFrame,
        Length = ctx.RawFrame.Length,
        Summary = summary,
        DecodedDetail = detail,
    };

    private static string Ascii(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes).TrimEnd('\0');

    // A VTP timestamp is shown as text when every character is printable, as hex otherwise.
    private static string PrintableOrHex(ReadOnlySpan<byte> bytes)
    {
        string text = Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        // An empty result after trimming, as from an all-NUL field, is shown as hex rather than as
        // blank text.
        bool printable = text.Length > 0 && text.All(c => c is >= ' ' and <= '~');
        return printable ? text : Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The value is big-endian, and the caller must supply four bytes from at.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> b, int at) =>
        ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

    /// <summary>
    /// Six bytes are required; every caller passes a six-byte slice or checks the length first.
    /// </summary>
    private static string FormatMac(ReadOnlySpan<byte> b) =>
        $"{b[0]:X2}:{b[1]:X2}:{b[2]:X2}:{b[3]:X2}:{b[4]:X2}:{b[5]:X2}";

    /// <summary>One 20-byte PAgP port block (local or partner).</summary>
    private readonly record struct PagpBlock(string DeviceId, byte LearnCapability, byte PortPriority, uint SentPortIfIndex, uint GroupCapability, uint GroupIfIndex);
}
