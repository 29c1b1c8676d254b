using System.Globalization;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// What one <see cref="L2AdmissionTable"/> row asks of the network: an EtherType, an LLC SAP
/// pair, or a SNAP organisation code and protocol id. It is the row's key —
/// <see cref="L2Discriminator.ReadFrom"/> reads the same term out of a frame, and
/// <see cref="L2AdmissionTable.Find(L2Discriminator)"/> matches the two by value, leaf for leaf.
/// </summary>
/// <remarks>
/// <see cref="ToBpf"/> is the libpcap/tshark filter clause that lets the term's frames through,
/// and <see cref="AdmitsFrame"/> is that same clause evaluated over a frame's bytes. A SNAP clause
/// admits the whole organisation code, not the one protocol id: the driver passes every Cisco
/// SNAP frame, and the table decides which of them a row decodes — a protocol id no row carries
/// still arrives and is shown as unidentified rather than being dropped unseen. Clauses are
/// written against untagged frames at fixed offsets; the BPF <c>vlan</c> keyword is not used
/// because it shifts the offsets of every clause after it in an <c>or</c>-joined filter.
/// </remarks>
public sealed record L2AdmissionTerm
{
    /// <summary>Which header field the term reads.</summary>
    public enum TermKind
    {
        /// <summary>Ethernet II: the type field is an EtherType (0x0600 and up).</summary>
        EtherType,

        /// <summary>IEEE 802.3 with an 802.2 LLC header: destination and source SAP.</summary>
        Llc,

        /// <summary>IEEE 802.3 with LLC AA-AA-03 and a SNAP header: organisation code and protocol id.</summary>
        Snap,
    }

    /// <summary>Smallest type/length value that is an EtherType rather than an 802.3 length.</summary>
    public const ushort MinimumEtherType = 0x0600;

    /// <summary>Largest 802.3 length (a payload length, not an EtherType).</summary>
    public const ushort MaximumLength = 1500;

    /// <summary>LLC SAP value that introduces a SNAP header.</summary>
    public const byte SnapSap = 0xAA;

    /// <summary>LLC control value of an unnumbered-information frame, which SNAP rides in.</summary>
    public const byte LlcUiControl = 0x03;

    public TermKind Kind { get; private init; }

    /// <summary>The EtherType, for <see cref="TermKind.EtherType"/>.</summary>
    public ushort EtherType { get; private init; }

    /// <summary>The destination SAP, for <see cref="TermKind.Llc"/>.</summary>
    public byte Dsap { get; private init; }

    /// <summary>The source SAP, for <see cref="TermKind.Llc"/>.</summary>
    public byte Ssap { get; private init; }

    /// <summary>The 24-bit organisation code, for <see cref="TermKind.Snap"/>.</summary>
    public uint Oui { get; private init; }

    /// <summary>The protocol id under <see cref="Oui"/>, for <see cref="TermKind.Snap"/>.</summary>
    public ushort ProtocolId { get; private init; }

    private L2AdmissionTerm()
    {
    }

    /// <summary>An Ethernet II EtherType.</summary>
    public static L2AdmissionTerm ForEtherType(ushort etherType)
    {
        if (etherType < MinimumEtherType)
            throw new ArgumentOutOfRangeException(nameof(etherType),
                $"0x{etherType:X4} is an 802.3 length, not an EtherType (EtherTypes start at 0x{MinimumEtherType:X4})");
        return new L2AdmissionTerm { Kind = TermKind.EtherType, EtherType = etherType };
    }

    /// <summary>An 802.2 LLC destination/source SAP pair.</summary>
    public static L2AdmissionTerm ForLlc(byte dsap, byte ssap) =>
        new() { Kind = TermKind.Llc, Dsap = dsap, Ssap = ssap };

    /// <summary>A SNAP organisation code (24 bits) and protocol id.</summary>
    public static L2AdmissionTerm ForSnap(uint oui, ushort protocolId)
    {
        if (oui > 0xFFFFFF)
            throw new ArgumentOutOfRangeException(nameof(oui), $"0x{oui:X} does not fit the 24-bit SNAP organisation code");
        return new L2AdmissionTerm { Kind = TermKind.Snap, Oui = oui, ProtocolId = protocolId };
    }

    /// <summary>The libpcap/tshark capture-filter clause that admits this term's frames.</summary>
    public string ToBpf() => Kind switch
    {
        TermKind.EtherType => string.Create(CultureInfo.InvariantCulture, $"ether[12:2] = 0x{EtherType:x4}"),
        TermKind.Llc => string.Create(CultureInfo.InvariantCulture,
            $"ether[12:2] <= {MaximumLength} and ether[14] = 0x{Dsap:x2} and ether[15] = 0x{Ssap:x2}"),
        _ => string.Create(CultureInfo.InvariantCulture,
            $"ether[12:2] <= {MaximumLength} and ether[14:2] = 0xaaaa and ether[16:4] = 0x{(LlcUiControl << 24) | (int)Oui:x8}"),
    };

    /// <summary>
    /// Whether the <see cref="ToBpf"/> clause passes this frame: the same fields at the same
    /// offsets, so what the driver would admit can be checked without a driver.
    /// </summary>
    public bool AdmitsFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 14)
            return false;
        int typeOrLength = (frame[12] << 8) | frame[13];
        switch (Kind)
        {
            case TermKind.EtherType:
                return typeOrLength == EtherType;
            case TermKind.Llc:
                return typeOrLength <= MaximumLength && frame.Length >= 16
                    && frame[14] == Dsap && frame[15] == Ssap;
            default:
                if (typeOrLength > MaximumLength || frame.Length < 20)
                    return false;
                uint controlAndOui = ((uint)frame[16] << 24) | ((uint)frame[17] << 16) | ((uint)frame[18] << 8) | frame[19];
                return frame[14] == SnapSap && frame[15] == SnapSap
                    && controlAndOui == (((uint)LlcUiControl << 24) | Oui);
        }
    }

    /// <inheritdoc cref="AdmitsFrame(ReadOnlySpan{byte})"/>
    public bool AdmitsFrame(byte[] frame) => AdmitsFrame(frame.AsSpan());

    /// <summary>The term as a person reads it, e.g. "SNAP OUI 00-00-0C PID 0x2000".</summary>
    public override string ToString() => Kind switch
    {
        TermKind.EtherType => $"EtherType 0x{EtherType:X4}",
        TermKind.Llc => $"LLC DSAP 0x{Dsap:X2} SSAP 0x{Ssap:X2}",
        _ => $"SNAP OUI {(Oui >> 16) & 0xFF:X2}-{(Oui >> 8) & 0xFF:X2}-{Oui & 0xFF:X2} PID 0x{ProtocolId:X4}",
    };
}
