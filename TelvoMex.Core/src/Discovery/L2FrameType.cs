namespace TelvoMex.Core.Discovery;

/// <summary>
/// What kind of layer-2 frame an <see cref="L2Frame"/> is. The display families
/// (<see cref="L2FrameFamilies"/>) group these values.
/// </summary>
/// <remarks>
/// Callers spell several kinds two ways — the protocol acronym (<see cref="CDP"/>) and its
/// word-cased form (<see cref="Cdp"/>), or a narrower word for the same decode
/// (<see cref="ArpRequest"/> is what an <see cref="ARP"/> row is; <see cref="Ccm"/> is a
/// <see cref="CFM"/> row). Each pair is one value, so a frame compares equal under either
/// spelling. The first name declared for a value is the one <see cref="Enum.ToString()"/> gives.
/// </remarks>
public enum L2FrameType
{
    /// <summary>No intake-table row admitted it, or its row's decoder declined the body.</summary>
    Unknown = 0,
    Other = Unknown,

    /// <summary>Cisco Discovery Protocol (SNAP 00-00-0C / 0x2000).</summary>
    CDP,
    Cdp = CDP,

    /// <summary>IEEE 802.1AB Link Layer Discovery Protocol (EtherType 0x88CC).</summary>
    LLDP,
    Lldp = LLDP,

    /// <summary>IEEE 802.1D/w/s spanning-tree BPDU (LLC 0x42/0x42).</summary>
    STP,
    Stp = STP,

    /// <summary>Cisco PVST+ BPDU (SNAP 00-00-0C / 0x010B).</summary>
    PVST,
    Pvst = PVST,

    /// <summary>Cisco Dynamic Trunking Protocol (SNAP 00-00-0C / 0x2004).</summary>
    DTP,
    Dtp = DTP,

    /// <summary>Cisco VLAN Trunking Protocol (SNAP 00-00-0C / 0x2003).</summary>
    VTP,
    Vtp = VTP,

    /// <summary>Cisco Unidirectional Link Detection (SNAP 00-00-0C / 0x0111).</summary>
    UDLD,
    Udld = UDLD,

    /// <summary>Cisco Port Aggregation Protocol (SNAP 00-00-0C / 0x0104).</summary>
    PAgP,
    Pagp = PAgP,

    /// <summary>ARP request or reply (EtherType 0x0806).</summary>
    ARP,
    ArpRequest = ARP,

    /// <summary>Reverse ARP (EtherType 0x8035).</summary>
    RARP,

    /// <summary>Gratuitous ARP: sender and target protocol address are the same.</summary>
    GARP,

    /// <summary>IEEE 802.1AX / 802.3ad LACPDU (Slow Protocols subtype 1).</summary>
    LACP,
    Lacp = LACP,

    /// <summary>IEEE 802.3 Annex 31B MAC Control PAUSE (EtherType 0x8808, opcode 0x0001).</summary>
    PAUSE,
    Pause = PAUSE,

    /// <summary>IEEE 802.1Qbb Priority-based Flow Control (EtherType 0x8808, opcode 0x0101).</summary>
    PFC,
    Pfc = PFC,

    /// <summary>IEEE 802.1ag / ITU-T Y.1731 Connectivity Fault Management (EtherType 0x8902).</summary>
    CFM,
    Ccm = CFM,
}
