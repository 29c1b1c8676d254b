using System.Runtime.InteropServices;
using System.Text;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Production <see cref="IWlanApi"/> over wlanapi.dll (WinSDK headers: wlanapi.h, wlantypes.h).
///
/// A dedicated handle is opened per call rather than shared, and released in a
/// <c>finally</c> on every path.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class NativeWlanApi : IWlanApi
{
    /// <summary>Stride of WLAN_INTERFACE_INFO (WlanEnumInterfaces): Guid 16 + description 512 + state 4.</summary>
    private const int InterfaceInfoSize = 532;

    /// <summary>wlan_intf_opcode_current_connection (WLAN_INTF_OPCODE).</summary>
    private const int OpcodeCurrentConnection = 7;
    private const int InterfaceStateConnected = 1; // wlan_interface_state_connected

    /// <summary>Client version passed to WlanOpenHandle.</summary>
    private const uint ClientVersion = 2;

    public WlanAdapterList ListAdapters()
    {
        // The negotiated version is discarded; the offsets below are fixed and do not depend on
        // it.
        var error = NativeWifi.WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out var handle);
        if (error != 0)
        {
            return WlanAdapterList.Failed("WlanOpenHandle", error);
        }

        try
        {
            // The list is allocated by wlanapi and must be released with WlanFreeMemory, not
            // Marshal.FreeHGlobal; the inner finally frees it before the outer one closes the
            // handle.
            error = NativeWifi.WlanEnumInterfaces(handle, IntPtr.Zero, out var listPtr);
            if (error != 0)
            {
                return WlanAdapterList.Failed("WlanEnumInterfaces", error);
            }

            try
            {
                // An entry at index i sits at 8 + i * 532 bytes, so entry 2 starts at offset 1072.
                var count = Marshal.ReadInt32(listPtr); // dwNumberOfItems
                var adapters = new List<WlanAdapter>(count);
                for (var i = 0; i < count; i++)
                {
                    // Items start after the 8-byte header (dwNumberOfItems, dwIndex).
                    var entry = listPtr + 8 + i * InterfaceInfoSize;
                    var id = Marshal.PtrToStructure<Guid>(entry); // InterfaceGuid at offset 0
                    // Offset 528 is 16 bytes of GUID plus 512 bytes of description, that is 256
                    // UTF-16 characters.
                    var state = Marshal.ReadInt32(entry + 16 + 512); // isState after GUID+description
                    adapters.Add(new WlanAdapter(id, state == InterfaceStateConnected));
                }

                return WlanAdapterList.Listed(adapters);
            }
            finally
            {
                NativeWifi.WlanFreeMemory(listPtr);
            }
        }
        finally
        {
            NativeWifi.WlanCloseHandle(handle, IntPtr.Zero);
        }
    }

    public WlanConnectionRead ReadCurrentConnection(Guid adapter)
    {
        var error = NativeWifi.WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out var handle);
        if (error != 0)
        {
            return new WlanConnectionRead(error, null);
        }

        try
        {
            // The adapter GUID is passed by ref, so the local copy of the parameter is what is
            // handed to native code.
            error = NativeWifi.WlanQueryInterface(handle, ref adapter, OpcodeCurrentConnection, IntPtr.Zero, out _, out var dataPtr, IntPtr.Zero);
            if (error != 0)
            {
                return new WlanConnectionRead(error, null);
            }

            try
            {
                // A WLAN_CONNECTION_ATTRIBUTES is returned for a CONNECTED interface only;
                // the caller checks adapter state before asking.
                return new WlanConnectionRead(0, ParseConnectionAttributes(dataPtr));
            }
            finally
            {
                NativeWifi.WlanFreeMemory(dataPtr);
            }
        }
        finally
        {
            NativeWifi.WlanCloseHandle(handle, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Parses a WLAN_CONNECTION_ATTRIBUTES block (wlantypes.h):
    /// isState, wlanConnectionMode, strProfileName[256] utf16, WLAN_ASSOCIATION_ATTRIBUTES
    /// (dot11Ssid, dot11BssType, dot11Bssid[6], dot11PhyType, uDot11PhyIndex,
    /// wlanSignalQuality, ulRxRate, ulTxRate), then WLAN_SECURITY_ATTRIBUTES
    /// (bSecurityEnabled, bOneXEnabled, dot11AuthAlgorithm, dot11CipherAlgorithm).
    /// </summary>
    private static WifiInfo ParseConnectionAttributes(IntPtr ptr)
    {
        // strProfileName at offset 8.
        var profileName = Marshal.PtrToStringUni(ptr + 8, 256)?.TrimEnd('\0') ?? "";
        // DOT11_SSID: uSSIDLength at 520, UCHAR[32] ucSSID at 524.
        var ssidLength = Marshal.ReadInt32(ptr + 520);
        // DOT11_SSID holds at most 32 bytes; clamping keeps a bad length from copying past ucSSID
        // into the next field.
        if (ssidLength > 32)
        {
            ssidLength = 32;
        }

        var ssidBytes = new byte[ssidLength];
        Marshal.Copy(ptr + 524, ssidBytes, 0, ssidLength);
        // SSID bytes are decoded as UTF-8; an SSID that is not valid UTF-8 gets replacement
        // characters instead of an exception.
        var ssid = Encoding.UTF8.GetString(ssidBytes);
        // DOT11_MAC_ADDRESS dot11Bssid[6] at offset 560.
        var bssidBytes = new byte[6];
        Marshal.Copy(ptr + 560, bssidBytes, 0, 6);
        // Formatted as lower-case hex pairs joined by colons, e.g. 00:1a:2b:3c:4d:5e.
        var bssid = string.Join(":", bssidBytes.Select(b => b.ToString("x2")));
        var phyType = Marshal.ReadInt32(ptr + 568); // dot11PhyType
        var phyName = phyType switch
        {
            1 => "FHSS",
            2 => "DSSS",
            3 => "IR",
            4 => "802.11a",
            5 => "HRDSSS",
            6 => "802.11g",
            7 => "802.11n",
            8 => "802.11ac",
            9 => "802.11ad",
            10 => "802.11ax",
            11 => "802.11be",
            _ => $"Unknown ({phyType})",
        };

        var signalQuality = Marshal.ReadInt32(ptr + 576); // wlanSignalQuality, 0–100
        // Linear map from quality 0–100 to -100…-50, e.g. quality 60 gives 60/2 - 100 = -70.
        var rssi = signalQuality / 2 - 100;               // approximate dBm from the quality
        var rxRate = Marshal.ReadInt32(ptr + 580);        // Kbps
        var txRate = Marshal.ReadInt32(ptr + 584);        // Kbps
        var authAlgo = Marshal.ReadInt32(ptr + 596); // security.dot11AuthAlgorithm
        var authentication = authAlgo switch
        {
            1 => "Open",
            2 => "Shared Key",
            3 => "WPA",
            4 => "WPA-PSK",
            5 => "WPA-None",
            6 => "RSNA (WPA2)",
            7 => "RSNA-PSK (WPA2-Personal)",
            8 => "WPA3-Enterprise (192-bit)",
            9 => "WPA3-Personal (SAE)",
            10 => "OWE",
            11 => "WPA3-Enterprise",
            _ => $"Unknown ({authAlgo})",
        };

        var cipherAlgo = Marshal.ReadInt32(ptr + 600); // security.dot11CipherAlgorithm
        var cipher = cipherAlgo switch
        {
            0 => "None",
            1 => "WEP40",
            2 => "TKIP",
            4 => "CCMP (AES)",
            5 => "WEP104",
            6 => "BIP",
            8 => "GCMP-128",
            9 => "GCMP-256",
            10 => "CCMP-256",
            11 => "BIP-GMAC-128",
            12 => "BIP-GMAC-256",
            13 => "BIP-CMAC-256",
            256 => "WPA Group",
            257 => "WEP",
            _ => $"Unknown ({cipherAlgo})",
        };

        // Any PHY type not listed, including the unknown ones, falls through to "2.4 GHz".
        var bandDisplay = phyName switch
        {
            "802.11a" or "802.11ac" or "802.11ad" => "5 GHz",
            "802.11ax" or "802.11be" => "", // 6 GHz vs 5 GHz not derivable from PHY type alone
            _ => "2.4 GHz",
        };

        // Arguments are passed by position, so their order must match the WifiInfo constructor;
        // the rates are converted from Kbps to Mbps with integer division, e.g. 866700 becomes
        // 866.
        return new WifiInfo(
            ssid,
            bssid,
            0,
            rssi,
            phyName,
            bandDisplay,
            "",
            authentication,
            cipher,
            rxRate / 1000,
            txRate / 1000,
            signalQuality,
            profileName,
            "",
            "connected");
    }

    /// <summary>
    /// P/Invoke declarations for wlanapi.dll (WinSDK wlanapi.h, wlantypes.h). Every handle
    /// and pointer is a native-sized IntPtr.
    /// </summary>
    private static class NativeWifi
    {
        // DWORD WlanOpenHandle(DWORD dwClientVersion, PVOID pReserved, PDWORD pdwNegotiatedVersion, PHANDLE phClientHandle)
        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern uint WlanQueryInterface(
            IntPtr clientHandle,
            ref Guid interfaceGuid,
            int opCode,
            IntPtr reserved,
            out uint dataSize,
            out IntPtr data,
            IntPtr wlanOpcodeValueType);

        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern void WlanFreeMemory(IntPtr memory);
    }
}
