/*
 * Immutable description of one Wi-Fi link; beyond the first five fields, every field defaults to
 * an empty string or zero.
 */
namespace TelvoMex.Platform.Abstractions;

public record WifiInfo(
    string Ssid,
    string Bssid,
    int Channel,
    int SignalStrengthDbm,
    string PhyType,
    string Band = "",
    string ChannelWidth = "",
    string Authentication = "",
    string Cipher = "",
    int RxRate = 0,
    int TxRate = 0,
    int SignalPercent = 0,
    string ProfileName = "",
    string NetworkType = "",
    string State = "");
