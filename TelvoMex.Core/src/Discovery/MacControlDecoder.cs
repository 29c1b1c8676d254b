using System.Globalization;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Decodes IEEE 802.3 MAC Control frames: PAUSE and Priority-based Flow
/// Control frames.
/// </summary>
/// <remarks>
/// <para>
/// Both messages ride EtherType 0x8808 (IEEE 802.3 Annex 31, MAC Control) as a
/// two-byte opcode followed by a fixed body.
/// </para>
/// <para>
/// <b>PFC bit numbering</b>: the low octet of the enable vector addresses the
/// priority classes, priority N at bit N; the high octet is reserved.
/// </para>
/// <para>
/// A class with pause_time 0 is reported as <c>class N XON</c>; any other value
/// as <c>class N paused T quanta</c>.
///
/// Destination address is expected to be 01:80:C2:00:00:01; a PAUSE or PFC
/// frame to anywhere else still decodes, because the opcode is the meaning and
/// the reserved address is an expectation, not a gate.
/// </para>
/// </remarks>
public static class MacControlDecoder
{
    /// <summary>EtherType of MAC Control frames (IEEE 802.3 Annex 31).</summary>
    public const ushort EtherType = 0x8808;

    /// <summary>The 01:80:C2:00:00:01 MAC Control address.</summary>
    public const string PauseAddress = "01:80:C2:00:00:01";

    /// <summary>Opcode of a PAUSE frame (IEEE 802.3x).</summary>
    public const ushort OpcodePause = 0x0001;

    /// <summary>Opcode of a PFC frame (IEEE 802.1Qbb).</summary>
    public const ushort OpcodePfc = 0x0101;

    /// <summary>Bit-times per pause quantum (IEEE 802.3 Annex 31B).</summary>
    public const int BitTimesPerQuantum = 512;

    /// <summary>Priority classes carried by a PFC frame.</summary>
    public const int PfcClassCount = 8;

    /// <summary>
    /// Smallest body that can hold a PAUSE: the opcode and the two-byte
    /// pause_time after it.
    /// </summary>
    public const int PauseBodyLength = 4;

    /// <summary>
    /// Smallest body that can hold a PFC: the opcode, a two-byte enable vector
    /// and eight two-byte times.
    /// </summary>
    public const int PfcBodyLength = 20;

    /// <summary>
    /// Decodes the body of an EtherType 0x8808 frame.
    /// </summary>
    public static L2Frame Decode(L2DecodeContext ctx)
    {
        var p = ctx.Payload;
        if (p.Length < 2)
        {
            // Fewer than 2 bytes cannot hold an opcode, so the frame is marked undecoded instead
            // of being read out of range.
            return ctx.NotDecoded($"body is {p.Length} byte(s); MAC Control begins with a 2-byte opcode");
        }

        // Opcode is big-endian, so bytes 01 01 give 0x0101 (PFC) and 00 01 give 0x0001 (PAUSE).
        int opcode = (p[0] << 8) | p[1];
        return opcode switch
        {
            OpcodePause when p.Length < PauseBodyLength =>
                ctx.NotDecoded($"a PAUSE carries a 2-byte pause_time after the opcode ({PauseBodyLength} bytes); body is {p.Length}"),
            OpcodePause => DecodePause(ctx, p),
            OpcodePfc when p.Length < PfcBodyLength =>
                ctx.NotDecoded($"a PFC frame carries a 2-byte enable vector and eight 2-byte times after the opcode ({PfcBodyLength} bytes); body is {p.Length}"),
            OpcodePfc => DecodePfc(ctx, p),
            _ => ctx.NotDecoded($"MAC Control opcode 0x{opcode:X4} (undecoded)"),
        };
    }

    private static L2Frame DecodePause(L2DecodeContext ctx, byte[] p)
    {
        // pause_time is the two bytes after the opcode.
        int pauseTime = (p[2] << 8) | p[3];

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("PAUSE (IEEE 802.3x MAC Control) from " + ctx.SourceMac);
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Opcode:      0x{0:X4} (PAUSE)", OpcodePause));
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Pause time:  {0} quanta ({1})", pauseTime, QuantumBasis));
        if (pauseTime == 0)
        {
            sb.AppendLine("  A pause_time of 0 is an explicit resume (XON): the sender is releasing the pause.");
        }

        AppendDestination(sb, ctx.DestMac);
        sb.AppendLine("  Decoded per IEEE 802.3 Annex 31B; not yet confirmed against a capture from a live link.");

        string summary = pauseTime == 0
            ? $"PAUSE 0 quanta (resume) from {ctx.SourceMac}"
            : $"PAUSE {pauseTime} quanta from {ctx.SourceMac}";

        return Decoded(ctx, L2FrameType.PAUSE, summary, sb.ToString());
    }

    private static L2Frame DecodePfc(L2DecodeContext ctx, byte[] p)
    {
        // Enable vector: the low byte addresses the classes, the high byte is reserved.
        int enable = (p[2] << 8) | p[3];
        // Example: enable 0x0105 gives classes 0x05 (classes 0 and 2) and reserved 0x01.
        int classes = enable & 0xFF;
        int reserved = (enable >> 8) & 0xFF;

        var enabled = new List<string>();
        var lines = new List<string>();
        var quiet = new List<int>();
        // Every class 0 to 7 ends up in exactly one of the enabled lines or the quiet list.
        for (int i = 0; i < PfcClassCount; i++)
        {
            // Time fields of classes whose enable bit is clear are never read or reported as
            // paused.
            if ((classes & (1 << i)) == 0)
            {
                // A time field behind a clear enable bit is not a claim.
                quiet.Add(i);
                continue;
            }

            // Class i's time sits at bytes 4+2i and 5+2i, so class 3 reads bytes 10 and 11.
            int time = (p[4 + (2 * i)] << 8) | p[5 + (2 * i)];
            if (time > 0)
            {
                enabled.Add("class " + i + " paused " + time + " quanta");
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Class {0}:       paused {1} quanta ({2})", i, time, QuantumBasis));
            }
            else
            {
                // An enabled class with a zero time is an explicit resume for that priority.
                enabled.Add("class " + i + " XON");
                lines.Add("  Class " + i + ":       XON (resume)");
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"PFC (IEEE 802.1Qbb Priority-based Flow Control, MAC Control opcode 0x{OpcodePfc:X4}) from {ctx.SourceMac}");
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Opcode:        0x{0:X4} (PFC)", OpcodePfc));
        // Lists the set bits in ascending order, so 0x05 prints "classes 0, 2".
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Enable vector: 0x{0:X4}{1}", enable, classes == 0 ? " (no class addressed)" : " (classes " + string.Join(", ", System.Linq.Enumerable.Where(Enumerable.Range(0, PfcClassCount), i => (classes & (1 << i)) != 0)) + ")"));
        // A set reserved byte is only reported; it never stops the classes from being decoded.
        if (reserved != 0)
        {
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Reserved:      the high byte 0x{0:X2} of the enable vector is reserved and is set", reserved));
        }

        foreach (var line in lines)
        {
            sb.AppendLine(line);
        }

        if (quiet.Count > 0)
        {
            sb.AppendLine("  Classes " + string.Join(", ", quiet) + ": not addressed (enable bit clear; their time fields are not claims)");
        }

        AppendDestination(sb, ctx.DestMac);
        sb.AppendLine("  Decoded per IEEE 802.3 Annex 31D; not yet confirmed against a capture from a live link.");

        // With no class addressed the enabled list is empty, so the summary says so instead of
        // showing an empty list.
        string summary = classes == 0 ? "PFC: no class addressed from " + ctx.SourceMac : "PFC: " + string.Join(", ", enabled) + " from " + ctx.SourceMac;
        return Decoded(ctx, L2FrameType.PFC, summary, sb.ToString());
    }

    private static void AppendDestination(System.Text.StringBuilder sb, string destMac)
    {
        // The comparison ignores case, so a lowercase address still matches. A mismatch is only
        // noted, because the frame is decoded either way.
        sb.AppendLine(string.Equals(destMac, PauseAddress, StringComparison.OrdinalIgnoreCase)
            ? "  Destination: " + destMac + " (the PAUSE address)"
            : "  Destination: " + destMac + " — MAC Control frames are expected at " + PauseAddress);
    }

    private static L2Frame Decoded(L2DecodeContext ctx, L2FrameType type, string summary, string detail)
    {
        // Length is the whole captured frame's length, not the MAC Control body's. VlanId keeps
        // its -1 default and NeighborRecord stays null.
        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = type,
            ProtocolLabel = type.ToString(),
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = summary,
            DecodedDetail = detail,
        };
    }

    /// <summary>
    /// Quanta are never converted to time, because the link speed is not known here.
    /// </summary>
    private static readonly string QuantumBasis = string.Format(CultureInfo.InvariantCulture, "1 quantum = {0} bit-times; the wall-clock duration depends on link speed, which this capture does not know", BitTimesPerQuantum);
}
