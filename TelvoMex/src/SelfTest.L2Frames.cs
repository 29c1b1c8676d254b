namespace TelvoMex.App;

internal static class L2SelfTestFrames
{
    // Dest, src and EtherType are all structurally checked, so their values must be
    // right: a bogus multicast address would itself be off-contract.
    private const string SrcMac = "AA:BB:CC:DD:EE:01";
    private const string CdpMac = "01:00:0C:CC:CC:CC";
    private const string SstpMac = "01:00:0C:CC:CC:CD";
    private const string StpMac = "01:80:C2:00:00:00";
    private const string LldpMac = "01:80:C2:00:00:0E";
    private const string SlowProtocolsMac = "01:80:C2:00:00:02";
    private const string PauseMac = "01:80:C2:00:00:01";
    private const string Broadcast = "FF:FF:FF:FF:FF:FF";

    public static byte[] Arp()
    {
        var p = new List<byte> { 0x00, 0x01, 0x08, 0x00, 0x06, 0x04, 0x00, 0x01 };
        p.AddRange(Mac(SrcMac));
        p.AddRange(new byte[] { 10, 0, 0, 1 });
        p.AddRange(Mac("00:00:00:00:00:00"));
        p.AddRange(new byte[] { 10, 0, 0, 2 });
        return Eth(Broadcast, SrcMac, 0x0806, p.ToArray());
    }

    public static byte[] Lldp()
    {
        var p = new List<byte>();
        p.AddRange(LldpTlv(1, new byte[] { 4 }.Concat(Mac("00:11:22:33:44:55")).ToArray()));
        p.AddRange(LldpTlv(2, new byte[] { 7 }.Concat(System.Text.Encoding.ASCII.GetBytes("Gi0/1")).ToArray()));
        p.AddRange(LldpTlv(3, new byte[] { 0x00, 0x78 }));
        p.AddRange(LldpTlv(5, System.Text.Encoding.ASCII.GetBytes("switch01.lab")));
        p.AddRange(new byte[] { 0, 0 });
        return Eth(LldpMac, SrcMac, 0x88cc, p.ToArray());
    }

    public static byte[] CdpShapedBodyUnderPid(ushort protocolId)
    {
        var body = new List<byte> { 2, 180, 0, 0 };
        body.AddRange(Tlv(0x0001, System.Text.Encoding.ASCII.GetBytes("switch-a")));
        return CiscoSnap(CdpMac, protocolId, body.ToArray());
    }

    public static byte[] Dtp()
    {
        var body = new List<byte> { 0x01 };
        body.AddRange(Tlv(0x0001, System.Text.Encoding.ASCII.GetBytes("CORP").Concat(new byte[] { 0 }).ToArray()));
        body.AddRange(Tlv(0x0002, new byte[] { 0x03 }));
        body.AddRange(Tlv(0x0003, new byte[] { 0xA5 }));
        body.AddRange(Tlv(0x0004, Mac(SrcMac)));
        return CiscoSnap(CdpMac, 0x2004, body.ToArray());
    }

    public static byte[] VtpSummary()
    {
        // A fixed 32-byte field, zero-padded after the name; the length byte 4 before it must
        // equal the name's length.
        var domain = new byte[32];
        System.Text.Encoding.ASCII.GetBytes("CORP").CopyTo(domain, 0);
        var p = new List<byte> { 0x02, 0x01, 0x00, 4 };
        p.AddRange(domain);
        p.AddRange(new byte[] { 0, 0, 0x01, 0x9C });
        p.AddRange(new byte[] { 10, 1, 1, 3 });
        p.AddRange(System.Text.Encoding.ASCII.GetBytes("260902120000"));
        p.AddRange(new byte[16]);
        return CiscoSnap(CdpMac, 0x2003, p.ToArray());
    }

    public static byte[] UdldProbe()
    {
        var p = new List<byte> { 0x21, 0, 0, 0 };
        p.AddRange(Tlv(0x0001, System.Text.Encoding.ASCII.GetBytes("SW1")));
        p.AddRange(Tlv(0x0002, System.Text.Encoding.ASCII.GetBytes("Gi1/0/1")));
        // Echo value: a four-byte pair count of 1, then each id as a two-byte length and its text;
        // the 3 and 7 must match "SW2" and "Gi1/0/2".
        p.AddRange(Tlv(0x0003, new byte[] { 0, 0, 0, 1, 0, 3 }
            .Concat(System.Text.Encoding.ASCII.GetBytes("SW2"))
            .Concat(new byte[] { 0, 7 })
            .Concat(System.Text.Encoding.ASCII.GetBytes("Gi1/0/2")).ToArray()));
        p.AddRange(Tlv(0x0004, new byte[] { 15 }));
        p.AddRange(Tlv(0x0005, new byte[] { 5 }));
        return CiscoSnap(CdpMac, 0x0111, p.ToArray());
    }

    public static byte[] PagpInfo()
    {
        var p = new List<byte> { 1, 2 };
        // This 20-byte block (MAC, two bytes, three four-byte fields) repeats for the partner;
        // both must keep the same layout.
        p.AddRange(Mac("00:11:22:33:44:55"));
        p.AddRange(new byte[] { 0x01, 0x80 });
        p.AddRange(new byte[] { 0, 0, 0, 1 });
        p.AddRange(new byte[] { 0, 0, 0, 1 });
        p.AddRange(new byte[4]);
        p.AddRange(Mac("00:AA:BB:CC:DD:EE"));                   // partner
        p.AddRange(new byte[] { 0x01, 0x80 });
        p.AddRange(new byte[] { 0, 0, 0, 2 });
        p.AddRange(new byte[] { 0, 0, 0, 1 });
        p.AddRange(new byte[4]);
        p.AddRange(new byte[] { 0, 1 });
        p.AddRange(new byte[] { 0, 2 });
        p.AddRange(Tlv(0x0001, System.Text.Encoding.ASCII.GetBytes("SW1")));       // Device-name TLV
        p.AddRange(Tlv(0x0002, System.Text.Encoding.ASCII.GetBytes("Gi1/0/1")));   // port-name TLV
        return CiscoSnap(CdpMac, 0x0104, p.ToArray());
    }

    public static byte[] PvstBpdu(ushort vlan)
    {
        // 802.1D System ID Extension = the low 12 bits of the sys-id field.
        byte[] sysId = { (byte)(0x80 | ((vlan >> 8) & 0x0F)), (byte)(vlan & 0xFF) };
        var inner = new List<byte> { 0, 0, 0, 0, 0x00 };
        // Only the low 12 bits of vlan reach the bridge id (vlan 100 gives 0x80 0x64); the
        // trailing TLV carries all 16 bits.
        inner.AddRange(sysId);
        inner.AddRange(Mac("AA:AA:AA:AA:AA:01"));
        inner.AddRange(new byte[] { 0, 0, 0, 4 });             // RPC: 4
        inner.AddRange(sysId);
        inner.AddRange(Mac("AA:AA:AA:AA:AA:01"));
        inner.AddRange(new byte[] { 0x80, 0x01 });             // port 1
        foreach (var t in new ushort[] { 0x0100, 0x1400, 0x0200, 0x0F00 })
        {
            inner.Add((byte)(t >> 8));
            inner.Add((byte)t);
        }
        inner.Add(0);
        inner.AddRange(new byte[] { 0, 0, 0, 2, (byte)(vlan >> 8), (byte)vlan });
        return CiscoSnap(SstpMac, 0x010B, inner.ToArray());
    }

    /// <summary>
    /// An IEEE 802.1D configuration BPDU, optionally the RST or MST variant.
    /// </summary>
    public static byte[] StpBpdu(byte protocolVersion = 0, ushort sysIdExt = 0)
    {
        // BPDU Type 0x00 (configuration), flags 0, 802.1D System ID Extension, MACs.
        byte bpduType = protocolVersion >= 2 ? (byte)0x02 : (byte)0x00;
        // The high byte keeps priority 32768 (0x80) and ORs in bits 8 to 11 of sysIdExt, so 1
        // gives 0x80 0x01; bits above 11 are dropped.
        byte[] sysId = { (byte)(0x80 | ((sysIdExt >> 8) & 0x0F)), (byte)(sysIdExt & 0xFF) };
        var p = new List<byte> { 0x42, 0x42, 0x03, 0x00, 0, protocolVersion, bpduType, 0x00 };
        p.AddRange(sysId);
        p.AddRange(Mac("AA:AA:AA:AA:AA:01"));                   // root
        p.AddRange(new byte[] { 0, 0, 0, 4 });                  // path cost
        p.AddRange(sysId);
        p.AddRange(Mac("BB:BB:BB:BB:BB:02"));                   // bridge
        p.AddRange(new byte[] { 0x80, 0x03 });                  // port 3
        // Message age, max age, hello and forward delay in units of 1/256 s: 1, 20, 2 and 15
        // seconds.
        foreach (var t in new ushort[] { 0x0100, 0x1400, 0x0200, 0x0F00 })
        {
            p.Add((byte)(t >> 8));
            p.Add((byte)t);
        }
        if (protocolVersion >= 2)
            p.Add(0x00);                                        // Version 1 Length
        // 802.3 framing: the field holds the LLC payload length, 38 bytes for a configuration
        // BPDU and 39 for the RST or MST variant, not an EtherType.
        return Eth(StpMac, SrcMac, (ushort)p.Count, p.ToArray());
    }

    public static byte[] SlowProtocols()
    {
        return Eth(SlowProtocolsMac, SrcMac, 0x8809, new byte[46]);
    }

    /// <summary>
    /// A well-formed LACPDU: version, the actor and partner information TLVs,
    /// the collector TLV and the terminator.
    /// </summary>
    public static byte[] Lacpdu(byte actorState, byte partnerState)
    {
        var body = new List<byte> { 0x01, 0x01 };
        body.AddRange(LacpInfoTlv(0x01, 0x8000, SrcMac, 0x0011, 0x8000, 0x0003, actorState));
        body.AddRange(LacpInfoTlv(0x02, 0x8000, "00:11:22:33:44:55", 0x0022, 0x8000, 0x0011, partnerState));
        body.AddRange(new byte[] { 0x03, 0x10, 0x00, 0x32 }
            .Concat(new byte[12]));
        body.AddRange(new byte[2]);                 // terminator TLV
        // 2 + 20 + 20 + 16 + 2 + 50 gives 110 bytes in all.
        body.AddRange(new byte[50]);                // padding
        return Eth(SlowProtocolsMac, SrcMac, 0x8809, body.ToArray());
    }

    /// <summary>
    /// One LACP actor or partner information TLV.
    /// </summary>
    private static byte[] LacpInfoTlv(byte type, ushort sysPrio, string sysId,
        ushort key, ushort portPrio, ushort port, byte state)
    {
        // Length 0x14 = 20 covers the whole TLV: type, length, system priority, MAC, key, port
        // priority, port, state and three reserved bytes.
        var v = new List<byte> { type, 0x14, (byte)(sysPrio >> 8), (byte)sysPrio };
        v.AddRange(Mac(sysId));
        v.Add((byte)(key >> 8));
        v.Add((byte)key);
        v.Add((byte)(portPrio >> 8));
        v.Add((byte)portPrio);
        v.Add((byte)(port >> 8));
        v.Add((byte)port);
        v.Add(state);
        v.Add(0x00);
        v.Add(0x00);
        v.Add(0x00);
        return v.ToArray();
    }

    public static byte[] MarkerPdu()
    {
        var m = new List<byte> { 0x02, 0x01 };                   // subtype, version
        m.AddRange(new byte[] { 0x01, 0x10, 0x00, 0x03 }.Concat(Mac(SrcMac)).ToArray());
        m.AddRange(new byte[] { 0, 0, 0, 0x2A, 0, 0 });
        m.AddRange(new byte[2]);                                 // marker TLV terminator
        // 2 + 16 + 2 + 90 gives 110 bytes, the same size as the LACPDU.
        m.AddRange(new byte[90]);                                // pad to minimum
        return Eth(SlowProtocolsMac, SrcMac, 0x8809, m.ToArray());
    }

    /// <summary>An 802.3x pause frame, whose EtherType is the one MAC Control uses.</summary>
    public static byte[] Pause(ushort quanta)
    {
        var p = new List<byte> { 0x00, 0x01, (byte)(quanta >> 8), (byte)quanta };
        p.AddRange(new byte[42]);                                // pad to 46
        return Eth(PauseMac, SrcMac, 0x8808, p.ToArray());
    }

    public static byte[] Pfc(ushort enableVector, params ushort[] times)
    {
        var p = new List<byte> { 0x01, 0x01, (byte)(enableVector >> 8), (byte)enableVector };
        // Always eight per-class times: missing ones are zero, any beyond eight are ignored. 4 +
        // 16 + 26 = 46 bytes, the minimum payload.
        for (int i = 0; i < 8; i++)
        {
            ushort t = i < times.Length ? times[i] : (ushort)0;
            p.Add((byte)(t >> 8));
            p.Add((byte)t);
        }
        p.AddRange(new byte[26]);                                 // pad to 46
        return Eth(PauseMac, SrcMac, 0x8808, p.ToArray());
    }

    // A CFM Continuity Check Message on EtherType 0x8902, sent to the CCM group
    // address of its MD level.
    public static byte[] Ccm(int mdLevel, bool rdi, int interval, ushort mepId, uint sequence)
    {
        byte flags = (byte)((rdi ? 0x80 : 0x00) | (interval & 0x07));
        // MD level in the top three bits with version 0 below, so mdLevel must be 0 to 7. The
        // offset 70 = 4 sequence + 2 MEP id + 48 MAID + 16 reserved bytes.
        var body = new List<byte> { (byte)(mdLevel << 5), 0x01, flags, 70 };
        body.AddRange(new byte[] { (byte)(sequence >> 24), (byte)(sequence >> 16),
            (byte)(sequence >> 8), (byte)sequence });
        body.AddRange(new byte[] { (byte)(mepId >> 8), (byte)mepId });
        // MAID: MD name (format 4, length 3, "MD1"), short MA name (format 2, length 3, "MA1"), zero-padded.
        var maid = new byte[48];
        maid[0] = 4; maid[1] = 3;                                 // format 4, length 3
        maid[2] = 77; maid[3] = 68; maid[4] = 49;                 // "MD1"
        maid[5] = 2; maid[6] = 3; maid[7] = 77; maid[8] = 65; maid[9] = 49;
        body.AddRange(maid);
        body.AddRange(new byte[16]);
        body.Add(0);                                              // no TLVs
        // The last address digit is the MD level in hex, so level 3 goes to 01:80:C2:00:00:33.
        return Eth($"01:80:C2:00:00:3{mdLevel:X1}", SrcMac, 0x8902, body.ToArray());
    }

    public static byte[] Ipv4() => Eth(Broadcast, SrcMac, 0x0800, new byte[46]);

    private static byte[] CiscoSnap(string dst, ushort protocolId, byte[] body)
    {
        // LLC/SNAP header: DSAP and SSAP 0xAA, control 0x03, a three-byte OUI, then the two-byte
        // protocol id.
        var p = new List<byte> { 0xAA, 0xAA, 0x03, 0x00, 0x00, 0x0C, (byte)(protocolId >> 8), (byte)protocolId };
        p.AddRange(body);
        var arr = p.ToArray();
        // These are 802.3 frames, so the type/length field carries the payload length (SNAP header
        // included) rather than an EtherType.
        return Eth(dst, SrcMac, (ushort)arr.Length, arr);
    }

    private static byte[] Tlv(ushort type, byte[] value)
    {
        // The length counts the four header bytes as well: "SW1" gives 7.
        int len = value.Length + 4;
        var t = new List<byte> { (byte)(type >> 8), (byte)type, (byte)(len >> 8), (byte)len };
        t.AddRange(value);
        return t.ToArray();
    }

    /// <summary>
    /// Each colon-separated pair is parsed as hex and a non-hex pair throws FormatException. Eth
    /// copies the result to fixed six-byte offsets, so exactly six pairs are required.
    /// </summary>
    private static byte[] Mac(string colonHex)
        => colonHex.Split(':').Select(h => Convert.ToByte(h, 16)).ToArray();

    private static byte[] Eth(string dst, string src, ushort etherTypeOrLen, byte[] payload)
    {
        var frame = new byte[14 + payload.Length];
        Mac(dst).CopyTo(frame, 0);
        Mac(src).CopyTo(frame, 6);
        frame[12] = (byte)(etherTypeOrLen >> 8);
        frame[13] = (byte)(etherTypeOrLen & 0xFF);
        payload.CopyTo(frame, 14);
        return frame;
    }

    // An LLDP TLV header packs a seven-bit type and a nine-bit length into two
    // octets — NOT the type-then-16-bit-length layout Cisco proprietary TLVs use.
    private static byte[] LldpTlv(int type, byte[] value)
    {
        // Type in the top seven bits, length in the low nine, so a value may be at most 511 bytes;
        // longer ones lose their high length bits. Type 5 with the 12-byte "switch01.lab" gives
        // header 0x0A0C.
        int header = (type << 9) | (value.Length & 0x1FF);
        return new byte[] { (byte)(header >> 8), (byte)header }.Concat(value).ToArray();
    }
}
public static partial class SelfTest
{
    /// <summary>What a phase decided.</summary>
    /// <remarks>
    /// A two-state pass/fail erased a third honest answer: work that could not be
    /// exercised on this host (notably Windows ARP, whose ifIndex-only surface needs
    /// an elevated interface enumeration a standard user does not have). That result
    /// stays <see cref="Passed"/> — so the run stays green — but is no longer
    /// indistinguishable from a job that tested nothing.
    /// </remarks>
    public enum PhaseVerdict
    {
        /// <summary>
        /// Failed has value 0, so a default PhaseVerdict reads as Failed.
        /// </summary>
        Failed,
        Passed,
        Skipped,
    }
}
