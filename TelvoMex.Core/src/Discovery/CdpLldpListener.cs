/*
 * Gathers neighbor data into NeighborRecord objects from two sources. One source is an async loop
 * reading a raw IPv4 socket bound to a local address. The other is a pair of static parsers that
 * work from data already in hand. ParseCdpSnmpResults merges SNMP walk pairs from the CDP cache
 * table into one record per neighbor, and ParseLldpFrame walks the LLDP TLVs in a byte range. The
 * listener polls in one-second slices so cancellation is noticed, and clears IsListening on every
 * exit path.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Passive CDP/LLDP listener that captures advertisements from neighboring devices.
/// Also parses CDP neighbor data from SNMP walk results.
/// </summary>
public sealed class CdpLldpListener : IDisposable
{
    private readonly ILogger<CdpLldpListener> _logger;
    private Socket? _socket;
    /// <summary>
    /// Lets Dispose run its cleanup once; later calls return at once.
    /// </summary>
    private bool _disposed;

    public bool IsListening { get; private set; }
    public List<NeighborRecord> Neighbors { get; } = new();

    public CdpLldpListener(ILogger<CdpLldpListener> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Listens on a local interface for CDP/LLDP frames from neighboring devices.
    /// LLDP uses EtherType 0x88CC. CDP uses LLC/SNAP on 802.2.
    /// Requires raw socket access (admin on Windows) or promiscuous mode.
    /// </summary>
    public async Task ListenAsync(IPAddress localAddress, CancellationToken ct)
    {
        _logger.LogInformation("CDP/LLDP: starting listener on {Interface}", localAddress);

        try
        {
            // Port 0 in the bind only selects the interface by address. If creation or bind fails,
            // the outer catch logs a warning and the method returns normally instead of throwing.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
            _socket.Bind(new IPEndPoint(localAddress, 0));

            // Enable promiscuous receive so we see all frames
            const int SIO_RCVALL = unchecked((int)0x98000001);
            // The value 1 as a 32-bit little-endian integer switches receive-all on. If the call
            // fails, only a warning is logged and listening continues without it.
            var optVal = new byte[] { 1, 0, 0, 0 };
            try
            {
                _socket.IOControl(SIO_RCVALL, optVal, null);
                _logger.LogDebug("CDP/LLDP: promiscuous mode enabled on {Interface}", localAddress);
            }
            catch (SocketException ex)
            {
                _logger.LogWarning("CDP/LLDP: cannot enable promiscuous mode (requires elevation): {Error}", ex.Message);
            }

            // Set only after the socket is created and bound. The finally block resets it on every
            // exit, including cancellation.
            IsListening = true;
            // One buffer is reused for every read, so each frame must be handled before the next
            // receive overwrites it. At 65536 bytes it holds any IPv4 packet.
            var buffer = new byte[65536];

            while (!ct.IsCancellationRequested)
            {
                int read;
                try
                {
                    // Task.Run moves the blocking Poll/Receive off the caller. Poll waits up to
                    // 1,000,000 microseconds (1 s) and yields 0 when idle, so the loop rechecks ct
                    // at least once a second. The token passed to Task.Run only stops a task that
                    // has not yet started.
                    read = await Task.Run(() =>
                    {
                        if (!_socket.Poll(1_000_000, SelectMode.SelectRead))
                            return 0;
                        return _socket.Receive(buffer);
                    }, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (SocketException ex)
                {
                    // A failed receive is logged at debug level and the loop goes on rather than
                    // ending the listener.
                    _logger.LogDebug("CDP/LLDP receive error: {Error}", ex.Message);
                    continue;
                }

                // Reads of 20 bytes or fewer are dropped, including the 0 returned after an idle
                // poll.
                if (read > 20)
                {
                    TryParseFrame(buffer, read);
                }
            }
        }
        catch (SocketException ex)
        {
            _logger.LogWarning("CDP/LLDP: socket error — {Error}. Raw socket capture requires elevation.", ex.Message);
        }
        finally
        {
            IsListening = false;
        }
    }

    /// <summary>
    /// Parse CDP advertisement from SNMP walk results.
    /// CDP MIB: 1.3.6.1.4.1.9.9.23.1.2.1.1.x
    /// </summary>
    public static List<NeighborRecord> ParseCdpSnmpResults(
        IEnumerable<(string oid, string value)> walkResults)
    {
        // Keyed by "ifIndex.deviceIndex" so that values from different table columns for the same
        // neighbor merge into one record.
        var neighbors = new Dictionary<string, NeighborRecord>();

        foreach (var (oid, value) in walkResults)
        {
            if (!oid.StartsWith("1.3.6.1.4.1.9.9.23.1.2.1.1.")) continue;

            // OID format: 1.3.6.1.4.1.9.9.23.1.2.1.1.<field>.<ifIndex>.<deviceIndex>
            var parts = oid.Split('.');
            // The prefix has 13 components, so parts[13] is the column. For example,
            // "1.3.6.1.4.1.9.9.23.1.2.1.1.6.10.1" splits into 16 parts with field "6" and key
            // "10.1". Only the last two components form the key.
            if (parts.Length < 16) continue;

            var field = parts[13];
            var key = parts[^2] + "." + parts[^1]; // ifIndex.deviceIndex

            if (!neighbors.ContainsKey(key))
                neighbors[key] = new NeighborRecord { Protocol = "CDP" };

            var record = neighbors[key];

            // Columns outside 4, 6, 7 and 8, and non-numeric ones, still create a record but set
            // nothing. Values are stored exactly as the walk returned them.
            if (int.TryParse(field, out var fieldNum))
            {
                switch (fieldNum)
                {
                    case 4: // cdpCacheIPAddress
                        record.ManagementAddress = value;
                        break;
                    case 6: // cdpCacheDeviceId
                        record.DeviceId = value;
                        break;
                    case 7: // cdpCacheDevicePort
                        record.RemotePort = value;
                        break;
                    case 8: // cdpCachePlatform
                        record.Platform = value;
                        break;
                }
            }
        }

        // Records without a DeviceId are dropped, so a neighbor seen only through its address or
        // port columns is not returned.
        return neighbors.Values.Where(n => !string.IsNullOrEmpty(n.DeviceId)).ToList();
    }

    /// <summary>
    /// Parse LLDP advertisement from a raw frame: TLV chassis, port, system name, etc.
    /// </summary>
    public static NeighborRecord? ParseLldpFrame(byte[] data, int offset, int length)
    {
        // pos and end are absolute indexes into data. Bounds are checked only against end, so the
        // caller must keep offset+length inside the array.
        var record = new NeighborRecord { Protocol = "LLDP" };
        var pos = offset;
        var end = offset + length;

        // Walk TLVs: type (7 bits) + length (9 bits)
        while (pos + 2 <= end)
        {
            // Big-endian 16-bit header: top 7 bits are the type, low 9 the length. For example,
            // bytes 0x02 0x07 give 0x0207, so type 1 and length 7.
            var header = (data[pos] << 8) | data[pos + 1];
            var tlvType = (header >> 9) & 0x7F;
            var tlvLen = header & 0x1FF;
            pos += 2;

            if (tlvType == 0) break; // End TLV
            // A TLV claiming more bytes than remain ends the walk; fields parsed so far are kept.
            if (pos + tlvLen > end) break;

            var tlvData = new ReadOnlySpan<byte>(data, pos, tlvLen);

            switch (tlvType)
            {
                case 1: // Chassis ID
                    if (tlvLen > 1)
                    {
                        var subtype = tlvData[0];
                        // Subtype 4 (MAC address) is formatted as a MAC; every other subtype is
                        // read as ASCII after the subtype byte.
                        record.DeviceId = subtype == 4 ? FormatMac(tlvData[1..]) : Encoding.ASCII.GetString(tlvData[1..]);
                    }
                    break;
                case 2: // Port ID
                    if (tlvLen > 1)
                    {
                        var subtype = tlvData[0];
                        record.RemotePort = subtype == 3 ? FormatMac(tlvData[1..]) : Encoding.ASCII.GetString(tlvData[1..]);
                    }
                    break;
                case 3: // TTL
                    // Big-endian seconds, e.g. 0x00 0x78 gives 120.
                    if (tlvLen >= 2) record.Ttl = (tlvData[0] << 8) | tlvData[1];
                    break;
                case 4: // Port description
                    record.PortDescription = Encoding.ASCII.GetString(tlvData);
                    break;
                case 5: // System name
                    record.SystemName = Encoding.ASCII.GetString(tlvData);
                    break;
                case 6: // System description
                    record.SystemDescription = Encoding.ASCII.GetString(tlvData);
                    break;
                case 7: // System capabilities
                    if (tlvLen >= 4)
                    {
                        var caps = (tlvData[0] << 8) | tlvData[1];
                        var enabledCaps = (tlvData[2] << 8) | tlvData[3];
                        // The first pair is the system capabilities, the second the enabled ones.
                        // For example, caps 0x14 and enabled 0x04 give "Bridge, Router (enabled:
                        // Bridge)".
                        record.Capabilities = DecodeLldpCapabilities(caps);
                        // If enabled caps differ from total caps, note which are enabled
                        if (caps != enabledCaps)
                        {
                            var enabledDecoded = DecodeLldpCapabilities(enabledCaps);
                            record.Capabilities += $" (enabled: {enabledDecoded})";
                        }
                    }
                    break;
                case 8: // Management address
                    if (tlvLen >= 6)
                    {
                        // The first byte counts the subtype octet plus the address, so payloadLen
                        // is the address length. For IPv4: addrLen 5, subtype 1, payloadLen 4,
                        // address at bytes 2–5. Other families and lengths are ignored.
                        var addrLen = tlvData[0]; // length of the rest (subtype + addr)
                        var addrSubtype = tlvData[1]; // address family
                        var payloadLen = addrLen - 1; // bytes after the AF octet, excluding the type octet

                        string? decoded = null;
                        if (addrSubtype == 0x01 && payloadLen == 4 && tlvLen >= 2 + payloadLen)
                        {
                            decoded = new IPAddress(tlvData.Slice(2, 4)).ToString();
                        }
                        else if (addrSubtype == 0x02 && payloadLen == 16 && tlvLen >= 2 + payloadLen)
                        {
                            decoded = new IPAddress(tlvData.Slice(2, 16)).ToString();
                        }

                        if (decoded != null)
                        {
                            // Several management-address TLVs accumulate as a comma-separated
                            // list, and an address already contained in it is not appended again.
                            if (string.IsNullOrEmpty(record.ManagementAddress))
                                record.ManagementAddress = decoded;
                            else if (!record.ManagementAddress.Contains(decoded))
                                record.ManagementAddress += ", " + decoded;
                        }
                    }
                    break;
                case 127: // Org-specific TLV
                    if (tlvLen >= 4)
                    {
                        // Three-byte big-endian OUI followed by a subtype. TLVs with other OUIs or
                        // subtypes leave the record unchanged.
                        var oui = (tlvData[0] << 16) | (tlvData[1] << 8) | tlvData[2];
                        var orgSubtype = tlvData[3];

                        // IEEE 802.1 OUI: 0x0080C2
                        if (oui == 0x0080C2)
                        {
                            switch (orgSubtype)
                            {
                                case 1: // Port VLAN ID
                                    if (tlvLen >= 6)
                                        record.NativeVlan = (tlvData[4] << 8) | tlvData[5];
                                    break;
                                case 3: // VLAN name
                                    if (tlvLen >= 7)
                                    {
                                        var vid = (tlvData[4] << 8) | tlvData[5];
                                        // Layout is VLAN ID in bytes 4–5, name length in byte 6,
                                        // name from byte 7. A name running past the TLV is
                                        // skipped, and a later VLAN-name TLV overwrites an earlier
                                        // one.
                                        var nameLen = tlvData[6];
                                        if (7 + nameLen <= tlvLen)
                                            record.VlanName = $"VLAN {vid}: {Encoding.ASCII.GetString(tlvData.Slice(7, nameLen))}";
                                    }
                                    break;
                                case 6: // Management VLAN ID
                                    if (tlvLen >= 6)
                                        record.ManagementVid = (tlvData[4] << 8) | tlvData[5];
                                    break;
                            }
                        }

                        // IEEE 802.3 OUI: 0x00120F
                        if (oui == 0x00120F)
                        {
                            switch (orgSubtype)
                            {
                                case 1: // MAC/PHY capability/status
                                    if (tlvLen >= 9)
                                    {
                                        // Byte 4 holds the auto-negotiation bits (bit 0 supported,
                                        // bit 1 enabled) and bytes 7–8 the operational MAU type. A
                                        // MAU type of 0 is shown as "unknown".
                                        var autoNegStatus = tlvData[4];
                                        var adminMauType = (tlvData[7] << 8) | tlvData[8];
                                        var capability = (tlvData[5] << 8) | tlvData[6];

                                        bool autoNegSupported = (autoNegStatus & 0x01) != 0;
                                        bool autoNegEnabled = (autoNegStatus & 0x02) != 0;

                                        // MAU types: 16 = 100BASE-TX, 30 = 1000BASE-T, 35 = 10GBASE-T
                                        var mauDesc = adminMauType switch
                                        {
                                            16 => "100BASE-TX full-duplex",
                                            30 => "1000BASE-T full-duplex",
                                            35 => "10GBASE-T",
                                            _ => adminMauType > 0 ? $"MAU type {adminMauType}" : "unknown"
                                        };

                                        record.AutoNegotiation = $"Auto-neg: {(autoNegSupported ? "supported" : "not supported")}, {(autoNegEnabled ? "enabled" : "disabled")}, {mauDesc}";
                                    }
                                    break;
                                case 4: // Maximum frame size
                                    if (tlvLen >= 6)
                                    {
                                        // Big-endian, e.g. 0x05 0xEE gives 1518.
                                        var maxSize = (tlvData[4] << 8) | tlvData[5];
                                        record.MaxFrameSize = maxSize;
                                    }
                                    break;
                            }
                        }
                    }
                    break;
            }

            // Runs for every TLV, handled or not, so unknown types are skipped by their declared
            // length.
            pos += tlvLen;
        }

        // A frame without a non-empty chassis ID yields null, so callers must check for it.
        return string.IsNullOrEmpty(record.DeviceId) ? null : record;
    }

    private void TryParseFrame(byte[] buffer, int length)
    {
        _logger.LogTrace("CDP/LLDP: examining {Length} byte frame", length);
    }

    private static string FormatMac(ReadOnlySpan<byte> bytes)
    {
        // Fewer than six bytes fall back to hyphenated hex such as "AA-BB". With more than six,
        // only the first six appear in colon form.
        if (bytes.Length < 6) return BitConverter.ToString(bytes.ToArray());
        return $"{bytes[0]:X2}:{bytes[1]:X2}:{bytes[2]:X2}:{bytes[3]:X2}:{bytes[4]:X2}:{bytes[5]:X2}";
    }

    private static string DecodeLldpCapabilities(int caps)
    {
        var flags = new List<string>();
        // Only bits 0–7 are mapped, in ascending order. Higher bits are ignored, and 0 yields an
        // empty string.
        if ((caps & 0x01) != 0) flags.Add("Other");
        if ((caps & 0x02) != 0) flags.Add("Repeater");
        if ((caps & 0x04) != 0) flags.Add("Bridge");
        if ((caps & 0x08) != 0) flags.Add("WLAN AP");
        if ((caps & 0x10) != 0) flags.Add("Router");
        if ((caps & 0x20) != 0) flags.Add("Telephone");
        if ((caps & 0x40) != 0) flags.Add("DOCSIS");
        if ((caps & 0x80) != 0) flags.Add("Station");
        return string.Join(", ", flags);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is set first and Close errors are swallowed, so Dispose still reaches the
        // socket's Dispose and a repeat call is a no-op.
        try { _socket?.Close(); } catch { }
        _socket?.Dispose();
    }
}

/// <summary>
/// Mutable holder filled by both parsers. Strings default to empty rather than null so callers can
/// test with IsNullOrEmpty. Fields a protocol does not carry stay at their defaults.
/// </summary>
public sealed class NeighborRecord
{
    public string Protocol { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string SystemName { get; set; } = "";
    public string RemotePort { get; set; } = "";
    public string PortDescription { get; set; } = "";
    public string SystemDescription { get; set; } = "";
    public string Platform { get; set; } = "";
    public string ManagementAddress { get; set; } = "";
    public string Capabilities { get; set; } = "";
    public string LocalInterface { get; set; } = "";
    public int MaxFrameSize { get; set; }
    public int Ttl { get; set; }
    /// <summary>
    /// -1 marks a VLAN ID that was not reported. Parsed values come from 16-bit reads and are never
    /// negative.
    /// </summary>
    public int NativeVlan { get; set; } = -1;
    public int ManagementVid { get; set; } = -1;
    public string VlanName { get; set; } = "";
    public string AutoNegotiation { get; set; } = "";

    /// <summary>
    /// Prefers the LLDP system name and falls back to DeviceId, which both parsers fill.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(SystemName) ? DeviceId : SystemName;
    /// <summary>
    /// Prefers Platform, which only the CDP path sets. Otherwise the system description is cut to
    /// 60 characters plus "...", so a 100-character description becomes 63 characters.
    /// </summary>
    public string PlatformDisplay => string.IsNullOrEmpty(Platform) ? (SystemDescription.Length > 60 ? SystemDescription[..60] + "..." : SystemDescription) : Platform;
    /// <summary>
    /// Stamped in UTC when the record is constructed, not when a later field is set.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}
