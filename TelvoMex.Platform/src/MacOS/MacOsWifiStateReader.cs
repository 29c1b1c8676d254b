namespace TelvoMex.Platform.MacOS;

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelvoMex.Platform.Abstractions;

/// <summary>Reads the active Wi-Fi connection's state on macOS — through <c>system_profiler</c>, which ships with every Mac.</summary>
/// <remarks>
///   <para>
///     <c>system_profiler SPAirPortDataType -json</c> reports, per radio, the interface's power state and — while it is joined to one — the network: the channel with its band and width, the negotiated PHY generation and speed, and the security mode.
///   </para>
///   <para>
///     "Power: On" with Status <c>spairport_status_disconnected</c> is the common read: the Wi-Fi radio is on but not joined to anything, which is a normal state TelvoMex reports as current state rather than as silence.
///   </para>
///   <para>
///     The SSID is the exception: macOS may withhold it from processes without Location permission. When the network's name reads as empty or <c>&lt;redacted&gt;</c>, this falls back to <c>networksetup -getairportnetwork</c>; if that gives no name either, the snapshot says why. The other <see cref="WifiInfo" /> properties are still reported in full.
///   </para>
/// </remarks>
internal static class MacOsWifiStateReader {
  internal const string ProfilerFile = "system_profiler";
  /// <summary>
  /// The basic detail level is assumed to still carry the status, the current network and its
  /// signal fields that ParseInterfaces reads.
  /// </summary>
  internal const string ProfilerArgs = "-detailLevel basic SPAirPortDataType -json";
  internal const string NetworkSetupFile = "networksetup";

  internal const string RedactedName = "<redacted>";
  internal const string SsidWithheldSentence =
      "SSID withheld by macOS — reading it needs Location permission, which TelvoMex does not request";

  // system_profiler's name for each radio status, mapped to the sentence TelvoMex shows for it.
  private const string StatusConnected = "spairport_status_connected";
  private const string StatusOff = "spairport_status_off";
  private const string StatusDisconnected = "spairport_status_disconnected";
  private const string StatusDisassociated = "spairport_status_disassociated";

  /// <summary>
  /// Only these three statuses count as "not connected". Any other non-empty status makes the whole
  /// read Unavailable instead of guessing.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, Func<string, string>> NotConnectedStatuses =
      new Dictionary<string, Func<string, string>>(StringComparer.Ordinal) {
        [StatusOff] = name => $"Wi-Fi power is off on {name}",
        [StatusDisconnected] = name => $"{name} is on but not joined to a network",
        [StatusDisassociated] = name => $"{name} is on but not associated with a network",
      };

  // The channel field reads "11 (2.4GHz, 20MHz)"; a row that lost its channel number reads "0 (0GHz, 0MHz)".
  private static readonly Regex ChannelPattern = new(
      @"^\s*(?<ch>\d+)\s*\(\s*(?<ghz>\d+(?:\.\d+)?)\s*GHz\s*,\s*(?<width>\d+)\s*MHz\s*\)",
      RegexOptions.Compiled | RegexOptions.CultureInvariant);

  private static readonly Regex DbmPattern = new(@"(?<dbm>-?\d+)\s*dBm", RegexOptions.Compiled | RegexOptions.CultureInvariant);

  public static async Task<WifiStateSnapshot> ReadAsync(CommandRunner run, CancellationToken ct = default) {
    // Used only to name the command in failure sentences; the runner gets file and arguments
    // separately.
    const string command = $"{ProfilerFile} {ProfilerArgs}";
    var profiler = await run(ProfilerFile, ProfilerArgs, ct).ConfigureAwait(false);
    if (!profiler.Succeeded) {
      return WifiStateSnapshot.Unavailable(profiler.DescribeFailure(command));
    }

    IReadOnlyList<ProfilerInterface> interfaces;
    try {
      interfaces = ParseInterfaces(profiler.StdOut);
    } catch (JsonException json) {
      return WifiStateSnapshot.Unavailable($"'{command}' did not print the JSON expected of it ({json.Message})");
    }

    if (interfaces.Count == 0) {
      return WifiStateSnapshot.NotConnected("this Mac reports no Wi-Fi interface");
    }

    // The first radio reporting connected wins, and the other radios are not described.
    var joined = interfaces.FirstOrDefault(i => i.Status == StatusConnected);
    if (joined is not null) {
      return await DescribeConnectedAsync(joined, run, ct).ConfigureAwait(false);
    }

    // Radios with an empty status are dropped here. They matter only when every radio lacks one.
    var radios = interfaces.Where(i => i.Status.Length > 0).ToList();
    if (radios.Count == 0) {
      return WifiStateSnapshot.Unavailable(
          string.Join(", ", interfaces.Select(DisplayName)) + " reported no status, which TelvoMex does not know how to read");
    }

    // A single unknown status outweighs the known ones, so a mix of "off" and an unknown token
    // reads as Unavailable.
    var unexpected = radios.FirstOrDefault(i => !NotConnectedStatuses.ContainsKey(i.Status));
    if (unexpected is not null) {
      return WifiStateSnapshot.Unavailable(DisplayName(unexpected) + " reported the status '" + unexpected.Status + "', which TelvoMex does not know how to read");
    }

    return WifiStateSnapshot.NotConnected(string.Join("; ", radios.Select(i => NotConnectedStatuses[i.Status](DisplayName(i)))));
  }

  /// <summary>Names an interface for sentences, which cannot splice in the empty string a missing name leaves behind.</summary>
  private static string DisplayName(ProfilerInterface iface) => iface.Name.Length > 0 ? iface.Name : "an unnamed interface";

  private static async Task<WifiStateSnapshot> DescribeConnectedAsync(ProfilerInterface iface, CommandRunner run, CancellationToken ct) {
    var network = iface.Current;
    if (network is null) {
      // The connected status is still reported, with every field empty or zero and the sentence
      // saying why.
      return WifiStateSnapshot.Connected(new WifiInfo("", "", 0, 0, "", "", "", "", "", 0, 0, 0, "", "", "connected"), $"{iface.Name} is connected, but system_profiler reported no details for the network");
    }

    var ssid = network.Name;
    var unread = "";
    if (ssid.Length == 0 || ssid == RedactedName) {
      // Cleared so "<redacted>" never surfaces as a network name if networksetup fails or answers
      // without one.
      ssid = "";
      var byNetworkSetup = await run(NetworkSetupFile, $"-getairportnetwork {iface.Name}", ct).ConfigureAwait(false);
      if (byNetworkSetup.Succeeded) {
        ssid = ParseNetworkSetupSsid(byNetworkSetup.StdOut) ?? "";
      }

      if (ssid.Length == 0) {
        // The redaction is explainable; any other missing name says system_profiler listed no SSID for this row.
        unread = network.Name == RedactedName ? SsidWithheldSentence : "system_profiler reported no name for the network";
      }
    }

    var (channel, channelBand, channelWidth) = ParseChannel(network.Channel);
    // The signal/noise report leads with the received power: "-61 dBm / -93 dBm".
    var match = DbmPattern.Match(network.SignalNoise);
    // The first dBm match is the signal, so "-61 dBm / -93 dBm" gives -61. No match or an
    // unparsable number gives 0.
    var rssi = match is { Success: true } && int.TryParse(match.Groups["dbm"].Value, out var dbm) ? dbm : 0;

    var info = new WifiInfo(
        Ssid: ssid, Bssid: "",
        Channel: channel, SignalStrengthDbm: rssi, PhyType: network.PhyMode,
        Band: channelBand, ChannelWidth: channelWidth,
        Authentication: DescribeSecurityMode(network.SecurityMode), Cipher: "",
        RxRate: 0, TxRate: network.Rate,
        SignalPercent: 0, ProfileName: "",
        NetworkType: "", State: "connected");
    return WifiStateSnapshot.Connected(info, unread);
  }

  /// <summary>system_profiler's report is an element whose airport array holds one element per Wi-Fi radio; the array nests once at the top level.</summary>
  private static IReadOnlyList<ProfilerInterface> ParseInterfaces(string json) {
    // Malformed text throws JsonException here, which ReadAsync turns into Unavailable. The
    // document is disposed before returning, which is why only copied strings leave this method.
    using var doc = JsonDocument.Parse(json);
    if (doc.RootElement.ValueKind != JsonValueKind.Object ||
        !doc.RootElement.TryGetProperty("SPAirPortDataType", out var controllers) ||
        controllers.ValueKind != JsonValueKind.Array) {
      // A well-formed document of the wrong shape is thrown as the same exception type, so the
      // caller reports both cases alike.
      throw new JsonException("no SPAirPortDataType array at the root");
    }

    var found = new List<ProfilerInterface>();
    foreach (var controller in controllers.EnumerateArray()) {
      if (controller.ValueKind != JsonValueKind.Object ||
          !controller.TryGetProperty("spairport_airport_interfaces", out var interfaces) ||
          interfaces.ValueKind != JsonValueKind.Array) {
        // A controller without an interface array contributes nothing. If none has one, the list
        // comes back empty and ReadAsync says there is no Wi-Fi interface.
        continue;
      }

      foreach (var entry in interfaces.EnumerateArray()) {
        if (entry.ValueKind != JsonValueKind.Object) {
          continue;
        }

        CurrentNetwork? network = null;
        if (entry.TryGetProperty("spairport_current_network_information", out var net) && net.ValueKind == JsonValueKind.Object) {
          network = new CurrentNetwork(
              Name: Text(net, "_name"),
              Channel: Text(net, "spairport_network_channel"),
              PhyMode: Text(net, "spairport_network_phymode"),
              Rate: Number(net, "spairport_network_rate"),
              SecurityMode: Text(net, "spairport_security_mode"),
              SignalNoise: Text(net, "spairport_signal_noise"));
        }

        found.Add(new ProfilerInterface(Name: Text(entry, "_name"), Status: Text(entry, "spairport_status_information"), Current: network));
      }
    }

    return found;
  }

  /// <summary>
  /// A missing or non-string property reads as "", and values are trimmed, so callers test only for
  /// Length == 0.
  /// </summary>
  private static string Text(JsonElement obj, string name) =>
      obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim() : "";

  /// <summary>
  /// A missing, fractional or out-of-range number reads as 0.
  /// </summary>
  private static int Number(JsonElement obj, string name) =>
      obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
          ? number
          : 0;

  /// <summary>"11 (2.4GHz, 20MHz)" → channel 11, band "2.4 GHz", width "20 MHz". A value that does not parse reports a zero channel.</summary>
  private static (int Channel, string Band, string Width) ParseChannel(string text) {
    var match = ChannelPattern.Match(text);
    if (match.Success) {
      // The group holds "2.4" for the usual text, which the default arm turns into "2.4 GHz". The
      // "2" arm covers a bare "2GHz".
      var band = match.Groups["ghz"].Value switch { "2" => "2.4 GHz", "5" => "5 GHz", "6" => "6 GHz", var ghz => ghz + " GHz" };
      // The regex guarantees only digits in the group.
      return (int.Parse(match.Groups["ch"].Value), band, match.Groups["width"].Value + " MHz");
    }

    // Without the parenthesised part only a leading channel number is kept: "36" gives channel 36
    // with no band or width.
    var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
    return (int.TryParse(digits, out var ch) ? ch : 0, "", "");
  }

  /// <summary>"spairport_security_mode_wpa2_personal" → "WPA2 Personal"; "_none" means the link is open.</summary>
  internal static string DescribeSecurityMode(string token) {
    var index = token.IndexOf("security_mode_", StringComparison.Ordinal);
    if (index < 0) {
      return "";
    }

    var rest = token[(index + "security_mode_".Length)..].Trim();
    if (rest.Length == 0) {
      return "";
    }

    if (rest == "none") {
      return "Open";
    }

    // Empty parts are removed, so part[0] always exists. "wpa2_wpa3_personal" gives "WPA2 WPA3
    // Personal"; "enterprise" gives "Enterprise".
    return string.Join(" ", rest.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(part => part.StartsWith("wpa", StringComparison.OrdinalIgnoreCase) || part.StartsWith("wep", StringComparison.OrdinalIgnoreCase) || part.StartsWith("wps", StringComparison.OrdinalIgnoreCase) ? part.ToUpperInvariant() : char.ToUpperInvariant(part[0]) + part[1..]));
  }

  /// <summary>"Current Wi-Fi Network: HomeNet" → "HomeNet"; the "You are not associated..." answer carries no colon and reads as no name at all.</summary>
  private static string? ParseNetworkSetupSsid(string output) {
    foreach (var line in output.Split('\n')) {
      var value = line.Trim();
      // Both wordings of the prefix are accepted.
      foreach (var prefix in new[] { "Current Wi-Fi Network:", "Current AirPort Network:" }) {
        if (value.StartsWith(prefix, StringComparison.Ordinal)) {
          var name = value[prefix.Length..].Trim();
          // A prefix with nothing after it is skipped, and scanning goes on to later lines.
          if (name.Length > 0) {
            return name;
          }
        }
      }
    }

    return null;
  }

  /// <summary>One Wi-Fi radio, as far as system_profiler says: its power and whatever network it carries.</summary>
  private sealed record ProfilerInterface(string Name, string Status, CurrentNetwork? Current);

  /// <summary>The network one Wi-Fi interface is joined to, as system_profiler describes it: its name where macOS reveals it, the channel with band and width, the PHY generation and speed, and the security mode.</summary>
  private sealed record CurrentNetwork(string Name, string Channel, string PhyMode, int Rate, string SecurityMode, string SignalNoise);
}
