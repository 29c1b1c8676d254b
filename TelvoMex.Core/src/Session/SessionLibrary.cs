using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Session;

/// <summary>
/// Discovers available session files by scanning the sessions directory and the autosave
/// directory. Returns lightweight summaries for the file-picker UI.
/// </summary>
public class SessionLibrary(
    string sessionsDirectory,
    string autoSaveDirectory,
    XmlSessionSerializer serializer,
    ILogger<SessionLibrary> logger)
{
    private readonly string _sessionsDirectory = sessionsDirectory;
    private readonly string _autoSaveDirectory = autoSaveDirectory;
    private readonly XmlSessionSerializer _serializer = serializer;
    private readonly ILogger<SessionLibrary> _logger = logger;

    /// <summary>Returns all saved sessions sorted newest-first, skipping files that can't
    /// be read. Scans both directories; a directory that does not exist is skipped.</summary>
    public IReadOnlyList<SessionEntry> GetEntries()
    {
        var entries = new List<SessionEntry>();
        ScanDirectory(_sessionsDirectory, isAutoSave: false, entries);
        ScanDirectory(_autoSaveDirectory, isAutoSave: true, entries);
        // OrderByDescending is stable, so entries with equal SavedAt keep scan order: the sessions
        // directory before autosave.
        return entries.OrderByDescending(e => e.SavedAt).ToList();
    }

    /// <summary>Scans one directory for session files (gzip'd or plain XML).
    /// `isAutoSave` is recorded on the entry.</summary>
    private void ScanDirectory(string directory, bool isAutoSave, List<SessionEntry> entries)
    {
        if (!Directory.Exists(directory)) return;

        // The pattern also picks up other names containing .ipv.xml plus any suffix. Those that
        // fail to load are skipped like corrupt files.
        foreach (var file in Directory.GetFiles(directory, "*.ipv.xml*")) // Matches .ipv.xml and .ipv.xml.gz
        {
            try
            {
                // Each candidate is fully deserialized just to build a summary, so listing cost
                // grows with the total size of all sessions.
                var doc = _serializer.Load(file);
                // Load already returns null for missing, unreadable or non-session files, so most
                // bad files leave here rather than reaching the catch.
                if (doc is null) continue;

                // Trace and dashboard targets are concatenated as-is, so a host present in both
                // appears twice.
                var targets = doc.TraceSessions.Select(t => t.Target).ToList();
                if (doc.Dashboard is not null)
                {
                    targets.AddRange(doc.Dashboard.Targets.Select(t => t.Target));
                }

                entries.Add(new SessionEntry
                {
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    SavedAt = doc.SavedAt,
                    Mode = doc.Mode,
                    Targets = targets,
                    TraceSessionCount = doc.TraceSessions.Count,
                    IsAutoSave = isAutoSave,
                });
            }
            catch (Exception ex)
            {
                // Debug level keeps one unreadable file from aborting the scan or cluttering the
                // log.
                _logger.LogDebug(ex, "Failed to read session file: {File}", file);
            }
        }
    }
}

/// <summary>Lightweight session summary for the file-picker UI. Targets lists hostnames/IPs for preview display.</summary>
public record SessionEntry
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public DateTimeOffset SavedAt { get; init; }
    public SessionMode Mode { get; init; }
    public IReadOnlyList<string> Targets { get; init; } = [];
    public int TraceSessionCount { get; init; }

    /// <summary>Whether this entry came from the auto-save directory rather than the
    /// sessions directory.</summary>
    public bool IsAutoSave { get; init; }
}
