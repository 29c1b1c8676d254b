using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Session;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// Named dashboard target lists kept as one small XML file each in a presets directory, in the
/// same <see cref="DashboardSessionData"/> shape a session file carries for the dashboard.
/// </summary>
/// <remarks>
/// The file name is the preset name with characters a file name cannot hold replaced by
/// <c>_</c>; the exact name is kept inside the file as <see cref="DashboardSessionData.PresetName"/>.
/// </remarks>
public sealed class DashboardPresetStore
{
    /// <summary>File-name suffix of a preset file.</summary>
    public const string FileNameSuffix = ".preset.xml";

    private static readonly XmlSerializer _serializer = new(typeof(DashboardSessionData));

    private readonly string _directory;
    private readonly ILogger<DashboardPresetStore> _logger;

    public DashboardPresetStore(string directory, ILogger<DashboardPresetStore> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(logger);
        _directory = directory;
        _logger = logger;
    }

    /// <summary>The directory the presets are read from and written to.</summary>
    public string Directory => _directory;

    /// <summary>
    /// Writes <paramref name="targets"/> as preset <paramref name="name"/>, replacing a preset of
    /// the same name. A write that fails leaves the previous file intact and throws.
    /// </summary>
    public void SavePreset(string name, IEnumerable<TargetListEntry> targets, bool manualOrder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(targets);

        var data = new DashboardSessionData
        {
            PresetName = name.Trim(),
            Targets = [.. targets],
            ManualOrder = manualOrder,
        };

        System.IO.Directory.CreateDirectory(_directory);
        var path = PathFor(name);
        SecureFileHelper.WriteReplacingOwnerOnly(path, stream => _serializer.Serialize(stream, data));
        _logger.LogInformation("Dashboard preset '{Name}' saved: {Count} targets to {Path}", data.PresetName, data.Targets.Count, path);
    }

    /// <summary>
    /// The preset named <paramref name="name"/>, or <c>null</c> when there is none or its file
    /// cannot be read (the reason is logged).
    /// </summary>
    public DashboardSessionData? LoadPreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var path = PathFor(name);
        if (!File.Exists(path))
        {
            _logger.LogWarning("Dashboard preset '{Name}' not found at {Path}", name, path);
            return null;
        }

        var data = Read(path);
        if (data is not null && string.IsNullOrWhiteSpace(data.PresetName))
            data.PresetName = name.Trim();
        return data;
    }

    /// <summary>The names of the stored presets, in ordinal-ignore-case order; unreadable files are skipped.</summary>
    public IReadOnlyList<string> ListPresets()
    {
        if (!System.IO.Directory.Exists(_directory)) return [];

        var names = new List<string>();
        foreach (var file in System.IO.Directory.GetFiles(_directory, "*" + FileNameSuffix))
        {
            var data = Read(file);
            if (data is null) continue;
            var fileName = Path.GetFileName(file);
            names.Add(string.IsNullOrWhiteSpace(data.PresetName)
                ? fileName[..^FileNameSuffix.Length]
                : data.PresetName);
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>Deletes preset <paramref name="name"/>; <c>true</c> when a file was removed.</summary>
    public bool DeletePreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        var path = PathFor(name);
        if (!File.Exists(path)) return false;

        try
        {
            File.Delete(path);
            _logger.LogInformation("Dashboard preset '{Name}' deleted", name);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Dashboard preset '{Name}' could not be deleted", name);
            return false;
        }
    }

    private string PathFor(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(_directory, safe + FileNameSuffix);
    }

    private DashboardSessionData? Read(string path)
    {
        try
        {
            // Same hardening as the session loader: no DTDs, no external entities.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var stream = File.OpenRead(path);
            using var reader = XmlReader.Create(stream, settings);
            return _serializer.Deserialize(reader) as DashboardSessionData;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard preset file {Path} could not be read", path);
            return null;
        }
    }
}
