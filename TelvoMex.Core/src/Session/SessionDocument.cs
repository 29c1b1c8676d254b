using System.Xml.Serialization;
using TelvoMex.Core.Dashboard;

namespace TelvoMex.Core.Session;

/// <summary>
/// Represents a complete TelvoMex session — all dashboards and trace data.
/// Serialized as XML for save/load between sessions.
/// </summary>
[XmlRoot("TelvoMexSession")]
public class SessionDocument
{
    /// <summary>
    /// Written as an attribute on the root element. A file without it reads back as "1.0", because
    /// the initializer runs before deserialization fills in values.
    /// </summary>
    [XmlAttribute("version")]
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Save in XmlSessionSerializer overwrites this with the current UTC time, so a value set
    /// beforehand is discarded. SessionLibrary sorts the picker on it.
    /// </summary>
    public DateTimeOffset SavedAt { get; set; }

    /// <summary>Which mode was active when saved (Dashboard or Trace).</summary>
    public SessionMode Mode { get; set; }

    // --- Dashboard state ---
    public DashboardSessionData? Dashboard { get; set; }

    // --- Trace states (one per active tab) ---
    [XmlArray("TraceSessions")]
    public List<TraceSessionData> TraceSessions { get; set; } = [];

    // --- iPerf schedule (not written to the XML document) ---
    [XmlIgnore]
    public IPerfScheduleSessionData? IPerfSchedule { get; set; }

    /// <summary>Returns true only if there is actual data worth saving (traces, targets, or schedules).</summary>
    [XmlIgnore]
    public bool IsEmpty =>
        !TraceSessions.Any(t => t.HasContent) &&
        (Dashboard is null || Dashboard.Targets.Count == 0) &&
        (IPerfSchedule is null || IPerfSchedule.Runs.Count == 0);
}

/// <summary>
/// Dashboard targets and settings.
/// </summary>
public class DashboardSessionData
{
    [XmlArray("Targets")]
    public List<TargetListEntry> Targets { get; set; } = [];

    public string? PresetName { get; set; }

    /// <summary>Whether the dashboard manual order was active.</summary>
    public bool ManualOrder { get; set; }

}

/// <summary>
/// Full trace session data for one target: metadata, hop snapshots, probe history, paths, annotations, timeline.
/// </summary>
public class TraceSessionData
{
    /// <summary>
    /// A blank or whitespace Target does not make HasContent true on its own. Any non-blank value
    /// does, even with no hops, probes or paths.
    /// </summary>
    public string Target { get; set; } = "";
    public string? ResolvedIp { get; set; }

    /// <summary>DSCP marking applied during the original trace session.</summary>
    public int DscpValue { get; set; }

    /// <summary>
    /// These initializers also act as defaults for files that omit the element, since the
    /// deserializer only assigns the elements it finds.
    /// </summary>
    public string ProbeMode { get; set; } = "Icmp";
    public double IntervalSeconds { get; set; } = 1.0;
    public double TimeoutSeconds { get; set; } = 5.0;
    public int MaxHops { get; set; } = 30;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? StoppedAt { get; set; }

    /// <summary>Number of unique ECMP paths discovered during the trace.</summary>
    public int PathsDiscovered { get; set; }

    /// <summary>Whether service verification probes were enabled during this trace.</summary>
    [XmlAttribute("verifyService")]
    public bool VerifyService { get; set; }

    [XmlArray("Paths")]
    public List<PathData> Paths { get; set; } = [];

    [XmlArray("Hops")]
    public List<HopSnapshotData> Hops { get; set; } = [];

    [XmlArray("ProbeHistory")]
    public List<ProbeRecordData> ProbeHistory { get; set; } = [];

    /// <summary>The operator-added trace targets, in the order they were added.</summary>
    [XmlArray("AdditionalTargets")]
    [XmlArrayItem("Target")]
    public List<TraceTargetData> AdditionalTargets { get; set; } = [];

    [XmlArray("Annotations")]
    public List<AnnotationEntry> Annotations { get; set; } = [];

    [XmlArray("TimelineEvents")]
    public List<TimelineEventData> TimelineEvents { get; set; } = [];

    /// <summary>True if any target data was recorded — distinguishes an empty session from one with actual content.</summary>
    [XmlIgnore]
    public bool HasContent => Hops.Count > 0 || ProbeHistory.Count > 0 || Paths.Count > 0 || !string.IsNullOrWhiteSpace(Target);
}

/// <summary>One operator-added trace target, as persisted in a session.</summary>
public class TraceTargetData
{
    [XmlAttribute("target")]
    public string Target { get; set; } = "";

    [XmlAttribute("ip")]
    public string ResolvedIp { get; set; } = "";

    /// <summary>Tab label override. Empty when the label was just derived from
    /// the target itself.</summary>
    [XmlAttribute("label")]
    public string Label { get; set; } = "";

    /// <summary>Whether this target was reachable at attach time.</summary>
    [XmlAttribute("reachable")]
    public bool IsReachable { get; set; }

    /// <summary>Per-target hop snapshots for this additional target, in
    /// route order.</summary>
    [XmlArray("Hops")]
    public List<HopSnapshotData> Hops { get; set; } = [];
}

/// <summary>Minimal hop data for persistence — captures the UI state at a point in time.</summary>
public class HopSnapshotData
{
    [XmlAttribute("ttl")]
    public int Ttl { get; set; }

    [XmlAttribute("ip")]
    public string IpAddress { get; set; } = "";

    [XmlAttribute("host")]
    public string HostName { get; set; } = "";

    [XmlAttribute("asn")]
    public int Asn { get; set; }

    [XmlAttribute("asName")]
    public string AsName { get; set; } = "";

    [XmlAttribute("city")]
    public string GeoCity { get; set; } = "";

    [XmlAttribute("state")]
    public string GeoState { get; set; } = "";

    [XmlAttribute("country")]
    public string GeoCountry { get; set; } = "";

    [XmlAttribute("cc")]
    public string GeoCountryCode { get; set; } = "";

    [XmlAttribute("geoApprox")]
    public bool GeoIsApproximate { get; set; }

    [XmlAttribute("deltaMs")]
    public double DeltaLatencyMs { get; set; }

    [XmlAttribute("lastMs")]
    public double LastRttMs { get; set; }

    [XmlAttribute("avgMs")]
    public double AvgRttMs { get; set; }

    [XmlAttribute("minMs")]
    public double MinRttMs { get; set; }

    [XmlAttribute("maxMs")]
    public double MaxRttMs { get; set; }

    [XmlAttribute("jitterMs")]
    public double JitterMs { get; set; }

    [XmlAttribute("stdDevMs")]
    public double StdDevMs { get; set; }

    [XmlIgnore]
    public double? NodeLossPercent { get; set; }

    /// <summary>
    /// Yields null when NodeLossPercent has no value, and XmlSerializer then leaves the attribute
    /// out entirely.
    /// </summary>
    [XmlAttribute("nodeLoss")]
    public string? NodeLossXml
    {
        get => FormatOptionalPercent(NodeLossPercent);
        set => NodeLossPercent = ParseOptionalPercent(value);
    }

    [XmlIgnore]
    public double? LinkLossPercent { get; set; }

    [XmlAttribute("linkLoss")]
    public string? LinkLossXml
    {
        get => FormatOptionalPercent(LinkLossPercent);
        set => LinkLossPercent = ParseOptionalPercent(value);
    }

    /// <summary>
    /// "R" with the invariant culture gives text that parses back to the same double on any machine
    /// locale. For example, 12.5 is always written "12.5", never "12,5".
    /// </summary>
    private static string? FormatOptionalPercent(double? value) =>
        value is { } v ? v.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>Returns null for absent, empty, or non-numeric text so optional loss fields
    /// stay null rather than silently becoming 0.</summary>
    private static double? ParseOptionalPercent(string? text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Unlike node and link loss, a missing windowLoss attribute reads back as 0, not as unknown.
    /// </summary>
    [XmlAttribute("windowLoss")]
    public double WindowLossPercent { get; set; }

    [XmlAttribute("unobservableSilence")]
    public bool UnobservableSilence { get; set; }

    [XmlAttribute("cumulativeLoss")]
    public double CumulativeLossPercent { get; set; }

    /// <summary>
    /// Counts are long, so values beyond int range survive a round trip.
    /// </summary>
    [XmlAttribute("sent")]
    public long TotalSent { get; set; }

    [XmlAttribute("received")]
    public long TotalReceived { get; set; }

    [XmlAttribute("mtu")]
    public int MaxMtu { get; set; }

    [XmlAttribute("mtuStatus")]
    public string MtuStatus { get; set; } = "";

    [XmlAttribute("icmp")]
    public string IcmpTypeDescription { get; set; } = "";

    [XmlElement("Annotation")]
    public string Annotation { get; set; } = "";
}

/// <summary>A single entry in the diagnostic timeline, preserved for session replay and export.</summary>
public class TimelineEventData
{
    [XmlAttribute("ts")]
    public DateTimeOffset Timestamp { get; set; }

    [XmlAttribute("type")]
    public string Type { get; set; } = "";

    [XmlAttribute("severity")]
    public string Severity { get; set; } = "";

    [XmlElement("Summary")]
    public string Summary { get; set; } = "";

    /// <summary>Key-value metadata pairs stored as child elements.</summary>
    [XmlElement("M")]
    public List<MetadataPair> Metadata { get; set; } = [];
}

/// <summary>
/// Each pair is written as an M element with k and v attributes. The list keeps insertion order and
/// allows repeated keys.
/// </summary>
public class MetadataPair
{
    [XmlAttribute("k")]
    public string Key { get; set; } = "";

    [XmlAttribute("v")]
    public string Value { get; set; } = "";
}

/// <summary>
/// The list may hold several entries for the same Ip, and nothing here merges them.
/// </summary>
public class AnnotationEntry
{
    /// <summary>IP address (or hostname) the annotation belongs to.</summary>
    [XmlAttribute("ip")]
    public string Ip { get; set; } = "";

    /// <summary>
    /// The text becomes the element's content, so one entry reads as an AnnotationEntry element
    /// with an ip attribute around the note text.
    /// </summary>
    [XmlText]
    public string Text { get; set; } = "";
}

/// <summary>Serializable snapshot of a discovered network path for session persistence.</summary>
public class PathData
{
    public int PathId { get; set; }
    public string? Destination { get; set; }
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>
    /// Each hop is stored as a string child element, in sequence order.
    /// </summary>
    public List<string> HopSequence { get; set; } = [];
    public long ProbeCount { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>A single probe observation — one hop's response to one TTL with timing information.</summary>
public class ProbeRecordData
{
    public DateTimeOffset Timestamp { get; set; }
    public int Ttl { get; set; }
    public string? ResponderIp { get; set; }
    /// <summary>
    /// A null RttMs, IcmpType or IcmpCode is written as an xsi:nil element and reads back as null,
    /// keeping "no value" distinct from 0.
    /// </summary>
    public double? RttMs { get; set; }
    public byte? IcmpType { get; set; }
    public byte? IcmpCode { get; set; }
}
