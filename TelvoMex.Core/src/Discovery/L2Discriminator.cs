using System.Globalization;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// What a frame's own header asks for — its EtherType, its LLC SAP pair, or its SNAP
/// organisation code and protocol id — read past every stacked 802.1Q/802.1ad tag, together
/// with where the body after that header starts. <see cref="Term"/> is spelled the way
/// <see cref="L2AdmissionTable"/> rows spell theirs, so a row is found by value.
/// </summary>
public sealed record L2Discriminator
{
    /// <summary>TPIDs of the VLAN tags walked over: 802.1Q, 802.1ad, and the pre-standard 0x9100.</summary>
    public static readonly IReadOnlyList<ushort> VlanTagTypes = [0x8100, 0x88A8, 0x9100];

    private const int TypeFieldOffset = 12;
    private const int TagLength = 4;

    /// <summary>The term the header spells, or null when it spells none (runt, truncated or malformed header).</summary>
    public L2AdmissionTerm? Term { get; init; }

    /// <summary>Offset in the frame of the first byte after the discriminator.</summary>
    public int PayloadOffset { get; init; }

    /// <summary>VLAN ID of the outermost tag, or -1 for an untagged frame.</summary>
    public int VlanId { get; init; } = -1;

    /// <summary>Priority code point of the outermost tag, or -1 for an untagged frame.</summary>
    public int VlanPriority { get; init; } = -1;

    /// <summary>How many VLAN tags were walked over.</summary>
    public int TagCount { get; init; }

    /// <summary>Why <see cref="Term"/> is null; null when it is not.</summary>
    public string? Refusal { get; init; }

    /// <summary>
    /// Reads the discriminator of a raw Ethernet frame (destination MAC first). A frame whose
    /// header does not complete gets a null <see cref="Term"/> and says why in <see cref="Describe"/>.
    /// </summary>
    public static L2Discriminator ReadFrom(byte[] frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Length < TypeFieldOffset + 2)
        {
            return new L2Discriminator
            {
                PayloadOffset = frame.Length,
                Refusal = $"runt frame of {frame.Length} bytes; an Ethernet header is 14",
            };
        }

        int at = TypeFieldOffset;
        int vlanId = -1, vlanPriority = -1, tags = 0;
        while (at + 2 <= frame.Length && VlanTagTypes.Contains(ReadUInt16(frame, at)))
        {
            if (at + TagLength + 2 > frame.Length)
            {
                return new L2Discriminator
                {
                    PayloadOffset = frame.Length,
                    VlanId = vlanId,
                    VlanPriority = vlanPriority,
                    TagCount = tags,
                    Refusal = $"VLAN tag 0x{ReadUInt16(frame, at):X4} at offset {at} runs past the {frame.Length}-byte frame",
                };
            }
            // Tag control information: priority in the top 3 bits, DEI, then the 12-bit VLAN ID.
            int tci = ReadUInt16(frame, at + 2);
            if (tags == 0)
            {
                vlanPriority = tci >> 13;
                vlanId = tci & 0x0FFF;
            }
            tags++;
            at += TagLength;
        }

        ushort typeOrLength = ReadUInt16(frame, at);
        int body = at + 2;
        var tagged = new L2Discriminator { VlanId = vlanId, VlanPriority = vlanPriority, TagCount = tags };

        if (typeOrLength >= L2AdmissionTerm.MinimumEtherType)
        {
            return tagged with { Term = L2AdmissionTerm.ForEtherType(typeOrLength), PayloadOffset = body };
        }

        if (typeOrLength > L2AdmissionTerm.MaximumLength)
        {
            return tagged with
            {
                PayloadOffset = body,
                Refusal = $"type/length 0x{typeOrLength:X4} is neither an 802.3 length (≤ {L2AdmissionTerm.MaximumLength}) nor an EtherType (≥ 0x{L2AdmissionTerm.MinimumEtherType:X4})",
            };
        }

        // IEEE 802.3 length: an 802.2 LLC header follows — DSAP, SSAP, then a control field of one
        // byte for unnumbered frames and two for information/supervisory frames.
        if (body + 3 > frame.Length)
        {
            return tagged with
            {
                PayloadOffset = frame.Length,
                Refusal = $"802.3 length {typeOrLength} with no room for an LLC header",
            };
        }

        byte dsap = frame[body];
        byte ssap = frame[body + 1];
        byte control = frame[body + 2];
        if (dsap == L2AdmissionTerm.SnapSap && ssap == L2AdmissionTerm.SnapSap && control == L2AdmissionTerm.LlcUiControl)
        {
            // SNAP: a 3-byte organisation code and a 2-byte protocol id after the LLC header.
            if (body + 8 > frame.Length)
            {
                return tagged with
                {
                    PayloadOffset = frame.Length,
                    Refusal = "LLC AA-AA-03 announces SNAP but the frame ends before the 5-byte SNAP header",
                };
            }
            uint oui = ((uint)frame[body + 3] << 16) | ((uint)frame[body + 4] << 8) | frame[body + 5];
            ushort pid = ReadUInt16(frame, body + 6);
            return tagged with { Term = L2AdmissionTerm.ForSnap(oui, pid), PayloadOffset = body + 8 };
        }

        int controlLength = (control & 0x03) == 0x03 ? 1 : 2;
        return tagged with
        {
            Term = L2AdmissionTerm.ForLlc(dsap, ssap),
            PayloadOffset = Math.Min(frame.Length, body + 2 + controlLength),
        };
    }

    /// <summary>The discriminator as a person reads it, VLAN tag included.</summary>
    public string Describe()
    {
        string what = Term?.ToString() ?? Refusal ?? "no discriminator";
        if (TagCount == 0)
            return what;
        string vlan = string.Create(CultureInfo.InvariantCulture, $"VLAN {VlanId} priority {VlanPriority}");
        return TagCount == 1 ? $"{what} ({vlan})" : $"{what} ({vlan}, {TagCount} stacked tags)";
    }

    private static ushort ReadUInt16(byte[] b, int at) => (ushort)((b[at] << 8) | b[at + 1]);
}
