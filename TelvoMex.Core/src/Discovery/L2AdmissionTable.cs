using System.Collections.Generic;
using System.Linq;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// The L2 decoding subsystem's single table of known protocols: admission term, identity, and
/// the decoder that examines what the term selects.
/// </summary>
/// <remarks>
/// Mirrors what <see cref="L2AdmissionRule"/> did for the LLDP-only intake: every protocol the
/// bench recognises is ONLY here, so adding one means editing one row and nothing else. The
/// capture filter and the decoder lookup both read this table, so they cannot drift apart.
/// What to admit is determined by the admission term alone, and how to decode it is determined
/// by the frame type alone.
/// The term is therefore the row's key — see <see cref="L2AdmissionTerm"/> — so <see cref="Find(L2Discriminator)"/>
/// resolves a frame against the exact term that admitted it rather than re-deriving the match
/// from a frame type a shared destination MAC can make that term select more than one of.
/// </remarks>
public static class L2AdmissionTable
{
    /// <summary>
    /// Cisco's IEEE-assigned OUI, for a row's <see cref="L2ProtocolEntry.Admission"/>.
    /// </summary>
    public const uint CiscoOui = 0x000C;

    /// <summary>The table, in the order the subsystem has always given it.</summary>
    public static IReadOnlyList<L2ProtocolEntry> Rows => _rows;

    /// <summary>
    /// The neighbour-discovery rows only — LLDP and CDP — for a listener that keeps a neighbour
    /// table and admits nothing else. Taken from <see cref="Rows"/>, in table order.
    /// </summary>
    public static IReadOnlyList<L2ProtocolEntry> NeighborDiscoveryRows =>
        _rows.Where(r => r.FrameType is L2FrameType.LLDP or L2FrameType.CDP).ToArray();

    /// <summary>
    /// A capture filter admitting exactly the rows, joined with `or` — a frame no clause
    /// matches is never handed to the decoders at all rather than arriving and being
    /// discarded there. The libpcap/tshark filter text that admits it is the term's own
    /// <see cref="L2AdmissionTerm.ToBpf"/>, so capture and decode both read the table.
    /// </summary>
    /// <remarks>
    /// Rejects a table with no rows instead of rendering "" for one: a user filter of "" means
    /// "capture everything" to libpcap, so an accidentally empty table would silently capture
    /// the whole network. Refusing is safer than building a trap out of an internal bug.
    /// <para>
    /// Clauses are de-duplicated, order preserved: nothing stops two rows spelling the same
    /// admission the same way, and a filter quoted in the capture-status disclosure should not
    /// contain such redundancy.
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">The table has no rows.</exception>
    public static string BuildBpfFilter()
    {
        // Delegating to the overload keeps the empty-table guard in one place, so it applies to
        // the built-in table as well.
        return BuildBpfFilter(_rows);
    }

    /// <summary>The filter over a specific set of rows rather than the table — for callers that
    /// admit a subset, and for examining the construction with a deliberately empty table.</summary>
    /// <remarks>
    /// A public table that can construct an unconditionally-capturing filter has to guard that
    /// construction, not just trust its own contents. Parenthesising each clause is what makes
    /// the join correct rather than merely apparently correct: every clause is only valid as a
    /// whole expression, so a bare join would rely on libpcap's operator precedence to group
    /// them the way it appears to.
    /// </remarks>
    /// <exception cref="InvalidOperationException"><paramref name="rows"/> is empty.</exception>
    public static string BuildBpfFilter(IReadOnlyList<L2ProtocolEntry> rows)
    {
        // This check is the only guard. A single row still yields one parenthesised clause with no
        // "or".
        if (rows.Count == 0)
            throw new InvalidOperationException(
                "the L2 intake table has no rows, and an empty BPF filter means 'capture everything' " +
                "to libpcap — refusing to build one");

        // Distinct compares the finished clause text, so only identical spellings collapse. Two
        // terms that admit the same frames but render differently both stay. Rows rendering "x",
        // "y", "x" give "(x) or (y)", with the first occurrence keeping its place.
        return string.Join(" or ", rows
            .Select(r => "(" + r.Admission.ToBpf() + ")")
            .Distinct());
    }

    /// <summary>
    /// Locate the row that decodes a discriminator — the exact admission term that produced
    /// it, and only that term. Returns <see langword="null"/> when the discriminator carries no
    /// term or no row has that term.
    /// </summary>
    /// <remarks>
    /// Comparing the TERM rather than the frame type matters because a single filter term can
    /// match frames of more than one type: the term is matched leaf for leaf — same destination,
    /// same discriminator field, same destination discriminator — so two rows cannot resolve
    /// equal from any resemblance of their shape only.
    /// </remarks>
    public static L2ProtocolEntry? Find(IReadOnlyList<L2ProtocolEntry> rows, L2Discriminator discriminator)
    {
        // A discriminator with no term resolves to nothing, even if its frame type alone would
        // suggest a row. There is deliberately no fallback to matching on frame type.
        if (discriminator.Term is null)
            return null;

        // This is a linear scan where the first equal term wins, and what counts as equal is
        // decided by the term's own Equals. If two rows ever carried equal terms, the later one
        // would still add its clause to the filter but could never be found here.
        foreach (var row in rows)
            if (row.Admission.Equals(discriminator.Term))
                return row;
        // An empty row list also ends here, so a subset with no rows yields null rather than
        // throwing, unlike BuildBpfFilter.
        return null;
    }

    /// <inheritdoc cref="Find(IReadOnlyList{L2ProtocolEntry}, L2Discriminator)"/>
    public static L2ProtocolEntry? Find(L2Discriminator discriminator) =>
        Find(_rows, discriminator);

    /// <summary>
    /// Row order is observable. It sets the clause order in the filter text and decides which row
    /// Find returns first. Reordering changes the quoted filter even though the admitted set stays
    /// the same.
    /// </summary>
    static readonly IReadOnlyList<L2ProtocolEntry> _rows = new[]
    {
        // ── destination-MAC admission ────────────────────────────────────────
        new L2ProtocolEntry
        {
            Identity = "LLDP",
            Description = "IEEE 802.1AB Link Layer Discovery Protocol",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeLldp),
            FrameType = L2FrameType.LLDP,
            Decoder = L2InspectorCapture.DecodeLldp,
        },

        // ── Cisco SNAP (OUI 000C) ────────────────────────────────────────────
        new L2ProtocolEntry
        {
            Identity = "CDP",
            Description = "Cisco Discovery Protocol",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                L2InspectorCapture.CdpProtocolIdentifier),
            FrameType = L2FrameType.CDP,
            Decoder = L2InspectorCapture.DecodeCdp,
        },
        new L2ProtocolEntry
        {
            Identity = "DTP",
            Description = "Cisco Dynamic Trunking Protocol",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                CiscoSnapDecoders.DtpProtocolIdentifier),
            FrameType = L2FrameType.DTP,
            Decoder = CiscoSnapDecoders.DecodeDtp,
        },
        new L2ProtocolEntry
        {
            Identity = "VTP",
            Description = "Cisco VLAN Trunking Protocol",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                CiscoSnapDecoders.VtpProtocolIdentifier),
            FrameType = L2FrameType.VTP,
            Decoder = CiscoSnapDecoders.DecodeVtp,
        },
        new L2ProtocolEntry
        {
            Identity = "UDLD",
            Description = "Cisco Unidirectional Link Detection",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                CiscoSnapDecoders.UdldProtocolIdentifier),
            FrameType = L2FrameType.UDLD,
            Decoder = CiscoSnapDecoders.DecodeUdld,
        },
        new L2ProtocolEntry
        {
            Identity = "PAgP",
            Description = "Cisco Port Aggregation Protocol",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                CiscoSnapDecoders.PagpProtocolIdentifier),
            FrameType = L2FrameType.PAgP,
            Decoder = CiscoSnapDecoders.DecodePagp,
        },
        new L2ProtocolEntry
        {
            Identity = "PVST+",
            Description = "Cisco per-VLAN spanning-tree BPDU (SSTP)",
            Admission = L2AdmissionTerm.ForSnap(CiscoOui,
                CiscoSnapDecoders.PvstProtocolIdentifier),
            FrameType = L2FrameType.PVST,
            Decoder = CiscoSnapDecoders.DecodePvst,
        },

        // ── LLC ──────────────────────────────────────────────────────────────
        new L2ProtocolEntry
        {
            Identity = "STP",
            Description = "IEEE 802.1D/w/s spanning-tree BPDU",
            Admission = L2AdmissionTerm.ForLlc(
                L2InspectorCapture.LlcSapBridgeSpanningTree,
                L2InspectorCapture.LlcSapBridgeSpanningTree),
            FrameType = L2FrameType.STP,
            Decoder = L2InspectorCapture.DecodeStpBpdu,
        },

        // ── raw Ethernet ─────────────────────────────────────────────────────
        new L2ProtocolEntry
        {
            Identity = "ARP",
            Description = "Address Resolution Protocol",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeArp),
            FrameType = L2FrameType.ARP,
            Decoder = L2InspectorCapture.DecodeArp,
        },
        new L2ProtocolEntry
        {
            Identity = "RARP",
            Description = "Reverse Address Resolution Protocol",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeRarp),
            FrameType = L2FrameType.RARP,
            Decoder = L2InspectorCapture.DecodeRarp,
        },
        new L2ProtocolEntry
        {
            Identity = "Slow Protocols",
            Description = "IEEE 802.3 Slow Protocols (LACP, Marker, OAM, OSSP/ESMC)",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeSlowProtocols),
            FrameType = L2FrameType.LACP,
            Decoder = SlowProtocolsDecoder.Decode,
        },
        new L2ProtocolEntry
        {
            Identity = "MAC Control",
            Description = "IEEE 802.3 MAC Control (PAUSE, PFC)",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeMacControl),
            FrameType = L2FrameType.PAUSE,
            Decoder = MacControlDecoder.Decode,
        },
        new L2ProtocolEntry
        {
            Identity = "CFM",
            Description = "IEEE 802.1ag / ITU-T Y.1731 Connectivity Fault Management",
            Admission = L2AdmissionTerm.ForEtherType(L2InspectorCapture.EtherTypeCfm),
            FrameType = L2FrameType.CFM,
            Decoder = CfmDecoder.Decode,
        },
    };
}
