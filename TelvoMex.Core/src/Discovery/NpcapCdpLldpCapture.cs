/*
 * Passively listens on one Windows capture adapter for CDP and LLDP neighbor announcements and
 * keeps a list of the devices heard. CaptureAsync resolves the adapter through
 * NetworkDeviceSelector, opens it promiscuously with a BPF filter, and then waits for cancellation
 * while SharpPcap delivers frames to OnPacketArrival. Each frame is classified against
 * L2AdmissionTable: LLDP payloads go to CdpLldpListener's parser, and CDP payloads are walked TLV
 * by TLV here. Both paths end in AddOrUpdateNeighbor, which merges by device ID plus remote port
 * and raises NeighborDiscovered. _device is shared by the capture loop, the parsers (for the local
 * interface name) and Dispose.
 */
using TelvoMex.Core.Network;
using TelvoMex.Core.Network.Capture;
using Microsoft.Extensions.Logging;
using SharpPcap;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Wire-rate CDP/LLDP listener via Npcap + SharpPcap on Windows.
/// Passively captures and parses CDP/LLDP frames at wire speed.
/// No probe frames sent — switches announce themselves.
/// </summary>
public sealed class NpcapCdpLldpCapture : IDisposable
{
  private readonly ILogger _logger;
  /// <summary>
  /// Null until CaptureAsync selects an adapter; the parsers then read it to label each neighbor
  /// with the local interface, and Dispose releases it.
  /// </summary>
  private ILiveDevice? _device;
  private bool _disposed;

  public NpcapCdpLldpCapture(ILogger logger)
  {
    _logger = logger;
  }

  /// <summary>True if Npcap is installed and accessible.</summary>
  public static bool IsAvailable
  {
    get
    {
      try
      {
        // Quick check: does the Npcap DLL exist?
        if (!OperatingSystem.IsWindows())
          return false;

        // Only these two fixed install locations are checked, so an Npcap installed elsewhere
        // reports as unavailable; any exception from the checks also yields false.
        var wpcapPath = @"C:\Windows\System32\Npcap\wpcap.dll";
        var wpcapPath32 = @"C:\Windows\SysWOW64\Npcap\wpcap.dll";
        return System.IO.File.Exists(wpcapPath) || System.IO.File.Exists(wpcapPath32);
      }
      catch
      {
        return false;
      }
    }
  }

  /// <summary>Get available capture devices (name + description + friendly name).</summary>
  public static List<CaptureDeviceInfo> GetDevices()
  {
    var result = new List<CaptureDeviceInfo>();
    try
    {
      // Any failure while enumerating is swallowed, so callers get the devices added so far or an
      // empty list rather than an exception.
      foreach (var device in CaptureDeviceList.Instance)
      {
        result.Add(new CaptureDeviceInfo
        {
          Name = device.Name,
          Description = device.Description ?? device.Name,
          FriendlyName = ExtractFriendlyName(device),
        });
      }
    }
    catch
    {
    }
    return result;
  }

  /// <summary>Neighbors discovered via CDP/LLDP.</summary>
  public List<NeighborRecord> Neighbors { get; } = [];

  /// <summary>Event raised when a new neighbor is seen.</summary>
  public event EventHandler<NeighborRecord>? NeighborDiscovered;

  /// <summary>
  /// Start capturing CDP/LLDP frames on the specified interface.
  /// </summary>
  public async Task CaptureAsync(string deviceName, CancellationToken ct)
  {
    var devices = CaptureDeviceList.Instance;
    if (devices.Count == 0)
    {
      throw new InvalidOperationException("No Npcap capture devices available");
    }

    // Centralized device resolution + IP-subnet substitution.
    var selectable = devices.Select(d => new LiveDeviceInfo(d)).ToList();
    // The selector may return a different adapter than the one named, for example by IP-subnet
    // substitution; its Explanation says which one was chosen and why.
    var selection = NetworkDeviceSelector.Select(selectable, deviceName);
    _device = selection.Device?.Inner;

    if (_device == null)
    {
      throw new InvalidOperationException("No suitable Npcap device found");
    }
    if (selection.IsSubstituted) _logger.LogWarning("CDP/LLDP capture: {Explanation}", selection.Explanation);
    _logger.LogInformation("CDP/LLDP capture starting on: {Device} ({Desc}) — {Why}", _device.Name, _device.Description, selection.Explanation);

    // The handler is attached before Open and StartCapture so no early frame is missed, and it is
    // detached in the finally block below.
    _device.OnPacketArrival += OnPacketArrival;

    // Promiscuous mode lets multicast announcements not addressed to this host reach the handler;
    // ReadTimeout is in milliseconds.
    var config = new DeviceConfiguration
    {
      Mode = DeviceModes.Promiscuous,
      ReadTimeout = 1000,
    };
    _device.Open(config);

    // Set BPF filter — driven by L2AdmissionTable: only CDP/LLDP multicast frames reach us.
    try
    {
      // A filter failure is not fatal, because OnPacketArrival still checks every frame against
      // the same admission rows and drops non-matching ones.
      _device.Filter = L2AdmissionTable.BuildBpfFilter(L2AdmissionTable.NeighborDiscoveryRows);
      _logger.LogDebug("CDP/LLDP capture filter set: {Filter}", _device.Filter);
    }
    catch (Exception ex)
    {
      _logger.LogWarning("Failed to set capture filter (will capture all): {Error}", ex.Message);
    }

    _device.StartCapture();
    _logger.LogInformation("CDP/LLDP capture active on {Device}", _device.Description);

    try
    {
      // Capture runs on SharpPcap's background thread, so this delay only keeps the task pending
      // until the token is cancelled, which is treated as a normal stop.
      await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      // Normal — cancelled
    }
    finally
    {
      // Each teardown step is wrapped separately so a failure in StopCapture does not skip Close
      // or the unsubscribe.
      try { _device.StopCapture(); } catch { }
      try { _device.Close(); } catch { }
      _device.OnPacketArrival -= OnPacketArrival;
      _logger.LogInformation("CDP/LLDP capture stopped");
    }
  }

  /// <summary>
  /// Runs on the capture thread for every frame; exceptions are logged at Debug level so one
  /// malformed frame does not end the capture.
  /// </summary>
  private void OnPacketArrival(object sender, PacketCapture e)
  {
    try
    {
      var packet = e.GetPacket();
      var raw = packet.Data;

      // 14 bytes is the minimum Ethernet header: 6 destination, 6 source and 2 type/length bytes.
      if (raw.Length < 14) return;

      // Discriminator-based frame admission — see L2AdmissionTable.cs.
      var disc = L2Discriminator.ReadFrom(raw);
      var matched = L2AdmissionTable.Find(L2AdmissionTable.NeighborDiscoveryRows, disc);
      _logger.LogTrace(
        "Frame captured: identity={Identity} len={Len} matched={Matched}",
        disc.Describe(), raw.Length, matched?.Identity ?? "(none)");
      if (matched == null) return;

      // Payload starts after the discriminator.
      var payload = disc.PayloadOffset < raw.Length
        ? raw[disc.PayloadOffset..]
        : Array.Empty<byte>();

      if (matched.FrameType == L2FrameType.LLDP)
      {
        ParseLldpFrame(payload);
      }
      else if (matched.FrameType == L2FrameType.CDP)
      {
        ParseCdpFrame(payload);
      }
    }
    catch (Exception ex)
    {
      _logger.LogDebug("CDP/LLDP frame parse error: {Error}", ex.Message);
    }
  }

  private void ParseLldpFrame(byte[] payload)
  {
    // LLDP payloads shorter than 4 bytes are ignored before they are handed to the shared parser.
    if (payload.Length < 4) return;
    var parsed = CdpLldpListener.ParseLldpFrame(payload, 0, payload.Length);
    if (parsed == null) return;

    parsed.LocalInterface = ExtractFriendlyName(_device) ?? "";
    parsed.LastSeen = DateTimeOffset.UtcNow;

    _logger.LogInformation(
      "LLDP neighbor: {Name} on {Port} via {LocalIf} (mgmt: {MgmtIp})",
      parsed.DisplayName, parsed.RemotePort, parsed.LocalInterface, parsed.ManagementAddress);

    AddOrUpdateNeighbor(parsed);
  }

  private void ParseCdpFrame(byte[] payload)
  {
    if (payload.Length < 4) return;

    // payload[0] is the CDP version, payload[1] is the TTL in seconds and bytes 2–3 are the
    // checksum, which is not verified.
    var ttl = payload[1];
    var offset = 4; // Skip version(1) + TTL(1) + checksum(2)

    var record = new NeighborRecord { Protocol = "CDP", Ttl = ttl };

    // Each TLV is 2 bytes of type and 2 bytes of length, with the length counting the header. For
    // example, type 0x0001 with length 0x000A carries 6 value bytes, and the offset advances by
    // 10.
    while (offset + 4 <= payload.Length)
    {
      var tlvType = (payload[offset] << 8) | payload[offset + 1];
      var tlvLen = (payload[offset + 2] << 8) | payload[offset + 3];
      // A length below 4 would stop the offset from advancing past the header, and an overrun
      // would read past the buffer, so both end the walk while keeping the fields already read.
      if (tlvLen < 4 || offset + tlvLen > payload.Length) break;

      var value = new ReadOnlySpan<byte>(payload, offset + 4, tlvLen - 4);

      switch (tlvType)
      {
        case 0x0001: // Device ID
          record.DeviceId = System.Text.Encoding.ASCII.GetString(value);
          break;
        case 0x0002: // Addresses
          if (value.Length >= 9)
          {
            // Within the address TLV, bytes 0-3 are the address count, byte 4 is the protocol type
            // and byte 5 is the protocol length, so the address-length field starts at 6 plus that
            // length. With a one-byte protocol, addrOffset is 7 and the IPv4 octets sit at 9 to 12.
            var addrOffset = 6 + value[5];
            if (addrOffset + 2 < value.Length)
            {
              var addrLen = (value[addrOffset] << 8) | value[addrOffset + 1];
              // Only a 4-byte (IPv4) address is formatted, and only the first address entry in the
              // TLV is read.
              if (addrLen == 4 && addrOffset + 2 + addrLen <= value.Length)
              {
                record.ManagementAddress = $"{value[addrOffset + 2]}.{value[addrOffset + 3]}.{value[addrOffset + 4]}.{value[addrOffset + 5]}";
              }
            }
          }
          break;
        case 0x0003: // Port ID
          record.RemotePort = System.Text.Encoding.ASCII.GetString(value);
          break;
        case 0x0005: // Software version
          record.SystemDescription = System.Text.Encoding.ASCII.GetString(value);
          break;
        case 0x0006: // Platform
          record.Platform = System.Text.Encoding.ASCII.GetString(value);
          break;
        case 0x000A: // Native VLAN
          if (value.Length >= 2)
          {
            // Big-endian 16-bit value: bytes 0x00 0x0A give VLAN 10.
            record.NativeVlan = (value[0] << 8) | value[1];
          }
          break;
      }

      offset += tlvLen;
    }

    // A record without a device ID cannot be matched in AddOrUpdateNeighbor, so it is dropped.
    if (string.IsNullOrEmpty(record.DeviceId)) return;

    record.LocalInterface = ExtractFriendlyName(_device) ?? "";
    record.LastSeen = DateTimeOffset.UtcNow;

    _logger.LogInformation(
      "CDP neighbor: {DeviceId} ({Platform}) on {Port} mgmt={MgmtIp}",
      record.DeviceId, record.Platform, record.RemotePort, record.ManagementAddress);

    AddOrUpdateNeighbor(record);
  }

  private void AddOrUpdateNeighbor(NeighborRecord record)
  {
    // Neighbors are keyed by DeviceId plus RemotePort using a linear scan, so the same device seen
    // on two ports makes two entries.
    var existing = Neighbors.FirstOrDefault(n =>
      n.DeviceId == record.DeviceId && n.RemotePort == record.RemotePort);

    if (existing != null)
    {
      // On a repeat only LastSeen and ManagementAddress are refreshed; platform, VLAN and the
      // other fields keep their first-seen values.
      existing.LastSeen = record.LastSeen;
      existing.ManagementAddress = record.ManagementAddress;
    }
    else
    {
      Neighbors.Add(record);
    }

    // The event carries the freshly parsed record, not the stored entry, and it fires on updates
    // as well as on additions.
    NeighborDiscovered?.Invoke(this, record);
  }

  private static string ExtractFriendlyName(ILiveDevice? device)
  {
    // A null device yields "Unknown", so the parsers' fallback to an empty string is never reached
    // through this path.
    if (device == null) return "Unknown";
    // Extract "Ethernet 2" from "\Device\NPF_{guid}'Ethernet 2'"
    var desc = device.Description ?? device.Name;
    // The text between the first and last single quote is used, so "…NPF_{guid}'Ethernet 2'" gives
    // "Ethernet 2"; with fewer than two quotes the whole string is returned.
    var start = desc.IndexOf('\'');
    var end = desc.LastIndexOf('\'');
    if (start >= 0 && end > start)
    {
      return desc[(start + 1)..end];
    }
    return desc;
  }

  public void Dispose()
  {
    // Guarded so repeated Dispose calls are no-ops; StopCapture and Close failures are swallowed
    // so that Dispose is still reached.
    if (_disposed) return;
    _disposed = true;
    try
    {
      _device?.StopCapture();
    }
    catch { }
    try
    {
      _device?.Close();
    }
    catch { }
    _device?.Dispose();
  }

  /// <summary>Wraps an <see cref="ILiveDevice"/> to satisfy the device selector's structural interface.</summary>
  private sealed class LiveDeviceInfo : NetworkDeviceSelector.IDeviceInfo
  {
    /// <summary>
    /// Adapts a SharpPcap device to the selector's interface, and Inner lets CaptureAsync recover
    /// the original device from the selection.
    /// </summary>
    public LiveDeviceInfo(ILiveDevice inner) => Inner = inner;
    public ILiveDevice Inner { get; }
    public string Name => Inner.Name;
    public string? Description => Inner.Description;
  }
}

/// <summary>Info about a capture device for UI selection.</summary>
public sealed class CaptureDeviceInfo
{
  public required string Name { get; init; }
  public required string Description { get; init; }
  public required string FriendlyName { get; init; }
}
