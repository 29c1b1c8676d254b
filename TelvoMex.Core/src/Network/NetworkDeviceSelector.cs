namespace TelvoMex.Core.Network;

/// <summary>
/// Picks the network interface a capture runs on.
/// </summary>
public static class NetworkDeviceSelector
{
    /// <summary>
    /// Prefers a wired NIC and skips virtual, VPN and loopback adapters; otherwise the first non-skipped device,
    /// and the first device when every one is skipped.
    /// </summary>
    public static T? PickRealEthernet<T>(IReadOnlyList<T> devices)
        where T : class, IDeviceInfo
    {
        if (devices.Count == 0) return null;

        // First pass: the first non-skipped device in list order whose description contains any
        // preferred pattern. The list order decides, not the pattern order, and skipping is tested
        // first, so a description containing both "VPN" and "Ethernet" is passed over.
        foreach (T d in devices)
        {
            // A null description counts as empty, which IsSkipped never skips.
            string desc = d.Description ?? "";
            if (IsSkipped(desc)) continue;
            if (PreferPatterns.Any(p => desc.Contains(p, StringComparison.OrdinalIgnoreCase)))
                return d;
        }

        foreach (T d in devices)
        {
            string desc = d.Description ?? "";
            if (IsSkipped(desc)) continue;
            return d;
        }

        // Every device was skipped, so the first is returned anyway; null comes back only for an
        // empty list.
        return devices[0];
    }

    /// <summary>
    /// Strict lookup by exact name first, then case-insensitive description substring
    /// if there's no exact name match. Returns null if nothing matches or
    /// <paramref name="request"/> is empty/whitespace — callers decide what to do
    /// about null (fall back to PickRealEthernet, report an error, etc.).
    /// </summary>
    public static T? FindByNameOrDescription<T>(
        IReadOnlyList<T> devices, string request)
        where T : class, IDeviceInfo
    {
        if (devices.Count == 0 || string.IsNullOrWhiteSpace(request)) return null;

        foreach (T d in devices)
        {
            // Name and description are tested per device in list order. An earlier device's
            // description match is returned before a later device's exact name, whereas Select
            // tries exact names across all devices first.
            if (d.Name == request) return d;
            if (d.Description?.Contains(request, StringComparison.OrdinalIgnoreCase) == true)
                return d;
        }
        return null;
    }

    /// <summary>
    /// Used by both so that "which NICs should we ever try to capture on" is one
    /// place, not two copies that drift.
    /// </summary>
    public static bool IsSkipped(string description)
    {
        // A null or empty description is never skipped.
        if (string.IsNullOrEmpty(description)) return false;
        return SkipPatterns.Any(s => description.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reason codes describing how <see cref="Select{T}"/> terminated.
    /// </summary>
    public enum SelectionReason
    {
        NoDevicesAvailable,
        HeuristicNoRequest,
        RequestMatchedName,
        RequestMatchedDescription,
        RequestUnmatchedFellBackToHeuristic,
    }

    /// <summary>
    /// Result of <see cref="Select{T}(IReadOnlyList{T}, string)"/>.
    /// </summary>
    public sealed record DeviceSelection<T> where T : class, IDeviceInfo
    {
        public required T? Device { get; init; }
        public required SelectionReason Reason { get; init; }
        public string? Request { get; init; }
        public int MatchCount { get; init; }

        public bool IsSubstituted => Reason == SelectionReason.RequestUnmatchedFellBackToHeuristic;

        public string Explanation => Reason switch
        {
            SelectionReason.NoDevicesAvailable => "no capture devices are available",
            SelectionReason.HeuristicNoRequest => "auto-selected — no interface was requested",
            SelectionReason.RequestMatchedName => $"matched the requested interface \"{Request}\" by name",
            SelectionReason.RequestMatchedDescription => MatchCount > 1
                ? $"\"{Request}\" matched {MatchCount} interfaces by description; the first was used"
                : $"matched the requested interface \"{Request}\" by description",
            _ => $"NOT the interface you chose — nothing matched \"{Request}\", so one was auto-selected",
        };
    }

    /// <summary>
    /// <see cref="DeviceSelection{T}.Reason"/> reports whether the request resolved, so the caller can refuse a substituted interface.
    /// </summary>
    public static DeviceSelection<T> Select<T>(IReadOnlyList<T> devices, string? request)
        where T : class, IDeviceInfo
    {
        if (devices.Count == 0)
        {
            // The request is kept so the caller can report what was asked for.
            return new DeviceSelection<T>
            {
                Device = null,
                Reason = SelectionReason.NoDevicesAvailable,
                Request = request,
            };
        }

        // A whitespace-only request counts as no request; Request stays null and MatchCount 0.
        if (string.IsNullOrWhiteSpace(request))
        {
            return new DeviceSelection<T>
            {
                Device = PickRealEthernet(devices),
                Reason = SelectionReason.HeuristicNoRequest,
            };
        }

        // The exact, case-sensitive name is searched across all devices before any description
        // match.
        T? exact = devices.FirstOrDefault(d => d.Name == request);
        if (exact is not null)
        {
            return new DeviceSelection<T>
            {
                Device = exact,
                Reason = SelectionReason.RequestMatchedName,
                Request = request,
                MatchCount = 1,
            };
        }

        // All matches are collected so Explanation can say how many matched; the first in list
        // order is used.
        List<T> descriptionMatches = devices
            .Where(d => d.Description?.Contains(request, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
        if (descriptionMatches.Count > 0)
        {
            return new DeviceSelection<T>
            {
                Device = descriptionMatches[0],
                Reason = SelectionReason.RequestMatchedDescription,
                Request = request,
                MatchCount = descriptionMatches.Count,
            };
        }

        // IsSubstituted is true only for this outcome, so a caller can refuse an interface the
        // person did not choose.
        return new DeviceSelection<T>
        {
            Device = PickRealEthernet(devices),
            Reason = SelectionReason.RequestUnmatchedFellBackToHeuristic,
            Request = request,
            MatchCount = 0,
        };
    }

    // Adapters a capture never auto-selects: virtual machines, VPNs and tunnels,
    // loopback, WAN miniports and Npcap's own adapters.
    public static readonly IReadOnlyList<string> SkipPatterns =
    [
        "VMware", "VPN", "Loopback", "Tailscale", "WireGuard", "WAN Miniport", "Npcap",
    ];

    public static readonly IReadOnlyList<string> PreferPatterns =
    [
        "Ethernet", "10G", "Wired", "Intel", "Realtek", "Broadcom", "Mellanox", "Marvell",
    ];

    public interface IDeviceInfo
    {
        string Name { get; }
        string? Description { get; }
    }
}
