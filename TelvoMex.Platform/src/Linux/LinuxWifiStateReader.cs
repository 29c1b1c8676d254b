namespace TelvoMex.Platform.Linux;

using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.MacOS;

/// <summary>Reads the active Wi-Fi connection's state on Linux — through NetworkManager's <c>nmcli</c>.</summary>
/// <remarks>
///   <para>
///     <c>nmcli -t -f DEVICE,TYPE,STATE dev status</c> lists the managed devices and what each is doing; a Wi-Fi device whose state begins with <c>connected</c> is the joined one, and any other state is reported as what it is rather than as silence. A system where <c>nmcli</c> does not start reads <see cref="WifiStateSnapshot.Unavailable" /> with what to do about it.
///   </para>
///   <para>
///     <c>nmcli -t -f ACTIVE,SSID,BSSID,CHAN,FREQ,SIGNAL,SECURITY,DEVICE dev wifi list --rescan no</c> lists the networks NetworkManager has cached from its last scan: the active row for the joined device carries the SSID, the BSSID, the channel number, the frequency in MHz (from which the band is read), the signal strength as a percentage, and the security. <c>--rescan no</c> does not start a new scan.
///   </para>
///   <para>
///     No link rate is reported.
///   </para>
/// </remarks>
internal static class LinuxWifiStateReader {
  internal const string Tool = "nmcli";
  internal const string DeviceStatusArgs = "-t -f DEVICE,TYPE,STATE dev status";
  internal const string NetworkListArgs = "-t -f ACTIVE,SSID,BSSID,CHAN,FREQ,SIGNAL,SECURITY,DEVICE dev wifi list --rescan no";
  private const string Via = "TelvoMex reads Wi-Fi state on Linux through NetworkManager";

  public static async Task<WifiStateSnapshot> ReadAsync(CommandRunner run, CancellationToken ct = default) {
    const string statusCommand = Tool + " " + DeviceStatusArgs;
    var status = await run(Tool, DeviceStatusArgs, ct).ConfigureAwait(false);
    // Started is false when the process could not be launched at all, which is read as nmcli being
    // absent.
    if (!status.Started) {
      return WifiStateSnapshot.Unavailable("nmcli is not installed — " + Via + ", and this system has no nmcli to ask");
    }

    if (!status.Succeeded) {
      return WifiStateSnapshot.Unavailable(status.DescribeFailure(statusCommand) + " — " + Via);
    }

    // TYPE must be exactly "wifi", and rows with fewer than three fields are ignored.
    var wifiDevices = Rows(status.StdOut).Where(r => r.Length >= 3 && r[1] == "wifi").Select(r => (Device: r[0], State: r[2])).ToList();
    if (wifiDevices.Count == 0) {
      return WifiStateSnapshot.NotConnected("NetworkManager manages no Wi-Fi device on this system");
    }

    // The prefix also matches states with a parenthesised suffix. "connecting" does not start with
    // "connected", so it is excluded.
    var joined = wifiDevices.FirstOrDefault(d => d.State.StartsWith("connected", StringComparison.Ordinal));
    // No match leaves the default tuple, whose Device is null.
    if (joined.Device is null) {
      return WifiStateSnapshot.NotConnected(string.Join("; ", wifiDevices.Select(d => $"{d.Device} is {d.State}")));
    }

    var listed = await run(Tool, NetworkListArgs, ct).ConfigureAwait(false);
    var connection = new WifiInfo(Ssid: "", Bssid: "", Channel: 0, SignalStrengthDbm: 0, PhyType: "", Band: "", ChannelWidth: "",
                                  Authentication: "", Cipher: "", RxRate: 0, TxRate: 0, SignalPercent: 0, ProfileName: "",
                                  NetworkType: "", State: "connected");
    if (!listed.Succeeded) {
      return WifiStateSnapshot.Connected(connection, $"NetworkManager reports {joined.Device} connected, but {listed.DescribeFailure(Tool + " " + NetworkListArgs)}");
    }

    var networks = Rows(listed.StdOut).Where(r => r.Length >= 8 && r[0] == "yes").ToList();
    // The row for the joined device is preferred. Otherwise the first active row stands in, which
    // may belong to another Wi-Fi device.
    var active = networks.FirstOrDefault(r => r[7] == joined.Device) ?? networks.FirstOrDefault();
    if (active is null) {
      return WifiStateSnapshot.Connected(connection, $"NetworkManager reports {joined.Device} connected but listed no active network for it");
    }

    // A failed parse leaves channel 0.
    int.TryParse(active[3], out var channel);
    // SIGNAL is a 0–100 percentage, carried in SignalPercent, while SignalStrengthDbm stays 0 because nmcli gives no dBm
    // here.
    int.TryParse(active[5], out var quality);
    var info = new WifiInfo(Ssid: active[1], Bssid: active[2], Channel: channel, SignalStrengthDbm: 0, PhyType: "", Band: BandFromFrequency(active[4]), ChannelWidth: "",
                            Authentication: active[6], Cipher: "", RxRate: 0, TxRate: 0, SignalPercent: quality, ProfileName: "", NetworkType: "", State: "connected");
    return WifiStateSnapshot.Connected(info, info.Ssid.Length == 0 ? $"NetworkManager listed the active network on {joined.Device} without a name" : "");
  }

  /// <summary>2437 MHz → "2.4 GHz", 5180/5190 MHz → "5 GHz", 5945 MHz → "6 GHz"; anything that does not parse reports an empty Band.</summary>
  internal static string BandFromFrequency(string freq) {
    var digits = new string(freq.Trim().TakeWhile(char.IsDigit).ToArray());
    if (!int.TryParse(digits, out var mhz) || mhz <= 0) {
      return "";
    }

    // Below 3000 MHz is 2.4 GHz, below 5900 MHz is 5 GHz, and anything higher is 6 GHz. 5925 gives
    // "6 GHz".
    return mhz < 3000 ? "2.4 GHz" : mhz < 5900 ? "5 GHz" : "6 GHz";
  }

  /// <summary>Yields <c>nmcli -t</c>'s lines, split on the separator's <c>:</c> with <c>\:</c> and <c>\\</c> restored.</summary>
  private static IEnumerable<string[]> Rows(string output) {
    foreach (var raw in output.Split('\n')) {
      // Strips CRLF endings so the last field carries no stray '\r'.
      var line = raw.TrimEnd('\r');
      if (line.Trim().Length == 0) {
        continue;
      }

      yield return SplitTerse(line);
    }
  }

  /// <summary>Splits one <c>--terse</c> line on its separator, honouring the <c>\:</c> and <c>\\</c> it escapes values with.</summary>
  private static string[] SplitTerse(string line) {
    var fields = new List<string>();
    var current = new System.Text.StringBuilder();
    for (var i = 0; i < line.Length; i++) {
      var c = line[i];
      // An escape takes the next character literally, so a BSSID's escaped colons stay in one
      // field. A lone backslash at the end of a line is kept as is.
      if (c == '\\' && i + 1 < line.Length) {
        current.Append(line[++i]);
      } else if (c == ':') {
        fields.Add(current.ToString());
        current.Clear();
      } else {
        current.Append(c);
      }
    }

    // The last field is always added, so a trailing ':' yields a final empty field.
    fields.Add(current.ToString());
    return fields.ToArray();
  }
}
