using System.Net;
using System.Text;
using TelvoMex.Core.Network.Capture;
using Microsoft.Extensions.Logging;
using SharpPcap;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Live packet capture for the L2 Network Inspector.
/// Captures Layer 2 frames (LLDP, CDP, STP, ARP) and decodes them into TLV summaries.
/// </summary>
/// <remarks>
/// Lifecycle, link open, and BPF wiring are in <see cref="PcapCaptureSession"/>.
/// What is asked of the network follows the declared intake table
/// (<see cref="L2AdmissionTable"/>): the filter is compiled from it, and each
/// frame the link delivers is matched back to its row.
/// No device interaction occurs — this is purely passive observation.
/// </remarks>
public sealed class L2InspectorCapture : PcapCaptureSession
{
    /// <summary>IEEE 802.1AB LLDP.</summary>
    public const ushort EtherTypeLldp = 0x88CC;

    /// <summary>Address Resolution Protocol (RFC 826).</summary>
    public const ushort EtherTypeArp = 0x0806;

    /// <summary>Reverse ARP (RFC 903).</summary>
    public const ushort EtherTypeRarp = 0x8035;

    /// <summary>IEEE 802.3 Slow Protocols (LACP, Marker, OAM, OSSP).</summary>
    public const ushort EtherTypeSlowProtocols = SlowProtocolsDecoder.EtherType;

    /// <summary>IEEE 802.3 MAC Control (PAUSE, PFC).</summary>
    public const ushort EtherTypeMacControl = MacControlDecoder.EtherType;

    /// <summary>IEEE 802.1ag / ITU-T Y.1731 CFM.</summary>
    public const ushort EtherTypeCfm = CfmDecoder.EtherType;

    /// <summary>CDP's protocol id under Cisco's SNAP organisation code 00-00-0C.</summary>
    public const ushort CdpProtocolIdentifier = 0x2000;

    /// <summary>IEEE 802.1D bridge spanning-tree LLC SAP (DSAP and SSAP of every BPDU).</summary>
    public const byte LlcSapBridgeSpanningTree = 0x42;

    /// <summary>Frames seen off the link. Interlocked.</summary>
    private long _framesSeen;

    /// <summary>Frames that matched an intake-table row. Interlocked.</summary>
    private long _framesIdentified;

    /// <summary>Frames that matched no declared row. Interlocked.</summary>
    private long _framesUnidentified;

    /// <summary>Frames abandoned before display. Interlocked.</summary>
    private long _framesDiscarded;

    /// <summary>Reports when a decoded frame arrives from the device.</summary>
    public event EventHandler<L2Frame>? FrameCaptured;

    /// <summary>
    /// Reports the link's state when a device is opened, including the BPF filter and whether it
    /// was applied, so the display can show what is actually in effect.
    /// </summary>
    public event EventHandler<L2CaptureStatus>? CaptureStatusChanged;

    /// <summary>A snapshot of the frame counters.</summary>
    public L2CaptureCounters Counters => new L2CaptureCounters(
        Interlocked.Read(ref _framesSeen),
        Interlocked.Read(ref _framesIdentified),
        Interlocked.Read(ref _framesUnidentified),
        Interlocked.Read(ref _framesDiscarded));

    /// <summary>
    /// Creates an L2 Inspector capture session.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public L2InspectorCapture(ILogger logger) : base(logger, "L2 Inspector")
    {
    }

    /// <summary>
    /// Creates an L2 Inspector capture session over the given device source.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="deviceSource">Where capture devices come from.</param>
    internal L2InspectorCapture(ILogger logger, ICaptureDeviceSource deviceSource)
        : base(logger, "L2 Inspector", deviceSource)
    {
    }

    /// <summary>
    /// Asks the network for its control-plane frames, built from the declared intake table.
    /// The filter exists only to keep the capture from swallowing the LAN — it is not a second
    /// description of what LLDP/CDP/STP/ARP look like. See <see cref="L2AdmissionTable"/>.
    /// </summary>
    protected override string BuildFilter()
    {
        return L2AdmissionTable.BuildBpfFilter();
    }

    protected override void OnOpened(PcapOpenStatus status)
    {
        Logger.LogDebug(
            "L2 Inspector BPF filter ({Rows} rows): {Filter} (applied={Applied})",
            L2AdmissionTable.Rows.Count,
            status.Filter,
            status.FilterApplied);
        CaptureStatusChanged?.Invoke(this, new L2CaptureStatus
        {
            DeviceName = status.DeviceName,
            DeviceDescription = status.DeviceDescription,
            DeviceSelectionExplanation = status.SelectionExplanation,
            Filter = status.Filter,
            FilterApplied = status.FilterApplied,
            FilterError = status.FilterError,
        });
    }

    protected override void OnFrame(SharpPcap.PacketCapture e)
    {
        // Seen is counted first and unconditionally, so seen equals identified plus unidentified
        // plus discarded, unless a handler throws after identification is counted.
        Interlocked.Increment(ref _framesSeen);
        try
        {
            RawCapture raw = e.GetPacket();
            L2Frame? frame = DecodeRawFrame(raw.Data, ResolveCaptureTimestamp(raw));
            if (frame is null)
            {
                // Too short to be an Ethernet frame — counted as discarded.
                Interlocked.Increment(ref _framesDiscarded);
                return;
            }

            // Frames no intake-table row admits carry the "Unknown" label.
            if (frame.ProtocolLabel == "Unknown")
            {
                Interlocked.Increment(ref _framesUnidentified);
            }
            else
            {
                Interlocked.Increment(ref _framesIdentified);
            }
            Logger.LogTrace(
                "L2 decoded: {Type} from {Src} — {Summary}",
                frame.TypeDisplay,
                frame.SourceMac,
                frame.Summary);
            // Subscribers run on the capture callback. An exception thrown from one lands in the
            // catch below and is counted as a discard, even though the frame was already counted
            // as identified or unidentified.
            FrameCaptured?.Invoke(this, frame);
        }
        catch (Exception ex)
        {
            // Any parse failure, including an index past a short buffer, is absorbed here so that
            // one malformed frame never stops the capture.
            Interlocked.Increment(ref _framesDiscarded);
            Logger.LogDebug("L2 parse error: {Type}: {Error}", ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Resolves the capture instant from the frame's own metadata and never returns an empty one.
    /// Libpcap stamps each frame at arrival; a frame carrying no usable stamp falls back to
    /// <see cref="DateTimeOffset.UtcNow"/>, which preserves arrival order.
    /// </summary>
    private static DateTimeOffset ResolveCaptureTimestamp(RawCapture raw)
    {
        try
        {
            var utc = raw.Timeval.Date;
            // A year of 1970 or earlier is treated as no stamp at all, since a zeroed timeval maps
            // to the epoch.
            if (utc.Year > 1970)
                return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        }
        catch
        {
            // A stamp that cannot be read falls back to arrival time.
        }

        return DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// This overload stamps the frame with the current time for callers that hold no capture
    /// metadata.
    /// </summary>
    internal L2Frame? DecodeRawFrame(byte[] rawData) => DecodeRawFrame(rawData, DateTimeOffset.UtcNow);

    /// <summary>
    /// Decodes one raw frame through a single path — the same one the capture callback and
    /// the test seam both use — into the dispatch table's <see cref="L2Frame"/>.
    /// </summary>
    internal L2Frame? DecodeRawFrame(byte[] rawData, DateTimeOffset timestamp)
    {
        // Fourteen octets is the untagged Ethernet header: two MACs and the EtherType. Anything
        // shorter cannot be addressed.
        if (rawData.Length < 14)
            return null;  // too short to be a valid Ethernet frame

        var dstMac = FormatMac(rawData, 0);
        var srcMac = FormatMac(rawData, 6);

        // The 802.1Q reader walks every stacked tag and lands on the identity
        // that is actually asked of the network — see L2Discriminator.
        var id = L2Discriminator.ReadFrom(rawData);
        Logger.LogTrace(
            "L2 raw: dst={Dst} src={Src} identity={Identity} frameLen={Len}",
            dstMac, srcMac, id.Describe(), rawData.Length);

        var entry = L2AdmissionTable.Find(id);
        // A header with nothing after it gives an empty payload, not an out-of-range slice.
        // Decoders then take their own truncated path.
        var payload = id.PayloadOffset < rawData.Length
            ? rawData[id.PayloadOffset..]
            : Array.Empty<byte>();

        L2Frame frame;
        if (entry is null)
        {
            // The capture intake refused it. This is data, not an error —
            // stay on display and say what arrived.
            frame = UnidentifiedFrame(srcMac, dstMac, rawData, timestamp, id);
        }
        else
        {
            var ctx = new L2DecodeContext
            {
                RawFrame = rawData,
                Payload = payload,
                SourceMac = srcMac,
                DestMac = dstMac,
                Timestamp = timestamp,
                Discriminator = id,
                Entry = entry,
                Logger = Logger,
            };
            // A declared row without a decoder yet is still admitted — it stays
            // on the traffic display for what it is — it just isn't parsed.
            frame = entry.Decoder is { } decoder
                ? decoder(ctx)
                : ctx.NotDecoded("this build has no decoder for it");
        }

        // VLAN decoration is layered on after protocol decode, so every decoder, and the
        // unidentified path, gets the same tag prefix. A negative VlanId means no 802.1Q tag was
        // present. The decoded frame is copied with "with", not mutated.
        return id.VlanId >= 0
            ? frame with
            {
                VlanId = id.VlanId,
                Summary = $"[VLAN {id.VlanId}] {frame.Summary}",
                DecodedDetail = $"  802.1Q VLAN Tag: ID={id.VlanId}, " +
                                $"Priority={id.VlanPriority}\n{frame.DecodedDetail}",
            }
            : frame;
    }

    /// <summary>
    /// A frame no intake-table row admits: delivered, reachable, nothing decoded.
    /// </summary>
    private static L2Frame UnidentifiedFrame(
        string srcMac,
        string dstMac,
        byte[] rawFrame,
        DateTimeOffset timestamp,
        L2Discriminator discriminator)
    {
        return new L2Frame
        {
            Timestamp = timestamp,
            SourceMac = srcMac,
            DestMac = dstMac,
            FrameType = L2FrameType.Other,
            ProtocolLabel = "Unknown",
            RawData = rawFrame,
            Length = rawFrame.Length,
            Summary = "Unknown: " + discriminator.Describe(),
            DecodedDetail =
                $"No intake-table row admits this frame.\n" +
                $"  Observed: {discriminator.Describe()}\n" +
                $"  Dst MAC:  {dstMac}\n" +
                $"  Src MAC:  {srcMac}\n" +
                $"  Length:   {rawFrame.Length} bytes\n",
        };
    }

    /// <summary>
    /// Decodes LLDP (EtherType 0x88CC) into structured fields and a display row.
    /// </summary>
    internal static L2Frame DecodeLldp(L2DecodeContext ctx)
    {
        byte[] payload = ctx.Payload;
        ctx.Logger.LogDebug(
            "LLDP decode: payload={Len} bytes, first bytes={Hex}",
            payload.Length,
            payload.Length >= 4 ? $"{payload[0]:X2} {payload[1]:X2} {payload[2]:X2} {payload[3]:X2}" : "short"
        );

        var neighbor = CdpLldpListener.ParseLldpFrame(payload, 0, payload.Length);

        ctx.Logger.LogDebug(
            "LLDP parse result: DeviceId={DeviceId}, SysName={SysName}, Port={Port}",
            neighbor?.DeviceId ?? "(null)",
            neighbor?.SystemName ?? "(null)",
            neighbor?.RemotePort ?? "(null)"
        );

        var sb = new StringBuilder();
        sb.AppendLine($"LLDP from {ctx.SourceMac}");
        if (neighbor is not null)
        {
            sb.AppendLine($"  System Name:  {neighbor.SystemName}");
            sb.AppendLine($"  Device ID:    {neighbor.DeviceId}");
            sb.AppendLine($"  Port:         {neighbor.RemotePort}");
            sb.AppendLine($"  Port Desc:    {neighbor.PortDescription}");
            // The platform text is cut to 80 characters for the detail view. A null description
            // prints empty.
            sb.AppendLine($"  Platform:     {neighbor.SystemDescription?[..Math.Min(80, neighbor.SystemDescription?.Length ?? 0)]}");
            sb.AppendLine($"  Mgmt IP:      {neighbor.ManagementAddress}");
            sb.AppendLine($"  Capabilities: {neighbor.Capabilities}");
            if (neighbor.NativeVlan >= 0)
                sb.AppendLine($"  Native VLAN:  {neighbor.NativeVlan}");
            if (neighbor.ManagementVid >= 0)
                sb.AppendLine($"  Mgmt VID:     {neighbor.ManagementVid}");
            if (!string.IsNullOrEmpty(neighbor.VlanName))
                sb.AppendLine($"  VLAN Name:    {neighbor.VlanName}");
            if (!string.IsNullOrEmpty(neighbor.AutoNegotiation))
                sb.AppendLine($"  802.3:        {neighbor.AutoNegotiation}");
            if (neighbor.MaxFrameSize > 0)
                sb.AppendLine($"  Max Frame:    {neighbor.MaxFrameSize}");
            sb.AppendLine($"  TTL:          {neighbor.Ttl}s");
        }
        else
        {
            // When no neighbour record comes back, the raw TLV headers are listed so the detail
            // shows how far the frame got.
            sb.AppendLine("  (TLV parse returned null — DeviceId/ChassisId not found)");
            int tlvOff = 0;
            while (tlvOff + 2 <= payload.Length)
            {
                // LLDP packs each TLV header into 16 bits: a 7-bit type over a 9-bit length.
                // Header 0x0207 gives type 1 and length 7. Type 0 is End of LLDPDU, which stops
                // the walk. A length that runs past the buffer only ends the loop, because the
                // loop condition is checked before any byte is read.
                int tlvHeader = (payload[tlvOff] << 8) | payload[tlvOff + 1];
                int tlvType = (tlvHeader >> 9) & 0x7F;
                int tlvLen = tlvHeader & 0x1FF;
                sb.AppendLine($"  TLV type={tlvType} len={tlvLen}");
                if (tlvType == 0) break;
                tlvOff += 2 + tlvLen;
            }
        }

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = L2FrameType.LLDP,
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = neighbor is not null
                ? "LLDP: " + neighbor.DisplayName + " on " + neighbor.RemotePort
                : "LLDP from " + ctx.SourceMac + " (TLV decode in detail)",
            DecodedDetail = sb.ToString(),
            NeighborRecord = neighbor,
        };
    }

    /// <summary>
    /// Decodes CDP (SNAP PID 0x2000) from a payload that already starts past the SNAP header.
    /// The SNAP parse belongs to the caller, so this method only ever sees the already-aligned bytes.
    /// </summary>
    internal static L2Frame DecodeCdp(L2DecodeContext ctx)
    {
        byte[] payload = ctx.Payload;

        var sb = new StringBuilder();
        sb.AppendLine($"CDP from {ctx.SourceMac}");

        string deviceId = "";
        string port = "";
        string platform = "";
        int nativeVlan = -1;

        // Fewer than 4 octets leaves every field empty, and the summary falls back to "CDP frame".
        if (payload.Length >= 4)
        {
            byte version = payload[0];
            byte ttl = payload[1];
            sb.AppendLine($"  Version: {version}, TTL: {ttl}s");
            // TLVs start at octet 4, after the version, the TTL and the 2-octet checksum. The
            // checksum is not verified.
            ParseCdpTlvs(payload, 4, sb, ref deviceId, ref port, ref platform, ref nativeVlan);
        }

        var summaryParts = new List<string>();
        if (!string.IsNullOrEmpty(deviceId)) summaryParts.Add(deviceId);
        if (!string.IsNullOrEmpty(platform)) summaryParts.Add("(" + platform + ")");
        if (!string.IsNullOrEmpty(port)) summaryParts.Add("on " + port);
        if (nativeVlan >= 0) summaryParts.Add($"native VLAN {nativeVlan}");

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = L2FrameType.CDP,
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = summaryParts.Count > 0
                ? "CDP: " + string.Join(" ", summaryParts)
                : "CDP frame",
            DecodedDetail = sb.ToString(),
            // A CDP frame that names its device is a neighbour, as an LLDP frame's chassis is.
            NeighborRecord = string.IsNullOrEmpty(deviceId) ? null : new NeighborRecord
            {
                Protocol = "CDP", DeviceId = deviceId, RemotePort = port, Platform = platform,
                NativeVlan = nativeVlan, Ttl = payload.Length >= 2 ? payload[1] : 0, LastSeen = ctx.Timestamp,
            },
        };
    }

    private static void ParseCdpTlvs(byte[] payload, int offset, StringBuilder sb,
        ref string deviceId, ref string port, ref string platform, ref int nativeVlan)
    {
        while (offset + 4 <= payload.Length)
        {
            int type = (payload[offset] << 8) | payload[offset + 1];
            int length = (payload[offset + 2] << 8) | payload[offset + 3];
            // A CDP TLV length counts its own 4-octet header, so a value under 4 would stall or
            // rewind the walk. A length that overruns the payload ends parsing there, and the TLVs
            // already read are kept.
            if (length < 4 || offset + length > payload.Length) break;

            int dataOffset = offset + 4;
            int dataLen = length - 4;

            switch (type)
            {
                case 0x0001: // Device ID
                    // Trailing NULs are trimmed because some senders terminate strings inside the
                    // TLV length.
                    deviceId = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                    sb.AppendLine($"  Device ID:    {deviceId}");
                    break;

                case CdpAddressTlv.AddressesType: // Address (any of a port's addresses)
                    AppendCdpAddresses(payload, dataOffset, dataLen, sb, "Address:");
                    break;

                case CdpAddressTlv.ManagementAddressesType: // CDPv2 management address — same TLV format as 0x0002.
                    AppendCdpAddresses(payload, dataOffset, dataLen, sb, "Mgmt Addr:");
                    break;

                case 0x0003: // Port ID
                    port = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                    sb.AppendLine($"  Port:         {port}");
                    break;

                case 0x0004: // Capabilities
                    if (dataLen >= 4)
                    {
                        int capBits = (payload[dataOffset] << 24) | (payload[dataOffset + 1] << 16) |
                                     (payload[dataOffset + 2] << 8) | payload[dataOffset + 3];
                        var caps = new System.Collections.Generic.List<string>();
                        if ((capBits & 0x01) != 0) caps.Add("Router");
                        if ((capBits & 0x02) != 0) caps.Add("TB-Bridge");
                        if ((capBits & 0x04) != 0) caps.Add("SR-Bridge");
                        if ((capBits & 0x08) != 0) caps.Add("Switch");
                        if ((capBits & 0x10) != 0) caps.Add("Host");
                        if ((capBits & 0x20) != 0) caps.Add("IGMP");
                        if ((capBits & 0x40) != 0) caps.Add("Repeater");
                        if ((capBits & 0x80) != 0) caps.Add("Phone");
                        sb.AppendLine($"  Capabilities: {string.Join(", ", caps)}");
                    }
                    break;

                case 0x0005: // Software version
                    string sw = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                    sb.AppendLine($"  Software:     {sw[..Math.Min(80, sw.Length)]}");
                    break;

                case 0x0006: // Platform
                    platform = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                    sb.AppendLine($"  Platform:     {platform}");
                    break;

                case 0x0009: // VTP Domain
                    string vtpDomain = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                    // An empty VTP domain is left out rather than printed as a blank line.
                    if (string.IsNullOrEmpty(vtpDomain)) break;
                    sb.AppendLine($"  VTP Domain:   {vtpDomain}");
                    break;

                case 0x000A: // Native VLAN
                    if (dataLen >= 2)
                    {
                        // The native VLAN is reported as -1 until this TLV appears. Repeated TLVs
                        // overwrite earlier values: the last one wins.
                        nativeVlan = (payload[dataOffset] << 8) | payload[dataOffset + 1];
                        sb.AppendLine($"  Native VLAN:  {nativeVlan}");
                    }
                    break;

                case 0x000B: // Duplex
                    if (dataLen >= 1)
                    {
                        byte duplex = payload[dataOffset];
                        sb.AppendLine($"  Duplex:       {(duplex == 1 ? "Full" : "Half")}");
                    }
                    break;

                case CdpAddressTlv.TrustBitmapType: // Trust Bitmap (1 byte: CoS trust flags)
                    if (dataLen >= 1)
                    {
                        byte trust = payload[dataOffset];
                        sb.AppendLine($"  Trust Bitmap: 0x{trust:X2}");
                    }
                    break;

                case CdpAddressTlv.UntrustedPortCosType: // Untrusted CoS (1 byte)
                    if (dataLen >= 1)
                    {
                        byte ucos = payload[dataOffset];
                        sb.AppendLine($"  Untrusted CoS: {ucos}");
                    }
                    break;

                case 0x1009: // Extended TLV — PID/VID/SN hardware info
                    {
                        string extVal = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                        // Only text that carries PID, VID or SN keys is split into labelled lines.
                        // Other extended text is printed as-is.
                        if (extVal.Contains("PID:") || extVal.Contains("VID:") || extVal.Contains("SN:"))
                        {
                            foreach (var part in extVal.Split(','))
                            {
                                var kv = part.Split(':', 2);
                                if (kv.Length == 2)
                                {
                                    string label = kv[0].Trim() switch { "PID" => "Product ID", "VID" => "Version ID", "SN" => "Serial No", _ => kv[0].Trim() };
                                    sb.AppendLine($"  {label,-14}{kv[1].Trim()}");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine($"  Extended:     {extVal}");
                        }
                    }
                    break;

                default:
                    // Unknown TLV — printable text or hex dump for investigation
                    if (dataLen > 0 && dataLen <= 40)
                    {
                        var hex = System.Convert.ToHexString(payload.AsSpan(dataOffset, dataLen));
                        var ascii = System.Text.Encoding.ASCII.GetString(payload, dataOffset, dataLen).TrimEnd('\0');
                        // Hex is used when any character falls outside printable ASCII, or when
                        // the text is blank after trimming.
                        bool printable = ascii.Length > 0 && !string.IsNullOrWhiteSpace(ascii) && ascii.All(c => c >= 0x20 && c <= 0x7E);
                        sb.AppendLine(printable
                            ? $"  TLV 0x{type:X4}:   {ascii}"
                            : $"  TLV 0x{type:X4}:   {hex}");
                    }
                    break;
            }

            // The offset advances by the full TLV length, header included, because length already
            // counts the header.
            offset += length;
        }
    }

    /// <summary>
    /// Reads a TLV body that declares a list of addresses and writes one line per address
    /// under the given label.
    /// </summary>
    private static void AppendCdpAddresses(byte[] payload, int dataOffset, int dataLen, StringBuilder sb, string label)
    {
        foreach (string line in CdpAddressTlv.Parse(payload.AsSpan(dataOffset, dataLen)))
            sb.AppendLine($"  {label,-14}{line}");
    }

    /// <summary>
    /// Decodes an STP BPDU from a payload that already starts at its own protocol-identifier octet.
    /// The 802.3 length parse that reaches here lives in the caller.
    /// </summary>
    internal static L2Frame DecodeStpBpdu(L2DecodeContext ctx)
    {
        byte[] payload = ctx.Payload;

        var sb = new StringBuilder();
        // Four octets cover the protocol identifier, version and type. Anything shorter cannot
        // even name its variant.
        if (payload.Length < 4)
        {
            return new L2Frame
            {
                Timestamp = ctx.Timestamp,
                SourceMac = ctx.SourceMac,
                DestMac = ctx.DestMac,
                FrameType = L2FrameType.STP,
                RawData = ctx.RawFrame,
                Length = ctx.RawFrame.Length,
                Summary = "STP BPDU (truncated)",
                DecodedDetail = "STP BPDU too short to decode",
            };
        }

        int protoId = (payload[0] << 8) | payload[1];
        // Every defined BPDU carries 0x0000 here, so any other value is reported as not decoded,
        // not as malformed.
        if (protoId != 0x0000)
        {
            // Say why it was not decoded as a BPDU.
            return ctx.NotDecoded(BpduProtocolIdRefusal(protoId));
        }

        var reading = AppendBpduBody(payload, sb);

        var summaryParts = new List<string> { reading.Variant };
        // The pattern "is > 0" skips both null, which means the body was too short, and zero.
        if (reading.RootSysIdExt is > 0) summaryParts.Add($"sys-id-ext {reading.RootSysIdExt}");
        if (reading.IsRoot) summaryParts.Add("Root Bridge");
        summaryParts.Add("from " + ctx.SourceMac);

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = L2FrameType.STP,
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = string.Join(" — ", summaryParts),
            DecodedDetail = sb.ToString(),
        };
    }

    /// <summary>Explains why a frame whose protocol identifier is not 0x0000 is not decoded as a BPDU.</summary>
    internal static string BpduProtocolIdRefusal(int protocolId)
    {
        return $"802.1D protocol identifier is 0x{protocolId:X4}; every defined BPDU carries 0x0000";
    }

    /// <summary>
    /// Writes the body that follows the protocol identifier, at that identifier's own offsets, and
    /// reports the header fields the discovery reads.
    /// </summary>
    internal static BpduBodyReading AppendBpduBody(byte[] payload, StringBuilder sb)
    {
        byte protocolVersion = payload[2];
        byte msgType = payload[3];

        string version = protocolVersion switch
        {
            0 => "STP (802.1D)",
            2 => "RSTP (802.1w)",
            3 => "MST (802.1s)",
            _ => $"STP v{protocolVersion}",
        };

        string type = msgType switch
        {
            0x00 => "Configuration BPDU",
            0x02 => "Rapid/MST BPDU",
            0x80 => "Topology Change Notification",
            _ => $"Type 0x{msgType:X2}",
        };

        sb.AppendLine($"{version} {type}");
        sb.AppendLine($"  BPDU Type:     {msgType} ({type})");

        bool isRoot = false;
        int? rootSysIdExt = null, bridgeSysIdExt = null;

        // The fields read below end with the Forward Delay at octets 33–34, so the body must
        // carry at least 35 octets; a TCN BPDU carries only the 4-octet header.
        if (payload.Length >= MinimumFullBpduLength && msgType != 0x80)
        {
            byte flags = payload[4];
            bool tc = (flags & 0x01) != 0;
            bool proposal = (flags & 0x02) != 0;
            int portRole = (flags >> 2) & 0x03; // 0=Unknown, 1=Alternate/Backup, 2=Root, 3=Designated
            bool learning = (flags & 0x10) != 0;
            bool forwarding = (flags & 0x20) != 0;
            bool agreement = (flags & 0x40) != 0;
            bool tca = (flags & 0x80) != 0;

            string portRoleStr = portRole switch
            {
                0 => "Unknown",
                1 => "Alternate/Backup",
                2 => "Root",
                3 => "Designated",
                _ => "?",
            };

            var flagNames = new List<string>();
            if (tc) flagNames.Add("TC");
            if (proposal) flagNames.Add("Proposal");
            // The port role shares the flag bits only from RSTP onward. Under classic STP those
            // bits are not a role, so it is not listed.
            if (protocolVersion >= 2) flagNames.Add(portRoleStr);
            if (learning) flagNames.Add("Learning");
            if (forwarding) flagNames.Add("Forwarding");
            if (agreement) flagNames.Add("Agreement");
            if (tca) flagNames.Add("TCA");
            sb.AppendLine($"  Flags:         0x{flags:X2} ({(flagNames.Count > 0 ? string.Join(", ", flagNames) : "none")})");

            int rootPri = (payload[5] << 8) | payload[6];
            int rootPriMasked = (rootPri >> 12) & 0x0F;
            int rootPriSysIdExt = rootPri & 0x0FFF;
            // Priority 32768 with sys-id-ext 10 arrives as 0x800A: the top nibble 8 times 4096 is
            // 32768, plus 10, which gives 32778. The masked rebuild equals the raw 16-bit value,
            // so the display shows the figure the bridge announces.
            int rootPriValue = (rootPriMasked * 4096) + rootPriSysIdExt;
            string rootMac = FormatMac(payload, 7);
            uint rootCost = ((uint)payload[13] << 24) | ((uint)payload[14] << 16) | ((uint)payload[15] << 8) | payload[16];

            int selfPri = (payload[17] << 8) | payload[18];
            int selfPriMasked = (selfPri >> 12) & 0x0F;
            int selfPriSysIdExt = selfPri & 0x0FFF;
            int selfPriValue = (selfPriMasked * 4096) + selfPriSysIdExt;
            string selfMac = FormatMac(payload, 19);

            rootSysIdExt = rootPriSysIdExt;
            bridgeSysIdExt = selfPriSysIdExt;
            // The sender counts as root only when both the root MAC and the full priority,
            // extension included, match its own bridge identifier. Under per-VLAN spanning tree
            // the same MAC can be root for one VLAN and not for another.
            isRoot = (rootMac == selfMac) && (rootPriValue == selfPriValue);

            // The priority's low 12 bits hold the system ID extension — the VLAN under
            // PVST+ and Rapid PVST+ — and not an 802.1Q tag.
            string rootSysDesc = rootPriSysIdExt > 0 ? $" (sys-id-ext {rootPriSysIdExt})" : "";
            string bridgeSysDesc = selfPriSysIdExt > 0 ? $" (sys-id-ext {selfPriSysIdExt})" : "";
            sb.AppendLine($"  Root Bridge:   {rootPriValue} / {rootMac}{rootSysDesc}");
            sb.AppendLine($"  Root Cost:     {rootCost}");
            sb.AppendLine($"  Bridge:        {selfPriValue} / {selfMac}{bridgeSysDesc}{(isRoot ? " [THIS IS ROOT]" : "")}");
            if (rootPriSysIdExt > 0 || selfPriSysIdExt > 0)
                sb.AppendLine($"  Sys ID Ext:    {DescribeSystemIdExtension(protocolVersion)}");

            int portId = (payload[25] << 8) | payload[26];
            // The port identifier is split into high and low octets: 0x8001 reads as priority 128,
            // port 1.
            int portPri = (portId >> 8) & 0xFF;
            int portNum = portId & 0xFF;
            sb.AppendLine($"  Port ID:       0x{portId:X4} (priority {portPri}, port {portNum})");
            if (protocolVersion >= 2)
                sb.AppendLine($"  Port Role:     {portRoleStr}");

            int msgAge = (payload[27] << 8) | payload[28];
            int maxAge = (payload[29] << 8) | payload[30];
            int hello = (payload[31] << 8) | payload[32];
            int fwdDelay = (payload[33] << 8) | payload[34];
            // BPDU timers travel in 1/256-second units, so 0x1400 is 5120, which is 20 s. The
            // integer division drops any fraction.
            sb.AppendLine($"  Message Age:   {msgAge / 256}s");
            sb.AppendLine($"  Max Age:       {maxAge / 256}s");
            sb.AppendLine($"  Hello Time:    {hello / 256}s");
            sb.AppendLine($"  Forward Delay: {fwdDelay / 256}s");
        }
        else if (msgType == 0x80)
        {
            sb.AppendLine("  Topology Change Notification — no additional fields");
        }

        return new BpduBodyReading(version, msgType, rootSysIdExt, bridgeSysIdExt, isRoot);
    }

    /// <summary>Smallest body, from the protocol identifier on, whose fields are decoded in full.</summary>
    private const int MinimumFullBpduLength = 35;

    private static string DescribeSystemIdExtension(byte protocolVersion)
    {
        // Version 3 is MST, where the extension of the CIST identifiers is not a VLAN.
        return protocolVersion == 3
            ? "802.1t system ID extension of the CIST identifiers (0 for the CIST itself; MSTI numbers ride in the MSTI records, not decoded here); not an 802.1Q tag"
            : "802.1t system ID extension; a VLAN under Cisco PVST+/Rapid-PVST+; not an 802.1Q tag";
    }

    /// <summary>
    /// Decodes an ARP packet's 28 octets from a payload that starts at the hardware type.
    /// </summary>
    internal static L2Frame DecodeArp(L2DecodeContext ctx) => DecodeArpPayload(ctx, isRarp: false);

    /// <summary>
    /// RARP (ethertype 0x8035). ARP and RARP share a 28-byte body layout; only the
    /// opcode and the labels differ.
    /// </summary>
    internal static L2Frame DecodeRarp(L2DecodeContext ctx) => DecodeArpPayload(ctx, isRarp: true);

    private static L2Frame DecodeArpPayload(L2DecodeContext ctx, bool isRarp)
    {
        byte[] payload = ctx.Payload;
        var sb = new StringBuilder();

        if (payload.Length < 28)
        {
            return new L2Frame
            {
                Timestamp = ctx.Timestamp,
                SourceMac = ctx.SourceMac,
                DestMac = ctx.DestMac,
                FrameType = isRarp ? L2FrameType.RARP : L2FrameType.ARP,
                RawData = ctx.RawFrame,
                Length = ctx.RawFrame.Length,
                Summary = (isRarp ? "RARP" : "ARP") + " (truncated)",
                DecodedDetail = "Too short"
            };
        }

        int htype = (payload[0] << 8) | payload[1];
        int ptype = (payload[2] << 8) | payload[3];
        byte hlen = payload[4];
        byte plen = payload[5];
        int opcode = (payload[6] << 8) | payload[7];

        string opName = opcode switch { 1 => "Request (who-has)", 2 => "Reply (is-at)", 3 => "RARP Request", 4 => "RARP Reply", _ => $"Opcode {opcode}" };
        // The MAC and IP offsets assume Ethernet and IPv4 field sizes. A mismatched hlen or plen
        // shows "?" instead of reading the fields at other offsets. The 28-octet check above
        // covers every index used here.
        string senderMac = hlen == 6 ? FormatMac(payload, 8) : "?";
        string senderIp = plen == 4 ? new IPAddress(payload.AsSpan(14, 4)).ToString() : "?";
        string targetMac = hlen == 6 ? FormatMac(payload, 18) : "?";
        string targetIp = plen == 4 ? new IPAddress(payload.AsSpan(24, 4)).ToString() : "?";

        // Gratuitous ARP (GARP): sender IP == target IP (RFC 826)
        bool isGratuitous = senderIp == targetIp && opcode <= 2;
        var protoLabel = isGratuitous ? "Gratuitous ARP" : (isRarp ? "RARP" : "ARP");
        var frameType = isGratuitous ? L2FrameType.GARP : (isRarp ? L2FrameType.RARP : L2FrameType.ARP);

        var summary = opcode switch
        {
            2 when isGratuitous => "GARP Reply: " + senderIp + " is-at " + senderMac,
            1 when isGratuitous => "GARP: " + senderIp + " is-at " + senderMac,
            1 => "ARP Request: who-has " + targetIp + "? tell " + senderIp,
            2 => "ARP Reply: " + senderIp + " is-at " + senderMac,
            _ => protoLabel + " " + opName
        };

        sb.AppendLine($"{protoLabel} {opName}");
        sb.AppendLine($"  Hardware Type: {htype} ({(htype == 1 ? "Ethernet" : "Other")})");
        sb.AppendLine($"  Protocol Type: 0x{ptype:X4} ({(ptype == 0x0800 ? "IPv4" : "Other")})");
        sb.AppendLine($"  Sender MAC:    {senderMac}");
        sb.AppendLine($"  Sender IP:     {senderIp}");
        sb.AppendLine($"  Target MAC:    {targetMac}");
        sb.AppendLine($"  Target IP:     {targetIp}");
        if (isGratuitous)
            sb.AppendLine("  ** Gratuitous ARP (sender IP == target IP) **");

        return new L2Frame
        {
            Timestamp = ctx.Timestamp,
            SourceMac = ctx.SourceMac,
            DestMac = ctx.DestMac,
            FrameType = frameType,
            RawData = ctx.RawFrame,
            Length = ctx.RawFrame.Length,
            Summary = summary,
            DecodedDetail = sb.ToString()
        };
    }

    private static string FormatMac(byte[] data, int offset)
    {
        // The caller must make sure there are six readable octets from the offset.
        return $"{data[offset]:X2}:{data[offset + 1]:X2}:{data[offset + 2]:X2}:{data[offset + 3]:X2}:{data[offset + 4]:X2}:{data[offset + 5]:X2}";
    }

    /// <summary>
    /// What one decode of a result BPDU reads out of it: the variant name, the raw type,
    /// both system-ID extensions as the wire carries them (12-bit, priority's low bits),
    /// and whether the sender is the root bridge.
    /// </summary>
    internal readonly record struct BpduBodyReading(
        string Variant,
        byte BpduType,
        int? RootSysIdExt,
        int? BridgeSysIdExt,
        bool IsRoot);
}
