using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TelvoMex.UI.Diagnostics;

/// <summary>
/// Writes log entries as single text lines to one file (appending), for the session log
/// named by <c>Program.LogFilePath</c>. Entries below <see cref="MinimumLevel"/> are
/// dropped. Writes from all categories are serialized on one lock and flushed per line,
/// so the file is complete up to the last entry if the process ends abruptly.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private bool _disposed;

    /// <summary>The file entries are appended to.</summary>
    public string FilePath { get; }

    /// <summary>The lowest level written.</summary>
    public LogLevel MinimumLevel { get; }

    public FileLoggerProvider(string filePath, LogLevel minimumLevel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        FilePath = filePath;
        MinimumLevel = minimumLevel;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Opens the file on first use. A file that cannot be opened (read-only folder, locked)
    /// disables file logging for the session instead of throwing into the caller.
    /// </summary>
    private StreamWriter? EnsureWriter()
    {
        if (_writer is not null || _disposed) return _writer;
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _disposed = true;
        }
        return _writer;
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(LevelTag(level))
            .Append(' ').Append(category)
            .Append(": ").Append(message);
        if (exception is not null) line.AppendLine().Append(exception);

        lock (_gate)
        {
            EnsureWriter()?.WriteLine(line.ToString());
        }
    }

    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "none",
    };

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= owner.MinimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
