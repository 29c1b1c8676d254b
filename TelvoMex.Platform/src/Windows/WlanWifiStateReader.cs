using TelvoMex.Core.Privacy;
using TelvoMex.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Reads the Wi-Fi adapter's current connection through the Native WiFi API (wlanapi.dll,
/// WLAN AutoConfig service). No netsh, no text parsing, no dependency on the user's locale.
/// </summary>
/// <remarks>
/// Windows refuses to hand location-grade Wi-Fi information (SSID, BSSID, network name) to a
/// desktop app unless location access is switched on for desktop apps at the OS level.
///
/// The connection is only queried when location consent has been explicitly granted; under
/// any other consent state the network is reported as connected with its details not read.
/// </remarks>
internal sealed class WlanWifiStateReader
{
    /// <summary>Native WiFi error codes (wlanapi.dll uses raw Win32 codes here, not HRESULTs).</summary>
    internal const uint ErrorServiceNotActive = 1062; // ERROR_SERVICE_NOT_ACTIVE — WLAN AutoConfig stopped
    internal const uint ErrorAccessDenied = 5;        // ERROR_ACCESS_DENIED — location access off for desktop apps

    internal const string NoNameReported = "Windows returned no name for the network";

    private readonly IWlanApi _api;
    private readonly ILocationConsent _consent;
    private readonly ILogger _logger;

    public WlanWifiStateReader(IWlanApi api, ILocationConsent consent, ILogger logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Never throws: every failure, including a missing wlanapi.dll, comes back as an Unavailable
    /// snapshot with a readable reason.
    /// </summary>
    public WifiStateSnapshot Read()
    {
        try
        {
            var list = _api.ListAdapters();
            if (list.Error != 0)
            {
                _logger.LogDebug("{Call} failed with error {Error}", list.FailedCall, list.Error);
                // Only a WlanOpenHandle failure can mean the service is stopped; any other failing
                // call is reported as an enumeration failure with its name and code.
                return WifiStateSnapshot.Unavailable(list.FailedCall == "WlanOpenHandle"
                    ? list.Error == ErrorServiceNotActive
                        ? "the WLAN AutoConfig service is not running on this Windows"
                        : $"the Native Wi-Fi API could not be opened (WlanOpenHandle error {list.Error})"
                    : $"Wi-Fi adapters could not be enumerated ({list.FailedCall} error {list.Error})");
            }

            if (list.Adapters.Count == 0)
            {
                return WifiStateSnapshot.NotConnected("no Wi-Fi adapter is present");
            }

            foreach (var adapter in list.Adapters)
            {
                if (!adapter.IsConnected)
                {
                    continue;
                }

                // Consent is read only once a connected adapter is found, so a machine with no
                // Wi-Fi or no connection never consults it.
                var consentState = _consent.State;
                if (consentState != LocationConsentState.Granted)
                {
                    _logger.LogDebug(
                        "Wi-Fi is connected; its details were not read (location consent: {Consent})",
                        consentState);
                    // The first connected adapter decides the result; later adapters are not
                    // examined.
                    return WifiStateSnapshot.ConnectedNameNotRead(consentState);
                }

                var read = _api.ReadCurrentConnection(adapter.Id);
                // Access denied is told apart from other errors because the link is up and only
                // its details are withheld; the snapshot is still Connected, with every field
                // empty or zero.
                if (read.Error == ErrorAccessDenied)
                {
                    _logger.LogDebug(
                        "WlanQueryInterface refused with ERROR_ACCESS_DENIED — Windows location access is off for desktop apps");
                    return WifiStateSnapshot.Connected(
                        new WifiInfo(
                            Ssid: "", Bssid: "", Channel: 0, SignalStrengthDbm: 0, PhyType: "",
                            Band: "", ChannelWidth: "", Authentication: "", Cipher: "",
                            RxRate: 0, TxRate: 0, SignalPercent: 0, ProfileName: "", NetworkType: "", State: ""),
                        "Connected — Windows refused to give TelvoMex the network's details: location access for desktop apps is off " +
                        "(Windows Settings ▸ Privacy & security ▸ Location)");
                }

                // A zero error with no link is treated like a failed read, so Connected is never
                // returned with a null link.
                if (read.Error != 0 || read.Link is null)
                {
                    _logger.LogDebug("WlanQueryInterface failed with error {Error}", read.Error);
                    return WifiStateSnapshot.Unavailable(
                        $"a Wi-Fi adapter is connected but its connection could not be read (WlanQueryInterface error {read.Error})");
                }

                // The Native WiFi API reports an empty SSID when the network's name is withheld.
                return read.Link.Ssid.Length > 0
                    ? WifiStateSnapshot.Connected(read.Link, "")
                    : WifiStateSnapshot.Connected(read.Link, NoNameReported);
            }

            // Reached only when adapters exist and none is connected; the wording follows the
            // count, e.g. 3 gives "none of the 3 Wi-Fi adapters".
            return WifiStateSnapshot.NotConnected(
                list.Adapters.Count == 1
                    ? "the Wi-Fi adapter is not connected to a network"
                    : $"none of the {list.Adapters.Count} Wi-Fi adapters is connected to a network");
        }
        catch (DllNotFoundException)
        {
            // wlanapi.dll is absent only on editions without Wi-Fi support (e.g. Windows Server
            // without the WLAN feature) — a wired PC, not a failure.
            _logger.LogDebug("wlanapi.dll not found — no WiFi support on this system");
            return WifiStateSnapshot.Unavailable("wlanapi.dll is not present — this Windows edition has no Wi-Fi support");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get WiFi info via Native WiFi API");
            return WifiStateSnapshot.Unavailable("the Native Wi-Fi API failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
