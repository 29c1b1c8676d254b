using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TelvoMex.Core.Session;

/// <summary>Persisted iPerf schedule history slice of a session snapshot.</summary>
public class IPerfScheduleSessionData
{
    /// <summary>Scheduled runs.</summary>
    [XmlArray("Runs")]
    public List<IPerfScheduledRunData> Runs { get; set; } = [];
}

/// <summary>Persisted outcome shape of one scheduled run.</summary>
public class IPerfScheduledRunData
{
    /// <summary>UTC timestamp of the run.</summary>
    [XmlAttribute("ts")]
    public DateTimeOffset TimestampUtc { get; set; }

    /// <summary>Outcome code.</summary>
    [XmlAttribute("outcome")]
    public string Outcome { get; set; } = "";

    /// <summary>iPerf direction flag.</summary>
    [XmlAttribute("dir")]
    public string Direction { get; set; } = "";

    /// <summary>Target the run exercised.</summary>
    [XmlAttribute("target")]
    public string Target { get; set; } = "";

    /// <summary>Upload speed (Mbit/s); negative when unavailable.</summary>
    [XmlAttribute("upMbps")]
    public double UploadMbps { get; set; } = -1;

    /// <summary>Download speed (Mbit/s); negative when unavailable.</summary>
    [XmlAttribute("downMbps")]
    public double DownloadMbps { get; set; } = -1;

    /// <summary>TCP retransmits; negative when unavailable.</summary>
    [XmlAttribute("retrans")]
    public int Retransmits { get; set; } = -1;

    /// <summary>Detail text of the run.</summary>
    [XmlElement("Detail")]
    public string Detail { get; set; } = "";
}
