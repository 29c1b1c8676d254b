namespace TelvoMex.Core.Discovery;

/// <summary>
/// Decoder for IEEE 802.1ag CFM / ITU-T Y.1731 frames, EtherType 0x8902.
/// CFM (Ethernet OAM) tells which half of a trunk is alive when ping does not confirm it.
///
/// The OpCode table here is the union of IEEE 802.1ag (opcodes 1–5) and
/// ITU-T Y.1731 (opcodes 32–55). CCM bodies are decoded; every other opcode is
/// named only.
/// </summary>
public static class CfmDecoder
{
    public const ushort EtherType = 0x8902;

    /// <summary>
    /// The CFM version this build decodes. Decode declines any other value
    /// rather than guessing at a different layout.
    /// </summary>
    public const byte SupportedVersion = 0;

    public const int CommonHeaderLength = 4;

    /// <summary>
    /// Bytes a CCM PDU must carry after the common header before Decode
    /// interprets it.
    /// </summary>
    public const int CcmPduLength = 70;

    /// <summary>Maintenance Association Identifier: 1..48 characters, fixed 48 (§21.6.2).</summary>
    public const int MaidLength = 48;

    /// <summary>
    /// The MEP ID field is 16 bits and only the low 13 are used.
    /// </summary>
    public const int MepIdMask = 0x1FFF;

    public const byte CcmFlagRdi    = 0x80;
    public const byte CcmIntervalMask = 0x07;

    public const byte OpCodeCcm = 1;
    public const byte OpCodeLbr = 2;
    public const byte OpCodeLbm = 3;
    public const byte OpCodeLtr = 4;
    public const byte OpCodeLtm = 5;

    /// <summary>
    /// The 01:80:C2:00:00:3x group-address family for a MEP's CCM and LTM,
    /// where x is the MD level. The destination is reported as is, with what it
    /// implies — never asserted as the only legitimate form, which would flag a
    /// normal exchange.
    /// </summary>
    public const string CcmGroupAddressPrefix = "01:80:C2:00:00:3";

    public static string DescribeInterval(int code) => code switch
    {
        1 => "3.33 ms",
        2 => "10 ms",
        3 => "100 ms",
        4 => "1 s",
        5 => "10 s",
        6 => "1 min",
        7 => "10 min",
        _ => $"invalid (code {code})",
    };

    /// <summary>
    /// Opcodes missing from the table still get a name, so Decode never fails on an unknown opcode.
    /// </summary>
    public static string OpCodeName(byte opcode) =>
        OpCodes.TryGetValue(opcode, out var entry) ? entry.Name : $"OpCode {opcode} (undecoded)";

    public static L2Frame Decode(L2DecodeContext ctx)
    {
        var p = ctx.Payload;
        if (p.Length < CommonHeaderLength)
            return ctx.NotDecoded($"the CFM common header is {CommonHeaderLength} bytes; body is {p.Length}");

        // Common CFM header (Y.1731 §9.1 Figure 13; 802.1ag §21.4).
        int level  = p[0] >> 5;
        int version = p[0] & 0x1F;
        // Any version other than 0 is declined before the opcode is read, so the frame gets no
        // name at all.
        if (version != SupportedVersion)
            return ctx.NotDecoded($"CFM version {version}; 802.1ag and Y.1731 define version {SupportedVersion}");

        byte opCode = p[1];
        byte flags  = p[2];
        byte tlvOff = p[3];
        string name = OpCodeName(opCode);
        string? nameSubtitle = OpCodes.TryGetValue(opCode, out var entry) ? entry.Reference : null;

        // The length check applies only to CCM. Other opcodes need just the 4-byte common header
        // because their bodies are never read.
        if (opCode == OpCodeCcm && p.Length < CommonHeaderLength + CcmPduLength)
            return ctx.NotDecoded($"a CCM PDU is {CcmPduLength} bytes after the {CommonHeaderLength}-byte common header (802.1ag §21.6); body is {p.Length}");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(nameSubtitle is null
            ? "CFM " + name + " from " + ctx.SourceMac
            : $"CFM {name} ({nameSubtitle}) from {ctx.SourceMac}");
        sb.AppendLine($"  MD Level:         {level}");
        sb.AppendLine($"  Version:          {version}");
        sb.AppendLine($"  OpCode:           {opCode} ({(nameSubtitle is null ? name : name + " — " + nameSubtitle)})");

        string summary;
        if (opCode == OpCodeCcm)
        {
            bool rdi  = (flags & CcmFlagRdi) != 0;
            // The low three flag bits give the interval code. Code 0 is shown as invalid, not
            // rejected.
            int interval = flags & CcmIntervalMask;
            string intervalName = DescribeInterval(interval);
            // The sequence number is big-endian at bytes 4–7; the MEP ID follows at 8–9 with its
            // top three bits masked off, giving 0–8191.
            uint seq = ((uint)p[4] << 24) | ((uint)p[5] << 16) | ((uint)p[6] << 8) | p[7];
            int mepId = ((p[8] << 8) | p[9]) & MepIdMask;

            sb.AppendLine($"  Flags:            0x{flags:X2} — RDI {(rdi ? "set" : "clear")}; CCM interval code {interval} ({intervalName})");
            sb.AppendLine($"  First TLV Offset: {tlvOff}");
            sb.AppendLine($"  Sequence Number:  {seq}");
            sb.AppendLine($"  MEP ID:           {mepId}");
            sb.AppendLine($"  MAID:             {MaidLength} bytes, not decoded (hex pane)");
            if (rdi) sb.AppendLine("  RDI set: the sending MEP reports it is not receiving CCMs from its peer — the far end cannot hear this direction.");

            summary = $"CFM CCM MD level {level} MEP {mepId} seq {seq} interval {intervalName}" + (rdi ? " — RDI" : "");
        }
        else
        {
            sb.AppendLine($"  Flags:            0x{flags:X2} (opcode-specific, not interpreted)");
            sb.AppendLine($"  First TLV Offset: {tlvOff}");
            sb.AppendLine("  Body:             not decoded by this build (Y.1731 and non-CCM bodies are named by opcode only)");
            summary = nameSubtitle is null
                ? $"CFM {name} MD level {level} from {ctx.SourceMac}"
                : $"CFM {name} ({nameSubtitle}) MD level {level} from {ctx.SourceMac}";
        }

        // level is 0–7, so one hex digit completes the address. Example: level 5 gives
        // 01:80:C2:00:00:35.
        var groupHere = CcmGroupAddressPrefix + level.ToString("X1");
        // The match ignores case, so DestMac may be in upper or lower case hex. A mismatch is
        // described, not treated as an error.
        sb.AppendLine(string.Equals(ctx.DestMac, groupHere, StringComparison.OrdinalIgnoreCase)
            ? $"  Destination:      {ctx.DestMac} (the CCM/LTM group address for MD level {level})"
            : $"  Destination:      {ctx.DestMac} (unicast to a peer MEP, or a group address other than MD level {level}'s {groupHere})");

        sb.AppendLine("  Decoded per IEEE 802.1ag; not yet confirmed against a capture from a live MEP.");

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = L2FrameType.CFM,
            ProtocolLabel = ctx.Entry.Identity,
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = summary,
            DecodedDetail = sb.ToString(),
        };
    }

    /// <summary>
    /// Opcode names and descriptions: 802.1ag (1–5) and ITU-T Y.1731 (32–55).
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, (string Name, string Reference)> OpCodes =
        new Dictionary<byte, (string, string)>
        {
            [OpCodeCcm] = ("CCM", "Continuity Check Message"),
            [OpCodeLbr] = ("LBR", "Loopback Reply"),
            [OpCodeLbm] = ("LBM", "Loopback Message"),
            [OpCodeLtr] = ("LTR", "Linktrace Reply"),
            [OpCodeLtm] = ("LTM", "Linktrace Message"),
            [0x20] = ("GNM",  "Generic Notification Message"),
            [0x21] = ("AIS",  "Alarm Indication Signal"),
            [0x23] = ("LCK",  "Lock Signal"),
            [0x25] = ("TST",  "Test"),
            [0x27] = ("APS",  "Automatic Protection Switching"),
            [0x28] = ("R-APS","Ring Automatic Protection Switching"),
            [0x29] = ("MCC",  "Maintenance Communication Channel"),
            [0x2A] = ("LMR",  "Loss Measurement Reply"),
            [0x2B] = ("LMM",  "Loss Measurement Message"),
            [0x2D] = ("1DM",  "One-way Delay Measurement"),
            [0x2E] = ("DMR",  "Delay Measurement Reply"),
            [0x2F] = ("DMM",  "Delay Measurement Message"),
            [0x30] = ("EXR",  "Experimental Reply"),
            [0x31] = ("EXM",  "Experimental Message"),
            [0x32] = ("VSR",  "Vendor-Specific Reply"),
            [0x33] = ("VSM",  "Vendor-Specific Message"),
            [0x34] = ("CSF",  "Client Signal Fail"),
            [0x35] = ("1SL",  "One-way Synthetic Loss Measurement"),
            [0x36] = ("SLR",  "Synthetic Loss Reply"),
            [0x37] = ("SLM",  "Synthetic Loss Message"),
        };
}
